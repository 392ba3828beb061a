namespace lanneren.Engine.Windows;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

/// <summary>
/// Picks the placeholder template for placeholder rows of the Actions list and the row template
/// for the rest.
/// </summary>
public sealed partial class MobileMacroRowTemplateSelector : DataTemplateSelector
{
    public DataTemplate? RowTemplate { get; set; }
    public DataTemplate? PlaceholderTemplate { get; set; }

    protected override DataTemplate? SelectTemplateCore(object item)
        => item is MobileMacroRow { IsPlaceholder: true } ? PlaceholderTemplate : RowTemplate;

    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container)
        => SelectTemplateCore(item);
}
