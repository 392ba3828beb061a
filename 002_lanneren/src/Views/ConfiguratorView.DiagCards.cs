/*
 * Builds the configurator's cards in code as WinUI element trees: a hero card with the scope
 * picker, the start button and a speedometer drawing, a diagnosis card listing the scanned
 * machine, and a background card grouping idle processes into chips. Every card reads the shared
 * `_answers` object and the `_answered` and `_startBlocked` flags. Building the scope picker also
 * writes `_answers.FreeUser` from the licence. Tapping a permission chip flips that group's
 * `_answers.Allow` entries, clears `_answered` and calls `RefreshNow`.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Services;
using lanneren.Services.Config;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace lanneren.Views;

/// <summary>
/// Configurator mode: a guided walk through what the tool will change on this PC. It is based on a
/// scan of the machine (CPU, GPU, RAM, power, idle background processes) and on the client's answers.
/// </summary>
public sealed partial class ConfiguratorView : UserControl
{
    // ---------------------------------------------------------------------- cards

    Border HeroCard(ConfigDiagnosis d)
    {
        // A null diagnosis is treated as a free licence, so the scope picker shows only the free
        // permission set.
        var pro = d?.Pro ?? false;
        // Two columns: the text stack takes the remaining width (star) and the gauge column sizes
        // to its content.
        var card = new Border { Style = Res<Style>("SwCardHi"), Padding = new Thickness(26, 22, 26, 22) };
        var grid = new Grid { ColumnSpacing = 24 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Spacing = 10 };
        left.Children.Add(new TextBlock { Text = T("cfg_title"), FontFamily = Res<FontFamily>("SwFontBold"), FontSize = 24, Foreground = Res<Brush>("SwFgBrush") });
        left.Children.Add(new TextBlock { Text = T("cfg_hero_text"), Style = (Style)Resources["CfgBody"], FontSize = 13, MaxWidth = 540, HorizontalAlignment = HorizontalAlignment.Left });
        left.Children.Add(BetaNote("cfg_beta_note_start", 540));
        // Building the picker writes `_answers.FreeUser` as a side effect, so the answers follow
        // the licence each time the hero card is built.
        left.Children.Add(ScopePicker(pro));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The answers summary appears only after the client has answered; otherwise a placeholder
        // key is shown.
        row.Children.Add(new TextBlock { Text = _answered ? Tf("cfg_answers_line", AnswersSummary()) : T("cfg_answers_none"),
                          Style = (Style)Resources["CfgCap"], VerticalAlignment = VerticalAlignment.Center, MaxWidth = 470, TextWrapping = TextWrapping.Wrap });
        if (_answered)
        {
            var change = new HyperlinkButton { Content = T("cfg_answers_change"), Padding = new Thickness(0), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            // The link switches to the Settings tab by checking it, wrapped in `Safe` with the
            // label "Change".
            change.Click += (_, _) => Safe(() => TabSettings.IsChecked = true, "Change");
            row.Children.Add(change);
        }
        left.Children.Add(row);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(0, 4, 0, 0) };
        // The start button is enabled only when a diagnosis exists and reports `BenchLive`, so it
        // stays disabled while the scan is still running.
        var go = new Button { Style = Res<Style>("SwAccentButton"), MinHeight = 42, Padding = new Thickness(22, 0, 22, 0),
            IsEnabled = d != null && d.BenchLive,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children =
            {
                new Path { Data = Geo("M7,4.5 L19,12 L7,19.5 Z"), Fill = Res<Brush>("SwAccInkBrush"), Width = 12, Height = 12,
                           Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = T("cfg_run_button"), FontFamily = Res<FontFamily>("SwFontSemiBold"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center }
            } } };
        AutomationProperties.SetAutomationId(go, "CfgStart");
        AutomationProperties.SetName(go, T("cfg_run_button"));
        // The handler awaits `StartRunAsync`.
        go.Click += async (_, _) => await StartRunAsync();
        actions.Children.Add(go);
        actions.Children.Add(new TextBlock { Text = MetaText(d), Style = (Style)Resources["CfgCap"], VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 330 });
        left.Children.Add(actions);
        left.Children.Add(LengthPicker(d));
        left.Children.Add(RestoreToggle());
        // A warning line is added only while `_startBlocked` is set.
        if (_startBlocked) left.Children.Add(new TextBlock { Text = T("cfg_start_busy"), Style = (Style)Resources["CfgCap"], Foreground = Res<Brush>("SwWarnBrush") });
        // The safety line picks its text key from `_answers.RestorePoint`.
        left.Children.Add(new TextBlock { Text = T(_answers.RestorePoint ? "cfg_plan_safe" : "cfg_plan_safe_norp"),
            Style = (Style)Resources["CfgCap"], MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left, TextWrapping = TextWrapping.Wrap });
        left.Children.Add(OutsideTestPanel());
        grid.Children.Add(left);

        // The speedometer is the mode's signature: dial around, then a definite needle.
        var gauge = GaugeArt();
        Grid.SetColumn(gauge, 1);
        grid.Children.Add(gauge);

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Draws on a fixed 200×140 canvas inside a 190×140 Viewbox. The default uniform stretch scales
    /// by min(190/200, 140/140) = 0.95, giving 190×133. Hit testing is off, so the drawing never
    /// takes taps.
    /// </summary>
    static FrameworkElement GaugeArt()
    {
        var c = new Canvas { Width = 200, Height = 140 };

        // Each stroke becomes a Path with no fill, coloured from a theme brush key.
        void Stroke(string data, string brush, double width) =>
            c.Children.Add(new Path { Data = Geo(data), Stroke = Res<Brush>(brush), StrokeThickness = width });

        // Semicircular dial sweeping 180 degrees above the dial base line (y=120):
        // left end (24,120) -> through the top (100,44) -> right end (176,120).
        Stroke("M24,120 A76,76 0 0 1 176,120", "SwLineBrush", 14);
        // The tuned arc: most of the dial.
        Stroke("M24,120 A76,76 0 0 1 154,66", "SwAccBrush", 14);
        // Needle from the hub, then the tick marks around the dial.
        Stroke("M100,120 L148,74", "SwFgBrush", 5);
        // Five short ticks, each aimed at the hub. For example, the top tick runs from (100,40) to
        // (100,49), straight down toward (100,120).
        Stroke("M36,84 L44,88 M60,56 L66,63 M100,40 L100,49 M140,56 L134,63 M164,84 L156,88", "SwMutedBrush", 3);
        var hub = new Ellipse { Width = 20, Height = 20, Fill = Res<Brush>("SwFgBrush") };
        // A 20×20 ellipse placed at (90,110) is centred on (100,120): the needle's start point and
        // the centre of the arc.
        Canvas.SetLeft(hub, 90); Canvas.SetTop(hub, 110);
        c.Children.Add(hub);

        return new Viewbox { Width = 190, Height = 140, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Child = c };
    }

    /// <summary>
    /// While the diagnosis is null, the card shows only its heading with the busy text. The detail
    /// rows appear once a scan result exists.
    /// </summary>
    Border DiagCard(ConfigDiagnosis d)
    {
        var card = Card(false);
        var col = new StackPanel { Spacing = 12 };
        col.Children.Add(Head("M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9,4 V7 M12,4 V7 M15,4 V7 M9,17 V20 M12,17 V20 M15,17 V20 M4,9 H7 M4,12 H7 M4,15 H7 M17,9 H20 M17,12 H20 M17,15 H20",
                              T("cfg_diag_title"), d == null ? T("cfg_diag_busy") : T("cfg_diag_text"), 42));
        // Each row is (label, value, brush key or null). Missing data shows "-", for example when
        // the CPU name is empty or `RamGb` is 0. Battery state is appended only for laptops.
        // Running on battery and a missing bench get the warning brush.
        if (d != null)
            col.Children.Add(Rows(new[]
            {
                (T("cfg_d_license"), d.Pro ? "PRO" : T("cfg_free"), d.Pro ? "SwAccBrush" : null),
                (T("cpu"), d.Cpu.Length > 0 ? $"{d.Cpu} · {d.Cores}/{d.Threads}" : "-", null),
                (T("gpu"), d.Gpu.Length > 0 ? d.Gpu : "-", null),
                (T("ram"), d.RamGb > 0 ? d.RamGb + " GB" : "-", null),
                (T("cfg_d_machine"), (d.Laptop ? T("cfg_laptop") : T("cfg_desktop")) + (d.Laptop ? " · " + (d.OnBattery ? T("cfg_on_battery") : T("cfg_on_ac")) : ""),
                    d.OnBattery ? "SwWarnBrush" : null),
                (T("cfg_d_windows"), d.Windows, null),
                (T("cfg_d_bench"), d.BenchInstalled ? T("cfg_bench_ok") : T("cfg_bench_missing"), d.BenchInstalled ? null : "SwWarnBrush"),
            }, 168));
        card.Child = col;
        return card;
    }

    /// <summary>
    /// Lists background processes in two fixed groups, Tools first and then Protected; only entries
    /// in these two groups are shown.
    /// </summary>
    Border BackgroundCard(ConfigDiagnosis d)
    {
        var card = Card(false);
        var col = new StackPanel { Spacing = 12 };
        col.Children.Add(Head("M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z", T("cfg_bg_title"), T("cfg_bg_text"), 42));
        if (d != null)
        {
            var cols = new StackPanel { Spacing = 8 };
            foreach (var (grp, title, color) in new[] { (BgGroup.Tools, "cfg_bg_tools", "SwFgBrush"), (BgGroup.Protected, "cfg_bg_protected", "SwAccBrush") })
            {
                var items = d.Background.Where(b => b.Group == grp).ToList();
                // A group with no entries gets neither a caption nor chips.
                if (items.Count == 0) continue;
                cols.Children.Add(new TextBlock { Text = T(title), Style = (Style)Resources["CfgCap"], FontFamily = Res<FontFamily>("SwFontSemiBold") });
                // A chip reads "Label — What", or just the label when `What` is empty.
                cols.Children.Add(Chips(items.Select(b => b.Label + (b.What.Length > 0 ? " — " + b.What : "")), color, 3));
            }
            col.Children.Add(cols);
        }

        card.Child = col;
        return card;
    }

    /// <summary>
    /// A caption block: a semibold title over dimmer wrapped body text.
    /// </summary>
    static StackPanel Section(string title, string text) => new StackPanel
    {
        Spacing = 2,
        Margin = new Thickness(4, 8, 0, 0),
        Children =
        {
            new TextBlock { Text = title, FontFamily = Res<FontFamily>("SwFontSemiBold"), FontSize = 15, Foreground = Res<Brush>("SwFgBrush") },
            new TextBlock { Text = text, FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush"), TextWrapping = TextWrapping.Wrap },
        },
    };

    // Scope choice (recommended / full / pick) and the permission groups it covers.
    FrameworkElement ScopePicker(bool pro)
    {
        // The picker works on the shared answers object itself, so the FreeUser write is visible
        // to every later reader.
        var a = _answers;
        a.FreeUser = !pro;

        var wrap = new StackPanel { Spacing = 8, Margin = new Thickness(0, 2, 0, 4) };
        var seg = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        seg.Children.Add(new TextBlock { Text = T("cfg_scope"), FontSize = 12.5, FontFamily = Res<FontFamily>("SwFontSemiBold"),
            Foreground = Res<Brush>("SwMutedBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        // A segment is highlighted when `Scope` equals its exact string. An unrecognised `Scope`
        // highlights none of them and falls through to the pick hint below.
        seg.Children.Add(ScopeSegment(T("cfg_scope_rec"), a.Scope == "rec", () => SetScope("rec")));
        seg.Children.Add(ScopeSegment(T("cfg_scope_full"), a.Scope == "full", () => SetScope("full")));
        seg.Children.Add(ScopeSegment(T("cfg_scope_pick"), a.Scope == "pick", () => SetScope("pick")));
        wrap.Children.Add(seg);
        wrap.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, MaxWidth = 540, HorizontalAlignment = HorizontalAlignment.Left,
            Text = T(a.Scope == "full" ? "cfg_scope_full_hint"
                     : a.Scope == "rec" ? (pro ? "cfg_scope_rec_hint" : "cfg_scope_rec_hint_free")
                     : "cfg_scope_pick_hint"),
            Style = (Style)Resources["CfgCap"],
        });

        // Who may turn it on, stated up front instead of appearing later as a "page off" toast.
        var perms = new List<(string ic, string key, string[] tests)>();
        // Free licence: power {plan} and windows {svc, gamemode}. Pro: power {plan, cpumin}, cpu
        // {prio, cores, timer}, windows {svc, gamemode, focus, shell} and memory {standby}.
        perms.Add(("M3,17 A9,9 0 0 1 21,17 M12,17 L16,11", "cfg_grp_power", pro ? new[] { "plan", "cpumin" } : new[] { "plan" }));
        perms.Add(("M4,5 L11,4 V11 H4 Z M13,3.8 L20,3 V11 H13 Z M4,13 H11 V20 L4,19 Z M13,13 H20 V21 L13,20.2 Z", "cfg_grp_windows",
                   pro ? new[] { "svc", "gamemode", "focus", "shell" } : new[] { "svc", "gamemode" }));
        // Inserting at index 1 places the CPU group between power and windows, giving the order
        // power, cpu, windows, memory.
        if (pro) perms.Insert(1, ("M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9,4 V7 M12,4 V7 M15,4 V7 M9,17 V20 M12,17 V20 M15,17 V20 M4,9 H7 M4,12 H7 M4,15 H7 M17,9 H20 M17,12 H20 M17,15 H20",
                                  "cfg_grp_cpu", new[] { "prio", "cores", "timer" }));
        if (pro) perms.Add(("M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z", "cfg_grp_memory", new[] { "standby" }));
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var (ic, key, tests) in perms) strip.Children.Add(GroupChip(ic, T(key), tests, a));
        wrap.Children.Add(strip);
        // The advanced panel is added only for pro.
        if (pro) wrap.Children.Add(AdvancedPanel(a));
        return wrap;
    }

    // One toggleable permission chip: "4/4" when everything in it is allowed, "0/4" when nothing is.
    Border GroupChip(string icon, string text, string[] tests, ConfigAnswers a)
    {
        // The chip counts how many of its tests `a.Wants` accepts, for example 1 of {plan, cpumin}
        // gives "1/2".
        int on = tests.Count(a.Wants);
        bool any = on > 0;
        // All allowed gives an accent border. Some allowed gives a muted border. None allowed
        // gives the tile border, the card background, 0.6 opacity and the group icon instead of
        // the check mark.
        var chip = new Border
        {
            Background = Res<Brush>(any ? "SwRowBrush" : "SwCardBrush"),
            BorderBrush = Res<Brush>(on == tests.Length ? "SwAccBrush" : any ? "SwMutedBrush" : "SwTileBorderBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 5, 12, 5), Opacity = any ? 1 : 0.6,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Children =
            {
                Icon(any ? "M5,12.5 L10,17 L19,7.5" : icon, 14, any ? "SwAccBrush" : "SwDimBrush", 1.8),
                new TextBlock { Text = text, FontSize = 12, FontFamily = Res<FontFamily>("SwFontSemiBold"),
                                Foreground = Res<Brush>(any ? "SwFgBrush" : "SwDimBrush"), VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = on.ToString(Cul) + "/" + tests.Length.ToString(Cul), FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush"), VerticalAlignment = VerticalAlignment.Center },
            } },
        };
        // Screen readers hear the count too, for example the group name followed by "1/2".
        AutomationProperties.SetName(chip, text + " " + on + "/" + tests.Length);
        chip.Tapped += (_, e) =>
        {
            // The tap uses the count taken when the chip was built. A partly or wholly off group
            // turns fully on, and only a fully on group turns off, so 1/2 becomes 2/2 and 2/2
            // becomes 0/2.
            bool turnOn = on != tests.Length;
            foreach (var t in tests) a.Allow[t] = turnOn;
            // Clearing `_answered` makes the next hero card show the no-answers placeholder
            // instead of the summary.
            _answered = false;
            RefreshNow();
            // The permission switches live one click away under Settings > Advanced; name them,
            // otherwise a client who unchecks Plan has no idea where Power plan lives now.
            if (!turnOn) ToastAt(chip, ToastKind.Info, Tf("cfg_off_where", T("cfg_tab_settings")));
            // Marking the tap handled keeps it from reaching parent elements.
            e.Handled = true;
        };
        return chip;
    }
}
