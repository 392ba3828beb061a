/*
 * Builds the cards, tables and small widgets that make up the BIOS tuning guide from the current
 * session (_session) and the hardware diagnosis (Diag). CurrentChanges and ChangeTable both start
 * from a plan's change list: the first keeps only the changes that differ, and the second renders
 * rows through OptionCell and TableRow, optionally checking each target against a value read from
 * the diagnosis. MeasureCard and LastGoodCard read the session log to show the latest measurement
 * deltas and the last passing point. TwoColumns places the table on the left and the tiles on the
 * right, folding them into one column on narrow widths. Save persists the session and, if allowed,
 * queues the log upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using lanneren.Engine.Windows;
using lanneren.Services.BiosTune;

namespace lanneren.Views;

/// <summary>Przewodnik ręcznego strojenia BIOS-u: plan zmian z konkretnymi opcjami,
/// pomiar pod obciążeniem i weryfikacja odczytów.</summary>
public sealed partial class BiosTuneGuideView : UserControl
{
    /// <summary>
    /// Returns the changes of the current micro-step that still need setting, mapping Now to From
    /// and Target to To; each call builds a new list.
    /// </summary>
    private System.Collections.Generic.List<BiosTuneLogChange> CurrentChanges()
    {
        // No session, no diagnosis, or a step outside 1..11 (the stage count also shown by
        // StageCaps) yields an empty list, so step 0 or 12 produce no changes.
        if (_session == null || Diag == null || _session.Step is < 1 or > 11) return new();
        // When Micro returns null there is no active micro-step and the list stays empty; changes
        // marked Same are dropped because nothing has to be typed into the BIOS for them.
        var mi = Micro();
        if (mi != null)
            return mi.Changes.Where(c => !c.Same).Select(c => new BiosTuneLogChange
            { Short = c.Short, Option = c.Option, From = c.Now, To = c.Target }).ToList();
        return new();
    }

    private void Save()
    {
        // Without a session nothing is written or queued.
        if (_session == null) return;
        // The session is stored on every call, before any upload decision, so the local copy is
        // current even when nothing is sent.
        BiosTuneStore.SaveSession(_session);
        // Dziennik wysyłamy tylko za zgodą użytkownika i nigdy z sesji demo.
        if (!_session.Demo && BiosTuneStore.LoadSettings().LogUpload)
            BiosTuneLogUpload.Queue(_session, true,
                () => BiosTuneStore.SetLogUpload(false));
    }

    /// <summary>
    /// Fixed sample diagnosis used for demo sessions; each call returns a new instance, so callers
    /// may change it freely.
    /// </summary>
    private static BiosTuneDiagnosis DemoDiagnosis() => new()
    {
        Platform = BiosTunePlatform.Am5Ddr5, Cpu = "AMD Ryzen 7 9800X3D (demo)", Board = "ASUS TUF GAMING X670E-PLUS",
        Ram = "2× SK Hynix", RamMeta = "A-die · 16 Gb", Clock = "6000 MT/s", Vendor = "ASUS", Fclk = 2000, ExpoOn = true,
        Timings = new lanneren.Core.AmdUmcTimings
        {
            IsDdr5 = true, FrequencyMt = 6000f, CL = 28, RCDRD = 36, RCDWR = 16, RP = 34, RAS = 48, RC = 82,
            RRDS = 8, RRDL = 15, FAW = 32, WTRS = 8, WTRL = 30, WR = 48, CWL = 26, RTP = 12, RFC = 384, REFI = 65535,
        },
    };

    // ─── krok sesji ───

    private static string StageCaps(int step, string title, BiosTuneMicroStep? micro)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, T("bt_g_stage_micro2", "ETAP {0} Z {4} · {1} · KROK {2} Z {3}"),
            step, title.ToUpper(System.Globalization.CultureInfo.CurrentCulture), (micro?.Index ?? 0) + 1, micro?.Count ?? 1, 11);

    /// <summary>
    /// Returns the first integer found on a line starting exactly with "WHEA:" (ordinal, so "whea:"
    /// does not match), parsed with invariant culture after trimming; "WHEA: 3" gives 3. Lines
    /// whose remainder does not parse are skipped and the search goes on. With no match the result
    /// is 0, the same as a reported zero.
    /// </summary>
    private static int WheaOf(IEnumerable<string> lines)
    {
        foreach (var line in lines)
            if (line.StartsWith("WHEA:", StringComparison.Ordinal)
                && int.TryParse(line[5..].Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var n))
                return n;
        return 0;
    }

    // ─── pomiar obciążenia ───

    private static string LiveText()
    {
        // Uses only the latest meter sample; before the first sample a waiting message is shown
        // instead.
        var l = BiosTuneMeter.Last;
        if (l == null) return T("bt_g_live_wait", "Pomiar: czekam na pierwszy odczyt czujników…");
        var c = System.Globalization.CultureInfo.CurrentCulture;
        var parts = new System.Collections.Generic.List<string>();
        // CPU temperature, power and clock are listed only when positive, so a zero reading is
        // treated as absent and left out rather than shown as 0.
        if (l.CpuT > 0) parts.Add($"CPU {l.CpuT.ToString("0", c)} °C");
        if (l.CpuW > 0) parts.Add($"{l.CpuW.ToString("0", c)} W");
        if (l.Clock > 0) parts.Add($"{l.Clock.ToString("0", c)} MHz");
        // The module part is always present: either the temperature with one decimal or a
        // no-sensor text. For CpuT 71.6, CpuW 0, Clock 5200 and DimmT 0 the result is "CPU 72 °C ·
        // 5200 MHz · moduły: brak czujnika".
        parts.Add(l.DimmT > 0 ? $"{T("bt_m_dimm_short", "moduły")} {l.DimmT.ToString("0.0", c)} °C"
            : T("bt_g_live_nodimm", "moduły: brak czujnika"));
        return string.Join(" · ", parts);
    }

    private FrameworkElement? MeasureCard()
    {
        // Only log entries that have a measurement and a pass or fail result count; with none, the
        // card is not shown at all (null).
        var logs = _session!.Log.Where(l => l.Measure != null && l.Result is "pass" or "fail").ToList();
        if (logs.Count == 0) return null;
        var last = logs[^1];
        var prev = logs.Count > 1 ? logs[^2] : null;
        // The first counted entry serves as the baseline, unless it is also the last one, in which
        // case there is nothing to compare against.
        var baseL = !ReferenceEquals(logs[0], last) ? logs[0] : null;
        var card = Card();
        var st = new StackPanel { Spacing = 6 };
        st.Children.Add(Caps(T("bt_g_measure", "OSTATNI POMIAR")));
        st.Children.Add(Note($"{(last.Number == 0 ? T("bt_g_base_short", "test bazowy") : $"{last.Number}.{last.Sub} " + last.MicroTitle)} · " +
                             (last.Result == "pass" ? T("bt_h_r_pass", "zdany") : T("bt_h_r_fail", "niezdany"))));
        var c = System.Globalization.CultureInfo.CurrentCulture;
        // Adds one metric line, skipped entirely when the last measurement lacks that value.
        void Row(string label, Func<BiosTuneMeasure, double?> get, string unit, string fmt)
        {
            var cur = get(last.Measure!);
            if (cur == null) return;
            var line = $"{label}:  {cur.Value.ToString(fmt, c)} {unit}";
            var solvoVia = baseL?.Measure == null ? null : get(baseL.Measure);
            var prevV = prev?.Measure == null ? null : get(prev.Measure);
            // The previous entry always has a measurement (the filter guarantees it), so the
            // baseline comparison is used only when that entry lacks this particular metric. With
            // a single counted entry there is no delta at all.
            if (prevV != null)
            {
                var d = cur.Value - prevV.Value;
                // Differences below 0.05 in size are hidden; for CPU max 84 after 81 the line
                // reads "84 °C   +3 vs poprzedni pomiar".
                if (Math.Abs(d) >= 0.05) line += $"   {(d > 0 ? "+" : "")}{d.ToString(fmt, c)} " + T("bt_g_vs_prev", "vs poprzedni pomiar");
            }
            else if (solvoVia != null)
            {
                var d = cur.Value - solvoVia.Value;
                if (Math.Abs(d) >= 0.05) line += $"   {(d > 0 ? "+" : "")}{d.ToString(fmt, c)} " + T("bt_g_vs_base", "vs test bazowy");
            }
            st.Children.Add(new TextBlock { Text = line, FontSize = 13, Foreground = Res("SwFgBrush", Colors.White) });
        }
        // Rows are added in call order, which places the clock stretching warning right after the
        // clock row and before the module row.
        Row(T("bt_g_m_cput", "CPU max"), m => m.CpuTMax, "°C", "0");
        Row(T("bt_g_m_cpuw", "moc CPU max"), m => m.CpuWMax, "W", "0");
        Row(T("bt_g_m_clock", "zegar śr."), m => m.ClockAvg, "MHz", "0");
        // Clock stretching: zegar spada skokowo mimo zdanego testu — rdzeń liczy
        // wolniej, bo dostaje za mało napięcia w tym CO.
        if (ClockStretchSuspect(last, prev))
            st.Children.Add(new TextBlock { Text = T("bt_g_m_stretch", "Zegar spadł po mocniejszym Curve Optimizerze. To może być clock stretching: rdzeń dostaje za mało napięcia i liczy wolniej, choć test przechodzi. Wróć do poprzedniej wartości."), FontSize = 12, Foreground = new SolidColorBrush(RiskFg), TextWrapping = TextWrapping.Wrap });
        Row(T("bt_g_m_dimmmax", "moduły max"), m => m.DimmMax, "°C", "0.0");
        // WHEA is shown whenever the measurement carries a count, in the risk color only when it
        // is above zero.
        if (last.Measure!.Whea is { } wh)
            st.Children.Add(new TextBlock { Text = $"WHEA: {wh.ToString(c)}", FontSize = 12, Foreground = wh > 0 ? new SolidColorBrush(RiskFg) : Res("SwFgBrush", Colors.White) });
        // The note depends only on the last measurement missing a module maximum, not on the live
        // meter.
        if (last.Measure.DimmMax == null)
            st.Children.Add(Note(T("bt_g_m_nodimm", "Brak odczytu temperatury modułów: tREFI zostanie na bezpiecznym 32767.")));
        card.Child = st;
        return card;
    }

    /// <summary>Spadek zegara o >= 25 MHz po kroku Curve Optimizera mimo zdanego pomiaru = podejrzenie clock stretchingu.</summary>
    private static bool ClockStretchSuspect(BiosTuneStepLog last, BiosTuneStepLog? prev)
        => prev != null && last.Result == "pass" && last.MicroTitle.Contains("Curve Optimizer", StringComparison.OrdinalIgnoreCase)
           && last.Measure?.ClockAvg is { } avg && prev.Measure?.ClockAvg is { } avgPrev && avgPrev - avg >= 25;

    private FrameworkElement LastGoodCard()
    {
        var card = Card();
        var st = new StackPanel { Spacing = 6 };
        st.Children.Add(Caps(T("bt_g_lastgood", "OSTATNIE DOBRE")));
        // Takes the latest passing entry, whether or not it has a measurement; Number 0 marks the
        // base test and gets its own wording.
        var good = _session!.Log.LastOrDefault(l => l.Result == "pass");
        // The UTC timestamp is converted to local time and shown in the short "g" date-and-time
        // format of the current culture.
        st.Children.Add(Note(good != null
            ? (good.Number == 0 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, T("bt_g_lastgood_base", "Ustawienia z testu bazowego, {0}."), good.Utc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture))
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, T("bt_g_lastgood_after", "Po kroku {0} ({1}), {2}."), good.Number, good.Title, good.Utc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)))
            : T("bt_g_lastgood_none", "Na razie: ustawienia sprzed sesji (zapisz je w profilu BIOS-u).")));
        card.Child = st;
        return card;
    }

    /// <summary>Karta na wypadek, gdy komputer nie wystartuje: przycisk z instrukcją resetu BIOS-u.</summary>
    private FrameworkElement TroubleCard()
    {
        var card = Card();
        var st = new StackPanel { Spacing = 8 };
        st.Children.Add(Caps(T("bt_g_trouble", "JEŚLI NIE WYSTARTUJE")));
        st.Children.Add(Note(T("bt_g_trouble_d", "Odczekaj, zwykle kilka minut, do 15 (trening pamięci). Potem reset BIOS-u i wczytanie zapisanego profilu.")));
        var bRst = Button(T("bt_trouble_show", "Pokaż, jak zresetować BIOS"), false, "BtTroubleReset", true);
        // Diag is read when the button is clicked, not when the card is built; without a diagnosis
        // an empty board name is passed.
        bRst.Click += (_, _) => BiosResetWindow.ShowFor(Diag?.Board ?? "");
        st.Children.Add(bRst);
        card.Child = st;
        return card;
    }

    // ─── tabela zmian ───

    /// <summary>Dwie kolumny: lewa = tabela zmian, prawa (280 px) = kafelki.</summary>
    private Grid TwoColumns(out StackPanel left, out StackPanel right)
    {
        // Two auto-height rows exist so the right panel can move under the left one without
        // rebuilding the grid.
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left = new StackPanel { Spacing = 12 };
        right = new StackPanel { Spacing = 12 };
        // The left panel stays in column 0, row 0 in both layouts; only the right panel is moved.
        Grid.SetColumn(right, 1);
        grid.Children.Add(left); grid.Children.Add(right);
        // Węższe okno: prawa kolumna schodzi pod lewą.
        var r = right;
        grid.SizeChanged += (_, e) =>
        {
            // Below 520 px the right panel moves to row 1 of column 0, and the second column
            // shrinks to zero width so the star column takes the full width. At 520 px or more
            // both are restored.
            bool narrow = e.NewSize.Width < 520;
            Grid.SetColumn(r, narrow ? 0 : 1);
            Grid.SetRow(r, narrow ? 1 : 0);
            if (grid.ColumnDefinitions.Count > 1)
                grid.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 280);
        };
        return grid;
    }

    /// <summary>
    /// Builds a newline-separated cell that TableRow splits: the option name, then the short name
    /// with extras, then an optional note. For example, with a path equal to the step's path and a
    /// sure value, the cell is Option + "\n" + Short.
    /// </summary>
    private static string OptionCell(BiosTuneChange c, string stepPath)
    {
        string r = c.Short;
        // The option's own path is appended only when it differs from the step's path, which is
        // shown separately.
        if (!string.IsNullOrWhiteSpace(c.Path) && c.Path != stepPath) r += "  ·  " + c.Path;
        if (!c.Sure) r += "  ·  " + T("bt_menu_unsure", "do sprawdzenia");
        string head = c.Option + "\n" + r;
        return string.IsNullOrWhiteSpace(c.Note) ? head : head + "\n" + c.Note;
    }

    /// <summary>Tabela zmian planu (i weryfikacji: odczyt z diagnozy porównany z planem).</summary>
    private FrameworkElement ChangeTable(IReadOnlyList<BiosTuneChange> changes, bool verify, string stepPath)
    {
        // In plan mode the fourth header is empty and the rows have no read-back value; in verify
        // mode the columns become plan and read-back.
        var outer = new StackPanel();
        outer.Children.Add(TableRow(T("bt_g_col_opt", "OPCJA W BIOS-IE"), T("bt_g_col_now", "TERAZ"), verify ? T("bt_g_col_plan", "PLAN") : T("bt_g_col_set", "USTAW"), verify ? T("bt_g_col_read", "ODCZYT") : "", header: true));
        foreach (var c in changes)
        {
            string read = "";
            Microsoft.UI.Xaml.Media.Brush? readBrush = null;
            if (verify)
            {
                // Demo sessions echo the target as the read value, so every demo row shows a
                // match. Otherwise the value comes from the diagnosis through the change's Key,
                // and a missing key or diagnosis counts as unreadable.
                string? val = _session?.Demo == true ? c.Target
                    : (!string.IsNullOrEmpty(c.Key) && Diag != null ? BiosTuneRules.ReadValue(c.Key, Diag) : null);
                // The comparison is an exact string match ignoring case: a match gets a check mark
                // in the accent color, a mismatch a cross in the risk color.
                if (val == null) { read = T("bt_g_read_na", "nie odczytuję"); readBrush = Res("SwDimBrush", Colors.Gray); }
                else if (string.Equals(val, c.Target, StringComparison.OrdinalIgnoreCase)) { read = val + " ✓"; readBrush = Res("SwAccHiBrush", Colors.LightGreen); }
                else { read = val + " ✗"; readBrush = new SolidColorBrush(RiskFg); }
            }
            // Changes already at their target are still listed but dimmed through the same flag.
            outer.Children.Add(TableRow(OptionCell(c, stepPath), c.Now, c.Target, read, same: c.Same, lastBrush: readBrush, header: false));
        }
        return outer;
    }

    /// <summary>
    /// Lays out one four-column row with star widths 2.2, 1, 1 and 1.2, so the option column is the
    /// widest. Data rows get a top border as a separator, while the header has none and uses
    /// smaller dim text.
    /// </summary>
    private Grid TableRow(string a, string b, string c, string d, bool header,
        bool same = false, Microsoft.UI.Xaml.Media.Brush? lastBrush = null)
    {
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(4, header ? 0 : 8, 4, header ? 6 : 8), BorderBrush = Res("SwLineBrush", Colors.DimGray), BorderThickness = header ? new Thickness(0) : new Thickness(0, 1, 0, 0) };
        // Rows for unchanged settings fade to 0.55 opacity; the header is never faded.
        grid.Opacity = same && !header ? 0.55 : 1;
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        var texts = new[] { a, b, c, d };
        for (int i = 0; i < 4; i++)
        {
            // Column 2 (target) is larger and in the accent color, and column 3 takes the caller's
            // brush when one is given.
            var tb = new TextBlock
            {
                Text = texts[i], FontSize = header ? 10.5 : (i == 2 ? 14 : 12.5),
                FontFamily = Font(header ? "SwFontSemiBold" : ((i == 0 || i == 2) ? "SwFontSemiBold" : "SwFont")),
                Foreground = header ? Res("SwDimBrush", Colors.Gray)
                    : i == 2 ? Res("SwAccHiBrush", Colors.LightGreen)
                    : (i == 3 && lastBrush != null) ? lastBrush
                    : (i == 1 ? Res("SwMutedBrush", Colors.Gray) : Res("SwFgBrush", Colors.White)),
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                CharacterSpacing = header ? 40 : 0
            };
            // Opcja: dłuższa ścieżka pod nazwą (mała, przygaszona).
            if (i == 0 && !header && texts[0].Contains('\n', StringComparison.Ordinal))
            {
                // The first segment stays in the semibold block, the second is small and dim, and
                // the third is muted with a small gap; any segments after the third are not shown.
                // The stack replaces the plain block in column 0.
                var parts = texts[0].Split('\n');
                tb.Text = parts[0];
                var stack = new StackPanel();
                stack.Children.Add(tb);
                stack.Children.Add(new TextBlock { Text = parts[1], FontSize = 11, Foreground = Res("SwDimBrush", Colors.Gray), TextWrapping = TextWrapping.Wrap });
                if (parts.Length > 2) stack.Children.Add(new TextBlock { Text = parts[2], FontSize = 11, Foreground = Res("SwMutedBrush", Colors.Gray), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                Grid.SetColumn(stack, 0);
                grid.Children.Add(stack);
            }
            else
            {
                Grid.SetColumn(tb, i);
                grid.Children.Add(tb);
            }
        }
        return grid;
    }

    /// <summary>
    /// Turns a path separated by '›' into chips with separators between them, dropping empty
    /// segments and trimming spaces. For example, "A ›  › B" gives two chips and one separator, and
    /// an empty path gives an empty strip.
    /// </summary>
    private static FrameworkElement PathChips(string path)
    {
        var panel = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        var parts = path.Split('›', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0) panel.Children.Add(new TextBlock { Text = "›", Foreground = Res("SwDimBrush", Colors.Gray), VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(new Border
            {
                Background = Res("SwRowBrush", Colors.DimGray), BorderBrush = Res("SwTileBorderBrush", Colors.DimGray),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(9, 4, 9, 4),
                Child = new TextBlock { Text = parts[i], FontSize = 12, FontFamily = Font("SwFontSemiBold"), Foreground = Res("SwFgBrush", Colors.White) }
            });
        }
        // Only horizontal scrolling is enabled, so a long path stays on one line instead of
        // wrapping.
        return new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Auto, VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled };
    }

    /// <summary>
    /// Places a label over a large value in the given column of a grid supplied by the caller,
    /// which must already define that column; bad values use the risk color.
    /// </summary>
    private void AddMetric(Grid grid, int col, string label, string value, bool bad)
    {
        var sp = new StackPanel { Spacing = 2 };
        sp.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Res("SwMutedBrush", Colors.Gray) });
        sp.Children.Add(new TextBlock { Text = value, FontSize = 20, FontFamily = Font("SwFontBold"), Foreground = bad ? new SolidColorBrush(RiskFg) : Res("SwFgBrush", Colors.White) });
        Grid.SetColumn(sp, col);
        grid.Children.Add(sp);
    }

    /// <summary>Numerowany wiersz opisu (numer w ramce + tekst).</summary>
    private static FrameworkElement NumRow(int n, string text)
    {
        // The number badge sits in an auto-width column and is aligned to the top, so it stays
        // beside the first line when the text wraps.
        var g = new Grid { ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
            Background = Res("SwRowBrush", Colors.DimGray), BorderBrush = Res("SwTileBorderBrush", Colors.DimGray),
            BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = n.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 11, FontFamily = Font("SwFontBold"), Foreground = Res("SwMutedBrush", Colors.Gray), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        var t = new TextBlock { Text = text, FontSize = 13, Foreground = Res("SwFgBrush", Colors.White), TextWrapping = TextWrapping.Wrap, LineHeight = 19 };
        Grid.SetColumn(t, 1); g.Children.Add(t);
        return g;
    }
}
