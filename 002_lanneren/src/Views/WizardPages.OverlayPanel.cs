using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using Windows.UI;

namespace lanneren.Views;

// Post-build pass over the overlay panel. Plain text-left / control-right rows get their
// hint clamped under the title, and their cost line becomes a chip beside the title.
// Cards get a tighter inset. On a wide card, a label stacked above its slider is placed
// beside it.
internal static class OverlayRowTidy
{
    // Visuals already normalized.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, object> Done = new();
    private static readonly object Mark = new();

    // Per-call state: the theme styles, the warning color and the cost lines by text.
    private sealed record Ctx(Style? Hint, Style? Title, Style? Muted, Style? Card, Color? Warn, Dictionary<string, string> Costs);

    public static void Apply(DependencyObject? root)
    {
        if (root is null) return;
        var res = Application.Current.Resources;
        object o;
        var ctx = new Ctx(
            res.TryGetValue("SwSetRowHint", out o) ? o as Style : null,
            res.TryGetValue("SwSetRowTitle", out o) ? o as Style : null,
            res.TryGetValue("SwMutedText", out o) ? o as Style : null,
            res.TryGetValue("SwCard", out o) ? o as Style : null,
            res.TryGetValue("SwWarnBrush", out o) ? (o as SolidColorBrush)?.Color : null,
            CostTexts());
        Walk(root, ctx);
    }

    // The cost lines in the current language, mapped to their keys.
    private static Dictionary<string, string> CostTexts()
    {
        var t = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in new[] { "overlay_cost_none", "overlay_cost_low", "overlay_cost_hw" })
        {
            var s = key.Get();
            // If two keys give the same text, the first key wins.
            if (!string.IsNullOrWhiteSpace(s)) t.TryAdd(s, key);
        }
        return t;
    }

    private static void Walk(DependencyObject node, Ctx ctx, int depth = 0)
    {
        // Nodes deeper than 60 levels, and everything below them, are left as built.
        if (depth > 60) return; // sanity guard against a pathological tree
        // The memo keys are weak, so visuals dropped from the tree are not kept alive. Each node
        // is normalized only once, so repeated Apply calls do not shrink padding or spacing again.
        if (!Done.TryGetValue(node, out _))
        {
            Done.Add(node, Mark);
            switch (node)
            {
                // Only theme cards that still have their wide default inset are changed. Cards
                // with a custom small padding are left alone.
                case Border b when ctx.Card is not null && Equals(b.Style, ctx.Card)
                        && b.Padding.Left >= 20 && b.Padding.Top >= 20:
                    // Cards with a wide padding get one tighter inset, more horizontal
                    // than vertical.
                    b.Padding = new(18, 14, 18, 14);
                    break;
                case StackPanel sp when sp.Orientation == Orientation.Vertical && sp.Spacing >= 14:
                    // Wide spacing can strand a control far below its label; keep the
                    // balance, not the extra air.
                    sp.Spacing = Math.Round(sp.Spacing * 0.75);
                    break;
                case Grid grid:
                    TidyRow(grid, ctx);
                    break;
                case Button b when b.HorizontalAlignment == HorizontalAlignment.Stretch && IsAccent(b):
                    // A stretched accent action in a row would bleed to the card edges.
                    b.HorizontalAlignment = HorizontalAlignment.Right;
                    // The button keeps any larger minimum width it already had.
                    b.MinWidth = Math.Max(b.MinWidth, 120);
                    break;
            }
            if (node is StackPanel header) TidyHeader(header, ctx);
        }
        // Where a label sits above its slider, each full width on its own line, a wide
        // card puts them side by side in two columns. This runs outside the walk memo.
        if (node is StackPanel pair && pair.Orientation == Orientation.Vertical) PairSliders(pair);
        foreach (var child in Children(node)) Walk(child, ctx, depth + 1);
    }

    private static bool IsAccent(Button button) =>
        Application.Current.Resources.TryGetValue("SwAccentButton", out var a) && ReferenceEquals(button.Style, a);

    private static void PairSliders(StackPanel panel)
    {
        // Narrow or not-yet-measured panels keep the stacked layout.
        if (panel.ActualWidth < 420) return;
        for (var i = 0; i < panel.Children.Count - 1; i++)
        {
            if (panel.Children[i] is not TextBlock label) continue;
            if (panel.Children[i + 1] is not Slider slider) continue;
            // Body labels only: a bigger text is a card heading, which keeps its line
            // above its own row.
            if (label.FontSize > 12.5 || label.Visibility != Visibility.Visible) continue;
            // Remove the slider before the label so index i still points at the label. The pair
            // goes back in at i, and the loop resumes with the element that followed the slider.
            panel.Children.RemoveAt(i + 1);
            panel.Children.RemoveAt(i);
            var pair = new Grid { ColumnSpacing = 14 };
            // A fixed 170px label column lines the sliders up across rows. Longer labels end in an
            // ellipsis.
            pair.ColumnDefinitions.Add(new() { Width = new(170) });
            pair.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextWrapping = TextWrapping.NoWrap;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.Margin = new(0);
            slider.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(slider, 1);
            pair.Children.Add(label);
            pair.Children.Add(slider);
            panel.Children.Insert(i, pair);
        }
    }

    // The direct children of any UI node, in order.
    private static IEnumerable<DependencyObject> Children(DependencyObject node)
    {
        switch (node)
        {
            // This is a snapshot, because the walk replaces children (icon lines, cost chips,
            // slider pairs) while it recurses.
            case Panel panel: return panel.Children.ToList();
            case Border border: return border.Child is null ? [] : [border.Child];
            case ScrollViewer sv: return sv.Content is DependencyObject c ? [c] : [];
            case UserControl uc: return uc.Content is null ? [] : [uc.Content];
            // Button content is not walked through Content; a Button's children come from the
            // visual tree below.
            case ContentControl cc when cc is not Button && cc.Content is DependencyObject content: return [content];
        }
        var count = VisualTreeHelper.GetChildrenCount(node);
        var list = new List<DependencyObject>(count);
        for (var i = 0; i < count; i++) list.Add(VisualTreeHelper.GetChild(node, i));
        return list;
    }

    private static void TidyRow(Grid grid, Ctx ctx)
    {
        var cols = grid.ColumnDefinitions.Count;
        // Only text-left / control-right rows qualify: a star first column and an auto last
        // column, with at least two columns.
        if (cols < 2 || !grid.ColumnDefinitions[0].Width.IsStar || !grid.ColumnDefinitions[cols - 1].Width.IsAuto) return;
        // The text column in column 0, either on its own or at the end of an icon line.
        StackPanel? text = null;
        FrameworkElement? extra = null;
        // This is a snapshot, since IconLineToGrid swaps an element in grid.Children during the
        // loop.
        foreach (var child in grid.Children.ToList())
        {
            if (child is not FrameworkElement fe) continue;
            var col = Grid.GetColumn(fe);
            switch (col)
            {
                // Only the first qualifying text column in column 0 is used. Later ones are
                // ignored.
                case 0 when child is StackPanel { Orientation: Orientation.Vertical } textCol:
                    if (text is not null) continue;
                    text = textCol;
                    break;
                // An icon line whose last child is the text column: the icons keep their
                // own widths, the text column takes the rest.
                case 0 when child is StackPanel { Orientation: Orientation.Horizontal } split
                        && split.Children.Count >= 2 && split.Children[split.Children.Count - 1] is StackPanel column
                        && column.Orientation == Orientation.Vertical:
                    if (text is not null) continue;
                    text = IconLineToGrid(grid, split, column);
                    break;
                // A control or panel in a later column is the row's control.
                case > 0 when child is Control or Panel: extra = fe; break;
            }
        }
        if (text is null || extra is null || text.Children.Count < 2) return;
        // Marking the text column keeps the walk from treating it as a header and re-clamping its
        // one-line hints to two lines, or tightening its spacing.
        Done.AddOrUpdate(text, Mark);
        // The first child is the title line. Only the lines under it are hints or costs.
        foreach (var child in text.Children.ToList().Skip(1))
        {
            if (child is not TextBlock tb) continue;
            // Costs are matched by exact displayed text, ordinally. A null text becomes "", which
            // never matches, because blank cost lines are not mapped.
            if (ctx.Costs.TryGetValue(tb.Text ?? "", out var costKey)) CostChip(text, tb, costKey);
            else if (IsHint(tb, ctx)) Clamp(tb, 1);
        }
    }

    // Replaces a horizontal icon line with a Grid in the same place: one auto column per
    // icon and a star column for the last child, the text column, which is returned.
    private static StackPanel IconLineToGrid(Grid row, StackPanel line, StackPanel text)
    {
        var at = row.Children.IndexOf(line);
        var icons = line.Children.ToList();
        // An element can have only one parent, so the icons leave the line before joining the new
        // Grid.
        line.Children.Clear();
        var control = new Grid { ColumnSpacing = line.Spacing, VerticalAlignment = line.VerticalAlignment };
        for (var i = 0; i < icons.Count; i++)
        {
            var last = i == icons.Count - 1;
            control.ColumnDefinitions.Add(new() { Width = last ? new(1, GridUnitType.Star) : GridLength.Auto });
            // The cast assumes every child of the icon line is a FrameworkElement.
            Grid.SetColumn((FrameworkElement)icons[i], i);
            control.Children.Add(icons[i]);
        }
        Grid.SetColumn(control, Grid.GetColumn(line));
        Grid.SetRow(control, Grid.GetRow(line));
        Grid.SetColumnSpan(control, Grid.GetColumnSpan(line));
        // Replacing at the same index keeps the row's child order and drawing order.
        row.Children.RemoveAt(at);
        row.Children.Insert(at, control);
        return text;
    }

    private static void TidyHeader(StackPanel panel, Ctx ctx)
    {
        if (panel.Orientation != Orientation.Vertical || panel.Children.Count < 2) return;
        if (panel.Children[0] is not TextBlock title || !IsTitle(title, ctx)) return;
        if (panel.Children[1] is TextBlock hint && IsHint(hint, ctx)) Clamp(hint, 2);
    }

    private static bool IsTitle(TextBlock tb, Ctx ctx) =>
        ctx.Title is not null && Equals(tb.Style, ctx.Title)
        || tb.FontSize >= 13 && (tb.FontFamily?.Source?.Contains("SemiBold", StringComparison.OrdinalIgnoreCase) ?? false);

    // The themed hint/muted lines, not the warning-colored ones.
    private static bool IsHint(TextBlock tb, Ctx ctx)
    {
        // The warning color is checked first, so a warning line styled as a hint is never clamped.
        if (tb.Foreground is SolidColorBrush b && ctx.Warn is { } warn && b.Color == warn) return false;
        return ctx.Hint is not null && Equals(tb.Style, ctx.Hint) || ctx.Muted is not null && Equals(tb.Style, ctx.Muted);
    }

    private static void Clamp(TextBlock tb, int lines)
    {
        // One line means no wrapping at all. Two lines need wrapping so the text can reach the
        // second line before the ellipsis.
        tb.TextWrapping = lines == 1 ? TextWrapping.NoWrap : TextWrapping.Wrap;
        tb.TextTrimming = TextTrimming.CharacterEllipsis;
        tb.MaxLines = lines;
        tb.TextAlignment = TextAlignment.Left;
        // A larger top margin pushes the text off the centerline; cap it at 2px.
        if (tb.Margin.Top > 2) tb.Margin = new(tb.Margin.Left, 2, tb.Margin.Right, tb.Margin.Bottom);
        // MaxLines hides the overflow, so the full text becomes the tooltip (unless one is
        // already set) and follows later text changes.
        if (ToolTipService.GetToolTip(tb) is not null) return;
        SetTip(tb);
        // The tooltip is tied to Text so it does not go stale when the language or value changes.
        tb.RegisterPropertyChangedCallback(TextBlock.TextProperty, (s, _) => SetTip((TextBlock)s));
    }

    /// <summary>
    /// A blank text clears the tooltip rather than showing an empty one.
    /// </summary>
    private static void SetTip(TextBlock tb) => ToolTipService.SetToolTip(tb,
        string.IsNullOrWhiteSpace(tb.Text) ? null : new TextBlock { Text = tb.Text, TextWrapping = TextWrapping.Wrap, MaxWidth = 340 });

    // A cost reads as a value, not another sentence: a small muted chip beside the
    // title. The full line stays reachable as its tooltip.
    private static void CostChip(StackPanel text, TextBlock costLine, string costKey)
    {
        var res = Application.Current.Resources;
        var chip = new Border
        {
            Background = res["SwCardHiBrush"] as Brush,
            CornerRadius = new(6),
            Padding = new(6, 1, 6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = costKey.Replace("overlay_cost_", "overlay_cost_chip_", StringComparison.Ordinal).Get(),
                FontFamily = res["SwFontSemiBold"] as FontFamily,
                FontSize = 10.5,
                Foreground = res["SwDimBrush"] as Brush,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        ToolTipService.SetToolTip(chip, costLine.Text);
        text.Children.Remove(costLine);
        // The cost line was never child 0, so after its removal the title is still first and the
        // panel still has at least one child.
        if (text.Children[0] is StackPanel { Orientation: Orientation.Horizontal } title)
        {
            title.Children.Add(chip);
            return;
        }
        // The first line is a single element: put it and the chip on one line.
        if (text.Children[0] is not FrameworkElement label) return;
        // The label is re-inserted at its old index inside a horizontal line, so it keeps its
        // position above the hints.
        var at = text.Children.IndexOf(label);
        text.Children.RemoveAt(at);
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        label.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(label);
        head.Children.Add(chip);
        text.Children.Insert(at, head);
    }
}
