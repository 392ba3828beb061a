using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Core;

/// <summary>The placeholder line laid over an Sw search box: shown while the box is empty.</summary>
public static class SwSearchHint
{
    public static void Sync(TextBox box, UIElement hint)
    {
        if (box == null || hint == null) return;
        hint.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
    }
}
