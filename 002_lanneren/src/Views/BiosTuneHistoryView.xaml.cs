/*
 * Builds, in code, the history view of BIOS tuning runs from the sessions returned by
 * BiosTuneStore.LoadSessions. Reload clears the Root panel and adds a count header, then one card
 * per session. Each card is built by SessionCard from a header, result counters, a stage bar and
 * an Expander holding the timeline. Timeline groups log entries under stage headings and turns
 * each one into a row through EntryRow, which uses ChangePill, Chip and ResultText. Colours come
 * from app resources through Res, which falls back to fixed colours, or from the four static
 * semantic colours.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Services.BiosTune;
using Windows.UI;
using static lanneren.Core.LangExtension;

namespace lanneren.Views;
#pragma warning disable CA1416

// Historia przebiegów dostrajania BIOS: każdy przebieg — oś czasu kroków
// (wykryty sprzęt, karty kroków z pigułkami zmian z→na, wyniki testu, analiza AI,
// odczyt z BIOS-u po restarcie).

public sealed partial class BiosTuneHistoryView : UserControl
{
    public BiosTuneHistoryView()
    {
        // Loads the XAML part, which declares the Root panel that Reload fills.
        InitializeComponent();
    }

    /// <summary>
    /// Short alias that passes the localisation key and the Polish fallback text to Get, used for
    /// every visible string below.
    /// </summary>
    private static string T(string key, string fallback) => Get(key, fallback);

    // Kolory semantyczne: ryzyko (czerwony) i informacja (niebieski).
    private static readonly Color RiskBg = Windows.UI.Color.FromArgb(0x26, 0xE0, 0x55, 0x4B);
    /// <summary>
    /// Background and foreground pairs for the "risk" and "info" semantics: the Bg colours have low
    /// alpha so they tint the row behind them, and the Fg colours are opaque so text and stage bars
    /// stay readable on them.
    /// </summary>
    private static readonly Color RiskFg = Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x8A, 0x80);
    private static readonly Color InfoBg = Windows.UI.Color.FromArgb(0x22, 0x7E, 0xCB, 0xFF);
    private static readonly Color InfoFg = Windows.UI.Color.FromArgb(0xFF, 0xB8, 0xDC, 0xFF);

    /// <summary>Przebuduj listę wszystkich przebiegów (najnowszy na górze).</summary>
    public void Reload()
    {
        // Clearing first makes Reload repeatable: each call rebuilds the whole list instead of
        // appending a second copy.
        Root.Children.Clear();
        var sessions = BiosTuneStore.LoadSessions();
        // The count header is added even when there are no sessions, so an empty history shows "0"
        // above the placeholder card.
        Root.Children.Add(new TextBlock
        {
            Text = string.Format(CultureInfo.CurrentCulture, T("bt_h_count", "Przebiegi: {0}"), sessions.Count),
            FontSize = 15,
            FontFamily = Font("SwFontSemiBold"),
            Foreground = Res("SwFgBrush", Colors.White),
        });
        if (sessions.Count == 0)
        {
            Root.Children.Add(Card(new TextBlock
            {
                Text = T("bt_h_empty", "Nie ma jeszcze żadnego przebiegu. Zacznij w zakładce Przewodnik albo obejrzyj przebieg demo."),
                FontSize = 12.5,
                Foreground = Res("SwMutedBrush", Colors.Gray),
                TextWrapping = TextWrapping.Wrap,
            }));
            // Returns early so no session cards are built for an empty list.
            return;
        }
        for (var i = 0; i < sessions.Count; i++)
        {
            // Only the first session in the list the store returned starts with its timeline
            // expanded; all others start collapsed.
            Root.Children.Add(SessionCard(sessions[i], expanded: i == 0));
        }
    }

    private FrameworkElement SessionCard(BiosTuneSessionData s, bool expanded)
    {
        // Card layout, top to bottom: header grid, counter grid, stage bar, then the expandable
        // timeline.
        var content = new StackPanel { Spacing = 12 };

        // Nagłówek: data + sprzęt (wykryty) + status.
        var head = new Grid { ColumnSpacing = 10 };
        // The star column takes the date and hardware text so long text wraps, while the auto
        // column keeps the status chips at their natural width on the right.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleCol = new StackPanel { Spacing = 2 };
        titleCol.Children.Add(new TextBlock
        {
            Text = s.StartedUtc.ToLocalTime().ToString("f", CultureInfo.CurrentCulture),
            FontSize = 15,
            FontFamily = Font("SwFontSemiBold"),
            Foreground = Res("SwFgBrush", Colors.White),
            TextWrapping = TextWrapping.Wrap,
        });
        // Blank CPU, board or RAM values are dropped before joining, so no stray separators
        // appear; if all three are blank, the line is an empty string.
        var hw = string.Join(" · ", new[] { s.Cpu, s.Board, s.Ram }.Where(x => !string.IsNullOrWhiteSpace(x)));
        titleCol.Children.Add(new TextBlock
        {
            Text = hw,
            FontSize = 11.5,
            Foreground = Res("SwDimBrush", Colors.Gray),
            TextWrapping = TextWrapping.Wrap,
        });
        head.Children.Add(titleCol);

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Top };
        if (s.Demo)
        {
            // The DEMO chip goes before the status chip, so demo runs show both.
            chips.Children.Add(Chip("DEMO", Res("SwWarnSoftBrush", Colors.DarkOrange), Res("SwWarnBrush", Colors.Orange), left: false));
        }
        chips.Children.Add(StatusChip(s.Status));
        Grid.SetColumn(chips, 1);
        head.Children.Add(chips);
        content.Children.Add(head);

        // Liczniki wyników.
        var counts = new Grid { ColumnSpacing = 8 };
        // Each tuple holds a label, a value counted from the log and a colour. "Passed" counts
        // only entries with Number > 0, so the step-0 baseline test is left out. "Failed attempts"
        // counts both fail and no_boot. For example, a log with pass(0), pass(1), fail(2),
        // no_boot(2) and skip(3) gives 1, 2, 0 and 1.
        var countDefs = new[]
        {
            (Label: T("bt_h_k_pass", "Zdane"), Value: s.Log.Count(l => l.Result == "pass" && l.Number > 0), Fg: Res("SwAccHiBrush", Colors.LightGreen)),
            (Label: T("bt_h_k_fail", "Nieudane próby"), Value: s.Log.Count(l => l.Result is "fail" or "no_boot"), Fg: new SolidColorBrush(RiskFg)),
            (Label: T("bt_h_k_better", "Mam lepiej"), Value: s.Log.Count(l => l.Result == "better"), Fg: new SolidColorBrush(InfoFg)),
            (Label: T("bt_h_k_skip", "Pominięte"), Value: s.Log.Count(l => l.Result == "skip"), Fg: Res("SwMutedBrush", Colors.Gray)),
        };
        for (var i = 0; i < countDefs.Length; i++)
        {
            // One equal-width star column is added per counter, so the four cells share the card
            // width evenly.
            counts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var cell = new Border
            {
                Background = Res("SwRowBrush", Colors.DimGray),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
            };
            var cellText = new StackPanel { Spacing = 1 };
            cellText.Children.Add(new TextBlock { Text = countDefs[i].Value.ToString(CultureInfo.CurrentCulture), FontSize = 20, FontFamily = Font("SwFontBold"), Foreground = countDefs[i].Fg });
            cellText.Children.Add(new TextBlock { Text = countDefs[i].Label, FontSize = 11, Foreground = Res("SwMutedBrush", Colors.Gray) });
            cell.Child = cellText;
            Grid.SetColumn(cell, i);
            counts.Children.Add(cell);
        }
        content.Children.Add(counts);

        // The stage bar sits outside the Expander, so it stays visible while the timeline is
        // collapsed.
        content.Children.Add(StageBar(s));

        // Pełna oś czasu — rozwijalna (najnowszy rozwinięty).
        var timeline = Timeline(s);
        // The timeline is built eagerly and handed to the Expander, so every session's rows exist
        // even while its Expander is collapsed.
        var exp = new Expander
        {
            Header = new TextBlock { Text = T("bt_h_show", "Pokaż przebieg kroków"), FontSize = 12.5, FontFamily = Font("SwFontSemiBold"), Foreground = Res("SwMutedBrush", Colors.Gray) },
            Content = timeline,
            IsExpanded = expanded,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        content.Children.Add(exp);
        return Card(content);
    }

    /// <summary>Pasek etapów — każda kolumna = etap, kolor = wynik.</summary>
    private FrameworkElement StageBar(BiosTuneSessionData s)
    {
        var grid = new Grid { ColumnSpacing = 4 };
        // Plan version 2 and up has stages up to 11, older plans up to 8. The loop is inclusive
        // and starts at the step-0 test, so it makes 12 or 9 columns.
        var limit = s.PlanVersion >= 2 ? 11 : 8;
        for (var n = 0; n <= limit; n++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Copies the loop variable for the lambda below, so the filter uses this iteration's
            // stage number.
            var n0 = n;
            // Only final outcomes count towards the colour. Entries such as ai, retry, read or
            // gate are ignored here, so a stage with only those stays grey.
            var done = s.Log.Where(l => l.Number == n0 && l.Result is "pass" or "fail" or "skip" or "better" or "no_boot").ToList();
            Brush color;
            // Precedence: no outcome gives the line colour; all skips give dim; a last outcome of
            // fail or no_boot gives risk; any "better" gives info; otherwise accent. For example,
            // fail then pass ends green, while pass then fail ends red, because only the last
            // entry decides failure.
            if (done.Count == 0) color = Res("SwLineBrush", Colors.DimGray);
            else if (done.All(l => l.Result == "skip")) color = Res("SwDimBrush", Colors.Gray);
            else if (done.Last().Result is "fail" or "no_boot") color = new SolidColorBrush(RiskFg);
            else if (done.Any(l => l.Result == "better")) color = new SolidColorBrush(InfoFg);
            else color = Res("SwAccBrush", Colors.Green);

            var col = new StackPanel { Spacing = 4 };
            col.Children.Add(new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = color });
            // Column 0 is labelled with the short "test" text instead of "0"; the other columns
            // show their stage number.
            col.Children.Add(new TextBlock { Text = n == 0 ? T("bt_h_base_short", "test") : n.ToString(CultureInfo.CurrentCulture), FontSize = 10, Foreground = Res("SwDimBrush", Colors.Gray), HorizontalAlignment = HorizontalAlignment.Center });
            Grid.SetColumn(col, n);
            grid.Children.Add(col);
        }
        return grid;
    }

    private FrameworkElement Timeline(BiosTuneSessionData s)
    {
        var list = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
        // Starts at -1 so the first entry always gets a heading, because log numbers start at 0 or
        // above.
        var lastNumber = -1;
        // Control entries (gate, restart, paused, aborted) are left out of the timeline; every
        // other result, including ai, retry and read, gets a row.
        foreach (var l in s.Log.Where(l => l.Result is not ("gate" or "restart" or "paused" or "aborted")))
        {
            // A heading is added whenever Number differs from the previous entry, so each run of
            // consecutive entries with the same stage shares one heading. This follows log order,
            // not sorted order.
            if (l.Number != lastNumber)
            {
                lastNumber = l.Number;
                list.Children.Add(new TextBlock
                {
                    Text = l.Number == 0
                        ? T("bt_h_stage0", "KROK 0 · TEST OBECNYCH USTAWIEŃ")
                        : string.Format(CultureInfo.CurrentCulture, T("bt_h_stage", "ETAP {0} · {1}"), l.Number, (l.Title ?? "").ToUpper(CultureInfo.CurrentCulture)),
                    FontSize = 11,
                    FontFamily = Font("SwFontSemiBold"),
                    Foreground = Res("SwMutedBrush", Colors.Gray),
                    CharacterSpacing = 60,
                    Margin = new Thickness(0, 8, 0, 2),
                });
            }
            list.Children.Add(EntryRow(l));
        }
        // Only reached with no children when every entry was filtered out or the log is empty, so
        // a placeholder line is shown instead of a blank Expander.
        if (list.Children.Count == 0)
        {
            list.Children.Add(new TextBlock { Text = T("bt_h_nolog", "Brak zapisanych kroków."), FontSize = 12, Foreground = Res("SwDimBrush", Colors.Gray) });
        }
        return list;
    }

    private FrameworkElement EntryRow(BiosTuneStepLog l)
    {
        // Maps the result to a symbol and a foreground and background pair. Unknown results fall
        // back to a dash with muted colours, which matches ResultText returning the raw string.
        var (mark, markFg, markBg) = l.Result switch
        {
            "pass" => ("✓", Res("SwAccHiBrush", Colors.LightGreen), Res("SwAccSoftBrush", Colors.DarkGreen)),
            "fail" => ("✗", new SolidColorBrush(RiskFg), new SolidColorBrush(RiskBg)),
            "no_boot" => ("!", new SolidColorBrush(RiskFg), new SolidColorBrush(RiskBg)),
            "better" => ("★", new SolidColorBrush(InfoFg), new SolidColorBrush(InfoBg)),
            "ai" => ("AI", new SolidColorBrush(InfoFg), new SolidColorBrush(InfoBg)),
            "retry" => ("↻", Res("SwWarnBrush", Colors.Orange), Res("SwWarnSoftBrush", Colors.DarkOrange)),
            "read" => ("R", new SolidColorBrush(InfoFg), new SolidColorBrush(InfoBg)),
            _ => ("–", Res("SwMutedBrush", Colors.Gray), Res("SwRowBrush", Colors.DimGray)),
        };

        // Three columns: the round marker on the left, the wrapping details in the middle star
        // column, and the time on the right.
        var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(10, 8, 10, 8), Background = Res("SwRowBrush", Colors.DimGray), CornerRadius = new CornerRadius(8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            Background = markBg,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = mark,
                FontSize = mark.Length > 1 ? 10 : 14,
                FontFamily = Font("SwFontBold"),
                Foreground = markFg,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });

        var col = new StackPanel { Spacing = 5 };
        // MicroTitle is preferred, but Title is used when it is null or blank.
        var microTitle = string.IsNullOrWhiteSpace(l.MicroTitle) ? l.Title : l.MicroTitle;
        col.Children.Add(new TextBlock
        {
            Text = (l.Number > 0 && l.Sub > 0 ? $"{l.Number}.{l.Sub}  " : "") + microTitle + "  ·  " + ResultText(l.Result),
            FontSize = 13,
            FontFamily = Font("SwFontSemiBold"),
            Foreground = Res("SwFgBrush", Colors.White),
            TextWrapping = TextWrapping.Wrap,
        });

        if (l.Changes is { Count: > 0 })
        {
            // The custom WrapPanel lets the change pills flow onto several lines; each pill takes
            // its colour from this entry's result.
            var wrap = new lanneren.Core.Compat.WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var c in l.Changes)
            {
                wrap.Children.Add(ChangePill(c, l.Result));
            }
            col.Children.Add(wrap);
        }

        // A test chip is shown only when a test duration was recorded.
        if (l.TestMinutes != null)
        {
            // A missing error count is shown as 0, which also picks the green styling. The "0.#"
            // pattern prints 12.5 as "12.5" and 15.0 as "15".
            var errors = l.TestErrors ?? 0;
            col.Children.Add(Chip(
                string.Format(CultureInfo.CurrentCulture, T("bt_h_test", "test {0:0.#} min · błędy: {1}"), l.TestMinutes.Value, errors),
                errors > 0 ? new SolidColorBrush(RiskBg) : Res("SwAccSoftBrush", Colors.DarkGreen),
                errors > 0 ? new SolidColorBrush(RiskFg) : Res("SwAccHiBrush", Colors.LightGreen),
                left: true));
        }

        var detail = l.Detail ?? "";
        if (detail.Length > 0)
        {
            col.Children.Add(new TextBlock
            {
                Text = l.Result == "better" ? "„" + detail + "”" : detail,
                FontSize = 11.5,
                Foreground = Res("SwMutedBrush", Colors.Gray),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });
        }
        // The user's note is shown in the info colour, with a localisable prefix, and is
        // selectable so it can be copied.
        if (!string.IsNullOrWhiteSpace(l.UserNote))
        {
            col.Children.Add(new TextBlock
            {
                Text = T("bt_h_note", "Co zmieniłeś: ") + "„" + l.UserNote + "”",
                FontSize = 11.5,
                Foreground = new SolidColorBrush(InfoFg),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });
        }

        // BIOS values read back after a restart are shown in a collapsed Expander, with the count
        // in the header and the pairs as "key value" joined by dots.
        if (l.Read is { Count: > 0 })
        {
            col.Children.Add(new Expander
            {
                Header = new TextBlock { Text = string.Format(CultureInfo.CurrentCulture, T("bt_h_read", "Odczyt z BIOS-u ({0} pozycji)"), l.Read.Count), FontSize = 11.5, Foreground = Res("SwMutedBrush", Colors.Gray) },
                Content = new TextBlock { Text = string.Join("  ·  ", l.Read.Select(kv => kv.Key + " " + kv.Value)), FontSize = 11.5, Foreground = Res("SwFgBrush", Colors.White), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(8, 4, 8, 4),
            });
        }

        Grid.SetColumn(col, 1);
        row.Children.Add(col);

        var time = new TextBlock
        {
            Text = l.Utc.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture),
            FontSize = 11,
            Foreground = Res("SwDimBrush", Colors.Gray),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(time, 2);
        row.Children.Add(time);
        return row;
    }

    /// <summary>
    /// Builds a bordered "name from → to" pill. Only the target value's colour depends on the step
    /// result.
    /// </summary>
    private static FrameworkElement ChangePill(BiosTuneLogChange c, string result)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        inner.Children.Add(new TextBlock { Text = c.Short, FontSize = 11.5, FontFamily = Font("SwFontSemiBold"), Foreground = Res("SwFgBrush", Colors.White), VerticalAlignment = VerticalAlignment.Center });
        inner.Children.Add(new TextBlock { Text = c.From, FontSize = 11.5, Foreground = Res("SwMutedBrush", Colors.Gray), VerticalAlignment = VerticalAlignment.Center });
        inner.Children.Add(new TextBlock { Text = "→", FontSize = 11.5, Foreground = Res("SwDimBrush", Colors.Gray), VerticalAlignment = VerticalAlignment.Center });
        inner.Children.Add(new TextBlock
        {
            Text = c.To,
            FontSize = 11.5,
            FontFamily = Font("SwFontBold"),
            Foreground = result == "better" ? new SolidColorBrush(InfoFg) : result is "fail" or "skip" ? Res("SwMutedBrush", Colors.Gray) : Res("SwAccHiBrush", Colors.LightGreen),
            VerticalAlignment = VerticalAlignment.Center,
        });
        return new Border
        {
            Background = Res("SwCardBrush", Colors.Black),
            BorderBrush = Res("SwTileBorderBrush", Colors.DimGray),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 6, 4),
            Child = inner,
        };
    }

    /// <summary>
    /// Known result codes are mapped to localised labels; any other code is returned unchanged, so
    /// new codes still show something readable.
    /// </summary>
    private static string ResultText(string result) => result switch
    {
        "pass" => T("bt_h_r_pass", "zdany"),
        "fail" => T("bt_h_r_fail", "niezdany"),
        "no_boot" => T("bt_h_r_noboot", "brak startu"),
        "skip" => T("bt_h_r_skip", "pominięty"),
        "retry" => T("bt_h_r_retry", "poprawka"),
        "better" => T("bt_h_r_better", "mam lepiej"),
        "ai" => T("bt_h_r_ai", "analiza AI"),
        "read" => T("bt_h_r_read", "odczyt po restarcie"),
        _ => result,
    };

    /// <summary>
    /// Any status other than done, aborted or paused, including null, is shown as the "in progress"
    /// chip.
    /// </summary>
    private static Border StatusChip(string status) => status switch
    {
        "done" => Chip(T("bt_h_done", "zakończona"), Res("SwAccSoftBrush", Colors.DarkGreen), Res("SwAccHiBrush", Colors.LightGreen), false),
        "aborted" => Chip(T("bt_h_aborted", "przerwana"), Res("SwRowBrush", Colors.DimGray), Res("SwMutedBrush", Colors.Gray), false),
        "paused" => Chip(T("bt_h_paused", "wstrzymana"), Res("SwWarnSoftBrush", Colors.DarkOrange), Res("SwWarnBrush", Colors.Orange), false),
        _ => Chip(T("bt_h_active", "trwa"), new SolidColorBrush(InfoBg), new SolidColorBrush(InfoFg), false),
    };

    /// <summary>
    /// Shared card frame for the empty-state message and for each session.
    /// </summary>
    private static Border Card(UIElement child) => new()
    {
        Background = Res("SwCardBrush", Colors.Black),
        BorderBrush = Res("SwTileBorderBrush", Colors.DimGray),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(18, 14, 18, 14),
        Child = child,
    };

    /// <summary>
    /// The left flag keeps the chip at its content width when it sits in a vertical stack;
    /// otherwise it stretches to fill its slot.
    /// </summary>
    private static Border Chip(string text, Brush bg, Brush fg, bool left = false) => new()
    {
        Background = bg,
        CornerRadius = new CornerRadius(5),
        Padding = new Thickness(8, 3, 8, 3),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Stretch,
        Child = new TextBlock { Text = text, FontSize = 10.5, FontFamily = Font("SwFontBold"), Foreground = fg },
    };

    private static Brush Res(string key, Color fallback)
    {
        // Uses the theme brush when the key exists and holds a Brush; a missing key or a non-Brush
        // value falls back to a new solid brush of the given colour.
        if (Application.Current.Resources.TryGetValue(key, out var v) && v is Brush b) return b;
        return new SolidColorBrush(fallback);
    }

    /// <summary>
    /// Unlike Res, there is no fallback: the resource must exist and be a FontFamily, or this
    /// lookup or cast fails.
    /// </summary>
    private static FontFamily Font(string key) => (FontFamily)Application.Current.Resources[key];
}
