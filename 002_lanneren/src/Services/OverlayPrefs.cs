/*
 * Loads overlay HUD and crosshair settings from UserDataVault into fields on App, and writes
 * single changes back through typed Save methods that update the matching App field with the range
 * or normalization Load uses. Each reader parses the stored string with a fallback and a range, so
 * missing, blank or unparseable values turn into defaults instead of errors. Two second-tables
 * snap time windows to fixed choices and map them to list indices and display text. UiForShape
 * tells a caller which crosshair options apply to a shape, and ShadowShift turns shadow settings
 * into an offset.
 */
using lanneren.Core;
using lanneren.Engine.Management;
using System;
using System.Globalization;

namespace lanneren.Services;
internal static class OverlayPrefs
{
    public static void Load(App app)
    {
        // ReadBool gives the fallback when the vault is not initialized, when the stored value is
        // blank, or when reading throws.
        app.OverlayAlwaysOn = ReadBool("OverlayAlwaysOn", false);
        app.OverlayAlwaysFollow = ReadBool("OverlayAlwaysFollow", true);
        // Anything other than "pick", "all" or "auto", including null, becomes "main".
        app.OverlayAlwaysScreen = NormalizeScreen(UserDataVault.GetSettingValue("OverlayAlwaysScreen"));
        app.OverlayAlwaysScreenIndex = ReadInt("OverlayAlwaysScreenIndex", 1, 1, 16);
        app.OverlayCrosshair = ReadBool("OverlayCrosshair", false);
        app.OverlayXhShown = ReadBool("OverlayXhShown", false);
        app.OverlayShowFps = ReadBool("OverlayShowFps", false);
        app.OverlayShowAvg = ReadBool("OverlayShowAvg", false);
        app.OverlayShowMs = ReadBool("OverlayShowMs", true);
        // ReadInt clamps to 5..1800, then NormalizeAvgSec snaps to the nearest SpanSec entry; e.g.
        // a stored 45 is 15 from both 30 and 60, and the first match, 30, wins.
        app.OverlayAvgSec = NormalizeAvgSec(ReadInt("OverlayAvgSec", 30, 5, 1800));
        // The minimum here is 0, because 0 stands for the whole-session window and NormalizeLowSec
        // keeps it as 0.
        app.OverlayLowSec = NormalizeLowSec(ReadInt("OverlayLowSec", 60, 0, 1800));
        app.OverlayMsSec = NormalizeMsSec(ReadInt("OverlayMsSec", 10, 5, 1800));
        app.OverlayHudAnchor = Math.Clamp(ReadInt("OverlayHudAnchor", 0, 0, 5), 0, 5);
        app.OverlayHudPad = ReadInt("OverlayHudPad", 14, 4, 80);
        app.OverlayHudScale = ReadInt("OverlayHudScale", 100, 70, 150);
        app.OverlayHudOpacity = ReadInt("OverlayHudOpacity", 100, 20, 100);
        app.OverlayHudHoverOpacity = ReadInt("OverlayHudHoverOpacity", 30, 0, 100);
        app.OverlayShowMetrics = ReadBool("OverlayShowMetrics", true);
        // CPU and RAM default to the OverlayShowMetrics value just read, so these lines must stay
        // after it.
        app.OverlayShowCpu = ReadBool("OverlayShowCpu", app.OverlayShowMetrics);
        app.OverlayShowRam = ReadBool("OverlayShowRam", app.OverlayShowMetrics);
        app.OverlayShowGpu = ReadBool("OverlayShowGpu", true);
        app.OverlayShowTemp = ReadBool("OverlayShowTemp", true);
        app.OverlayShowSession = ReadBool("OverlayShowSession", true);
        app.OverlayShowChart = ReadBool("OverlayShowChart", false);
        app.FpsAutoPro = ReadBool("FpsAutoPro", false);
        app.FpsMeasureVoiceVolume = ReadInt("FpsMeasureVoiceVolume", 40, 0, 100);
        // The default is the measure volume read on the line above, so the order of these two
        // reads matters.
        app.ProVoiceVolume = ReadInt("ProVoiceVolume", app.FpsMeasureVoiceVolume, 0, 100);
        // The second argument of OverlayHotkeyCombo.Keep is the default combo for that action;
        // SaveString passes the same defaults.
        app.OverlayHudHotkey = OverlayHotkeyCombo.Keep(UserDataVault.GetSettingValue("OverlayHudHotkey"), "Alt+I");
        app.FpsMeasureHotkey = OverlayHotkeyCombo.Keep(UserDataVault.GetSettingValue("FpsMeasureHotkey"), "Alt+F");
        app.FpsLiveHotkey = OverlayHotkeyCombo.Keep(UserDataVault.GetSettingValue("FpsLiveHotkey"), "Alt+G");
        app.OverlayXhHotkey = OverlayHotkeyCombo.Keep(UserDataVault.GetSettingValue("OverlayXhHotkey"), "Alt+C");
        app.OverlaySkin = NormalizeSkin(UserDataVault.GetSettingValue("OverlaySkin"));
        app.OverlayXhShape = NormalizeShape(UserDataVault.GetSettingValue("OverlayXhShape"));
        app.OverlayXhColor = NormalizeColor(UserDataVault.GetSettingValue("OverlayXhColor"));
        // ReadDouble rounds to the nearest 0.5 before clamping, as SaveDouble does.
        app.OverlayXhSize = ReadDouble("OverlayXhSize", 10, 0, 400);
        app.OverlayXhGap = ReadInt("OverlayXhGap", 3, -12, 32);
        app.OverlayXhThick = ReadInt("OverlayXhThick", 2, 1, 8);
        app.OverlayXhOpacity = ReadInt("OverlayXhOpacity", 100, 0, 100);
        app.OverlayXhRot = ReadInt("OverlayXhRot", 0, -45, 45);
        app.OverlayXhOffX = ReadDouble("OverlayXhOffX", 0, -400, 400);
        app.OverlayXhOffY = ReadDouble("OverlayXhOffY", 0, -400, 400);
        // The numeric mode (0..2) is preferred; the bool on the next line is derived from it so
        // both stay in step.
        app.OverlayXhOutlineMode = ReadOutlineMode();
        app.OverlayXhOutline = app.OverlayXhOutlineMode != 0;
        // The outline color has its own dark fallback instead of the green default.
        app.OverlayXhOutlineColor = NormalizeColor(UserDataVault.GetSettingValue("OverlayXhOutlineColor"), "#08080A");
        app.OverlayXhOutlineThick = ReadInt("OverlayXhOutlineThick", 1, 1, 4);
        app.OverlayXhOutlineOpac = ReadInt("OverlayXhOutlineOpac", 90, 0, 100);
        app.OverlayXhDot = ReadBool("OverlayXhDot", false);
        // A stored "crossdot" shape is rewritten as "cross" with the dot flag set, both in App and
        // in the vault, so later loads see the new form; this runs after the dot read so it
        // overrides it.
        if (app.OverlayXhShape == "crossdot") {
            app.OverlayXhShape = "cross"; app.OverlayXhDot = true;
            UserDataVault.UpsertSettingValue("OverlayXhShape", "cross");
            UserDataVault.UpsertSettingBool("OverlayXhDot", true);
        }
        app.OverlayXhDotSize = ReadInt("OverlayXhDotSize", 4, 1, 16);
        // The dot color falls back to the main crosshair color, so it must be read after
        // OverlayXhColor.
        app.OverlayXhDotColor = NormalizeColor(UserDataVault.GetSettingValue("OverlayXhDotColor"), app.OverlayXhColor);
        // A missing value becomes an empty string rather than null.
        app.OverlayXhPng = UserDataVault.GetSettingValue("OverlayXhPng") ?? "";
        app.OverlayXhPngKeep = ReadBool("OverlayXhPngKeep", true);
        app.OverlayXhPngScaleX = ReadDouble("OverlayXhPngScaleX", 100.0, 10.0, 400.0);
        app.OverlayXhPngScaleY = ReadDouble("OverlayXhPngScaleY", 100.0, 10.0, 400.0);
        app.OverlayXhCustom = UserDataVault.GetSettingValue("OverlayXhCustom") ?? "";
        app.OverlayXhShadow = ReadBool("OverlayXhShadow", false);
        app.OverlayXhShadowPos = ReadInt("OverlayXhShadowPos", 0, 0, 4);
        app.OverlayXhShadowDist = ReadInt("OverlayXhShadowDist", 2, 0, 12);
        app.OverlayXhShadowBlur = ReadInt("OverlayXhShadowBlur", 0, 0, 8);
        app.OverlayXhShadowOpac = ReadInt("OverlayXhShadowOpac", 47, 0, 100);
        app.OverlayXhRoundLines = ReadBool("OverlayXhRoundLines", false);
        app.OverlayXhRoundDot = ReadBool("OverlayXhRoundDot", false);
        app.OverlayXhRoundPct = ReadInt("OverlayXhRoundPct", 100, 0, 100);
    }
    /// <summary>
    /// The raw value is persisted first; only the App field gets the normalized form. Keys not in
    /// the switch are stored but change nothing on App.
    /// </summary>
    public static void SaveString(App app, string key, string value) {
        UserDataVault.UpsertSettingValue(key, value);
        switch (key) {
            case "OverlaySkin": app.OverlaySkin = NormalizeSkin(value); break;
            case "OverlayXhShape": app.OverlayXhShape = NormalizeShape(value); break;
            case "OverlayXhColor": app.OverlayXhColor = NormalizeColor(value); break;
            case "OverlayXhOutlineColor": app.OverlayXhOutlineColor = NormalizeColor(value, "#08080A"); break;
            case "OverlayXhDotColor": app.OverlayXhDotColor = NormalizeColor(value); break;
            case "OverlayHudHotkey": app.OverlayHudHotkey = OverlayHotkeyCombo.Keep(value, "Alt+I"); break;
            case "FpsMeasureHotkey": app.FpsMeasureHotkey = OverlayHotkeyCombo.Keep(value, "Alt+F"); break;
            case "FpsLiveHotkey": app.FpsLiveHotkey = OverlayHotkeyCombo.Keep(value, "Alt+G"); break;
            case "OverlayXhHotkey": app.OverlayXhHotkey = OverlayHotkeyCombo.Keep(value, "Alt+C"); break;
            case "OverlayXhPng": app.OverlayXhPng = value ?? ""; break;
            case "OverlayXhCustom": app.OverlayXhCustom = value ?? ""; break;
            case "OverlayAlwaysScreen": app.OverlayAlwaysScreen = NormalizeScreen(value); break;
        }
    }
    public static void SaveBool(App app, string key, bool value) {
        UserDataVault.UpsertSettingBool(key, value);
        switch (key) {
            case "OverlayXhShown": app.OverlayXhShown = value; break;
            // Switching outline on keeps an existing mode 1 or 2 and raises 0 to 1; switching off
            // sets mode 0. The mode is also written back so ReadOutlineMode, which prefers it,
            // agrees with the bool.
            case "OverlayXhOutline": app.OverlayXhOutline = value; app.OverlayXhOutlineMode = value ? Math.Max(1, app.OverlayXhOutlineMode) : 0; UserDataVault.UpsertSettingValue("OverlayXhOutlineMode", app.OverlayXhOutlineMode.ToString()); break;
            case "OverlayXhDot": app.OverlayXhDot = value; break;
            case "OverlayXhShadow": app.OverlayXhShadow = value; break;
            case "OverlayXhRoundLines": app.OverlayXhRoundLines = value; break;
            case "OverlayXhRoundDot": app.OverlayXhRoundDot = value; break;
            case "OverlayXhPngKeep": app.OverlayXhPngKeep = value; break;
            case "OverlayShowAvg": app.OverlayShowAvg = value; break;
            case "OverlayShowMs": app.OverlayShowMs = value; break;
        }
    }
    /// <summary>
    /// The vault receives the value as given; clamping and snapping apply only to the App field,
    /// and Load re-applies them on the next start.
    /// </summary>
    public static void SaveInt(App app, string key, int value) {
        UserDataVault.UpsertSettingValue(key, value.ToString());
        switch (key) {
            case "OverlayXhGap": app.OverlayXhGap = Math.Clamp(value, -12, 32); break;
            case "OverlayXhThick": app.OverlayXhThick = Math.Clamp(value, 1, 8); break;
            case "OverlayXhOpacity": app.OverlayXhOpacity = Math.Clamp(value, 0, 100); break;
            case "OverlayXhRot": app.OverlayXhRot = Math.Clamp(value, -45, 45); break;
            // Mirror of the SaveBool case: the mode decides the bool, which is also persisted so
            // both keys agree.
            case "OverlayXhOutlineMode": app.OverlayXhOutlineMode = Math.Clamp(value, 0, 2); app.OverlayXhOutline = app.OverlayXhOutlineMode != 0; UserDataVault.UpsertSettingBool("OverlayXhOutline", app.OverlayXhOutline); break;
            case "OverlayXhOutlineThick": app.OverlayXhOutlineThick = Math.Clamp(value, 1, 4); break;
            case "OverlayXhOutlineOpac": app.OverlayXhOutlineOpac = Math.Clamp(value, 0, 100); break;
            case "OverlayXhDotSize": app.OverlayXhDotSize = Math.Clamp(value, 1, 16); break;
            case "OverlayXhRoundPct": app.OverlayXhRoundPct = Math.Clamp(value, 0, 100); break;
            case "OverlayXhShadowPos": app.OverlayXhShadowPos = Math.Clamp(value, 0, 4); break;
            case "OverlayXhShadowDist": app.OverlayXhShadowDist = Math.Clamp(value, 0, 12); break;
            case "OverlayXhShadowBlur": app.OverlayXhShadowBlur = Math.Clamp(value, 0, 8); break;
            case "OverlayXhShadowOpac": app.OverlayXhShadowOpac = Math.Clamp(value, 0, 100); break;
            case "OverlayAvgSec": app.OverlayAvgSec = NormalizeAvgSec(value); break;
            case "OverlayAlwaysScreenIndex": app.OverlayAlwaysScreenIndex = Math.Clamp(value, 1, 16); break;
            case "OverlayLowSec": app.OverlayLowSec = NormalizeLowSec(value); break;
            case "OverlayMsSec": app.OverlayMsSec = NormalizeMsSec(value); break;
            case "OverlayHudAnchor": app.OverlayHudAnchor = Math.Clamp(value, 0, 5); break;
            case "OverlayHudPad": app.OverlayHudPad = Math.Clamp(value, 4, 80); break;
            case "OverlayHudScale": app.OverlayHudScale = Math.Clamp(value, 70, 150); break;
            case "OverlayHudOpacity": app.OverlayHudOpacity = Math.Clamp(value, 20, 100); break;
            case "OverlayHudHoverOpacity": app.OverlayHudHoverOpacity = Math.Clamp(value, 0, 100); break;
            case "FpsMeasureVoiceVolume": app.FpsMeasureVoiceVolume = Math.Clamp(value, 0, 100); break;
            case "ProVoiceVolume": app.ProVoiceVolume = Math.Clamp(value, 0, 100); break;
        }
    }
    /// <summary>
    /// Ascending choices for the average and ms windows; NearestSpan snaps any positive second
    /// count to one of them.
    /// </summary>
    public static readonly int[] SpanSec = new[] { 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800 };
    /// <summary>
    /// The trailing 0 means the whole session; NormalizeLowSec skips it when snapping positive
    /// inputs.
    /// </summary>
    public static readonly int[] LowWindowSec = new[] { 10, 30, 60, 120, 300, 600, 900, 1800, 0 };
    public static int NormalizeAvgSec(int sec) => NearestSpan(sec, 30);
    public static int NormalizeMsSec(int sec) => NearestSpan(sec, 10);
    /// <summary>
    /// Snaps first, then returns the position; e.g. 100 is 40 from 60 and 20 from 120, so it snaps
    /// to 120 and returns index 5.
    /// </summary>
    public static int SpanIndex(int sec, int fallback) {
        int n = NearestSpan(sec, fallback);
        for (int i = 0; i < SpanSec.Length; i++) if (SpanSec[i] == n) return i;
        return 0;
    }
    /// <summary>
    /// An index outside the table returns the caller's fallback instead of throwing.
    /// </summary>
    public static int SpanFromIndex(int index, int fallback) {
        if (index < 0 || index >= SpanSec.Length) return fallback;
        return SpanSec[index];
    }
    /// <summary>
    /// NormalizeAvgSec never returns 0, so this never yields the whole-session text.
    /// </summary>
    public static string FormatAvgWindow(int sec) => FormatLowWindow(NormalizeAvgSec(sec));
    /// <summary>
    /// The strict comparison means ties go to the smaller, earlier entry; inputs above 1800 snap to
    /// 1800, and zero or negative inputs return the fallback.
    /// </summary>
    private static int NearestSpan(int sec, int fallback) {
        if (sec <= 0) return fallback;
        int best = SpanSec[0]; int bestDiff = int.MaxValue;
        for (int i = 0; i < SpanSec.Length; i++) {
            int d = Math.Abs(SpanSec[i] - sec);
            if (d < bestDiff) { bestDiff = d; best = SpanSec[i]; }
        }
        return best;
    }
    /// <summary>
    /// Zero or negative input returns 0 (whole session); any positive input snaps to a positive
    /// window, e.g. 45 ties between 30 and 60 and gives 30.
    /// </summary>
    public static int NormalizeLowSec(int sec) {
        if (sec <= 0) return 0;
        int best = LowWindowSec[0]; int bestDiff = int.MaxValue;
        for (int i = 0; i < LowWindowSec.Length; i++) {
            int w = LowWindowSec[i];
            if (w <= 0) continue;
            int d = Math.Abs(w - sec);
            if (d < bestDiff) { bestDiff = d; best = w; }
        }
        return best;
    }
    /// <summary>
    /// 0 maps to the index of the trailing 0 entry, 8.
    /// </summary>
    public static int LowWindowIndex(int sec) {
        int n = sec <= 0 ? 0 : NormalizeLowSec(sec);
        for (int i = 0; i < LowWindowSec.Length; i++) if (LowWindowSec[i] == n) return i;
        return 0;
    }
    /// <summary>
    /// An out-of-range index gives 60 seconds.
    /// </summary>
    public static int LowSecFromIndex(int index) {
        if (index < 0 || index >= LowWindowSec.Length) return 60;
        return LowWindowSec[index];
    }
    /// <summary>
    /// Under a minute shows seconds, otherwise whole minutes by integer division: 10 gives "10 s",
    /// 300 gives "5 min". The whole-session text comes from LangExtension.Get with an English
    /// fallback.
    /// </summary>
    public static string FormatLowWindow(int sec) {
        if (sec <= 0) return LangExtension.Get("overlay_low_session", "Whole session");
        if (sec < 60) return sec.ToString(CultureInfo.InvariantCulture) + " s";
        return (sec / 60).ToString(CultureInfo.InvariantCulture) + " min";
    }
    /// <summary>
    /// A null app falls back to the same defaults Load uses. Position picks the signs: 0 gives
    /// (+d,+d), 1 (-d,+d), 2 (+d,-d), 3 (-d,-d), 4 (0,0); e.g. position 3 at distance 2 gives
    /// (-2,-2).
    /// </summary>
    public static void ShadowShift(App app, out int ox, out int oy, out int blur, out int opac) {
        int pos = Math.Clamp(app?.OverlayXhShadowPos ?? 0, 0, 4);
        int dist = Math.Clamp(app?.OverlayXhShadowDist ?? 2, 0, 12);
        blur = Math.Clamp(app?.OverlayXhShadowBlur ?? 0, 0, 8);
        opac = Math.Clamp(app?.OverlayXhShadowOpac ?? 47, 0, 100);
        ox = pos is 1 or 3 ? -dist : pos is 4 ? 0 : dist;
        oy = pos is 2 or 3 ? -dist : pos is 4 ? 0 : dist;
    }
    /// <summary>
    /// Unknown or empty skin names become "onyx".
    /// </summary>
    public static string NormalizeSkin(string raw) {
        var s = (raw ?? "").Trim().ToLowerInvariant();
        return OverlayHudTheme.Known(s) ? s : "onyx";
    }
    public static string NormalizeScreen(string raw) {
        var id = (raw ?? "").Trim().ToLowerInvariant();
        return id is "pick" or "all" or "auto" ? id : "main";
    }
    /// <summary>
    /// "crossdot" is still accepted so Load can read and convert it; any unlisted value becomes
    /// "cross".
    /// </summary>
    public static string NormalizeShape(string raw) {
        var s = (raw ?? "").Trim().ToLowerInvariant();
        return s is "cross" or "plus" or "dot" or "circle" or "crossdot" or "ring" or "custom" or "square" or "t" or "scope" or "chevron" or "triangle" or "bracket" or "valo" or "png" or "quad" ? s : "cross";
    }
    /// <summary>
    /// Ordinal comparison matches because callers pass names already lowercased by NormalizeShape.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> TwoToneShapes = new(System.StringComparer.Ordinal) { "cross", "t", "crossdot", "scope", "quad" };
    /// <summary>
    /// One flag per crosshair option group, telling a caller whether that group applies to the
    /// chosen shape.
    /// </summary>
    internal readonly struct OverlayXhUi {
        public OverlayXhUi(bool png, bool fill, bool gap, bool thick, bool outline, bool dot, bool paint = false, bool round = true, bool shadow = true, bool size = true, bool valo = false, bool tone = false) {
            Size = size; Valo = valo; Tone = tone; Png = png; Fill = fill; Gap = gap; Thick = thick; Outline = outline; Dot = dot; Paint = paint; Round = round; Shadow = shadow;
        }
        public bool Size { get; }
        public bool Valo { get; }
        public bool Tone { get; }
        public bool Png { get; }
        public bool Fill { get; }
        public bool Gap { get; }
        public bool Thick { get; }
        public bool Outline { get; }
        public bool Dot { get; }
        public bool Paint { get; }
        public bool Round { get; }
        public bool Shadow { get; }
    }
    /// <summary>
    /// Positional order is png, fill, gap, thick, outline, dot, paint, round, shadow, size, valo,
    /// tone; omitted trailing arguments keep round, shadow and size true. The final return covers
    /// every remaining shape and is the only case that enables gap; tone is set for the two-tone
    /// shapes.
    /// </summary>
    public static OverlayXhUi UiForShape(string shape) {
        var s = NormalizeShape(shape);
        if (s == "png") return new(true, false, false, false, false, false, false, false, true, true);
        if (s == "custom") return new(false, false, false, false, true, false, true, false, true, true);
        if (s == "plus") return new(false, true, false, true, true, true, false);
        if (s == "dot") return new(false, true, false, false, true, false, false);
        if (s == "circle") return new(false, true, false, true, true, true, false);
        if (s == "valo") return new(false, true, false, false, true, true, false, true, true, false, true, true);
        if (s == "ring") return new(false, true, false, true, true, false, false);
        return new(false, true, true, true, true, true, false, true, true, true, false, TwoToneShapes.Contains(s));
    }
    /// <summary>
    /// Only the length of 7 and a leading '#' are tested; accepted values are uppercased, e.g. "
    /// #2fea15 " becomes "#2FEA15".
    /// </summary>
    public static string NormalizeColor(string raw, string fallback = "#2FEA15") {
        var s = (raw ?? "").Trim();
        return s.Length == 7 && s[0] == '#' ? s.ToUpperInvariant() : fallback;
    }
    public static int NormalizeOutlineMode(int mode) => Math.Clamp(mode, 0, 2);
    private static int ReadOutlineMode() {
        // Vault errors are swallowed; without a numeric mode the bool key decides, and its default
        // true yields mode 1.
        try { if (int.TryParse(UserDataVault.GetSettingValue("OverlayXhOutlineMode"), out var m)) return Math.Clamp(m, 0, 2); } catch { }
        return ReadBool("OverlayXhOutline", true) ? 1 : 0;
    }
    /// <summary>
    /// The blank check runs before GetSettingBool so an empty stored value gives this method's
    /// fallback.
    /// </summary>
    private static bool ReadBool(string key, bool fallback) { try { if (!UserDataVault.IsInitialized) return fallback; if (string.IsNullOrWhiteSpace(UserDataVault.GetSettingValue(key))) return fallback; return UserDataVault.GetSettingBool(key, fallback); } catch { return fallback; } }
    /// <summary>
    /// Rounds to the nearest 0.5 away from zero, e.g. 10.25 × 2 = 20.5 rounds to 21, giving 10.5.
    /// Unlike the other Save methods, the clamped value is what gets stored, and unknown keys
    /// return without writing anything.
    /// </summary>
    public static void SaveDouble(App app, string key, double value) {
        value = Math.Round(value * 2, MidpointRounding.AwayFromZero) / 2.0;
        switch (key) {
            case "OverlayXhSize": value = Math.Clamp(value, 0, 400); app.OverlayXhSize = value; break;
            case "OverlayXhOffX": value = Math.Clamp(value, -400, 400); app.OverlayXhOffX = value; break;
            case "OverlayXhOffY": value = Math.Clamp(value, -400, 400); app.OverlayXhOffY = value; break;
            case "OverlayXhPngScaleX": value = Math.Clamp(value, 10, 400); app.OverlayXhPngScaleX = value; break;
            case "OverlayXhPngScaleY": value = Math.Clamp(value, 10, 400); app.OverlayXhPngScaleY = value; break;
            default: return;
        }
        UserDataVault.UpsertSettingValue(key, value.ToString("0.0", CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// Invariant culture is tried first, then the current culture, so a value written with a comma
    /// decimal still parses; a failed parse uses the fallback, which is then rounded and clamped
    /// like any value.
    /// </summary>
    private static double ReadDouble(string key, double fallback, double min, double max) { try { var s = UserDataVault.GetSettingValue(key); if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && !double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v)) v = fallback; v = Math.Round(v * 2, MidpointRounding.AwayFromZero) / 2.0; return Math.Clamp(v, min, max); } catch { return fallback; } }
    /// <summary>
    /// A parse failure or exception returns the fallback unclamped; only parsed values are clamped.
    /// </summary>
    private static int ReadInt(string key, int fallback, int min, int max) { try { if (int.TryParse(UserDataVault.GetSettingValue(key), out var v)) return Math.Clamp(v, min, max); } catch { } return fallback; }
}
