/*
 * Reads the attached monitors and the desktop topology, then renders them either as a JSON object
 * for tool callers or as short text lines for a chat prompt. Both paths start from Read, which
 * pairs per-monitor details with screen rectangles. Monitors and screens are matched by device
 * name, ignoring case. That match gives each monitor its desktop position and groups duplicated
 * monitors under one screen. Both entry points catch every exception and return an error result
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using lanneren.Scripts.SystemOpt;
using MonitorInfo = lanneren.Scripts.SystemOpt.DisplayMonitors.MonitorInfo;

namespace lanneren.Services.Mcp;

/// <summary>
/// Monitor tools: what is attached, what each screen can do, how they arrange and how they are set.
/// </summary>
public static class McpMonitorTools
{
    /// <summary>
    /// Runs on the thread pool. Monitors are numbered from 1 in the order DisplayMonitors.Read
    /// returns them, which is the numbering the note tells callers to pass to set_monitor.
    /// </summary>
    public static Task<JObject> GetMonitorsAsync() => Task.Run(() =>
    {
        try
        {
            var (monitors, screens) = Read();
            var list = new JArray();
            int n = 1;
            foreach (var m in monitors)
            {
                var one = ToJson(m, screens);
                // AddFirst makes "number" the first property of each monitor object.
                one.AddFirst(new JProperty("number", n++));
                list.Add(one);
            }

            return new JObject
            {
                ["ok"] = true,
                ["count"] = monitors.Count,
                ["mode"] = Mode(monitors, screens),
                ["monitors"] = list,
                ["layout"] = Layout(monitors, screens),
                ["page"] = "Monitors",
                ["note"] = "Change refresh rate, resolution, scale, HDR, primary and Extend/Duplicate with set_monitor (monitor = number, 1 = first in this list). The user allows it in the app; Hz, resolution, primary and mode show a 15 s countdown and revert unless the user clicks Keep. Ctrl+Alt+Shift+Backspace restores the previous state during that countdown.",
            };
        }
        catch (Exception ex)
        {
            return new JObject { ["ok"] = false, ["error"] = "Could not read monitors: " + ex.Message };
        }
    });

    /// <summary>Small text block for the local chat prompt. The full JSON is too noisy for every question.</summary>
    public static string ChatLines()
    {
        try
        {
            var (monitors, screens) = Read();
            var sb = new System.Text.StringBuilder();
            sb.Append("monitors: ").Append(monitors.Count)
              .Append(", ").Append(Mode(monitors, screens)).Append('\n');
            int n = 1;
            // At most MaxChatMonitors monitors get their own line, but the count on the first line
            // still covers all of them.
            foreach (var m in monitors.Take(MaxChatMonitors))
            {
                var bits = new List<string> { Clip(m.Name, 28) };
                if (IsCaptureCard(m.Name)) bits.Add("capture card");
                if (m.Primary) bits.Add("primary");
                if (m.IsClone) bits.Add($"duplicates {Clip(m.CloneOf, 24)}");
                bits.Add($"{m.Width}x{m.Height}" + (m.BelowNative ? $" (native {m.NativeWidth}x{m.NativeHeight})" : ""));
                int minHz = MinHz(m);
                // With no Hz options the min part is left out. If the lowest option is at or above
                // the current rate, the current text is shown instead, e.g. options {144} at 144
                // Hz prints the current text. Options {60, 144} at 144 Hz print "min 60".
                string range = minHz <= 0
                    ? ""
                    : minHz >= m.CurrentHz
                        ? m.CurrentHzText
                        : $"{minHz}";
                bits.Add($"{m.CurrentHzText} Hz (max {m.MaxHzText}{(range.Length > 0 ? ", min " + range : "")})" + (m.BelowMax ? " below max" : ""));
                bits.Add(m.HasVrr ? $"VRR {m.VrrMinHz}-{m.VrrMaxHz} {m.VrrKind}" : "VRR none");
                bits.Add(m.HdrSupported ? $"HDR {(m.HdrOn ? "on" : "off")}" : "no HDR");
                if (m.ScalePercent > 0) bits.Add($"{m.ScalePercent}%");
                if (m.Connector.Length > 0) bits.Add(m.Connector);
                var s = ScreenOf(m, screens);
                if (s != null) bits.Add($"@{s.X},{s.Y}");
                sb.Append("monitor_").Append(n++).Append(": ").Append(string.Join(" | ", bits)).Append('\n');
            }
            // TrimEnd drops the newline after the last line.
            return sb.ToString().TrimEnd();
        }
        catch { return "monitors: unreadable"; }
    }

    /// <summary>
    /// A failing topology capture becomes an empty screen list, so monitors are still reported,
    /// only without positions. A failure in DisplayMonitors.Read goes on to the caller's catch.
    /// </summary>
    static (List<MonitorInfo> Monitors, List<DisplayTopology.Screen> Screens) Read()
    {
        var monitors = DisplayMonitors.Read();
        List<DisplayTopology.Screen> screens;
        try
        {
            var snap = DisplayTopology.Capture();
            screens = snap == null ? new() : DisplayTopology.Screens(snap);
        }
        catch { screens = new(); }
        return (monitors, screens);
    }

    static JObject ToJson(MonitorInfo m, List<DisplayTopology.Screen> screens)
    {
        var o = new JObject
        {
            ["name"] = m.Name,
            ["device"] = m.Device.Replace(@"\\.\", ""),
            ["capture_card"] = IsCaptureCard(m.Name),
            ["primary"] = m.Primary,
            ["gpu"] = m.Gpu,
            ["connector"] = m.Connector,
        };
        o["resolution"] = new JObject { ["width"] = m.Width, ["height"] = m.Height };
        // The precise RefreshHz is preferred when positive and rounded to three decimals;
        // otherwise the integer CurrentHz is used.
        o["refresh_hz"] = Math.Round(m.RefreshHz > 0 ? m.RefreshHz : m.CurrentHz, 3);
        o["max_hz"] = m.MaxHz;
        // When the monitor already runs at or below its lowest option, min_hz takes the precise
        // rate instead of the integer option. For example, options {60, 144}, current 60 and
        // RefreshHz 59.94 give min_hz 59.94.
        o["min_hz"] = m.CurrentHz <= MinHz(m) && m.RefreshHz > 0
            ? Math.Round(m.RefreshHz, 3)
            : MinHz(m);
        o["below_max"] = m.BelowMax;
        o["hz_options"] = new JArray(m.HzOptions);
        o["native"] = m.NativeWidth > 0 ? new JObject { ["width"] = m.NativeWidth, ["height"] = m.NativeHeight, ["max_hz"] = m.NativeMaxHz } : null;
        o["below_native"] = m.BelowNative;
        o["vrr"] = m.HasVrr ? new JObject { ["min_hz"] = m.VrrMinHz, ["max_hz"] = m.VrrMaxHz, ["kind"] = m.VrrKind } : null;
        o["hdr"] = new JObject { ["supported"] = m.HdrSupported, ["on"] = m.HdrOn };
        o["bits_per_color"] = m.BitsPerColor;
        o["scale_percent"] = m.ScalePercent;
        o["scale_recommended"] = m.ScaleRecommended;
        // The clamp sends negative values to "landscape" and values above 3 to "portrait_flipped"
        // instead of going out of the array's range.
        o["orientation"] = Orientations[Math.Clamp(m.Orientation, 0, 3)];
        o["diagonal_inch"] = Math.Round(m.DiagonalInch, 1);
        o["year"] = m.Year;
        if (m.IsClone) o["duplicates"] = m.CloneOf;
        if (m.ClonedTo.Count > 0) o["duplicated_on"] = new JArray(m.ClonedTo);
        var at = ScreenOf(m, screens);
        if (at != null) o["position"] = new JObject { ["x"] = at.X, ["y"] = at.Y };
        return o;
    }

    static JObject Layout(List<MonitorInfo> monitors, List<DisplayTopology.Screen> screens)
    {
        var list = new JArray();
        // Screens are sorted left to right, then top to bottom. Each screen lists the names of the
        // monitors whose device matches it, so more than one name marks a duplicated screen.
        foreach (var s in screens.OrderBy(s => s.X).ThenBy(s => s.Y))
            list.Add(new JObject
            {
                ["device"] = s.Gdi.Replace(@"\\.\", ""),
                ["x"] = s.X, ["y"] = s.Y, ["width"] = s.Width, ["height"] = s.Height,
                ["primary"] = s.Primary,
                ["monitors"] = new JArray(monitors.Where(m => m.Device.Equals(s.Gdi, StringComparison.OrdinalIgnoreCase)).Select(m => m.Name)),
            });
        return new JObject { ["coordinates"] = "Windows desktop pixels; the primary monitor is at 0,0. One screen with several monitors = Duplicate.", ["screens"] = list };
    }

    static string Mode(List<MonitorInfo> monitors, List<DisplayTopology.Screen> screens)
    {
        // Without topology data, the screen count falls back to the number of monitors that are
        // not clones. For example, three monitors on two screens with one clone give "mixed", and
        // two monitors on one screen give "duplicate".
        int screenCount = screens.Count > 0 ? screens.Count : monitors.Count(m => !m.IsClone);
        if (monitors.Count <= 1) return "single";
        if (screenCount == 1) return "duplicate";   // several monitors all scanning one screen's worth of desktop
        return monitors.Any(m => m.IsClone) ? "mixed" : "extend";
    }

    static DisplayTopology.Screen? ScreenOf(MonitorInfo m, List<DisplayTopology.Screen> screens) =>
        screens.FirstOrDefault(s => s.Gdi.Equals(m.Device, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns 0 when there are no options, and callers treat 0 as unknown.
    /// </summary>
    static int MinHz(MonitorInfo m) => m.HzOptions.Count > 0 ? m.HzOptions.Min() : 0;

    public static bool IsCaptureCard(string name)
    {
        // A null name becomes empty and matches nothing. The match is a lowercase substring test,
        // so the plain "capture" entry alone already covers any name containing it.
        string n = (name ?? "").ToLowerInvariant();
        return CaptureNames.Any(n.Contains);
    }

    static readonly string[] Orientations = { "landscape", "portrait", "landscape_flipped", "portrait_flipped" };

    static readonly string[] CaptureNames =
    {
        "elgato", "avermedia", "live gamer", "cam link", "camlink", "magewell", "ezcap",
        "ripsaw", "hd60", "4k60", "4k x", "4k pro", "game capture", "capture", "capturer",
        "acasis", "genki shadowcast", "nzxt signal",
    };

    /// <summary>
    /// Keeps max - 1 characters plus an ellipsis, so the result is exactly max long. For example, a
    /// 30-character name at max 28 becomes 27 characters plus "…".
    /// </summary>
    static string Clip(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    /// <summary>
    /// Limits how many monitors ChatLines describes, to keep the prompt text short.
    /// </summary>
    const int MaxChatMonitors = 6;
}
