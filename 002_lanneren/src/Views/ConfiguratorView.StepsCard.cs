/*
 * Builds the card that lists every what-if step of a seek run with its outcome, split into basic,
 * services, pro and final sections in run order. StepsCard classifies the rows of a SeekView once,
 * then for each non-empty group adds a header and one StepRow per step. StepRow lays out a
 * four-column row: an icon, the title with reasons and warnings, the measured FPS, and either a
 * text verdict or two MiniBar delta bars. When not live, the list sits collapsed under a toggle
 * button whose click flips its visibility.
 */
using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using lanneren.Services;
using Microsoft.UI.Xaml.Media;
using lanneren.Engine.Windows;
using System;
using System.Linq;
namespace lanneren.Views;

public sealed partial class ConfiguratorView
{
    /// <summary>The full what-if list with the findings per step, grouped in run order.
    /// Live: the list is always shown; otherwise it stays collapsed behind a toggle.</summary>
    Border StepsCard(SeekView v, bool live)
    {
        var card = Card();
        var body = new StackPanel { Spacing = 8 };
        // Classify turns the view's rows into StepInfo items that carry a kind, a reason and
        // deltas. Everything below reads from this list, except the toggle label, which counts
        // v.Rows directly.
        var info = Classify(v, live);
        // Created before the branch so the toggle's click handler can capture it. The groups are
        // filled in afterwards.
        var sect = new StackPanel { Spacing = 14 };     // shared body of the steps list — live (always visible) and collapsed alike
        if (live) body.Children.Add(new TextBlock { Text = T("cfg_steps_title"), Style = (Style)Resources["CfgTitle"] });
        else
        {
            var tog = new Button { Style = Res<Style>("SwGhostButton"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12, 6, 12, 6), MinHeight = 36 };
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            left.Children.Add(new TextBlock { Text = Tf("cfg_out_all_steps", v.Rows.Count), FontFamily = Res<FontFamily>("SwFontSemiBold"), FontSize = 13.5, Foreground = Res<Brush>("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center });
            left.Children.Add(new TextBlock { Text = T("cfg_out_all_hint"), FontSize = 12, Foreground = Res<Brush>("SwDimBrush"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            grid.Children.Add(left);
            var chev = new FontIcon { Glyph = "\uE70D", FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(chev, 1); grid.Children.Add(chev);
            tog.Content = grid;
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(tog, "CfgStepsToggle");
            // The automation name reuses the visible step-count label, so assistive tools announce
            // the same text.
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(tog, Tf("cfg_out_all_steps", v.Rows.Count));
            // The top margin only applies in the collapsed mode, where it separates the opened
            // list from the toggle button.
            sect.Visibility = Visibility.Collapsed; sect.Margin = new Thickness(0, 6, 0, 0);
            // The handler keeps no state of its own. It reads the section's current visibility on
            // each click and swaps the chevron between its two glyphs to match.
            tog.Click += (_, _) => { var open = sect.Visibility != Visibility.Visible; sect.Visibility = open ? Visibility.Visible : Visibility.Collapsed; chev.Glyph = open ? "\uE70E" : "\uE70D"; };
            body.Children.Add(tog);
        }
        // groups in run order; every group starts with a title + (when skipped) why — the user sees WHAT was skipped and WHY
        foreach (var (key, list) in new (string, System.Collections.Generic.List<StepInfo>)[] {
            ("cfg_out_grp_basic", info.Where(i => i.Row.Group is "base" or "basic" or "sys").ToList()),
            ("cfg_out_grp_svc", info.Where(i => i.Row.Group == "svc").ToList()),
            ("cfg_out_grp_pro", info.Where(i => IsProRow(i.Row)).ToList()),
            ("cfg_out_grp_final", info.Where(i => i.Row.Id == "final").ToList()) })
        {
            // An empty group gets no header at all. A row whose group matches none of the four
            // filters does not appear anywhere in the card.
            if (list.Count == 0) continue;
            var secPanel = new StackPanel { Spacing = 4 };
            // A group-level reason exists only when every step is Skipped and all share one Why.
            // For example, three skipped rows with the same reason give one header line. If one
            // row was kept or the reasons differ, why is "" and each row shows its own reason
            // instead.
            var why = (list.All(i => i.Kind == StepKind.Skipped) && list.Select(i => i.Why).Distinct().Count() == 1) ? list[0].Why : "";
            var hdr = new StackPanel { Spacing = 1, Margin = new Thickness(0, 0, 0, 2) };
            hdr.Children.Add(new TextBlock { Text = T(key).ToUpper(Cul), FontSize = 11, CharacterSpacing = 60, FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwDimBrush") });
            // At most one note goes under a header. A shared skip reason wins, then the services
            // reference note, then the pro note.
            if (why.Length > 0) hdr.Children.Add(new TextBlock { Text = Tf("cfg_out_grp_skipped", LowerFirst(why)), FontSize = 12, Foreground = Res<Brush>("SwWarnBrush"), TextWrapping = TextWrapping.Wrap });
            else if (key == "cfg_out_grp_svc" && list.Any(i => i.Kind == StepKind.Reference)) hdr.Children.Add(new TextBlock { Text = T("cfg_out_svc_ref_note"), FontSize = 12, Foreground = Res<Brush>("SwDimBrush"), TextWrapping = TextWrapping.Wrap });   // reference note for the services group
            else if (key == "cfg_out_grp_pro" && list.Any(i => i.Row.RefAvg > 0))                                                                                                                                                        // Pro views: reference note with the gain threshold
                hdr.Children.Add(new TextBlock { Text = Tf("cfg_out_pro_ref_note", 0.4.ToString("0.0", Cul)), FontSize = 12, Foreground = Res<Brush>("SwDimBrush"), TextWrapping = TextWrapping.Wrap });
            secPanel.Children.Add(hdr);
            // showWhy is false when the header already shows the shared reason, so the rows don't
            // repeat it.
            foreach (var it in list) secPanel.Children.Add(StepRow(it, why.Length == 0));
            sect.Children.Add(secPanel);
        }
        // Added after the toggle, so the list always opens beneath the button.
        body.Children.Add(sect);
        card.Child = body; return card;
    }

    /// <summary>
    /// Builds one step row on a fixed grid: a 20px icon column, a flexible title column, a 130px
    /// measured column and a 200px verdict column. The fixed widths keep the columns aligned across
    /// all rows of the card.
    /// </summary>
    static FrameworkElement StepRow(StepInfo i, bool showWhy)
    {
        var row = i.Row;
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        const string ICO_CHECK = "M5,12.5 L10,17 L19,7.5";                       // ✓
        // Chooses the path data and brush by kind. Base, Final and Kept share the accented check,
        // Measured gets a muted check, and any other kind (such as Same or Reference) falls to a
        // dim check.
        var (glyph, brushKey) = i.Kind switch
        {
            StepKind.Measuring => ("M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2", "SwAccBrush"),   // gauge: speedometer measuring
            StepKind.Skipped => ("M7,11 V8 A5,5 0 0 1 17,8 V11 M6,11 H18 V20 H6 Z", "SwDimBrush"),                            // padlock closed — skipped, a lock
            StepKind.Base or StepKind.Final or StepKind.Kept => (ICO_CHECK, "SwAccBrush"),
            StepKind.Reverted => ("M9,14 L4,9 L9,4 M4,9 H14 A6,6 0 0 1 14,21 H11", "SwDimBrush"),
            StepKind.Measured => (ICO_CHECK, "SwMutedBrush"),
            _ => (ICO_CHECK, "SwDimBrush"),
        };
        var ico = Icon(glyph, 13, i.Kind == StepKind.Measuring ? "SwLineBrush" : brushKey, 1.8);   // the "currently measuring" icon uses the line brush
        ico.VerticalAlignment = VerticalAlignment.Top; ico.Margin = new Thickness(0, 2, 0, 0);
        grid.Children.Add(ico);
        var left = new StackPanel { Spacing = 0 };
        left.Children.Add(new TextBlock { Text = row.Title, FontSize = 12.5, Foreground = Res<Brush>(i.Kind is StepKind.Measuring or StepKind.Skipped ? "SwDimBrush" : "SwFgBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
        // The step's own reason shows only when the group did not state it and the step is not a
        // Reference row.
        if (showWhy && i.Why.Length > 0 && i.Kind != StepKind.Reference) left.Children.Add(new TextBlock { Text = LowerFirst(i.Why), FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush"), TextWrapping = TextWrapping.Wrap });
        // Check works as a pass/fail flag and needs a non-empty CheckWhy. A value of 1 gives a
        // muted pass mark, any other positive value gives a warned fail mark, and zero or less
        // adds nothing.
        if (row.Check > 0 && row.CheckWhy.Length > 0) left.Children.Add(new TextBlock { Text = (row.Check == 1 ? "✓ " : "✗ ") + row.CheckWhy, FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Res<Brush>(row.Check == 1 ? "SwMutedBrush" : "SwWarnBrush") });
        if (row.Warn.Length > 0) left.Children.Add(new TextBlock { Text = "⚠ " + row.Warn, FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Res<Brush>("SwWarnBrush") });
        // A CoreGame of 0 means no mask is drawn, even for a core step.
        if (row.Group == "cores" && row.CoreGame != 0)                                   // core step: show the game/background core masks
        {
            var cm = ConfigRunWindow.CoreMap(row.CoreGame, row.CoreBg, 13); cm.Margin = new Thickness(0, 4, 0, 2); left.Children.Add(cm);
        }
        // Detail is reachable only as a tooltip on the title column, never as visible text.
        if (row.Detail.Length > 0) ToolTipService.SetToolTip(left, row.Detail);
        Grid.SetColumn(left, 1); grid.Children.Add(left);
        // Avg / 1%-low once measured — its own column
        string measured = row.State == 2 ? row.Avg.ToString("0", Cul) + " FPS · " + row.Low.ToString("0", Cul) : row.State == 1 ? T("cfg_measuring") : "";
        // State 2 shows the average and the 1% low rounded to whole numbers, so 143.6 and 98.2
        // become "144 FPS · 98". State 1 shows the measuring text. Any other state leaves the text
        // empty, but the column keeps its width.
        var avgTb = new TextBlock { Text = measured, FontSize = 12, Foreground = Res<Brush>("SwMutedBrush"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0) };
        Grid.SetColumn(avgTb, 2); grid.Children.Add(avgTb);
        // mainText is only shown when the delta bars are not drawn.
        var mainText = i.Kind switch { StepKind.Base => T("cfg_out_v_base"), StepKind.Measured or StepKind.Final => Pct(i.DAvg), StepKind.Kept => Gain(i) + " · " + T("cfg_kept"), StepKind.Reverted => Pct(i.DAvg) + " · " + T("cfg_reverted"), StepKind.Same => T("cfg_out_same"), StepKind.Reference => T(IsProRow(row) || row.Group == "sys" ? "cfg_out_v_current" : "cfg_out_v_reference"), StepKind.Skipped => T("cfg_skipped"), _ => "" };
        var accented = i.Kind is StepKind.Kept or StepKind.Final;
        var decided = i.Kind is StepKind.Measured or StepKind.Kept or StepKind.Final or StepKind.Reverted;   // the delta has been measured → show a Δ-bar
        FrameworkElement headroomCell;
        // Bars need both a decided kind and a finished measurement (State 2). A decided kind in
        // any other state falls back to the text verdict.
        if (decided && row.State == 2)
        {
            var p = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
            // The average bar reaches full length at a delta of 8 and turns warned below -1.5. The
            // low bar below uses 20 and -3. Only accented (Kept or Final) rows with a gain get the
            // accent colour.
            p.Children.Add(MiniBar(T("cfg_bar_avg"), i.DAvg, accented && i.DAvg > 0, i.DAvg < -1.5, 8));
            p.Children.Add(MiniBar(T("cfg_bar_low"), i.DLow, accented && i.DLow > 0, i.DLow < -3, 20));
            // The bars replace mainText, which would carry the kept/reverted word, so that word is
            // added back under them.
            if (i.Kind is StepKind.Kept or StepKind.Reverted) p.Children.Add(new TextBlock { Text = T(i.Kind == StepKind.Kept ? "cfg_kept" : "cfg_reverted"), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right, Foreground = Res<Brush>(accented ? "SwAccBrush" : "SwDimBrush"), FontFamily = Res<FontFamily>(accented ? "SwFontSemiBold" : "SwFont") });
            headroomCell = p;
        }
        else headroomCell = new TextBlock { Text = mainText, FontSize = 12, Foreground = Res<Brush>(accented ? "SwAccBrush" : "SwDimBrush"), FontFamily = Res<FontFamily>(accented ? "SwFontSemiBold" : "SwFont"), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 1, 0, 0) };
        Grid.SetColumn(headroomCell, 3); grid.Children.Add(headroomCell);
        return grid;
    }

    /// <summary>Compact two-sided bar: label | bar around a center line
    /// (right = grown, left = lost) | number. Only for decided rows.</summary>
    static Grid MiniBar(string label, double d, bool up, bool down, double range)
    {
        // The columns are label 34, bar 96 and number 52. The 96px bar puts its centre line at 48.
        var g = new Grid { ColumnSpacing = 6 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        g.Children.Add(new TextBlock { Text = label, FontSize = 10.5, Foreground = Res<Brush>("SwDimBrush"), VerticalAlignment = VerticalAlignment.Center });
        var barHost = new Grid { Height = 8, VerticalAlignment = VerticalAlignment.Center };
        barHost.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Background = Res<Brush>("SwRowBrush"), CornerRadius = new CornerRadius(4) });
        // The length scales with |d| / range, capped at 1, so it never exceeds half the bar. For
        // example, d=4 with range 8 gives 24px, and d=-12 with range 8 is capped at 48px.
        var half = 48 * Math.Min(1, Math.Abs(d) / range);   // relative length: full at the given range
        // A gain starts at the centre and grows right. A loss starts at 48 - half, so it ends
        // exactly at the centre. The minimum width of 2 keeps a sliver visible at zero. up takes
        // precedence over down for the colour.
        barHost.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle { Width = Math.Max(2, half), Height = 8, RadiusX = 3, RadiusY = 3, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(d >= 0 ? 48 : 48 - half, 0, 0, 0), Fill = Res<Brush>(up ? "SwAccBrush" : down ? "SwWarnBrush" : "SwDimBrush") });
        // The centre tick is 12 tall against the 8-high track, so it stands out above and below
        // the bar.
        barHost.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 2, Height = 12, Fill = Res<Brush>("SwMutedBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(barHost, 1); g.Children.Add(barHost);
        // The number uses the same up/down colour rule as the bar, with semibold text only for an
        // accented gain.
        var num = new TextBlock { Text = Pct(d), FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, FontFamily = Res<FontFamily>(up ? "SwFontSemiBold" : "SwFont"), Foreground = Res<Brush>(up ? "SwAccBrush" : down ? "SwWarnBrush" : "SwDimBrush") };
        Grid.SetColumn(num, 2); g.Children.Add(num);
        return g;
    }
}
