using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Engine.Windows;

// <summary>
// The overlay panels are narrow: views that have a compact layout (the ignore list) switch to it
// when they sit inside an overlay panel.
// </summary>
internal static class OverlayCompact
{
    public static void Apply(DependencyObject? root)
    {
        if (root is null) return;
        if (root is lanneren.Views.OverlayIgnoreListView list) list.Compact = true;
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++) Apply(VisualTreeHelper.GetChild(root, i));
        // Card content that is not in the visual tree yet (a ScrollViewer's content) is reached too.
        if (n == 0 && root is Microsoft.UI.Xaml.Controls.ContentControl { Content: DependencyObject inner }) Apply(inner);
    }
}
