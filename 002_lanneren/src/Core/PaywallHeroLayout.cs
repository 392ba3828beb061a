/*
 * Adapts a paywall hero area to the available width. Apply moves an actions element between a
 * full-width row under the content and the right-hand column. RelayoutGameWrap sizes the items of
 * the first ItemsWrapGrid inside a list so the tiles fill the width, and ApplyPreviewColumns sets
 * every UniformGrid under the given roots to one or two columns. A width of 0 or less is treated
 * as not yet measured and keeps the wide layout.
 */
using lanneren.Core.Compat;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Core;

internal static class PaywallHeroLayout
{
    public const double StackBelowPx = 640;

    /// <summary>Preview: one-col below this width, else two-col.</summary>
    public const double PreviewOneColPx = 640;

    /// <summary>Minimum tile width for game grid thumbnails.</summary>
    public const double GameMinTile = 168;

    public static void Apply(Grid? host, FrameworkElement? actions, double width)
    {
        if (host is null || actions is null) return;

        // Excluding width 0 keeps an unmeasured host in the two-column arrangement instead of
        // stacking it.
        if (width > 0 && width < StackBelowPx)
        {
            // Full-width stack below the left column.
            Grid.SetRow(actions, 1);
            Grid.SetColumn(actions, 0);
            Grid.SetColumnSpan(actions, 3);
            actions.HorizontalAlignment = HorizontalAlignment.Stretch;
            actions.Margin = new Thickness(0, 12, 0, 0);
        }
        else
        {
            Grid.SetRow(actions, 0);
            Grid.SetColumn(actions, 2);
            Grid.SetColumnSpan(actions, 1);
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            actions.Margin = new Thickness(0);
        }
    }

    public static void RelayoutGameWrap(ListView? list)
    {
        if (list is null) return;
        var w = list.ActualWidth;
        // Falls back to the parent's width when the list has not been measured; under 80 px in
        // both cases leaves the grid unchanged.
        if (w < 80 && list.Parent is FrameworkElement p) w = p.ActualWidth;
        if (w < 80) return;

        var wrap = FindItemsWrapGrid(list);
        if (wrap is null) return;

        // Example: w = 700 gives floor(700 / 168) = 4 columns of 175 px each, with a height of 175
        // × 124 / 220 ≈ 98.6 px, so the cells fill the width exactly and keep a 220:124 aspect.
        var cols = Math.Max(1, (int)Math.Floor(w / GameMinTile));
        var cell = w / cols;
        wrap.ItemWidth = cell;
        wrap.ItemHeight = cell * 124.0 / 220.0;
    }

    /// <summary>Preview: 1 column below width, else 2.</summary>
    public static void ApplyPreviewColumns(double width, params FrameworkElement?[] roots)
    {
        var cols = width > 0 && width < PreviewOneColPx ? 1 : 2;
        foreach (var r in roots)
        {
            if (r is null) continue;
            SetUniformColumns(r, cols);
        }
    }

    /// <summary>
    /// Walks the whole visual tree under root and writes Columns only on grids whose value differs.
    /// </summary>
    private static void SetUniformColumns(DependencyObject root, int cols)
    {
        if (root is UniformGrid ug && ug.Columns != cols)
            ug.Columns = cols;
        var numChildren = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < numChildren; i++)
            SetUniformColumns(VisualTreeHelper.GetChild(root, i), cols);
    }

    /// <summary>
    /// Depth-first search that returns the first ItemsWrapGrid it meets, or null when none is in
    /// the tree yet.
    /// </summary>
    private static ItemsWrapGrid? FindItemsWrapGrid(DependencyObject root)
    {
        if (root is ItemsWrapGrid direct) return direct;
        var numChildren = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < numChildren; i++)
        {
            var found = FindItemsWrapGrid(VisualTreeHelper.GetChild(root, i));
            if (found is not null) return found;
        }
        return null;
    }
}
