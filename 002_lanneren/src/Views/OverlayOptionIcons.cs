using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;

namespace lanneren.Views;

/// <summary>
/// Overlay per-option accent icons.
///
/// Two facets:
///
/// 1. Tab(file, langKey) – builds the icon+text pill for the tab header strip.
/// 2. Apply(root) – walks the overlay visual tree once and gives every option
///    title (TextBlock tagged "opt:{key}" in XAML) a 16px accent icon beside
///    it, using the embedded "overlay/{key}.png" asset.
/// </summary>
internal static class OverlayOptionIcons
{
    /// <summary>Icon + translated text pill for an overlay tab header.</summary>
    public static StackPanel Tab(string file, string langKey) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children =
        {
            new Image
            {
                // The decode size of 28 is twice the 14px display size, and 32 is twice 16 for
                // option icons, so icons stay sharp at 200% scaling.
                Width = 14, Height = 14,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false, // clicks reach the parent tab button
                Source = EmbeddedAssets.GetBitmap(file, 28)
            },
            new TextBlock { Text = LangExtension.Get(langKey), VerticalAlignment = VerticalAlignment.Center }
        }
    };

    /// <summary>Give every "opt:" tagged title its accent icon.</summary>
    public static void Apply(DependencyObject root)
    {
        // Tagged titles are gathered first and re-parented afterwards, because moving a TextBlock
        // while VisualTreeHelper is still walking its parent would change the child counts
        // mid-walk.
        var titles = new List<TextBlock>();
        Collect(root, titles);
        foreach (var t in titles) Attach(t);
    }

    private static void Collect(DependencyObject node, List<TextBlock> titles)
    {
        if (node is TextBlock tb && tb.Tag is string s && s.StartsWith("opt:", StringComparison.Ordinal))
            titles.Add(tb);

        int n = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < n; i++) Collect(VisualTreeHelper.GetChild(node, i), titles);
    }

    private static void Attach(TextBlock title)
    {
        // Titles whose parent is not a Panel, such as a Border or ContentControl, are left without
        // an icon.
        if (title.Tag is not string tag || title.Parent is not Panel parent) return;

        string file = "overlay/" + tag["opt:".Length..] + ".png";
        title.Tag = null; // idempotency guard against repeated Apply calls

        var icon = new Image
        {
            Width = 16, Height = 16,
            Margin = new Thickness(0, 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false, // clicks reach the parent card
            Source = EmbeddedAssets.GetBitmap(file, 32)
        };
        title.VerticalAlignment = VerticalAlignment.Center;

        var pair = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        pair.Children.Add(icon);

        // Swap the title out of its grid cell so pair can take the slot.
        if (parent is Grid grid)
        {
            int col = Grid.GetColumn(title);
            int row = Grid.GetRow(title);
            // The title must leave the grid before it joins pair; a UIElement can have only one
            // parent, so adding it first would throw.
            grid.Children.Remove(title);
            pair.Children.Add(title);
            // Row and column are read before removal and copied onto pair, since the attached
            // values stay with the title, not the slot. Span, alignment and margin are not carried
            // over.
            Grid.SetColumn(pair, col);
            Grid.SetRow(pair, row);
            grid.Children.Add(pair);
            return;
        }

        // StackPanel, header-bar row, etc.: keep sibling position and order.
        int i = parent.Children.IndexOf(title);
        // RemoveAt then Insert at the same index keeps pair exactly where the title was among its
        // siblings.
        parent.Children.RemoveAt(i);
        pair.Children.Add(title);
        parent.Children.Insert(i, pair);
    }
}
