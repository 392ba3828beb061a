/*
 * Fills the benchmark result card from whatever BenchController last recorded: a history row, an
 * error or an Arena run. FillResult resets the card's panels and shared text, then picks one
 * filler by what exists. A history row of kind "bench" goes to FillBench, and a row of any other
 * kind goes to FillStress. An Arena run is drawn only when there is no row, and the error text is
 * drawn only when there is neither. Every filler writes into the same named elements, so each
 * starts from the cleared state FillResult leaves behind. FillBench also compares the row against
 * BenchVault and shows a ranking line.
 */
using lanneren.Core;
using lanneren.Services.Bench;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System.Collections.Generic;
using System.Linq;
using Windows.System;

namespace lanneren.Views;

public sealed partial class BenchmarkView : UserControl
{
    /// <summary>Draws the result card for the last bench, stress or Arena run; hidden while a run is in flight.</summary>
    private void FillResult()
    {
        StopButton.IsEnabled = true;
        // The settings box above the card and the trust block are one history row's: only a row's
        // card sets them again below, so a run in flight, an error, an Arena run or a closed card
        // does not keep the previous row's.
        ResultSettings.Visibility = ResultUntrusted.Visibility = Visibility.Collapsed;
        BenchHistoryRow? last = BenchController.LastResult;
        string? error = BenchController.LastError;
        BenchController.ArenaRun? arena = BenchController.LastArena;
        // && binds tighter than ||, so this reads as "nothing recorded at all, or a run still
        // going". While running, the card hides even if an older result exists.
        if (last is null && error is null && arena is null || BenchController.Running)
        {
            ResultCard.Visibility = Visibility.Collapsed;
            return;
        }
        ResultCard.Visibility = Visibility.Visible;
        // Each filler only appends tiles, columns and lines, so leftovers from the previous draw
        // are removed here first.
        ResultParts.Children.Clear(); ResultParts.ColumnDefinitions.Clear();
        ResultSide.Children.Clear();
        ResultLines.Children.Clear(); ResultErrors.Children.Clear();
        ResultHints.Visibility = Visibility.Collapsed; ResultCompare.Visibility = Visibility.Collapsed;
        ResultRankRow.Visibility = Visibility.Collapsed;
        ResultFoot.Text = "";

        Brush fg = Res<Brush>("SwFgBrush");
        Brush red = Res<Brush>("SwBannerDangerBrush");

        // If both a row and an Arena run exist, the row wins and the Arena run is not shown.
        if (last is null && arena is not null) { FillArena(arena, fg); return; }

        // Reaching here with no row means arena is null too, so by the check above error is not
        // null.
        if (last is null)
        {
            RepeatButton.Visibility = HowButton.Visibility = Visibility.Collapsed;     // repeat the settings, not the error; no HOW without arithmetic
            ResultCaption.Text = T("result_error_caption");
            ResultLabel.Text = "";
            ResultBig.Text = T("result_error");
            ResultBig.Foreground = red;
            ResultSub.Text = ErrorText(error);
            AddLog();
            return;
        }

        RepeatButton.Visibility = Visibility.Visible;
        ResultUntrusted.Visibility = last.Untrusted.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The text key is built from the row's Untrusted code: code X looks up
        // "bench_untrusted_X", with the generic text passed alongside it.
        ResultUntrustedText.Text = last.Untrusted.Length > 0 ? LangExtension.Get("bench_untrusted_" + last.Untrusted, T("untrusted_other")) : "";
        FillSettings(last);
        string when = last.AtUtc.ToLocalTime().ToString("g", Cul);

        // Only Kind "bench" gets the scored layout; any other kind is drawn as a stress verdict.
        if (last.Kind == "bench") { FillBench(last, when, fg); return; }
        FillStress(last, when, fg, red);
    }

    private void FillBench(BenchHistoryRow row, string when, Brush fg)
    {
        HowButton.Visibility = Visibility.Visible;
        ResultCaption.Text = ModeName(row.Mode) + "  ·  " + when
            + (row.Suite.Length > 0 ? "  ·  " + Tf("suite", row.Suite) : "")
            + (row.Pro ? "  ·  " + T("pro_badge") : "");
        ResultBig.Foreground = fg;

        bool stopped = !string.IsNullOrEmpty(row.Stopped);
        // Three outcomes: an overall score with side figures; else a single category score if the
        // run was not stopped and PartScore finds one; else a text instead of a number.
        if (row.Overall is int overall)
        {
            ResultLabel.Text = T("overall").ToUpper(Cul);
            ResultBig.Text = Pts(overall);
            AddSide(T("gaming"), row.Gaming);
            if (row.Esport is not null) AddSide(T("esport"), row.Esport);
            if (row.Aaa is not null) AddSide(T("aaa"), row.Aaa);
            AddSide(T("tasks"), row.Tasks);
        }
        else if (!stopped && PartScore(row) is { } p)
        {
            ResultLabel.Text = p.Cat.ToUpper(Cul);
            ResultBig.Text = Pts(p.Score);
        }
        else
        {
            ResultLabel.Text = "";
            ResultBig.Text = stopped ? T("result_stopped") : T("result_parts_only");
        }

        List<string> subs = [];
        if (stopped) subs.Add(T("result_stopped_sub"));
        foreach (string l in row.Lines.Where(l => l.StartsWith("weakest:", System.StringComparison.Ordinal))) subs.Add(LineText(l));
        // Throttle lines whose LineText is empty are dropped here and do not count as throttling.
        List<string> throttles = row.Lines.Where(l => l.StartsWith("throttle:", System.StringComparison.Ordinal)).Select(LineText).Where(t => t.Length > 0).ToList();
        subs.AddRange(throttles);
        // The "no throttle" note needs all three conditions: no throttle line produced text, no
        // literal "throttle:no_data" line, and the run was not stopped.
        if (throttles.Count == 0 && !row.Lines.Contains("throttle:no_data") && !stopped) subs.Add(T("no_throttle"));
        if (row.Overall is null && !stopped) subs.Add(T("result_parts_sub"));
        ResultSub.Text = string.Join(" ", subs);

        FillCompare(row);
        // The vault's row with the same Id is preferred for ranking and upload state; if the vault
        // has none, the row passed in is used.
        BenchHistoryRow rank = BenchVault.All().FirstOrDefault(r => r.Id == row.Id) ?? row;
        string rankLine = RankLine(rank);
        ResultRank.Text = rankLine;
        ResultRankRow.Visibility = rankLine.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ResultRankSend.Tag = rank.Id;
        // Manual sending is offered only for rows whose Upload is "manual" and only while logged
        // in.
        ResultRankSend.Visibility = rank.Upload == "manual" && BenchRanking.LoggedIn ? Visibility.Visible : Visibility.Collapsed;

        // One star column per part, so tiles share the width equally; four parts give each a
        // quarter.
        int cols = row.Parts.Count;
        for (int i = 0; i < cols; i++) ResultParts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < cols; i++)
        {
            Border tile = PartTile(row.Parts[i], fg);
            Grid.SetColumn(tile, i);
            ResultParts.Children.Add(tile);
        }
        // l[5..] drops the five characters of "hint:".
        foreach (string l in row.Lines.Where(l => l.StartsWith("hint:", System.StringComparison.Ordinal))) AddHint(l[5..]);
        // ResultLines was cleared in FillResult, so its count here reflects only this row.
        ResultHints.Visibility = ResultLines.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ResultFoot.Text = (row.Provisional ? T("provisional") + " " : "") + T("measure_only");
    }

    /// <summary>The Arena verdict: averages over the recorded loops, one tile per figure and one line per loop.</summary>
    private void FillArena(BenchController.ArenaRun run, Brush fg)
    {
        RepeatButton.Visibility = Visibility.Visible;
        HowButton.Visibility = Visibility.Collapsed;                 // no formula behind a survival time

        IReadOnlyList<BenchLoop> loops = run.Loops;
        // Average, Min and Max throw on an empty sequence, so this needs at least one recorded
        // loop.
        double avg = loops.Average(l => l.Avg), low1 = loops.Average(l => l.Low1), p99 = loops.Average(l => l.P99);
        double avgMin = loops.Min(l => l.Avg), avgMax = loops.Max(l => l.Avg);

        ResultCaption.Text = ModeName(run.Mode) + "  ·  " + run.AtUtc.ToLocalTime().ToString("g", Cul)
            + "  ·  " + (run.Minutes is int m ? m.ToString("0", Cul) + " min" : T("arena_until_stop"));
        ResultLabel.Text = T("arena_result_label").ToUpper(Cul);
        ResultBig.Text = avg.ToString("0", Cul) + " FPS";
        ResultBig.Foreground = fg;
        // Spread example: loop averages of 100 and 110 FPS give (110 / 100 − 1) × 100 = 10.0. A
        // minimum of 0 shows 0 to avoid dividing by zero. A single loop uses its own text with no
        // spread.
        ResultSub.Text = loops.Count > 1
            ? Tf("arena_result_sub", loops.Count, (avgMin > 0 ? (avgMax / avgMin - 1) * 100 : 0).ToString("0.0", Cul))
            : T("arena_result_sub1");

        (string label, string value)[] clusters =
        [
            (T("arena_low1"), low1.ToString("0", Cul) + " FPS"),
            (T("arena_p99"), p99.ToString("0.00", Cul) + " ms"),
            (T("arena_loops"), loops.Count.ToString(Cul)),
        ];
        // Three equal star columns, one per figure.
        for (int c = 0; c < clusters.Length; c++) ResultParts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int c = 0; c < clusters.Length; c++)
        {
            var col = new StackPanel { Spacing = 2 };
            col.Children.Add(new TextBlock { Text = clusters[c].label, FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush") });
            col.Children.Add(new TextBlock { Text = clusters[c].value, FontSize = 22, FontFamily = Res<FontFamily>("SwFontBold"), Foreground = fg });
            var tile = new Border { Background = Res<Brush>("SwRowBrush"), BorderBrush = Res<Brush>("SwTileBorderBrush"), BorderThickness = new Thickness(1), CornerRadius = Res<CornerRadius>("SwRadiusS"), Padding = new Thickness(12, 9, 12, 10), Child = col };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(tile, clusters[c].label + ", " + clusters[c].value);
            Grid.SetColumn(tile, c);
            ResultParts.Children.Add(tile);
        }

        // Per-loop lines go to the ResultErrors panel, one text block per loop in list order.
        foreach (BenchLoop l in loops) ResultErrors.Children.Add(new TextBlock
        {
            Text = Tf("arena_loop_line", l.N, l.Avg.ToString("0", Cul), l.Low1.ToString("0", Cul), l.P99.ToString("0.00", Cul)),
            FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = fg,
        });
        ResultFoot.Text = T("arena_foot");
    }

    private void FillStress(BenchHistoryRow row, string when, Brush fg, Brush red)
    {
        HowButton.Visibility = Visibility.Collapsed;                 // a pass/fail verdict has no formula
        ResultCaption.Text = ModeName(row.Mode) + ProfileLabel(row) + "  ·  " + when + "  ·  " + (row.Minutes > 0 ? row.Minutes.ToString("0", Cul) + " min" : T("unlimited"));
        ResultLabel.Text = T("stress_title").ToUpper(Cul);
        // Only "pass" and "fail" are matched; any other verdict, empty included, is shown as
        // stopped.
        var (verdict, brush) = row.Verdict switch
        {
            "pass" => (T("verdict_pass"), Res<Brush>("SwAccBrush")),
            "fail" => (T("verdict_fail"), red),
            _ => (T("verdict_stopped"), Res<Brush>("SwWarnBrush")),
        };
        ResultBig.Text = verdict;
        ResultBig.Foreground = brush;
        // An error count wins over the verdict. With zero errors, "pass" gets its own line, and
        // every other verdict gets the stopped line.
        ResultSub.Text = row.Errors > 0 ? Tf("run_errors", row.Errors.ToString("N0", Cul)) : row.Verdict == "pass" ? T("verdict_pass_sub") : T("verdict_stopped_sub");
        foreach (string l in row.Lines)
            ResultLines.Children.Add(new TextBlock { Text = l, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = fg });
        ResultHints.Visibility = Visibility.Collapsed;
        // The blocks are built in ResultLines and then moved to ResultErrors, which leaves
        // ResultLines empty. The snapshot and Clear come first because a XAML element cannot be
        // added to a second panel while it still has a parent.
        if (ResultLines.Children.Count > 0)
        {
            var hw = ResultLines.Children.ToList();
            ResultLines.Children.Clear();
            foreach (UIElement e in hw) ResultErrors.Children.Add(e);
        }
        foreach (string l in row.ErrorLines) AddError(l);
        ResultFoot.Text = T("stress_foot");
    }

    /// <summary>
    /// A direct cast, so the resource under key must exist as exactly type T.
    /// </summary>
    private static T Res<T>(string key) => (T)Application.Current.Resources[key];

    /// <summary>
    /// N0 adds culture group separators, and the no-break space keeps the number and its unit on
    /// one line when text wraps.
    /// </summary>
    private string Pts(int v) => v.ToString("N0", Cul) + "\u00A0" + T("pts");

    private void AddSide(string label, int? value)
    {
        // A null figure adds nothing, so a missing Gaming or Tasks value leaves no empty column.
        if (value is null) return;
        var col = new StackPanel { Spacing = 1 };
        col.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush") });
        col.Children.Add(new TextBlock { Text = Pts((int)value), FontSize = 20, FontFamily = Res<FontFamily>("SwFontBold"), Foreground = Res<Brush>("SwFgBrush") });
        ResultSide.Children.Add(col);
    }

    private void FillCompare(BenchHistoryRow row)
    {
        // The comparison uses the same score shown as the big number: the overall score, or else
        // the part score.
        int? score = row.Overall ?? PartScore(row)?.Score;
        // Stopped or untrusted runs get no comparison and leave ResultCompare collapsed.
        if (score is not int now || !string.IsNullOrEmpty(row.Stopped) || row.Untrusted.Length > 0) return;
        // A previous row must match on kind, mode, suite, pro flag, profile, CPU, RAM description,
        // GPU, Windows build and NruleVersion, and must itself be complete and trusted. The first
        // such row in BenchVault.All() order is used.
        BenchHistoryRow? prev = BenchVault.All().FirstOrDefault(r => r.Id != row.Id && r.Kind == row.Kind && r.Mode == row.Mode && r.Suite == row.Suite && r.Pro == row.Pro && r.Profile == row.Profile && string.IsNullOrEmpty(r.Stopped) && r.Untrusted.Length == 0 && r.Cpu == row.Cpu && BenchRanking.RamDesc(r) == BenchRanking.RamDesc(row) && r.Gpu == row.Gpu && r.WinBuild == row.WinBuild && r.NruleVersion == row.NruleVersion);
        ResultCompare.Visibility = Visibility.Visible;
        if (prev is null) { ResultCompare.Text = T("compare_first"); return; }
        // When prev has no overall score, this relies on PartScore returning a value for it.
        int before = prev.Overall ?? PartScore(prev)!.Value.Score;
        // Example: 1000 before and 1050 now gives +5.0, which is "up"; 1020 gives 2.0, which is
        // "same". A previous score of 0 yields 0 and counts as "same".
        double delta = before > 0 ? (now - before) * 100.0 / before : 0;
        string date = prev.AtUtc.ToLocalTime().ToString("g", Cul);
        string num = (delta >= 0 ? "+" : "") + delta.ToString("0.0", Cul) + "\u00A0%";
        // Changes under 3 % in either direction are reported as unchanged.
        ResultCompare.Text = System.Math.Abs(delta) < 3
            ? Tf("compare_same", date, Pts(before))
            : Tf(delta > 0 ? "compare_up" : "compare_down", date, Pts(before), num);
    }

    /// <summary>One part, as a tile: what it measured and what it makes of that, in our numbers.</summary>
    private Border PartTile(BenchPartRow p, Brush fg)
    {
        // Every resource lookup here uses Res, so each key must exist with the expected type.
        Brush dim = Res<Brush>("SwDimBrush"), muted = Res<Brush>("SwMutedBrush");
        var tile = new Border
        {
            Background = Res<Brush>("SwRowBrush"), BorderBrush = Res<Brush>("SwTileBorderBrush"),
            BorderThickness = new Thickness(1), CornerRadius = Res<CornerRadius>("SwRadiusS"), Padding = new Thickness(12, 9, 12, 10),
        };
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock { Text = T("part_" + p.Id), FontSize = 11.5, Foreground = dim, TextTrimming = TextTrimming.CharacterEllipsis });
        var score = new TextBlock { FontFamily = Res<FontFamily>("SwFontBold"), FontSize = 22, Foreground = fg };
        score.Inlines.Add(new Run { Text = p.Score.ToString("N0", Cul) });
        // The unit is a second, smaller Run in the same TextBlock, so it sits on the score's
        // baseline.
        score.Inlines.Add(new Run { Text = "\u00A0" + T("pts"), FontSize = 12, Foreground = muted });
        stack.Children.Add(score);

        string raw = RawText(p);
        if (raw.Length > 0) stack.Children.Add(new TextBlock { Text = raw, FontSize = 12, Foreground = muted, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap, MaxLines = 2 });

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
        // The spread line appears only for a positive Cv, and the throttle badge only for a
        // non-empty Throttle code.
        if (p.Cv > 0) meta.Children.Add(new TextBlock { Text = Tf("spread", p.Cv.ToString("0.0", Cul) + "\u00A0%"), FontSize = 11, Foreground = dim, VerticalAlignment = VerticalAlignment.Center });
        if (p.Throttle.Length > 0) meta.Children.Add(new Border
        {
            Background = Res<Brush>("SwWarnSoftBrush"), CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 1, 6, 2),
            Child = new TextBlock { Text = T("badge_" + p.Throttle), FontSize = 10.5, FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwWarnBrush") },
        });
        // The meta row is added only when it holds something, which avoids a bare top margin.
        if (meta.Children.Count > 0) stack.Children.Add(meta);
        tile.Child = stack;
        // Screen readers get the label, the score and any raw text as one name, matching what the
        // tile shows.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(tile, T("part_" + p.Id) + ", " + Pts(p.Score) + (raw.Length > 0 ? ", " + raw : ""));
        return tile;
    }
}
