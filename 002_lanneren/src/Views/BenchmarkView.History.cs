/*
 * Builds the benchmark page's result card and history list in code rather than markup. RawText
 * formats a part's raw measurement by part id, LineText turns "key:id" log lines into translated
 * text, and AddHint, AddError and AddLog append rows to ResultLines and ResultErrors. BuildHistory
 * clears HistoryList and adds one card per filtered history row, with a score or verdict, badges,
 * metadata and Show/Delete buttons. Deleting a row removes it from BenchVault and calls
 * BuildHistory again. Brushes, fonts and styles are looked up by resource key through Res.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics;
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Services.Bench;
using static lanneren.Core.LangExtension;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using Visibility = Microsoft.UI.Xaml.Visibility;

namespace lanneren.Views;

public sealed partial class BenchmarkView
{
    /// <summary>
    /// Each case returns "" unless its value is present; a null Main makes "p.Main &gt; 0" false,
    /// so Main!.Value is only reached with a value. A missing Second is printed as 0. For example,
    /// a "ram" row with Main 12.34 and Second 5000 passes "12.3" and 5000 formatted with N0 to the
    /// "raw_ram" template. Only "cpu1t" keys off Second alone, printed with no decimals.
    /// </summary>
    private static string RawText(BenchPartRow p) => p.Id switch
    {
        "cpuall" => p.Main > 0 ? Tf("raw_scaling", p.Main!.Value.ToString("0.0", Cul)) : "",
        "ram" => p.Main > 0 ? Tf("raw_ram", p.Main!.Value.ToString("N1", Cul), (p.Second ?? 0).ToString("N0", Cul)) : "",
        "browser" => p.Main > 0 ? Tf("raw_scroll", p.Main!.Value.ToString("N0", Cul)) : "",
        "gpu3d" => p.Main > 0 ? Tf("raw_gpu", p.Main!.Value.ToString("N0", Cul), (p.Second ?? 0).ToString("N0", Cul)) : "",
        "arena" => p.Main > 0 ? Tf("raw_gpu", p.Main!.Value.ToString("N0", Cul), (p.Second ?? 0).ToString("N0", Cul)) : "",
        "cpu1t" => p.Second is { } h1 ? Tf("raw_core", h1.ToString("0", Cul)) : "",
        "gamecpu" => p.Main > 0 ? Tf("raw_game", p.Main!.Value.ToString("N1", Cul), (p.Second ?? 0).ToString("N1", Cul)) : "",
        _ => ""
    };

    // ── result card ──────────────────────────────────────────────────────────
    private void AddHint(string text)
    {
        // Null or whitespace-only hints are dropped so no bare bullet row appears.
        if (string.IsNullOrWhiteSpace(text)) return;
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The dot sits in column 0, top-aligned with a 7px top margin, so it stays beside the
        // first line when the text wraps.
        row.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = Res<Brush>("SwWarnBrush"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(2, 7, 0, 0) });
        var tb = new TextBlock { Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Res<Brush>("SwFgBrush") };
        Grid.SetColumn(tb, 1);
        row.Children.Add(tb);
        ResultLines.Children.Add(row);
    }

    private void AddError(string text)
    {
        // The same danger brush colours both the 3px left bar and the text.
        var warn = Res<Brush>("SwBannerDangerBrush");
        ResultErrors.Children.Add(new Border
        {
            BorderBrush = warn, BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(10, 4, 4, 4),
            Child = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = warn }
        });
    }

    // The last few log lines — usually the useful ones (errors, "OOM", aborted, …).
    // [PROGRESS] / [REPLAY] / [MARK] spam is filtered out.
    private void AddLog()
    {
        // Trimming first keeps a trailing newline from counting as content, and an empty log adds
        // nothing.
        string log = BenchController.WorkerLog.Trim();
        if (log.Length == 0) return;
        var lines = log.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0 && !l.StartsWith('[')).TakeLast(4);
        foreach (string l in lines)
            ResultErrors.Children.Add(new TextBlock { Text = l, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = Res<Brush>("SwMutedBrush") });
    }

    /// <summary>
    /// Yields the category label and score only when the row's mode has its matching part score.
    /// Other modes or a null score give null, and BuildHistory then falls back to a text label.
    /// </summary>
    private static (string Cat, int Score)? PartScore(BenchHistoryRow r) => r.Mode switch
    {
        "cpu" when r.Cpuall is { } c => (T("part_cpuall"), c),
        "ram" when r.Ram is { } m => (T("part_ram"), m),
        "gpu" when r.Gpu3d is { } g => (T("part_gpu3d"), g),
        _ => null
    };

    // A log line "key:id" → "Weakest block: <translated>" / its throttling explanation.
    private static string LineText(string l)
    {
        // Only the first colon splits the line, so the id may contain further colons. A line with
        // no colon, or with an unknown key, is returned unchanged. For "weakest" the raw id is
        // shown when no translation exists, while "throttle" falls back to an empty string.
        int i = l.IndexOf(':');
        if (i < 0) return l;
        string key = l[..i], id = l[(i + 1)..];
        return key switch
        {
            "weakest" => Tf("weakest", Get("bench_part_" + id, id)),
            "throttle" => Get("bench_throttle_" + id, ""),
            "hint" => id,
            _ => l
        };
    }

    private void CloseResult_Click(object sender, RoutedEventArgs e) => BenchController.ClearResult();

    private void BuildHistory()
    {
        HistoryList.Children.Clear();
        // The rows are materialised once so they can be counted for the empty-state text and then
        // iterated.
        var rows = FilteredHistory().ToList();
        HistoryEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var head = Res<Brush>("SwFgBrush"); var dim = Res<Brush>("SwDimBrush");
        foreach (var r in rows)
        {
            bool bench = r.Kind == "bench";
            // Bench rows show Overall if present. Otherwise, if the run was not stopped and
            // PartScore finds a part score, that score is shown. Otherwise a stopped run shows
            // "result_stopped" and any other run "result_parts_only". Non-bench rows show pass or
            // fail, and any other verdict, including null, reads as stopped.
            string score = bench
                ? (r.Overall is { } o ? Pts(o) :
                   (string.IsNullOrEmpty(r.Stopped) && PartScore(r) is { } ps ? Pts(ps.Score) :
                   (!string.IsNullOrEmpty(r.Stopped) ? T("result_stopped") : T("result_parts_only"))))
                : (r.Verdict switch { "pass" => T("verdict_pass"), "fail" => T("verdict_fail"), _ => T("verdict_stopped") });
            // Only non-bench rows get a coloured score: danger for fail, accent for pass. Bench
            // rows and other verdicts use the normal foreground.
            var accent = !bench && r.Verdict == "fail" ? Res<Brush>("SwBannerDangerBrush")
                : !bench && r.Verdict == "pass" ? Res<Brush>("SwAccBrush") : head;

            // Four columns: icon tile, text (takes the remaining width), badges plus score, and
            // the action buttons.
            var g = new Grid { ColumnSpacing = 14 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var tile = IconTile(ModeIcon(r.Mode), 36, bench ? "SwAccSoftBrush" : "SwRowBrush", bench ? "SwAccBrush" : "SwIconBrush");
            tile.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(tile);

            var left = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            // Non-bench runs append their duration. For example, Minutes 30 adds "  ·  30 min",
            // while 0 or less shows the "unlimited" label.
            string sub = ModeName(r.Mode) + ProfileLabel(r)
                         + (!bench ? "  ·  " + (r.Minutes > 0 ? r.Minutes.ToString("0", Cul) + " min" : T("unlimited")) : "");
            left.Children.Add(new TextBlock { Text = sub, FontFamily = Res<FontFamily>("SwFontSemiBold"), FontSize = 13.5, Foreground = head, TextTrimming = TextTrimming.CharacterEllipsis });
            // The time is converted to local time and printed in the culture's short general
            // format. The version and settings segments are added only when they are non-empty,
            // and the error count only for non-bench rows with Errors above zero.
            string meta = r.AtUtc.ToLocalTime().ToString("g", Cul) + (r.Version.Length > 0 ? "  ·  " + Tf("history_ver", r.Version) : "");
            string settingsLine = ShortSettings(r);
            if (settingsLine.Length > 0) meta += "  ·  " + settingsLine;
            if (!bench) { if (r.Errors > 0) meta += "  ·  " + Tf("run_errors", r.Errors.ToString("N0", Cul)); }
            left.Children.Add(new TextBlock { Text = meta, FontSize = 11.5, Foreground = dim, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap });
            Grid.SetColumn(left, 1);
            g.Children.Add(left);

            var mid = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            if (r.Pro)
            {
                // Pro runs are marked in the history.
                var pbadge = new Border { Style = Res<Style>("SwPbadge"), Margin = new Thickness(0), Child = new TextBlock { Text = "PRO", Style = Res<Style>("SwPbadgeText") } };
                ToolTipService.SetToolTip(pbadge, T("pro_badge_tip"));
                mid.Children.Add(pbadge);
            }
            // Any non-empty Untrusted value adds the warning badge; its content is not shown.
            if (r.Untrusted.Length > 0)
                mid.Children.Add(new Border
                {
                    Background = Res<Brush>("SwWarnSoftBrush"), CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(6, 1, 6, 2), VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = T("untrusted_badge"), FontSize = 10.5,
                        FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>("SwWarnBrush") }
                });
            mid.Children.Add(new TextBlock { Text = score, FontFamily = Res<FontFamily>("SwFontBold"), FontSize = 17, Foreground = accent, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(mid, 2);
            g.Children.Add(mid);

            var act = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            var show = new Button { Content = T("show"), Style = (Style)Resources["BenchSmallButton"] };
            // Each handler captures its own row r, because the foreach variable is fresh per
            // iteration in C#. The result card sits on the tests tab, which is brought up with it.
            show.Click += (_, _) => { BenchController.Show(r); TabTests.IsChecked = true; };
            var del = new Button { Content = T("delete"), Style = (Style)Resources["BenchSmallButton"] };
            // Nothing else reacts to a removal, so the list is rebuilt here.
            del.Click += (_, _) => { BenchVault.Remove(r.Id); BuildHistory(); };
            act.Children.Add(show); act.Children.Add(del);
            Grid.SetColumn(act, 3);
            g.Children.Add(act);

            // The card uses the SwCard style, with padding set here and the four-column grid as
            // its only child.
            var card = new Border { Style = Res<Style>("SwCard"), Padding = new Thickness(14, 10, 12, 10), Child = g };
            // Hover swaps the card border brush, and leaving restores SwTileBorderBrush, which is
            // assumed to match the SwCard default.
            card.PointerEntered += (_, _) => card.BorderBrush = Res<Brush>("SwAccBrush");
            card.PointerExited += (_, _) => card.BorderBrush = Res<Brush>("SwTileBorderBrush");
            HistoryList.Children.Add(card);
        }
    }
}
