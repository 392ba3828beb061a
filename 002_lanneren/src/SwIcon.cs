using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace lanneren;

/// <summary>
/// <c>&lt;lanneren:SwIcon Data="{StaticResource SwIconRocket}" /&gt;</c> in XAML: a monochrome icon from a path-data
/// string (the SwIcon* strings of App.xaml), scaled to the control's size and drawn in its Foreground, as
/// <see cref="Views.SwUi"/> draws one in code (a Viewbox around a PathIcon).
/// </summary>
public sealed partial class SwIcon : UserControl
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(string), typeof(SwIcon),
            new PropertyMetadata(null, (d, e) => ((SwIcon)d).Draw((string)e.NewValue)));

    public string Data
    {
        get => (string)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    private void Draw(string data) => Content = string.IsNullOrWhiteSpace(data) ? null : new Viewbox
    {
        Child = new PathIcon { Data = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data) }
    };
}
