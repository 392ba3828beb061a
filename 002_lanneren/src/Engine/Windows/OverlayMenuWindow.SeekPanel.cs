/*
 * Builds the overlay's Finder panel from a SeekView snapshot and sends its button clicks to
 * ProSeekRunner. PaintSeekRows rebuilds one grid per step, using SeekDeltaPair and SeekDelta for
 * the percentage comparisons and SeekGlyph for the colored icons. PaintSeekResult fills the result
 * card, the list of picks, the notes and the apply buttons, and it runs only once the phase is
 * "done". The setup handlers recompute the step count and time estimate from the same toggles that
 * SeekStart_Click later passes to ProSeekRunner. Start resets several per-run fields before it
 * paints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;

namespace lanneren.Engine.Windows;

public sealed partial class OverlayMenuWindow : AppWindowBase
{
    // The Finder rows: one grid row per step, with an icon and a text color per state.
    private void PaintSeekRows(SeekView v)
    {
        // The rows are rebuilt from scratch on every paint, so clearing first stops each call from
        // appending a second copy of every row.
        SeekRows.Children.Clear();
        // The baseline average comes from the first row with Id "base" in state 2. When no such
        // row exists it stays 0, which suppresses the baseline comparison further down.
        double baseAvg = v.Rows.FirstOrDefault(r => r.Id == "base" && r.State == 2)?.Avg ?? 0;
        for (int i = 0; i < v.Rows.Count; i++)
        {
            SeekRow row = v.Rows[i];
            Grid grid = new()
            {
                ColumnSpacing = 10,
                Padding = new Microsoft.UI.Xaml.Thickness(10, 6, 10, 6),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
            };
            // There are four columns: an 18 px icon, a star-sized title that takes the remaining
            // width, an auto-sized average, and a fixed 176 px delta column that keeps the deltas
            // aligned across rows.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(18) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(176) });
            // Only state 1 gets the translucent row highlight; every other state leaves the
            // background unset.
            if (row.State == 1) grid.Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0x1E, 0xFF, 0xFF, 0xFF));

            FrameworkElement icon = row.State switch
            {
                1 => new ProgressRing { IsActive = true, Width = 14, Height = 14 },
                2 => SeekGlyph("\uE8FB", 0xFF7BE0A0u),
                3 => SeekGlyph("\uE73E", 0x66FFFFFFu),
                _ => SeekGlyph("\uECC9", 0x44FFFFFFu),
            };
            icon.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
            grid.Children.Add(icon);

            FrameworkElement titleBlock = new TextBlock
            {
                Text = row.Title,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[row.State == 0 ? "SwDimBrush" : "SwFgBrush"],
            };
            // When a detail or limits text exists, the title moves into a vertical stack, and
            // titleBlock is reassigned so the column placement below applies to the whole stack.
            if (!string.IsNullOrWhiteSpace(row.Detail) || !string.IsNullOrWhiteSpace(row.Limits))
            {
                StackPanel stack = new() { VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center, Spacing = 1 };
                stack.Children.Add(titleBlock);
                if (!string.IsNullOrWhiteSpace(row.Detail)) stack.Children.Add(new TextBlock { Text = row.Detail, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                    Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SwDimBrush"] });
                if (!string.IsNullOrWhiteSpace(row.Limits)) stack.Children.Add(new TextBlock { Text = row.Limits, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xE2, 0xB1, 0x5A)) });
                titleBlock = stack;
            }
            Grid.SetColumn(titleBlock, 1);
            grid.Children.Add(titleBlock);

            // For state 2 the text shows the average and the 1% low rounded to whole numbers, so
            // Avg 143.6 and Low 98.2 read "144  P1 98". State 3 shows "-", and other states show
            // nothing.
            TextBlock avg = new()
            {
                FontSize = 12,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SwFgBrush"],
                Text = row.State == 2 ? $"{row.Avg:0}  P1 {row.Low:0}" : row.State == 3 ? "-" : "",
            };
            Grid.SetColumn(avg, 2);
            grid.Children.Add(avg);

            StackPanel delta = new() { Spacing = 1, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
            // The baseline row is never compared against itself, so it gets no deltas.
            if (row.State == 2 && row.Id != "base")
            {
                // A positive RefAvg on the row is used as the reference. Otherwise the loop below
                // walks back to the nearest earlier row in state 2 with a positive Avg. With rows
                // base(100), A(state 3) and B(state 2, 110), a row at index 3 with RefAvg 0
                // compares against B's 110.
                double previousAvg = row.RefAvg > 0 ? row.RefAvg : 0;
                double previousLow = row.RefAvg > 0 ? row.RefLow : 0;
                for (int p = i - 1; previousAvg <= 0 && p >= 0; p--)
                    if (v.Rows[p].State == 2 && v.Rows[p].Avg > 0) { previousAvg = v.Rows[p].Avg; previousLow = v.Rows[p].Low; break; }
                // This is 0 when there is no completed base row, which hides the low half of the
                // baseline pair.
                double baselineLow = v.Rows.FirstOrDefault(r => r.Id == "base" && r.State == 2)?.Low ?? 0;
                // The previous-step pair is skipped when the reference is within 0.05 of the
                // baseline average, so a step that follows the baseline does not show the same
                // comparison twice.
                if (previousAvg > 0 && Math.Abs(previousAvg - baseAvg) > 0.05)
                    delta.Children.Add(SeekDeltaPair(row, previousAvg, previousLow, "SwMutedBrush",
                        "seek_vs_prev_avg", "Average compared with the previous step",
                        "seek_vs_prev_low", "1% low compared with the previous step"));
                if (baseAvg > 0)
                    delta.Children.Add(SeekDeltaPair(row, baseAvg, baselineLow, "SwFgBrush",
                        "seek_vs_base_avg", "Average compared with no optimization",
                        "seek_vs_base_low", "1% low compared with no optimization"));
            }
            Grid.SetColumn(delta, 3);
            grid.Children.Add(delta);
            SeekRows.Children.Add(grid);
        }
    }

    /// <summary>
    /// Each pair uses two fixed 84 px columns. The average delta is always added, while the 1% low
    /// delta needs both lows to be positive; otherwise column 1 stays empty and the average cell
    /// keeps its position.
    /// </summary>
    private static Grid SeekDeltaPair(SeekRow row, double againstAvg, double againstLow,
        string brushKey, string avgTip, string avgFallback, string lowTip, string lowFallback)
    {
        Grid pair = new() { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right };
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(84) });
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(84) });
        TextBlock avgPart = SeekDelta(LangExtension.Get("seek_mark_avg", "avg"), row.Avg, againstAvg, brushKey, avgTip, avgFallback);
        Grid.SetColumn(avgPart, 0);
        pair.Children.Add(avgPart);
        if (againstLow > 0 && row.Low > 0)
        {
            TextBlock lowPart = SeekDelta(LangExtension.Get("seek_mark_low", "p1"), row.Low, againstLow, brushKey, lowTip, lowFallback);
            Grid.SetColumn(lowPart, 1);
            pair.Children.Add(lowPart);
        }
        return pair;
    }

    private static TextBlock SeekDelta(string mark, double value, double against, string brushKey, string tipKey, string tipFallback)
    {
        // This is the percentage change against the reference. For example, 110 against 100 gives
        // 10.0, so the text reads "avg +10.0%", and 95 against 100 gives "-5.0%" from the number
        // format itself. When the reference is 0 the delta is 0 and the text shows "+0.0%".
        double delta = against > 0 ? (value - against) / against * 100.0 : 0;
        TextBlock text = new()
        {
            Text = $"{mark} {(delta >= 0 ? "+" : "")}{delta:0.0}%",
            FontSize = 11,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[brushKey],
        };
        // The tooltip text is looked up by key, and the English fallback is used when the key has
        // no translation.
        ToolTipService.SetToolTip(text, LangExtension.Get(tipKey, tipFallback));
        return text;
    }

    /// <summary>
    /// The packed uint is split into bytes: bits 24–31 are alpha, 16–23 red, 8–15 green and the low
    /// byte blue. The font family lists two fonts so XAML can fall back to the second.
    /// </summary>
    private static FontIcon SeekGlyph(string glyph, uint argb)
    {
        FontIcon icon = new()
        {
            Glyph = glyph,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 12,
            Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(
                (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb)),
        };
        return icon;
    }

    // The finished page.
    private void PaintSeekResult(SeekView v)
    {
        // The card shows only when the phase is "done" and SuspendGate is not 1. Otherwise it
        // collapses and the method returns before touching any other element.
        bool show = v.Phase == "done" && v.SuspendGate != 1;
        SeekResultCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;

        SeekBefore.Text = v.BeforeAvg > 0 ? $"{v.BeforeAvg:0} fps" : "-";
        SeekAfter.Text = v.AfterAvg > 0 ? $"{v.AfterAvg:0} fps" : "-";
        string lowLabel = LangExtension.Get("seek_low", "1% low");
        SeekBeforeLow.Text = v.BeforeLow > 0 ? $"{lowLabel} {v.BeforeLow:0}" : "";
        SeekAfterLow.Text = v.AfterLow > 0 ? $"{lowLabel} {v.AfterLow:0}" : "";
        // Gain is the relative change from before to after, so 120 → 132 fps gives +10.0%. It is 0
        // when either value is missing, and in that case the chip is hidden below.
        double gain = v.BeforeAvg > 0 && v.AfterAvg > 0 ? (v.AfterAvg - v.BeforeAvg) / v.BeforeAvg * 100.0 : 0;
        double gainLow = v.BeforeLow > 0 && v.AfterLow > 0 ? (v.AfterLow - v.BeforeLow) / v.BeforeLow * 100.0 : 0;
        string avgMark = LangExtension.Get("seek_mark_avg", "avg");
        string lowMark = LangExtension.Get("seek_mark_low", "p1");
        SeekGain.Text = $"{avgMark} {(gain >= 0 ? "+" : "")}{gain:0.0}%";
        SeekGainLow.Text = $"{lowMark} {(gainLow >= 0 ? "+" : "")}{gainLow:0.0}%";
        SeekGain.Foreground = new SolidColorBrush(gain >= 0 ? Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x7B, 0xE0, 0xA0) : Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xFF, 0x8A, 0x8A));
        SeekGainLow.Foreground = new SolidColorBrush(gainLow >= 0 ? Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x7B, 0xE0, 0xA0) : Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xFF, 0x8A, 0x8A));
        SeekGainLow.Visibility = v.BeforeLow > 0 && v.AfterLow > 0 ? Visibility.Visible : Visibility.Collapsed;
        bool good = gain >= 0;
        SeekGainChip.Background = new SolidColorBrush(good ? Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x1A, 0x3A, 0x26) : Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x3A, 0x1A, 0x1A));
        SeekGainChip.Visibility = v.BeforeAvg > 0 && v.AfterAvg > 0 ? Visibility.Visible : Visibility.Collapsed;

        SeekPicks.Children.Clear();
        // Each entry pairs a title with detail text. The plan entry has no detail, and pick gains
        // are fractions scaled to percent, so 0.043 shows as "+4.3%".
        List<(string, string)> lines = new();
        if (v.PlanWins) lines.Add((LangExtension.Get("seek_pick_plan", "Basic power plan on"), ""));
        foreach (var pick in v.Picks) lines.Add((pick.Title, $"+{pick.Gain * 100:0.0}%"));
        // With no entries, a single message replaces the list and the loop below adds nothing.
        if (lines.Count == 0)
            SeekPicks.Children.Add(new TextBlock { Text = LangExtension.Get("seek_pick_none", "Your current settings are already the best. Nothing to change."),
                FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SwMutedBrush"] });
        foreach (var pickLine in lines)
        {
            string text = pickLine.Item1;
            string detail = pickLine.Item2;
            // Each pick line has an auto-sized check icon, a star-sized wrapping title and an
            // auto-sized gain column.
            Grid line = new() { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
            FontIcon check = SeekGlyph("\uE8FB", 0xFF7BE0A0u);
            check.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
            line.Children.Add(check);
            TextBlock t = new() { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SwFgBrush"] };
            Grid.SetColumn(t, 1);
            line.Children.Add(t);
            TextBlock d = new() { Text = detail, FontSize = 12, Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x7B, 0xE0, 0xA0)) };
            Grid.SetColumn(d, 2);
            line.Children.Add(d);
            SeekPicks.Children.Add(line);
        }

        List<string> notes = new();
        // Limit labels are counted across all rows by splitting on commas and trimming, using an
        // ordinal comparison, so labels that differ only in case count separately.
        var limitsSeen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (SeekRow limitsRow in v.Rows)
        {
            if (string.IsNullOrWhiteSpace(limitsRow.Limits)) continue;
            foreach (string label in limitsRow.Limits.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                limitsSeen.TryGetValue(label, out int seen);
                limitsSeen[label] = seen + 1;
            }
        }
        if (limitsSeen.Count > 0)
        {
            // Only the four most frequent labels are named in the note.
            string fps = string.Join(", ", limitsSeen.OrderByDescending(pair => pair.Value).Take(4).Select(pair => pair.Key));
            notes.Add(string.Format(LangExtension.Get("seek_limits_seen", "Limits noticed during the test: {0}"), fps));
        }
        if (!v.ProTested) notes.Add(LangExtension.Get("seek_note_nopro", "PRO did not enter a session on this game, so PRO options were not measured."));
        notes.Add(LangExtension.Get("seek_report_auto", "The report is saved on its own in the test history."));
        notes.Add(LangExtension.Get("seek_note_mmcss", "MMCSS and the other Basic options (services, memory compression, flip mode) only take effect after a game or PC restart, so they are not measured live."));
        // The notes are joined with spaces into a single text block; the last two notes are always
        // present.
        SeekNotes.Text = string.Join(" ", notes);

        // PRO-profile saving is offered when any pick belongs to a PRO group or the "suspend"
        // group. The Basic options are offered when the plan wins or a pick is in "svc" or "sys",
        // and that also switches both profile buttons to their "+ Basic options" labels.
        bool canApplyGame = v.Picks.Any(p => ProSeekRunner.IsProGroup(p.Group) || p.Group == "suspend");
        bool canApplyBasic = v.PlanWins || v.Picks.Any(p => p.Group is "svc" or "sys");
        SeekApplyProfileBtn.Content = canApplyBasic
            ? LangExtension.Get("seek_apply_profile_plan", "Save in current PRO profile + Basic options")
            : LangExtension.Get("seek_apply_profile", "Save in current PRO profile");
        SeekApplyNewBtn.Content = canApplyBasic
            ? LangExtension.Get("seek_apply_new_plan", "New PRO profile for this game + Basic options")
            : LangExtension.Get("seek_apply_new", "New PRO profile for this game");
        SeekApplyProfileBtn.Visibility = canApplyGame ? Visibility.Visible : Visibility.Collapsed;
        SeekApplyNewBtn.Visibility = canApplyGame ? Visibility.Visible : Visibility.Collapsed;
        SeekApplyBasicBtn.Visibility = canApplyBasic ? Visibility.Visible : Visibility.Collapsed;
        bool hasApplied = !string.IsNullOrEmpty(v.Applied);
        // The apply box hides once something has been applied, or when no button would be visible;
        // the applied text is then shown on its own.
        SeekApplyBox.Visibility = hasApplied || (!canApplyGame && !canApplyBasic) ? Visibility.Collapsed : Visibility.Visible;
        SeekApplied.Text = v.Applied;
        SeekApplied.Visibility = hasApplied ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Any failure while reading the foreground window counts as not being in the foreground.
    /// </summary>
    private bool IsForeground()
    {
        try { return OwnsHwnd(GetForegroundWindow()); }
        catch { return false; }
    }

    private void SeekStart_Click(object sender, RoutedEventArgs e)
    {
        // Without PRO catalog access the click does nothing. If the current Application is not
        // App, the check is skipped.
        if (Application.Current is App app && !app.HasProCatalogAccess()) return;
        try
        {
            // The slider seconds and nine toggles are passed by position, so their order must
            // match UseSetup's parameters.
            ProSeekRunner.UseSetup((int)SeekSecSlider.Value,
                SeekOptPlan.IsChecked == true, SeekOptSvc.IsChecked == true, SeekOptPro.IsChecked == true,
                SeekOptPrio.IsChecked == true, SeekOptTimer.IsChecked == true, SeekOptFocus.IsChecked == true,
                SeekOptCores.IsChecked == true, SeekOptShell.IsChecked == true, SeekOptSuspend.IsChecked == true);
            // These fixed flags match the last four arguments that PaintSeekSetup passes to
            // CountSteps, so the setup estimate counts the same steps that run.
            ProSeekRunner.UseExtras(true, true, true, false);
            // An open suspend window is closed before the run, and any error from closing it is
            // ignored.
            try { _suspendWindow?.Close(); } catch { }
            ProSeekRunner.Start();
            OverlayHudService.PrepareSeekRun();
            // These per-run fields are reset before the first PaintSeek of the new run, so values
            // left over from an earlier run are not reused.
            _seekVersion = -1;
            _seekBrought = -2;
            _suspendPrompted = false;
            _seekSetupBrought = false;
            _seekFocusHanded = false;
            PaintSeek();
        }
        catch (Exception ex)
        {
            SeekResult.Text = string.Format(LangExtension.Get("seek_error", "Finder stopped: {0}"), ex.Message);
            SeekResult.Visibility = Visibility.Visible;
        }
    }

    private void SeekStop_Click(object sender, RoutedEventArgs e) => ProSeekRunner.Stop();

    // The setup page's numbers follow the sliders and toggles immediately, before Start.
    private void SeekSec_Changed(object sender, RangeBaseValueChangedEventArgs e) => PaintSeekSetup();

    private void SeekOpt_Click(object sender, RoutedEventArgs e) => PaintSeekSetup();

    private void PaintSeekSetup()
    {
        // The value-changed and click handlers can fire before these named elements exist, so the
        // method returns while any of them is still null.
        if (SeekSecLabel == null || SeekTotal == null || SeekProOpts == null) return;
        int dwell = (int)SeekSecSlider.Value;
        SeekSecLabel.Text = dwell + " s";
        bool pro = SeekOptPro.IsChecked == true;
        // When the PRO toggle is off, its sub-options are dimmed and stop receiving input, and
        // they are still passed along as the "pro" argument.
        SeekProOpts.Opacity = pro ? 1 : 0.4;
        SeekProOpts.IsHitTestVisible = pro;
        // The suspend toggle is not counted here because the suspend list runs as a separate test,
        // which the extra text below mentions.
        int groups = ProSeekRunner.CountSteps(SeekOptPlan.IsChecked == true, SeekOptSvc.IsChecked == true,
            pro, SeekOptPrio.IsChecked == true, SeekOptTimer.IsChecked == true, SeekOptFocus.IsChecked == true,
            SeekOptCores.IsChecked == true, SeekOptShell.IsChecked == true, true, true, true, false);
        // Each step is estimated at the dwell time plus 10 s, rounded up to whole minutes. For
        // example, 12 steps with a 30 s dwell give 12 × 40 = 480 s, which is 8 min.
        int minutes = (int)Math.Ceiling(groups * (dwell + 10) / 60.0);
        SeekTotal.Text = string.Format(LangExtension.Get("seek_setup_total", "About {0} steps, around {1} min."), groups, minutes);
        if (SeekOptSuspend.IsChecked == true)
            SeekTotal.Text += "  " + LangExtension.Get("seek_setup_suspend_extra", "The suspend list is a separate test after that.");
    }

    private void SeekApply_Click(object sender, RoutedEventArgs e)
    {
        // The apply mode comes from the button's Tag, so a sender without a string Tag does
        // nothing.
        if (sender is FrameworkElement fe && fe.Tag is string mode) ProSeekRunner.Apply(mode);
    }
    private void SeekDiscard_Click(object sender, RoutedEventArgs e) => ProSeekRunner.Discard();
    private void SeekSuspend_Click(object sender, RoutedEventArgs e) => OpenSuspendList();
}
