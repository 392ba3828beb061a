/*
 * Turns a benchmark run's stored hardware record into display text and builds the benchmark
 * screen's history, install and ranking controls in code. SettingsRows and ShortSettings read the
 * nested "ram" and "pbo" objects and the firmware flags from Hw(row), and emit only the settings
 * present. FilteredHistory reads every run from BenchVault, keeps those matching the checked chip
 * and the failed-only box, then orders them by the sort picker's tag. BuildHistoryControls and
 * BuildRankingControls must run before their pickers are read, since HistoryCat, FilteredHistory
 * and SelectedSuite fall back to defaults when nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Services.Bench;
using Windows.Storage;
using Windows.System;

namespace lanneren.Views;

public sealed partial class BenchmarkView : UserControl
{
    // The settings export: one labelled line per recorded setting.
    static List<(string, string)> SettingsRows(BenchHistoryRow row)
    {
        var rows = new List<(string, string)>();
        // add drops null or empty values, so any group below that ends up as an empty string
        // leaves out its row entirely.
        void add(string k, string v) { if (!string.IsNullOrEmpty(v)) rows.Add((T(k), v)); }
        add("set_cpu", row.Cpu); add("set_gpu", row.Gpu); add("set_board", row.Board);
        var hw = Hw(row);
        // Without a hardware record, only the CPU, GPU and board rows can appear.
        if (hw is null) return rows;
        var ram = hw["ram"] as JsonObject; var pb = hw["pbo"] as JsonObject;
        if (ram != null)
        {
            // Each piece appears only when its key exists; ddr 5, mt 6000, jedec 4800 gives
            // "DDR5-6000 MT/s  ·  JEDEC 4800", and Trim removes the leading spaces when only jedec
            // is present.
            var t = (ram["ddr"] != null ? "DDR" + Num(ram["ddr"]) : "")
                + (ram["mt"] != null ? "-" + Num(ram["mt"]) + " MT/s" : "")
                + (ram["jedec"] != null ? "  ·  JEDEC " + Num(ram["jedec"]) : "");
            add("set_ram", t.Trim());
            // Only "on" and "off" get a label; any other value starts empty, and the profile then
            // needs no separator in front of it.
            var xmp = (string?)ram["xmp"] switch { "on" => T("on"), "off" => T("off"), _ => "" };
            if (ram["prof"] != null) xmp += (xmp.Length > 0 ? "  ·  " : "") + ram["prof"];
            add("set_xmp", xmp);
            // The timings row is keyed on cl alone; rcd, rp and ras are read without a presence
            // check.
            if (ram["cl"] != null)
            {
                var v = $"{Num(ram["cl"])}-{Num(ram["rcd"])}-{Num(ram["rp"])}-{Num(ram["ras"])}";
                // Secondary timings are appended in this fixed order, each only when its key is
                // present.
                foreach (var (k, lbl) in new[] { ("rc", "tRC"), ("rfc", "tRFC"), ("rfc2", "tRFC2"), ("rfcsb", "tRFCsb"), ("rrds", "tRRDS"),
                    ("rrdl", "tRRDL"), ("faw", "tFAW"), ("wr", "tWR"), ("cwl", "tCWL"), ("refi", "tREFI"), ("rdwr", "tRDWR"), ("wrrd", "tWRRD") })
                    if (ram[k] != null) v += "  ·  " + lbl + " " + Num(ram[k]);
                if (ram["cr"] != null) v += "  ·  " + Num(ram["cr"]) + "T";
                // GDM reads as on only when its number renders exactly as "1"; any other value
                // shows as off.
                if (ram["gdm"] != null) v += "  ·  GDM " + (Num(ram["gdm"]) == "1" ? T("on") : T("off"));
                if (ram["refm"] != null) v += "  ·  Refresh " + ram["refm"];
                if (ram["gear"] != null) v += "  ·  Gear " + Num(ram["gear"]);
                add("set_timings", v);
            }
            var volt = new List<string>();
            // Each rail is passed the "0.000" format and joined in VDD, VDDQ, VPP, VSOC order.
            if (ram["vdd"] != null) volt.Add("VDD " + Num(ram["vdd"], "0.000") + " V");
            if (ram["vddq"] != null) volt.Add("VDDQ " + Num(ram["vddq"], "0.000") + " V");
            if (ram["vpp"] != null) volt.Add("VPP " + Num(ram["vpp"], "0.000") + " V");
            if (ram["vsoc"] != null) volt.Add("VSOC " + Num(ram["vsoc"], "0.000") + " V");
            add("set_ram_volt", string.Join("  ·  ", volt));
        }
        if (pb != null)
        {
            var v = new List<string>();
            // The limits keep their own units; a missing limit is skipped instead of shown as
            // zero.
            foreach (var (k, lbl, unit) in new[] { ("ppt", "PPT", "W"), ("tdc", "TDC", "A"), ("edc", "EDC", "A") })
                if (pb[k] != null) v.Add($"{lbl} {Num(pb[k], "0")} {unit}");
            if (pb["scalar"] != null) v.Add(T("scalar") + " " + Num(pb["scalar"], "0.0") + "×");
            if (pb["boost"] != null) v.Add("boost " + Num(pb["boost"], "0") + " MHz");
            add("set_pbo", string.Join("  ·  ", v));
            if (pb["vcore"] != null) add("set_vcore", Num(pb["vcore"], "0.000") + " V");
            // The curve optimizer row depends on co_min only; co_max and co_n are read regardless.
            if (pb["co_min"] != null)
            {
                var co = Tf("co_range", Num(pb["co_min"]), Num(pb["co_max"]), Num(pb["co_n"]));
                // Per-core steps are grouped by CCD in first-seen order; cores {ccd 0, −10}, {ccd
                // 0, −15}, {ccd 1, −5} add a second line "CCD 0: -10 -15   CCD 1: -5". Entries
                // that are not objects are skipped.
                if (hw["co_cores"] is JsonArray cores && cores.Count > 0)
                    co += "\n" + string.Join("   ", cores.OfType<JsonObject>().GroupBy(c => Num(c["ccd"]))
                        .Select(g => "CCD " + g.Key + ": " + string.Join(" ", g.Select(c => Num(c["steps"])))));
                add("set_co", co);
            }
        }
        var fw = new List<string>();
        // Firmware mode "uefi" shows as UEFI; any other non-null string shows as Legacy.
        var fwt = (string?)hw["fw"];
        if (fwt != null) fw.Add(fwt == "uefi" ? "UEFI" : "Legacy");
        // A flag is shown only when its value is a JSON boolean; missing or non-boolean values are
        // skipped.
        foreach (var (k, lbl) in new[] { ("sb", "Secure Boot"), ("virt", T("virt")), ("rebar", "ReBAR"), ("hags", "HAGS") })
            if (hw[k] is JsonValue b && b.TryGetValue<bool>(out var on)) fw.Add(lbl + " " + (on ? T("on") : T("off")));
        add("set_fw", string.Join("  ·  ", fw));
        // The note is added only when pawn is explicitly false; missing or true adds nothing.
        if (hw["pawn"] is JsonValue pw && pw.TryGetValue<bool>(out var paw) && !paw) add("set_note", T("set_pawn"));
        return rows;
    }

    // The list line: RAM speed, XMP and the curve optimizer range.
    static string ShortSettings(BenchHistoryRow row)
    {
        var hw = Hw(row);
        if (hw is null) return "";
        var bits = new List<string>();
        // The RAM part needs mt; ddr 5, mt 6000, cl 30 gives "DDR5-6000 CL30", and without ddr
        // just "6000 CL30".
        if (hw["ram"] is JsonObject r && r["mt"] != null)
            bits.Add((r["ddr"] != null ? "DDR" + Num(r["ddr"]) + "-" : "") + Num(r["mt"]) + (r["cl"] != null ? " CL" + Num(r["cl"]) : ""));
        // Only the exact value "on" adds the XMP / EXPO tag.
        if (hw["ram"] is JsonObject xr && (string?)xr["xmp"] == "on") bits.Add("XMP / EXPO");
        if (hw["pbo"] is JsonObject pb && pb["co_min"] != null) bits.Add("CO " + Num(pb["co_min"]) + " … " + Num(pb["co_max"]));
        return string.Join("  ·  ", bits);
    }

    // The history filter chips and the sort picker.
    void BuildHistoryControls()
    {
        foreach (var c in HistoryCats)
        {
            // All chips share one GroupName, so checking one unchecks the rest; "all" starts
            // checked.
            var chip = new RadioButton { GroupName = "BenchHist", Tag = c, Style = Res<Style>("SwSeg"), MinWidth = 0, Margin = new Thickness(1), IsChecked = c == "all",
                Content = new TextBlock { Text = T("hist_" + c), FontFamily = Res<Microsoft.UI.Xaml.Media.FontFamily>("SwFontSemiBold"), FontSize = 11.5 } };
            // Only Checked is handled, so switching chips triggers one rebuild rather than one for
            // the old chip and one for the new.
            chip.Checked += HistoryOption_Changed;
            HistoryFilter.Children.Add(chip);
        }
        // Each item's tag is the key that FilteredHistory compares against.
        foreach (var (k, lbl) in new[] { ("sort_new", "sort_new"), ("sort_old", "sort_old"), ("sort_best", "sort_best") })
            HistorySort.Items.Add(new ComboBoxItem { Content = T(lbl), Tag = k });
        HistorySort.SelectedIndex = 0;
    }

    /// <summary>
    /// Skips the rebuild while HistoryList is still null and while the history tab is not checked,
    /// so option changes never build a hidden list.
    /// </summary>
    void HistoryOption_Changed(object sender, RoutedEventArgs e) { if (HistoryList != null && TabHistory?.IsChecked == true) BuildHistory(); }
    // The chip currently checked — "all" when none is (between rebuilds).
    string HistoryCat => HistoryFilter.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "all";

    // Which filter chip a run belongs to: the arenas under "arena", a stress run under the part it
    // loads, any other run under its mode (a quick run only under "all").
    static string Category(BenchHistoryRow r)
    {
        if (BenchController.IsArena(r.Mode)) return "arena";
        // A stress run files under the part it loads, e.g. "stress-ram" → "ram"; any other mode is
        // its own category.
        return r.Mode.StartsWith("stress-", StringComparison.Ordinal) ? r.Mode["stress-".Length..] : r.Mode;
    }

    // The number a run sorts by: its overall score, else the weakest per-part score, else pass/fail.
    static int SortValue(BenchHistoryRow r) => r.Overall ?? PartScore(r)?.Item2 ?? (r.Verdict == "pass" ? 1 : 0);

    // The visible history after the filters and the sort (newest first by default).
    IEnumerable<BenchHistoryRow> FilteredHistory()
    {
        string mode = HistoryCat;
        var failed = HistoryFailedOnly.IsChecked == true;
        IEnumerable<BenchHistoryRow> rows = BenchVault.All().Where(r => mode == "all" || Category(r) == mode);
        // Failed-only keeps failed stress runs plus any run with untrusted entries, whatever its
        // kind.
        if (failed) rows = rows.Where(r => (r.Kind == "stress" && r.Verdict == "fail") || r.Untrusted.Length > 0);
        var sort = (HistorySort.SelectedItem as ComboBoxItem)?.Tag as string;
        // "sort_best" groups runs by mode, puts the highest SortValue first within each mode and
        // breaks ties newest first; a missing or unknown tag falls back to newest first.
        return sort == "sort_old"
            ? rows.OrderBy(r => r.AtUtc)
            : sort == "sort_best"
                ? rows.OrderBy(r => r.Mode).ThenByDescending(SortValue).ThenByDescending(r => r.AtUtc)
                : rows.OrderByDescending(r => r.AtUtc);
    }

    // The pitch on the install screen: the feature cards and the trust list.
    void BuildInstallPitch()
    {
        // Any exception stops building the remaining cards and rows without a message.
        try
        {
            InstallIcon.Content = IconTile(ModeIcon("quick"), 64, "SwAccSoftBrush", "SwAccBrush");
            var pitch = new (string Icon, string Key)[]
            {
                (ModeIcon("quick"), "quick"),
                ("M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9.5,3.5 V7 M14.5,3.5 V7 M9.5,17 V20.5 M14.5,17 V20.5 M3.5,9.5 H7 M3.5,14.5 H7 M17,9.5 H20.5 M17,14.5 H20.5", "single"),
                ("M2.5,12.5 H7 L9.5,6 L13,19 L15.5,10 L17,12.5 H21.5", "stress"),
                ("M8,4 H16 V9 A4,4 0 0 1 8,9 Z M8,5.5 H5 V7 A3,3 0 0 0 8,10 M16,5.5 H19 V7 A3,3 0 0 1 16,10 M12,13 V17 M8.5,20 H15.5 M9.5,17 H14.5 V20 H9.5 Z", "rank"),
                ("M12,3 A9,9 0 1 0 12.01,3 Z M12,7 V12 L15.5,14", "history"),
                ("M12,3 L19.5,6 V11.5 C19.5,16 16.3,19.4 12,21 C7.7,19.4 4.5,16 4.5,11.5 V6 Z M8.8,12.2 L11,14.4 L15.4,9.8", "safe"),
            };
            // Six cards fill a 3×2 grid; card i goes to row i / 3 and column i % 3, so i = 4 lands
            // at row 1, column 1.
            for (var i = 0; i < 3; i++) InstallFeatures.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (var i = 0; i < 2; i++) InstallFeatures.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var i = 0; i < pitch.Length; i++)
            {
                var p = pitch[i];
                var cell = new Grid { ColumnSpacing = 12 };
                cell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                cell.Children.Add(IconTile(p.Icon, 36, "SwAccSoftBrush", "SwAccBrush"));
                var text = new StackPanel { Spacing = 2 };
                text.Children.Add(new TextBlock { Text = T("pitch_" + p.Key), FontFamily = Res<Microsoft.UI.Xaml.Media.FontFamily>("SwFontSemiBold"), FontSize = 13, Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap });
                text.Children.Add(new TextBlock { Text = T("pitch_" + p.Key + "_text"), FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush"), TextWrapping = TextWrapping.Wrap });
                Grid.SetColumn(text, 1);
                cell.Children.Add(text);
                var card = new Border { Background = Res<Brush>("SwRowBrush"), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 11, 12, 12), Child = cell };
                Grid.SetRow(card, i / 3);
                Grid.SetColumn(card, i % 3);
                InstallFeatures.Children.Add(card);
            }
            // Each trust line is a small check-mark icon followed by its text.
            foreach (var key in new[] { "trust_signed", "trust_checked", "trust_nochange", "trust_remove" })
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                row.Children.Add(Icon("M5,12.5 L10,17 L19,7.5", 12, "SwAccBrush", 2));
                row.Children.Add(new TextBlock { Text = T("pitch_" + key), FontSize = 11.5, Foreground = Res<Brush>("SwMutedBrush"), VerticalAlignment = VerticalAlignment.Center });
                InstallTrust.Children.Add(row);
            }
        }
        catch (Exception) { }
    }

    // Enables or disables every control below root in the visual tree.
    static void SetEnabledDeep(DependencyObject root, bool on)
    {
        // Recurses through every child, not just Controls, so controls nested in panels are
        // reached; an exception leaves the tree partly updated.
        try
        {
            var n = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < n; i++)
            {
                var c = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
                if (c is Control ctl) ctl.IsEnabled = on;
                SetEnabledDeep(c, on);
            }
        }
        catch { }
    }

    // Path data per mode.
    static string ModeIcon(string mode) => mode switch
    {
        "quick" => "M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2",
        "arena" => "M12,4.5 A7.5,7.5 0 1 0 12.01,4.5 Z M12,2 V7 M12,17 V22 M2,12 H7 M17,12 H22 M12,11 A1,1 0 1 0 12.01,11 Z",
        "cpu" or "stress-cpu" => "M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9.5,3.5 V7 M14.5,3.5 V7 M9.5,17 V20.5 M14.5,17 V20.5 M3.5,9.5 H7 M3.5,14.5 H7 M17,9.5 H20.5 M17,14.5 H20.5",
        "ram" or "stress-ram" => "M2.5,8 H21.5 V15 H2.5 Z M6,10.5 V12.5 M10,10.5 V12.5 M14,10.5 V12.5 M18,10.5 V12.5 M5,15 V18 M9,15 V18 M15,15 V18 M19,15 V18",
        "gpu" or "stress-gpu" => "M12,3 L20,7.5 V16.5 L12,21 L4,16.5 V7.5 Z M12,12 L20,7.5 M12,12 L4,7.5 M12,12 V21",
        "arena2" => "M3,7.5 H15 V16.5 H3 Z M15,10.5 L21,7.5 V16.5 L15,13.5 M6,10.5 H9",
        "arena-gpu" => "M12,2.5 L17.5,9.5 H14.5 L19,15.5 H5 L9.5,9.5 H6.5 Z M12,15.5 V21.5",
        _ => "M2.5,12.5 H7 L9.5,6 L13,19 L15.5,10 L17,12.5 H21.5",
    };

    // The Ranking tab's board picker and the preference icons.
    void BuildRankingControls()
    {
        try
        {
            // The saved ranking preferences provide the initial board and the "mine" toggle.
            var local = BenchRanking.Local;
            foreach (var (g, sub, key) in RankBoards)
                RankBoard.Items.Add(new ComboBoxItem { Content = key.Get(), Tag = g + "|" + sub });
            // Board tags have the form "CatId|Board" to match the saved value; with no match
            // FindIndex gives −1, which Math.Max turns into the first board.
            var sel = Array.FindIndex(RankBoards, b => b.CatId + "|" + b.Board == local.Board);
            RankBoard.SelectedIndex = Math.Max(0, sel);
            RankMine.IsChecked = local.Mine;
            // The suite picker starts with "1.0" as its only entry.
            SetSuites(new[] { "1.0" }, "1.0");
            PrefIconSend.Content = IconTile("M12,15 V4 M7.5,8.5 L12,4 L16.5,8.5 M5,15 V19 H19 V15", 42, "SwAccSoftBrush", "SwAccBrush");
            PrefIconEye.Content = IconTile("M2.5,12 C5.5,6.5 18.5,6.5 21.5,12 C18.5,17.5 5.5,17.5 2.5,12 Z M12,9.3 A2.7,2.7 0 1 1 11.99,9.3 Z", 42, "SwAccSoftBrush", "SwAccBrush");
            PrefIconShield.Content = IconTile("M12,3 L19.5,6 V11.5 C19.5,16 16.3,19.4 12,21 C7.7,19.4 4.5,16 4.5,11.5 V6 Z M8.8,12.2 L11,14.4 L15.4,9.8", 42, "SwAccSoftBrush", "SwAccBrush");
            PrefIconTrash.Content = IconTile("M4.5,7 H19.5 M9.5,7 V4.5 H14.5 V7 M6.5,7 L7.5,20 H16.5 L17.5,7 M10,11 V16.5 M14,11 V16.5", 42, "SwRowBrush", "SwMutedBrush");
            PrefIconVersions.Content = IconTile("M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2", 42, "SwAccSoftBrush", "SwAccBrush");
        }
        catch (Exception) { }
    }

    void SetSuites(IReadOnlyList<string> suites, string selected)
    {
        // Returns early when the same tags are already listed in the same order and the selection
        // matches, so nothing is cleared or reselected.
        if (RankSuite.Items.OfType<ComboBoxItem>().Select(i => i.Tag as string).ToList().SequenceEqual(suites) && SelectedSuite() == selected) return;
        // _suiteSync stays true only while the items are cleared and refilled.
        _suiteSync = true; RankSuite.Items.Clear();
        foreach (var v in suites) RankSuite.Items.Add(new ComboBoxItem { Content = Tf("rank_suite", v), Tag = v });
        // If the requested suite isn't in the list, IndexOf gives −1 and the first suite is
        // selected.
        RankSuite.SelectedIndex = Math.Max(0, suites.ToList().IndexOf(selected));
        _suiteSync = false;
    }
    /// <summary>
    /// With nothing selected, "1.0" is assumed.
    /// </summary>
    string SelectedSuite() => (RankSuite.SelectedItem as ComboBoxItem)?.Tag as string ?? "1.0";

    // A ranking change landed while the result card is open — redraw it.
    void OnRankingChanged()
    {
        // The card is redrawn only while it is visible; a failure during the redraw is swallowed.
        try { if (ResultCard.Visibility == Visibility.Visible) FillResult(); }
        catch (Exception) { }
    }
}
