/*
 * Builds small reusable WinUI pieces for a configurator view: wrapping chip rows, section headers,
 * pill-shaped toggle chips, stroked icon paths, change-list entries and short value formatters.
 * Icon shapes are kept as path-data strings, either in tables that pair an icon with a text key or
 * in the nested Ico class, and AddPath turns one into a round-capped stroke on a drawing context's
 * canvas. Heat-test samples come in through OnHeat, which records the current and peak reading and
 * then rebuilds the live view in the heat host. StopHeat ends a running test through its
 * cancellation source.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinPath = Microsoft.UI.Xaml.Shapes.Path;

namespace lanneren.Views;

public sealed partial class ConfiguratorView : UserControl
{
    static string _pauseDecision = "";
    static List<string> _pauseAdded = new();
    static string _gpuErr = "";

    // --- Reusable building blocks (chips/rows/pills) ---
    static FrameworkElement Chips(IEnumerable<string> items, string fg, int perRow = 4)
    {
        // A horizontal wrap panel lays chips out left to right and moves to a new line when the
        // width runs out, so the number of chips per line depends on the available width.
        var wp = new lanneren.Core.Compat.WrapPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal };
        // Each item becomes its own rounded chip, and an empty sequence returns an empty panel.
        // Text wider than 210 is cut with an ellipsis, and the right and bottom margins of 5 keep
        // neighbouring chips apart on both axes.
        foreach (var c in items)
            wp.Children.Add(new Border
            {
                Background = Res<Brush>("SwRowBrush"), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 3, 8, 4), Margin = new Thickness(0, 0, 5, 5),
                Child = new TextBlock { Text = c, FontSize = 11.5, Foreground = Res<Brush>(fg), MaxWidth = 210, TextTrimming = TextTrimming.CharacterEllipsis },
            });
        return wp;
    }

    // --- Sections ---
    static readonly (string icon, string text, string prop, bool isNum)[] AdvItems =
    {
        ("M3,17 A9,9 0 0 1 21,17 M12,17 L16,11", "cfg_chip_plan", "plan", false),
        ("M12,4 L21,9 L12,14 L3,9 Z M3,13.5 L12,18.5 L21,13.5", "cfg_chip_services", "svc", false),
        ("M7,9 H17 A4,4 0 0 1 21,13 V14 A3,3 0 0 1 15.6,15.8 L14.5,14.5 H9.5 L8.4,15.8 A3,3 0 0 1 3,14 V13 A4,4 0 0 1 7,9 Z M8,11 V14 M6.5,12.5 H9.5 M15.5,12 H15.6 M17,13.5 H17.1", "cfg_chip_gamemode", "gamemode", false),
        ("M12,3 A9,9 0 1 0 12.01,3 Z M12,7.5 A4.5,4.5 0 1 0 12.01,7.5 Z M12,11.5 V12.5", "cfg_chip_prio", "prio", true),
        ("M12,3 A9,9 0 1 0 12.01,3 Z M12,7 V12 L15,14", "cfg_chip_timer", "timer", true),
        ("M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9,4 V7 M12,4 V7 M15,4 V7 M9,17 V20 M12,17 V20 M15,17 V20 M4,9 H7 M4,12 H7 M4,15 H7 M17,9 H20 M17,12 H20 M17,15 H20", "cfg_chip_cores", "cores", true),
        ("M4,5 H20 V16 H9 L5,20 V16 H4 Z", "cfg_chip_focus", "focus", true),
        ("M4,5 L11,4 V11 H4 Z M13,3.8 L20,3 V11 H13 Z M4,13 H11 V20 L4,19 Z M13,13 H20 V21 L13,20.2 Z", "cfg_chip_shell", "shell", true),
        ("M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2", "cfg_chip_cpumin", "cpumin", true),
        ("M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z", "cfg_chip_standby", "standby", true),
    };

    /// <summary>
    /// Builds a stacked section header: an uppercased, letter-spaced title in the given brush, with
    /// an optional dimmed, wrapping subtitle underneath.
    /// </summary>
    internal static FrameworkElement Header(string title, string brush, string sub)
    {
        var sp = new StackPanel { Spacing = 2, Margin = new Thickness(0, 6, 0, 0) };
        sp.Children.Add(new TextBlock { Text = title.ToUpper(Cul), FontSize = 11, CharacterSpacing = 50, FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>(brush) });
        // The subtitle line is added only when sub is non-empty. Because Length is read directly,
        // sub must not be null.
        if (sub.Length > 0) sp.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush"), TextWrapping = TextWrapping.Wrap });
        return sp;
    }

    /// <summary>
    /// The on state sets the accent background, border, icon and text colours. Locked only changes
    /// the icon, and only while off, and it adds the PRO badge.
    /// </summary>
    internal static Border PillChip(string icon, string text, bool on, bool locked)
    {
        var bd = new Border
        {
            Background = Res<Brush>(on ? "SwAccSoftBrush" : "SwRowBrush"),
            BorderBrush = Res<Brush>(on ? "SwAccBrush" : "SwTileBorderBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 5, 12, 5), Margin = new Thickness(0, 0, 8, 8)
        };
        var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 7 };
        // The icon is picked in priority order: a check mark when on, a padlock when locked and
        // off, otherwise the caller's icon. An on and locked chip therefore shows the check mark
        // but still gets the PRO badge.
        row.Children.Add(Icon(on ? "M5,12.5 L10,17 L19,7.5" : locked ? "M7,11 V8 A5,5 0 0 1 17,8 V11 M6,11 H18 V20 H6 Z" : icon, 13, on ? "SwAccBrush" : "SwDimBrush", 1.8));
        row.Children.Add(new TextBlock { Text = text, FontSize = 12, FontFamily = Res<FontFamily>("SwFontSemiBold"), Foreground = Res<Brush>(on ? "SwFgBrush" : "SwMutedBrush"), VerticalAlignment = VerticalAlignment.Center });
        if (locked)
            row.Children.Add(new Border { Style = Res<Style>("SwNavProMini"), Margin = new Thickness(2, 0, 0, 0), Child = new TextBlock { Text = "PRO", Style = Res<Style>("SwPbadgeText") } });
        bd.Child = row;
        // The chip's text is also set as its automation name, so assistive tools read the label
        // even though the border holds several children.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(bd, text);
        return bd;
    }

    /// <summary>
    /// The fourth Change argument records whether the value actually changes, using an ordinal
    /// comparison. For example, "On" to "on" counts as a change, while "8" to "8" does not.
    /// </summary>
    static void Push(string name, string now, string to, ref Acc a)
        => a.list.Add(new Change(name, now, to, !string.Equals(now, to, StringComparison.Ordinal), ""));
    internal static string OnOff(bool b) => T(b ? "cfg_chg_on" : "cfg_chg_off");
    /// <summary>
    /// The negated test sends zero, negative values and NaN to a dash. Any positive value is
    /// rounded to a whole number with no decimals, so 15.6 becomes "16".
    /// </summary>
    internal static string Gb(double x) => !(x > 0) ? "–" : x.ToString("0", Cul);

    /// <summary>
    /// Every call appends one stroked path to the context's canvas, so later calls draw on top of
    /// earlier ones. No fill is set, so closed shapes show only their outlines.
    /// </summary>
    static void AddPath(string data, string brush, double w, ref DrawCtx a)
    {
        var children = a.c.Children;
        var p = new WinPath { Data = Geo(data) };
        p.Stroke = Res<Brush>(brush); p.StrokeThickness = w;
        // Round caps at both ends let near-zero segments such as "H4.01" in Ico.List render as
        // visible dots instead of disappearing.
        p.StrokeStartLineCap = p.StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round;
        children.Add(p);
    }

    /// <summary>
    /// Pairs an icon path with a text key. Several paths are the same strings as AdvItems or Ico
    /// entries but are held as separate copies, so editing one of them leaves the others as they
    /// are.
    /// </summary>
    static readonly (string data, string key)[] NotMeasured =
    {
        ("M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z", "cfg_cov_nm_suspend"),
        ("M12,4 L21,9 L12,14 L3,9 Z M3,13.5 L12,18.5 L21,13.5", "cfg_cov_nm_ram"),
        ("M12,3 A9,9 0 1 0 12.01,3 Z M12,7.5 A4.5,4.5 0 1 0 12.01,7.5 Z M12,11.5 V12.5", "cfg_cov_nm_mmcss"),
        ("M7,9 H17 A4,4 0 0 1 21,13 V14 A3,3 0 0 1 15.6,15.8 L14.5,14.5 H9.5 L8.4,15.8 A3,3 0 0 1 3,14 V13 A4,4 0 0 1 7,9 Z M8,11 V14 M6.5,12.5 H9.5 M15.5,12 H15.6 M17,13.5 H17.1", "cfg_cov_nm_games"),
        ("M4,5 L11,4 V11 H4 Z M13,3.8 L20,3 V11 H13 Z M4,13 H11 V20 L4,19 Z M13,13 H20 V21 L13,20.2 Z", "cfg_cov_nm_system"),
        ("M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9,4 V7 M12,4 V7 M15,4 V7 M9,17 V20 M12,17 V20 M15,17 V20 M4,9 H7 M4,12 H7 M4,15 H7 M17,9 H20 M17,12 H20 M17,15 H20", "cfg_cov_nm_bios"),
        ("M12,3 L19,6 V11 C19,15.5 16,19 12,21 C8,19 5,15.5 5,11 V6 Z M9,12 L11,14 L15,10", "cfg_cov_nm_restart"),
        ("M12,4 L21,9 L12,14 L3,9 Z M3,13.5 L12,18.5 L21,13.5", "cfg_cov_nm_flip"),
        ("M12,3 A9,9 0 1 0 12.01,3 Z M12,7 V12 L15,14", "cfg_cov_nm_comfort"),
        ("M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2", "cfg_cov_nm_other"),
    };

    static partial class Ico
    {
        /// <summary>
        /// Fields are static and writable and shared by every view instance. Circles are drawn as
        /// an arc ending at x+0.01 because an arc whose start and end points are identical draws
        /// nothing.
        /// </summary>
        public static string Gauge = "M12,3 A9,9 0 1 0 12.01,3 Z M12,7 L15.5,14";
        public static string Chip = "M7,7 H17 V17 H7 Z M10,10 H14 V14 H10 Z M9,4 V7 M12,4 V7 M15,4 V7 M9,17 V20 M12,17 V20 M15,17 V20 M4,9 H7 M4,12 H7 M4,15 H7 M17,9 H20 M17,12 H20 M17,15 H20";
        public static string Win = "M4,5 L11,4 V11 H4 Z M13,3.8 L20,3 V11 H13 Z M4,13 H11 V20 L4,19 Z M13,13 H20 V21 L13,20.2 Z";
        public static string Apps = "M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z";
        public static string Quiz = "M9.1,9 A3,3 0 0 1 14.7,10.5 C14.7,12.2 12,12 12,13.7 M12,17 L12.01,17";
        public static string List = "M8,7 H20 M8,12 H20 M8,17 H20 M4,7 H4.01 M4,12 H4.01 M4,17 H4.01";
        public static string Shield = "M12,3 L19,6 V11 C19,15.5 16,19 12,21 C8,19 5,15.5 5,11 V6 Z";
        public static string Lock = "M7,11 V8 A5,5 0 0 1 17,8 V11 M6,11 H18 V20 H6 Z";
        public static string Check = "M5,12.5 L10,17 L19,7.5";
        public static string Undo = "M7.5,7.5 L4,11 7.5,14.5 M4,11 H15 A4,4 0 0 1 15,19 H9";
        public static string Star = "M12,3.6 L14.5,9.2 20.6,9.9 16,14.1 17.3,20.2 12,17 6.7,20.2 8,14.1 3.4,9.9 9.5,9.2 Z";
        public static string Game = "M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2";
        public static string Mic = "M12,4.5 A2.8,2.8 0 0 1 14.8,7.3 V11.6 A2.8,2.8 0 0 1 9.2,11.6 V7.3 A2.8,2.8 0 0 1 12,4.5 Z M6.8,10.8 V11.6 A5.2,5.2 0 0 0 17.2,11.6 V10.8 M12,16.8 V19.5 M9.3,19.5 H14.7";
        public static string Chat = "M5,7 H19 A1.5,1.5 0 0 1 20.5,8.5 V14.5 A1.5,1.5 0 0 1 19,16 H10.5 L6.5,19 V16 H5 A1.5,1.5 0 0 1 3.5,14.5 V8.5 A1.5,1.5 0 0 1 5,7 Z M8,11 H16 M8,13.5 H13";
        public static string Target = "M12,3 A9,9 0 1 0 12.01,3 Z M12,7 A5,5 0 1 0 12.01,7 Z M12,10.5 A1.5,1.5 0 1 0 12.01,10.5 Z";
        public static string Plug = "M9,9 V5.5 M15,9 V5.5 M7,9 H17 V13 A5,5 0 0 1 12,18 A5,5 0 0 1 7,13 Z";
        public static string Clock = "M12,3 A9,9 0 1 0 12.01,3 Z M12,7 V12 L15,14";
        public static string Layers = "M12,4 L20,8 12,12 4,8 Z M4.5,12 L12,16 19.5,12 M4.5,16 L12,20 19.5,16";
        public static string Play = "M8,5 L19,12 8,19 Z";
        public static string Bench = "M4,20 A8,8 0 0 1 12,12 A8,8 0 0 1 20,20 M12,12 V4";
        public static string Info = "M12,3 A9,9 0 1 0 12.01,3 Z M12,11 L12,16 M12,8 L12.01,8";
    }

    /// <summary>
    /// The null-conditional call makes this a no-op when no cancellation source exists.
    /// </summary>
    void StopHeat(object? s, RoutedEventArgs e) => _heatCts?.Cancel();
    /// <summary>
    /// The sample is stored even when no host or diagnostics exist, and the peak only ever rises
    /// here. For example, readings of 71, 78 and 74 leave a peak of 78.
    /// </summary>
    void OnHeat(lanneren.Services.Config.HeatSample p)
    {
        _heatNow = p;
        if (p.Temp > _heatPeakNow) _heatPeakNow = p.Temp;
        // The live view is rebuilt only when both the host and the diagnostics are present. Each
        // sample replaces the host's child with a freshly built view.
        if (_heatHost != null && _diag != null)
        {
            bool gpu = _heatPart == lanneren.Services.Config.HeatPart.Gpu;
            // A GPU test takes its limit from the GPU diagnostics and uses the GPU duration. Any
            // other part uses the first element of the CPU Limit tuple and the general Seconds
            // value.
            _heatHost.Child = LiveView(gpu ? lanneren.Services.Config.ConfigHeatTest.GpuLimit(_diag.Gpu) : lanneren.Services.Config.ConfigHeatTest.Limit(_diag.Cpu).Item1,
                                       gpu ? lanneren.Services.Config.ConfigHeatTest.GpuSeconds : lanneren.Services.Config.ConfigHeatTest.Seconds);
        }
    }
}
