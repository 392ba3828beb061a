/*
 * Builds the expanded detail view for one benchmark ranking row, plus a compact strip of BIOS
 * chips. FillRankDetails appends to the host in a fixed order: a card grid of sub-scores, each
 * with its percentage gap to the caller's own scores; then a two-column grid with components and
 * raw measurements on the left and BIOS RAM, CPU and other settings on the right; then a footer
 * line. KeyVals returns null when every value is blank, so callers skip whole sections with no
 * data. Join, Section and Note are the shared building blocks for those sections.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Services.Bench;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using static lanneren.Core.LangExtension;

namespace lanneren.Views;

public sealed partial class BenchmarkView : UserControl
{
    /// <summary>
    /// Shows at most four chips and then one "+N" chip for the rest. For example, six available
    /// settings give four chips plus "+2", so the panel has five children.
    /// </summary>
    static StackPanel BiosChips(JsonElement? bios)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Margin = new Thickness(0, 3, 0, 0) };
        int extra = 0;
        void AddChip(string t)
        {
            // The local function shares sp and extra with the enclosing method, so the order of
            // the AddChip calls below decides which settings stay visible once the limit is
            // reached.
            if (sp.Children.Count < 4) sp.Children.Add(Chip(t, "SwRowBrush", "SwDimBrush"));
            else extra++;
        }
        var ram = Sub(bios, "ram");
        var pbo = Sub(bios, "pbo");
        // A profile chip appears only when xmp is exactly "on". It uses the profile name when
        // present and otherwise the generic label.
        if (Val(ram, "xmp") == "on") AddChip(Val(ram, "prof") ?? "XMP / EXPO");
        // tRFC is only appended to the timings chip. It gets no chip of its own when Timings
        // yields nothing.
        if (Timings(ram) is { } tm) AddChip(tm + (Val(ram, "rfc") is { } rfc ? " · tRFC " + rfc : ""));
        if (Val(ram, "vdd") is { } vo) AddChip("VDD " + vo + " V");
        if (Val(ram, "fclk") is { } fc) AddChip("FCLK " + fc);
        if (Val(pbo, "co_min") is { } cmin) AddChip("CO " + cmin + " … " + Val(pbo, "co_max"));
        if (Val(pbo, "boost") is { } b) AddChip("boost " + b + " MHz");
        if (Val(pbo, "ppt") is { } ppt) AddChip("PPT " + ppt + " W");
        // ReBAR is read straight from the JSON rather than through Val, and needs bios to be an
        // object whose rebar property is the literal true.
        if (bios?.ValueKind == JsonValueKind.Object && bios.Value.TryGetProperty("rebar", out var rb)
            && rb.ValueKind == JsonValueKind.True) AddChip("ReBAR");
        if (extra > 0) sp.Children.Add(Chip("+" + extra.ToString(Cul), "SwRowBrush", "SwDimBrush"));
        return sp;
    }

    // Баллы рейтинга по id под-оценки
    static int? MinePart(BenchHistoryRow? m, string id) => m == null ? null : id switch
    {
        "overall" => m.Overall,
        "tasks" => m.Tasks,
        "browser" => m.Browser,
        "gaming" => m.Gaming,
        "gpu3d" => m.Gpu3d,
        "aaa" => m.Aaa,
        "esport" => m.Esport,
        "arena" => m.Arena,
        "gamecpu" => m.Gamecpu,
        "cpu1t" => m.Cpu1t,
        "cpuall" => m.Cpuall,
        "ram" => m.Ram,
        _ => null,
    };

    /// <summary>
    /// mine maps sub-score ids to the caller's points. Comparisons are skipped on the caller's own
    /// row (r.Me) and when mine is null.
    /// </summary>
    void FillRankDetails(StackPanel host, BenchRankRow r, string suite, IReadOnlyDictionary<string, int>? mine)
    {
        var valB = Res<Brush>("SwFgBrush");
        var dimB = Res<Brush>("SwDimBrush");

        // Под-оценки карточками + разница с моим ПК
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        // Keeps the order of RankParts and drops parts this row has no score for, so the cards
        // follow a fixed order whatever order r.Parts stores them in.
        var parts = RankParts.Where(p => r.Parts.ContainsKey(p.Key)).ToList();
        int cols = Math.Min(4, Math.Max(1, parts.Count));
        for (int k = 0; k < cols; k++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int k = 0; k < parts.Count; k++)
        {
            // Starts a new auto-height row before every cols-th card.
            if (k % cols == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var (part, _) = parts[k];
            int pts = r.Parts[part];
            var cell = new StackPanel { Spacing = 1 };
            cell.Children.Add(new TextBlock { Text = T("rank_s_" + part), FontSize = 11, Foreground = dimB, TextTrimming = TextTrimming.CharacterEllipsis });
            cell.Children.Add(new TextBlock { Text = Pts(pts), FontSize = 15, FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = valB });
            // Requires mp > 0, which keeps the division below from dividing by zero or by a
            // negative baseline.
            if (!r.Me && mine != null && mine.TryGetValue(part, out var mp) && mp > 0)
            {
                // Gives the relative gap in percent. For example, pts 1200 against mp 1000 gives
                // 20, shown as "+20%". Negative values get their minus sign from ToString.
                double d = (pts - mp) * 100.0 / mp;
                // With the "0" format a gap of 0.6 would print as "1%", but any |d| < 1 is shown
                // as "same" in the dim brush instead.
                var sign = (d > 0 ? "+" : "") + d.ToString("0", Cul) + "%";
                cell.Children.Add(new TextBlock
                {
                    Text = Math.Abs(d) < 1 ? T("rank_d_same") : Tf("rank_d_vs_me", sign),
                    FontSize = 11,
                    Foreground = Res<Brush>(Math.Abs(d) < 1 ? "SwDimBrush" : d > 0 ? "SwAccBrush" : "SwWarnBrush"),
                });
            }
            var card = new Border { Background = Res<Brush>("SwRowBrush"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 10, 8), Child = cell };
            // Places the cards row by row. For example, k=5 with cols=4 lands at row 1, column 1.
            Grid.SetRow(card, k / cols);
            Grid.SetColumn(card, k % cols);
            grid.Children.Add(card);
        }
        if (parts.Count > 0) host.Children.Add(Section(T("rank_d_score"), grid, "M8,4 H16 V9 A4,4 0 0 1 8,9 Z M8,5.5 H5 V7 A3,3 0 0 0 8,10 M16,5.5 H19 V7 A3,3 0 0 1 16,10 M12,13 V17 M8.5,20 H15.5 M9.5,17 H14.5 V20 H9.5 Z"));

        // Две колонки: ПК | [Сырые][Био]
        var cols2 = new Grid { ColumnSpacing = 24 };
        cols2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cols2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel { Spacing = 12 };
        var right = new StackPanel { Spacing = 12 };
        // Only the right panel needs an explicit column. The left panel stays in the default
        // column 0.
        Grid.SetColumn(right, 1);
        cols2.Children.Add(left);
        cols2.Children.Add(right);

        // Компоненты
        var pcRows = KeyVals(
            (T("rank_d_cpu"), r.Cpu),
            (T("rank_d_gpu"), r.Gpu),
            (T("rank_d_ram"), r.Ram),
            (T("rank_d_ram_kit"), r.RamKit),
            (T("rank_d_ram_ic"), r.RamIc),
            (T("rank_d_board"), r.Board)
        );
        // The section is added only if at least one component string is non-blank.
        if (pcRows != null) left.Children.Add(Section(T("rank_d_pc"), pcRows, "M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9.5,3.5 V7 M14.5,3.5 V7 M9.5,17 V20.5 M14.5,17 V20.5 M3.5,9.5 H7 M3.5,14.5 H7 M17,9.5 H20.5 M17,14.5 H20.5"));
        // When both RAM and board are empty strings, the row has withheld its spec, and a note
        // explains this instead of leaving the gap unexplained.
        if (r.Ram.Length == 0 && r.Board.Length == 0)
            left.Children.Add(Note(T("rank_d_hidden_spec")));
        // Formats a numeric raw field with the invariant-style culture and appends its unit. For
        // example, 143.26 with "0.0" becomes "143.3 FPS". A missing field yields null, which
        // removes that row.
        string RawVal(string k, string f, string u) => Flt(r.Raw, k, f) is { } d ? d.ToString(f, Cul) + u : null;
        var raw = KeyVals(
            (T("rank_d_fps"), RawVal("gpu_fps", "0.0", " FPS")),
            (T("rank_d_low1"), RawVal("gpu_low1", "0.0", " FPS")),
            (T("rank_d_ram_read"), RawVal("ram_gbs", "0.0", " GB/s")),
            (T("rank_d_ram_lat"), RawVal("ram_ns", "0.0", " ns")),
            (T("rank_d_scaling"), RawVal("cpu_scaling", "0.00", "×")),
            // Игровой профиль v2
            (T("rank_d_web"), RawVal("web_fps", "0", " FPS")),
            (T("rank_d_arena"), RawVal("arena_fps", "0", " FPS")),
            (T("rank_d_arena_low1"), RawVal("arena_low1", "0", " FPS")),
            (T("rank_d_game8"), RawVal("game48_8t", "0.0", " M/s")),
            (T("rank_d_game1"), RawVal("game48_1t", "0.0", " M/s")));
        if (raw != null) left.Children.Add(Section(T("rank_d_raw"), raw, "M4,20 V4 M4,20 H20 M8,16 V11 M12,16 V7 M16,16 V13"));

        // BIOS: RAM
        var ram = Sub(r.Bios, "ram");
        // Some RAM rows fall back to PBO data (VSOC), so pbo is resolved before the RAM table.
        var pbo = Sub(r.Bios, "pbo");
        // "on" shows the profile name or the fallback label, and "off" shows the localized off.
        // Any other value, or none, hides the row.
        var profile = Val(ram, "xmp") switch { "on" => Val(ram, "prof") ?? "XMP / EXPO", "off" => T("rank_d_off"), _ => null };
        // Produced only when mt exists. For example, ddr "5", mt "6000" and jedec "4800" give
        // "DDR5-6000 MT/s  (JEDEC 4800)".
        var speed = Val(ram, "mt") is { } mt ? (Val(ram, "ddr") is { } ddr ? $"DDR{ddr}-" : "") + mt + " MT/s" + (Val(ram, "jedec") is { } jec ? $"  (JEDEC {jec})" : "") : null;
        var ramRows = KeyVals(
            (T("rank_d_profile"), profile),
            (T("rank_d_speed"), speed),
            (T("rank_d_timings"), Timings(ram)),
            ("tRC", Val(ram, "rc")),
            ("tRFC", Val(ram, "rfc")),
            ("tREFI", Val(ram, "refi")),
            ("Refresh", Val(ram, "refm")),
            ("tRFC2 / tRFCsb", Join(Val(ram, "rfc2"), Val(ram, "rfcsb"))),
            ("tRDRDSCL / tWRWRSCL", Join(Val(ram, "rdrdscl"), Val(ram, "wrwrscl"))),
            ("tRDWR / tWRRD", Join(Val(ram, "rdwr"), Val(ram, "wrrd"))),
            ("tRRD_S / L", Join(Val(ram, "rrds"), Val(ram, "rrdl"))),
            ("tFAW", Val(ram, "faw")),
            ("tWTR_S / L", Join(Val(ram, "wtrs"), Val(ram, "wtrl"))),
            ("tWR", Val(ram, "wr")),
            ("tCWL", Val(ram, "cwl")),
            ("tRTP", Val(ram, "rtp")),
            ("tRCDWR", Val(ram, "rcdwr")),
            ("Command Rate", Val(ram, "cr") is { } cr ? cr + "T" : null),
            ("Gear Down", Val(ram, "gdm") is { } gdm ? (gdm == "1" ? T("rank_d_on") : T("rank_d_off")) : null),
            ("Power Down", Val(ram, "pdm") is { } pdm ? (pdm == "1" ? T("rank_d_on") : T("rank_d_off")) : null),
            ("Gear", Val(ram, "gear")),
            ("VDD / VDDQ", Join(FmtV(Val(ram, "vdd")), FmtV(Val(ram, "vddq")))),
            ("VPP", FmtV(Val(ram, "vpp"))),
            ("VSOC", FmtV(Val(ram, "vsoc") ?? Val(pbo, "vsoc"))),
            ("VCCSA", FmtV(Val(ram, "vccsa"))),
            ("FCLK / UCLK / MCLK", Join(Val(ram, "fclk"), Val(ram, "uclk"), Val(ram, "mclk")))
        );
        // The RAM section appears only when at least one RAM value is present.
        if (ramRows != null) right.Children.Add(Section(T("rank_d_bios_ram"), ramRows, "M2.5,8 H21.5 V15 H2.5 Z M6,10.5 V12.5 M10,10.5 V12.5 M14,10.5 V12.5 M18,10.5 V12.5 M5,15 V18 M9,15 V18 M15,15 V18 M19,15 V18"));

        // BIOS: CPU
        var co = Val(pbo, "co_min") is { } cmin ? (cmin == Val(pbo, "co_max") ? cmin : cmin + " … " + Val(pbo, "co_max")) + (Val(pbo, "co_n") is { } cn ? $"  ({Tf("rank_d_cores", cn)})" : "") : null;
        // The Curve Optimizer value shows a single number when co_min equals co_max, and otherwise
        // a range such as "-30 … -15", with the core count appended when co_n exists.
        var pboRows = KeyVals(
            ("PPT / TDC / EDC", Join(FmtW(Val(pbo, "ppt")), FmtA(Val(pbo, "tdc")), FmtA(Val(pbo, "edc")))),
            ("PL1 / PL2", Join(FmtW(Val(pbo, "pl1")), FmtW(Val(pbo, "pl2")))),
            ("STAPM / Fast PPT", Join(FmtW(Val(pbo, "stapm")), FmtW(Val(pbo, "pptfast")))),
            ("Curve Optimizer", co),
            ("Scalar", Val(pbo, "scalar") is { } sc ? sc + "×" : null),
            (T("rank_d_boost"), FmtM(Val(pbo, "boost"))),
            ("Vcore", FmtV(Val(pbo, "vcore"))),
            ("Undervolt", Val(pbo, "uv") is { } uv ? uv + " mV" : null)
        );
        if (pboRows != null) right.Children.Add(Section(T("rank_d_bios_cpu"), pboRows, "M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9.5,3.5 V7 M14.5,3.5 V7 M9.5,17 V20.5 M14.5,17 V20.5 M3.5,9.5 H7 M3.5,14.5 H7 M17,9.5 H20.5 M17,14.5 H20.5"));

        // BIOS: остальное
        var bios = r.Bios;
        // These values are shown as stored, except fw, which is uppercased. The null-conditional
        // call lets a missing fw drop its row.
        var other = KeyVals(
            ("Resizable BAR", Val(bios, "rebar")),
            ("HAGS", Val(bios, "hags")),
            ("Secure Boot", Val(bios, "sb")),
            (T("rank_d_virt"), Val(bios, "virt")),
            (T("rank_d_fw"), Val(bios, "fw")?.ToUpperInvariant()));
        if (other != null) right.Children.Add(Section(T("rank_d_other"), other, "M12,3 L19.5,6 V11.5 C19.5,16 16.3,19.4 12,21 C7.7,19.4 4.5,16 4.5,11.5 V6 Z M8.8,12.2 L11,14.4 L15.4,9.8"));

        // When no BIOS section was added, the right column gets a hidden-BIOS note under the RAM
        // heading rather than staying empty.
        if (right.Children.Count == 0)
            right.Children.Add(Section(T("rank_d_bios_ram"), Note(T("rank_d_hidden_bios")), "M2.5,8 H21.5 V15 H2.5 Z M6,10.5 V12.5 M10,10.5 V12.5 M14,10.5 V12.5 M18,10.5 V12.5 M5,15 V18 M9,15 V18 M15,15 V18 M19,15 V18"));

        host.Children.Add(cols2);
        // The footer shows "?" for an empty version and the timestamp in local time with the "g"
        // pattern. A provisional marker is added when r.Prov is set.
        host.Children.Add(new TextBlock { Text = Tf("rank_d_foot", r.Ver.Length > 0 ? r.Ver : "?", suite, r.At.ToLocalTime().ToString("g", Cul)) + (r.Prov ? "  ·  " + T("rank_d_prov") : ""), FontSize = 11, Foreground = dimB, TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>
    /// Returns null only when every part is null, so KeyVals drops the row. Otherwise each missing
    /// part becomes a dash, for example Join("1.35", null) gives "1.35 / –".
    /// </summary>
    static string Join(params string[] v) => v.All(x => x is null) ? null : string.Join(" / ", v.Select(x => x ?? "–"));
    /// <summary>
    /// Stacks an uppercased heading, with an optional icon path, above the given content.
    /// </summary>
    static StackPanel Section(string title, UIElement content, string icon = null)
    {
        var sp = new StackPanel { Spacing = 6 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (icon != null) head.Children.Add(Icon(icon, 13, "SwAccBrush", 1.7));
        head.Children.Add(new TextBlock
        {
            Text = title.ToUpper(Cul),
            FontSize = 10.5,
            FontFamily = Res<FontFamily>("SwFontSemiBold"),
            Foreground = Res<Brush>("SwMutedBrush"),
            CharacterSpacing = 40,
            VerticalAlignment = VerticalAlignment.Center,
        });
        sp.Children.Add(head);
        sp.Children.Add(content);
        return sp;
    }
    /// <summary>
    /// Dim, wrapping text used for placeholder explanations inside sections.
    /// </summary>
    static TextBlock Note(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Res<Brush>("SwDimBrush"),
        TextWrapping = TextWrapping.Wrap,
    };
    /// <summary>
    /// Builds a two-column table with a fixed 130-pixel key column and a wrapping, selectable value
    /// column.
    /// </summary>
    static Grid KeyVals(params (string Key, string? Val)[] rows)
    {
        // Null, empty and whitespace-only values are filtered out, so callers can pass every
        // candidate row unconditionally.
        var list = rows.Where(x => !string.IsNullOrWhiteSpace(x.Val)).ToList();
        // Returning null instead of an empty grid is what lets callers omit the whole section.
        if (list.Count == 0) return null;
        var g = new Grid { ColumnSpacing = 12, RowSpacing = 3 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < list.Count; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var k = new TextBlock { Text = list[i].Key, FontSize = 12, Foreground = Res<Brush>("SwDimBrush"), TextTrimming = TextTrimming.CharacterEllipsis };
            var v = new TextBlock { Text = list[i].Val, FontSize = 12, Foreground = Res<Brush>("SwFgBrush"), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
            // Each pair shares row i. Only the value needs an explicit column, since the key stays
            // in column 0.
            Grid.SetRow(k, i); Grid.SetRow(v, i); Grid.SetColumn(v, 1);
            g.Children.Add(k); g.Children.Add(v);
        }
        return g;
    }
}
