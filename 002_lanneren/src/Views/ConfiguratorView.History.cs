/*
 * Builds the configurator's Pro upsell card, the new-test button and the history list of saved
 * runs, along with small shared builders for cards, path icons, icon headers, chips and
 * label/value grids. BuildHistory clears HistoryList, reads Configurator.History(), adds a count
 * line and day headers, and adds one HistoryCard per run. Each card takes its headline percentage
 * and receipt from the run's SeekView and wires Open and Remove buttons to OpenResult and
 * ConfirmRemove for that run. Brushes, fonts and styles are looked up by resource key, and icon
 * shapes come from path-data strings.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using lanneren.Services;
using lanneren.Services.Config;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using UIDispatcher = Microsoft.UI.Dispatching.DispatcherQueue;

namespace lanneren.Views;

public sealed partial class ConfiguratorView : UserControl
{
    /// <summary>
    /// Builds the upsell card: a star header at box size 52, then one row per feature key with a
    /// check icon, the key's text and its "_why" line. The left margin of 66 lines these rows up
    /// with the header text, since the header is the 52 tile plus 14 of column spacing.
    /// </summary>
    private Border ProCard()
    {
        Border card = Card(hi: true);
        StackPanel stack = new() { Spacing = 10 };
        stack.Children.Add(Head("M12,3.5 L14.6,9 L20.5,9.6 L16,13.6 L17.3,19.5 L12,16.4 L6.7,19.5 L8,13.6 L3.5,9.6 L9.4,9 Z", T("cfg_pro_title"), T("cfg_pro_text"), box: 52));
        var features = new StackPanel { Spacing = 8, Margin = new Thickness(66, 0, 0, 0) };
        // Each row also looks up key + "_why", so a new feature needs both strings.
        foreach (string key in new[] { "cfg_pro_f_mode", "cfg_pro_f_prio", "cfg_pro_f_timer", "cfg_pro_f_cores", "cfg_pro_f_focus", "cfg_pro_f_shell", "cfg_pro_f_profile" })
        {
            Grid row = new() { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FrameworkElement check = Icon("M5,12.5 L10,17 L19,7.5", 12, brush: "SwAccBrush", stroke: 1.8);
            check.VerticalAlignment = VerticalAlignment.Top; check.Margin = new Thickness(0, 3, 0, 0);
            row.Children.Add(check);
            var col = new StackPanel { Spacing = 1 };
            col.Children.Add(new TextBlock
            {
                Text = T(key),
                FontSize = 12.5,
                FontFamily = Res<FontFamily>("SwFontSemiBold"),
                Foreground = Res<Brush>("SwFgBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
            col.Children.Add(new TextBlock
            {
                Text = T(key + "_why"),
                FontSize = 12,
                Foreground = Res<Brush>("SwMutedBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
            Grid.SetColumn(col, 1);
            row.Children.Add(col);
            features.Children.Add(row);
        }
        stack.Children.Add(features);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(66, 4, 0, 0) };
        var buy = new Button { Content = T("cfg_pro_buy"), Style = Res<Style>("SwAccentButton"), MinHeight = 40, Padding = new Thickness(20, 0, 20, 0) };
        // The purchase call runs inside Safe, so if it throws, the card stays as it is and nothing
        // is shown.
        buy.Click += (_, _) => Safe(() => TrialUpsellService.OpenPurchase("configurator", false), "Buy");
        actions.Children.Add(buy);
        var later = new Button { Content = T("cfg_pro_later"), Style = (Style)Resources["CfgSmallButton"] };
        // Dismissing stores ConfiguratorProDismissed, then clears ResultPanel and calls Refresh so
        // the view is rebuilt with that setting in place.
        later.Click += (_, _) => { (Application.Current as App)?.SettingUse("ConfiguratorProDismissed", true); ResultPanel.Children.Clear(); Refresh(); };
        actions.Children.Add(later);
        stack.Children.Add(actions);
        card.Child = stack;
        return card;
    }

    private Button NewTestButton()
    {
        var button = new Button { Content = T("cfg_new_test"), Style = (Style)Resources["CfgSmallButton"] };
        // The shown result is cleared before Refresh so the redraw does not show the old run.
        // RunDiagnosisAsync is not awaited, so Safe only sees exceptions thrown before its first
        // await.
        button.Click += (_, _) => Safe(() => { _showResult = false; _shown = null; ResultPanel.Children.Clear(); Refresh(); RunDiagnosisAsync(); }, "NewTest");
        return button;
    }

    // List every saved run with open and remove actions.
    private void BuildHistory()
    {
        // Clearing first lets this method run again after a remove or a new run without doubling
        // the entries.
        HistoryList.Children.Clear();
        List<ConfigResult> all = Configurator.History();

        // An empty history shows a single message and no count line.
        if (all.Count == 0)
        {
            HistoryList.Children.Add(new TextBlock
            {
                Text = T("cfg_history_empty"), Style = (Style)Resources["CfgBody"],
                Margin = new Thickness(4, 8, 0, 0),
            });
            return;
        }

        HistoryList.Children.Add(new TextBlock
        {
            Text = Tf("cfg_hist_count", all.Count), FontSize = 12,
            Foreground = Res<Brush>("SwDimBrush"), Margin = new Thickness(4, 2, 0, 2),
        });

        // Group by day, newest first — analytics apps list like this.
        var today = DateTime.Now.Date;
        // group holds the last header written, and a header is added only when the bucket changes.
        // Runs therefore need to come in date order for each bucket to appear once: the order
        // today, yesterday, today would give three headers.
        string? group = null;
        foreach (ConfigResult r in all)
        {
            // Buckets compare local dates, so a run at 23:30 local time yesterday counts as
            // yesterday even if its UTC date is today.
            DateTime local = r.AtUtc.ToLocalTime();
            string bucket = local.Date == today ? T("cfg_hist_today")
                : local.Date == today.AddDays(-1) ? T("cfg_hist_yesterday")
                : T("cfg_hist_older");
            if (bucket != group)
            {
                group = bucket;
                HistoryList.Children.Add(new TextBlock
                {
                    Text = bucket.ToUpper(Cul), FontSize = 11, CharacterSpacing = 60,
                    FontFamily = Res<FontFamily>("SwFontSemiBold"),
                    Foreground = Res<Brush>("SwDimBrush"), Margin = new Thickness(4, 10, 0, 0),
                });
            }
            // recent covers today and yesterday. Those cards show only the time (format "t"),
            // while older ones show date and time (format "g").
            HistoryList.Children.Add(HistoryCard(r, local, recent: local.Date >= today.AddDays(-1)));
        }
    }

    // One run as a panel: the result number, the mode, the per-round receipt and
    // the actions. A row in a list reads as a receipt; a panel reads as a thing.
    private Border HistoryCard(ConfigResult r, DateTime at, bool recent)
    {
        // View can return null. Every later use of s checks for that, and a null view leaves the
        // card with only the header chips and the actions.
        SeekView? s = r.View();
        bool done = r.Phase == "done";

        var card = new Border
        {
            Style = Res<Style>("SwCard"), Padding = new Thickness(18, 14, 16, 14),
        };

        var grid = new Grid { ColumnSpacing = 18 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The change is relative to the before value, so 100 → 112 FPS gives 12. If either value
        // is zero, or s is null, the result is 0, which avoids dividing by zero.
        double avgGain = s != null && s.BeforeAvg > 0 && s.AfterAvg > 0
            ? (s.AfterAvg - s.BeforeAvg) / s.BeforeAvg * 100 : 0;
        double lowGain = s != null && s.BeforeLow > 0 && s.AfterLow > 0
            ? (s.AfterLow - s.BeforeLow) / s.BeforeLow * 100 : 0;

        // ── The number — a run's whole result is one figure ──
        bool kept = s != null && (s.PlanWins || s.Picks.Count > 0);
        // gained needs a finished run, something kept, and both averages positive. measured is a
        // finished run that kept nothing and is shown as "0%". Every other case shows a dash.
        bool gained = done && kept && s!.BeforeAvg > 0 && s.AfterAvg > 0;
        bool measured = done && !kept;   // ran and found nothing worth keeping

        var figure = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        // Accent colour is used only for a gain of at least 0.4%. Smaller or negative gains use
        // the plain foreground brush.
        figure.Children.Add(new TextBlock
        {
            Text = gained ? Pct(avgGain) : measured ? "0%" : "–",
            FontSize = 24, FontFamily = Res<FontFamily>("SwFontBold"),
            Foreground = Res<Brush>(gained && avgGain >= 0.4 ? "SwAccBrush" : gained ? "SwFgBrush" : "SwDimBrush"),
        });
        figure.Children.Add(new TextBlock
        {
            Text = gained ? (T("cfg_hist_gain") + " " + T("cfg_hist_avg"))
                : measured ? T("cfg_hist_nochange")
                : T(r.Phase == "error" ? "cfg_hist_error" : "cfg_hist_unfinished"),
            FontSize = 11, Foreground = Res<Brush>(gained || measured ? "SwDimBrush" : "SwWarnBrush"),
        });
        // The 1% low line is added only when its change is at least 0.05 either way. Below that,
        // it would print as 0.0% at one decimal.
        if (gained && Math.Abs(lowGain) >= 0.05)
            figure.Children.Add(new TextBlock
            {
                Text = T("cfg_hist_low") + " " + Pct(lowGain), FontSize = 11,
                Foreground = Res<Brush>(lowGain > 0 ? "SwAccBrush" : "SwMutedBrush"),
                Margin = new Thickness(0, 2, 0, 0),
            });
        grid.Children.Add(figure);

        // ── What it ran — plain-words receipt of the round ──
        var receipt = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        var when = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        when.Children.Add(new TextBlock
        {
            Text = (recent ? at.ToString("t", Cul) : at.ToString("g", Cul)) + "  ·  " + Configurator.ArenaName(r.Arena),
            FontFamily = Res<FontFamily>("SwFontSemiBold"), FontSize = 13.5,
            Foreground = Res<Brush>("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center,
        });
        when.Children.Add(HistChip(r.Pro ? "PRO" : T("cfg_free"),
            r.Pro ? "SwAccSoftBrush" : "SwRowBrush", r.Pro ? "SwAccBrush" : "SwMutedBrush"));
        // The answer count is clamped into the range of Lengths indexes. If Lengths had three
        // entries, a run with five answers would use the last label.
        int li = Math.Clamp(r.Answers.Length, 0, ConfigAnswers.Lengths.Length - 1);
        when.Children.Add(HistChip(T("cfg_len_" + ConfigAnswers.Lengths[li]), "SwRowBrush", "SwMutedBrush"));
        if (!done)
            when.Children.Add(HistChip(T(r.Phase == "error" ? "cfg_hist_error" : "cfg_hist_unfinished"), "SwWarnSoftBrush", "SwWarnBrush"));
        if (r.Applied.Length > 0)
            when.Children.Add(HistChip("✓ " + T("cfg_hist_applied"), "SwAccSoftBrush", "SwAccBrush"));
        receipt.Children.Add(when);

        if (s != null)
        {
            static string Fps(double v) => v.ToString("0", Cul);

            string line;
            // A finished run with a baseline shows before → after for both average and low FPS.
            // Otherwise the line counts rows in state 2 or 3 against all rows, and adds the "base"
            // row's average if that row is in state 2.
            if (done && s.BeforeAvg > 0)
                line = $"{Fps(s.BeforeAvg)} → {Fps(s.AfterAvg)} FPS   ·   {T("cfg_hist_low")} {Fps(s.BeforeLow)} → {Fps(s.AfterLow)}";
            else
            {
                int ran = s.Rows.Count(x => x.State is 2 or 3);
                SeekRow? baseline = s.Rows.FirstOrDefault(x => x.Id == "base" && x.State == 2);
                line = Tf("cfg_hist_steps", ran, s.Rows.Count)
                    + (baseline != null ? $"   ·   {T("seek_step_base")} {baseline.Avg.ToString("0", Cul)} FPS" : "");
            }
            receipt.Children.Add(new TextBlock
            {
                Text = line, FontSize = 12.5,
                Foreground = Res<Brush>("SwMutedBrush"), TextWrapping = TextWrapping.Wrap,
            });

            if (done)
            {
                // Empty pick titles are dropped, and the plan label goes first when PlanWins is
                // set. Only two chips are shown, and the rest are summed up as "+n", so five kept
                // items give two chips and "+3"; the tooltip lists all of them.
                var kept3 = s.Picks.Select(p => p.Title).Where(t => t.Length > 0).ToList();
                if (s.PlanWins) kept3.Insert(0, T("seek_step_plan"));
                if (kept3.Count == 0)
                    receipt.Children.Add(new TextBlock
                    {
                        Text = T("cfg_hist_none_kept"), FontSize = 12,
                        Foreground = Res<Brush>("SwDimBrush"), TextWrapping = TextWrapping.Wrap,
                    });
                else
                {
                    var keptRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                    foreach (string k in kept3.Take(2))
                        keptRow.Children.Add(HistChip(k, "SwRowBrush", "SwFgBrush"));
                    if (kept3.Count > 2)
                        keptRow.Children.Add(HistChip("+" + (kept3.Count - 2).ToString(Cul), "SwRowBrush", "SwMutedBrush"));
                    ToolTipService.SetToolTip(keptRow, Tf("cfg_hist_kept", string.Join(", ", kept3)));
                    receipt.Children.Add(keptRow);
                }
            }
        }
        Grid.SetColumn(receipt, 1);
        grid.Children.Add(receipt);

        // ── Actions ──
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
        };
        var open = new Button { Content = T("cfg_history_open"), Style = (Style)Resources["CfgSmallButton"] };
        AutomationProperties.SetName(open, T("cfg_history_open"));
        // Each lambda captures r, so every card opens or removes its own run.
        open.Click += (_, _) => OpenResult(r);
        actions.Children.Add(open);
        var remove = new Button
        {
            Style = (Style)Resources["CfgSmallButton"], Padding = new Thickness(10, 6, 10, 6),
            Content = new FontIcon { Glyph = "\uE74D", FontSize = 13 },
        };
        // The remove button shows only a glyph, so its tooltip and automation name carry the text
        // for pointer and screen-reader users.
        ToolTipService.SetToolTip(remove, T("cfg_history_remove"));
        AutomationProperties.SetName(remove, T("cfg_history_remove"));
        remove.Click += (_, _) => ConfirmRemove(r);
        actions.Children.Add(remove);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Chip text is cut with an ellipsis past 220 pixels, so a long pick title cannot widen the
    /// receipt row without limit.
    /// </summary>
    private static Border HistChip(string text, string bg, string fg) => new()
    {
        Background = Res<Brush>(bg), CornerRadius = new CornerRadius(8),
        Padding = new Thickness(8, 2, 8, 3), VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text, FontSize = 11.5, Foreground = Res<Brush>(fg),
            FontFamily = Res<FontFamily>("SwFontSemiBold"),
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220,
        },
    };

    /// <summary>
    /// The sign is always shown: 12 gives "+12.0%", -1.5 gives "-1.5%" and zero gives "+0.0%".
    /// </summary>
    private static string Pct(double d) => (d >= 0 ? "+" : "") + d.ToString("0.0", Cul) + "%";

    /// <summary>
    /// Runs the action and drops any exception it throws, so a failing click handler leaves the UI
    /// as it was.
    /// </summary>
    private static void Safe(Action a, string where)
    {
        try { a(); }
        catch (Exception) { }
    }

    // ---- building blocks ----

    // A settings card — the call to action gets the accent border.
    private static Border Card(bool hi = false) => new()
    {
        Style = Res<Style>(hi ? "SwCardHi" : "SwCard"), Padding = new Thickness(20, 18, 20, 18),
    };

    /// <summary>
    /// Turns path-data text into a Geometry with the XAML value converter, the same parsing a Data
    /// attribute gets in markup.
    /// </summary>
    private static Geometry Geo(string data) => (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data);

    // SVG path icons (24×24 grid) — drawn, not fonts, so they match the app's own nav icons.
    private static FrameworkElement Icon(string data, double size, string brush = "SwAccBrush", double stroke = 1.7) => new Path
    {
        Data = Geo(data), Stroke = Res<Brush>(brush), StrokeThickness = stroke,
        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        Width = size, Height = size, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
    };

    // A soft rounded tile with an accent icon — the step heroes and section icons.
    private static Border IconTile(string data, double box) => new()
    {
        Width = box, Height = box, CornerRadius = new CornerRadius(12),
        Background = Res<Brush>("SwAccSoftBrush"), VerticalAlignment = VerticalAlignment.Top,
        Child = Icon(data, box * 0.5, "SwAccBrush", 1.8),
    };

    // Icon tile + title + the helper line ("why this matters").
    private Grid Head(string icon, string title, string text, double box = 42)
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(IconTile(icon, box));
        var stack = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = title, Style = (Style)Resources["CfgTitle"],
            FontSize = box > 45 ? 18 : 15,
        });
        if (!string.IsNullOrWhiteSpace(text))
            stack.Children.Add(new TextBlock { Text = text, Style = (Style)Resources["CfgBody"] });
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        return grid;
    }

    // Aligned label↔value rows.
    private static Grid Rows((string Label, string Value, string? Brush)[] rows, double labelWidth = 150)
    {
        // Each tuple becomes one auto-height row. The fixed label column, 150 by default, keeps
        // values lined up, and a null Brush falls back to SwFgBrush.
        var grid = new Grid { ColumnSpacing = 14, RowSpacing = 4 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock
            {
                Text = rows[i].Label, FontSize = 12.5,
                Foreground = Res<Brush>("SwDimBrush"),
            };
            var value = new TextBlock
            {
                Text = rows[i].Value, FontSize = 12.5,
                Foreground = Res<Brush>(rows[i].Brush ?? "SwFgBrush"),
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetRow(label, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1);
            grid.Children.Add(label); grid.Children.Add(value);
        }
        return grid;
    }
}
