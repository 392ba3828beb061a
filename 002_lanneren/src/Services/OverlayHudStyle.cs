using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>Overlay HUD style, persisted in the settings vault. "" on any ink
/// means "use the built-in color".</summary>
internal static class OverlayHudStyle
{
    /// <summary>The built-in look. Empty inks mean the built-in colors.</summary>
    public static readonly Look Defaults = new(true, false, true, 93, true,
        "auto", "inter", "", "", "", "", false, false, true, "left", "left");

    /// <summary>One-click looks. Each sets every aesthetic axis to a mutually
    /// consistent combination, so swapping preset doesn't produce a half-styled
    /// mix. Visibility is never part of a preset.</summary>
    public static readonly (string Id, Look Value)[] Presets =
    {
        ("default", Defaults),
        // Max legibility over any background: opaque black plate + white text.
        ("contrast", Defaults with { PlateAlpha = 100, PlateInk = "#000000", Edge = false, ValueInk = "#FFFFFF", LabelInk = "#C8C8C8" }),
        // Just the text, outlined — no plate at all.
        ("minimal", Defaults with { Plate = false, TextFx = "outline" }),
        ("esport", Defaults with { Plate = false, TextFx = "outline", Font = "bahnschrift", ValueInk = "#FFFFFF",
            LabelInk = "#E6E8E6", AccentInk = "#FFD24D" }),
        ("neon", Defaults with { PlateAlpha = 80, PlateInk = "#08120A", Font = "bahnschrift", ValueInk = "#FFFFFF",
            LabelInk = "#8FD18A", AccentInk = "#2FEA15" }),
        ("cyber", Defaults with { PlateAlpha = 85, PlateInk = "#1A0B26", Font = "segoe", ValueInk = "#FFFFFF",
            LabelInk = "#7ECBFF", AccentInk = "#E84DFF" }),
        ("terminal", Defaults with { PlateAlpha = 88, PlateInk = "#000000", Edge = false, Font = "consolas", ValueInk = "#2FEA15",
            LabelInk = "#5FA85A", AccentInk = "#2FEA15" }),
        ("glass", Defaults with { PlateAlpha = 18, PlateInk = "#FFFFFF", TextFx = "shadow", Font = "segoe", ValueInk = "#FFFFFF",
            LabelInk = "#E6E8E6", AccentInk = "#7ECBFF" }),
        ("ember", Defaults with { PlateAlpha = 85, PlateInk = "#1A0A06", Font = "trebuchet", ValueInk = "#FFFFFF",
            LabelInk = "#FFD24D", AccentInk = "#FF7A3D" }),
        ("frost", Defaults with { PlateAlpha = 78, PlateInk = "#0A1622", Font = "segoe", ValueInk = "#FFFFFF",
            LabelInk = "#A9C7DD", AccentInk = "#7ECBFF" }),
    };

    /// <summary>Offered families: Inter is the default ("" = no family
    /// override).</summary>
    public static readonly (string Id, string Family, string Label)[] Fonts =
    {
        ("inter", "", "Inter"),
        ("segoe", "Segoe UI", "Segoe UI"),
        ("bahnschrift", "Bahnschrift", "Bahnschrift"),
        ("consolas", "Consolas", "Consolas"),
        ("arial", "Arial", "Arial"),
        ("tahoma", "Tahoma", "Tahoma"),
        ("trebuchet", "Trebuchet MS", "Trebuchet MS"),
    };

    /// <summary>The known ids and the validation domain.</summary>
    public static readonly string[] TextFxIds = { "auto", "none", "shadow", "outline" };
    /// <summary>Validation domain for both align fields.</summary>
    public static readonly string[] AlignIds = { "left", "center", "right" };

    /// <summary>Raised by <see cref="Touch"/>.</summary>
    public static event Action? Changed;

    /// <summary>Bumps only when the stored look changed, not on Touch().</summary>
    public static int Rev { get; private set; }

    private static readonly object Gate = new();
    private static Look? _look;
    private static Look? _saved;

    /// <summary>Applies a preset's aesthetic axes to the current look, keeping
    /// its visibility and layout fields.</summary>
    public static Look WithPreset(Look cur, Look preset) => cur with
    {
        Plate = preset.Plate,
        PlateAlpha = preset.PlateAlpha,
        Edge = preset.Edge,
        TextFx = preset.TextFx,
        Font = preset.Font,
        ValueInk = preset.ValueInk,
        LabelInk = preset.LabelInk,
        AccentInk = preset.AccentInk,
        PlateInk = preset.PlateInk,
    };

    /// <summary>Horizontal share of the free space placed before the content:
    /// left 0, center 0.5, right 1.</summary>
    public static float AlignShare(string align) => align switch
    {
        "center" => 0.5f,
        "right" => 1f,
        _ => 0f,
    };

    /// <summary>Lazily loaded from the vault; until the vault is initialized the
    /// defaults are returned and nothing is cached.</summary>
    public static Look Current
    {
        get
        {
            // This fast path takes no lock. It only reads the cached reference, and a Look is
            // immutable once built.
            if (_look is not null) return _look;
            // Nothing is cached here, so a read before the vault is ready does not pin the
            // defaults for the rest of the session.
            if (!UserDataVault.IsInitialized) return Defaults;
            // Set also takes Gate and calls Current, which re-enters this lock on the same thread.
            // Monitor locks allow that.
            lock (Gate) return _look ??= Load();
        }
    }

    /// <summary>Apply a change: clamp, cache, persist (only genuinely-changed
    /// keys), and refresh the overlay's look.</summary>
    public static void Set(Func<Look, Look> change)
    {
        Look next;
        lock (Gate)
        {
            // The caller's change runs while Gate is held. Normalize runs on every change, so the
            // cache never holds an out-of-range alpha, an unknown id or a malformed ink.
            next = Normalize(change(Current));
            _look = next;
            Rev++;
        }
        // Saving and refreshing the overlay happen after Gate is released, so neither runs while
        // the lock is held.
        Save(next);
        OverlayHudService.RefreshLook();
    }

    /// <summary>Back to <see cref="Defaults"/>. keepFields preserves the
    /// ShowLow / ShowLow01 fields.</summary>
    public static void Reset(bool keepFields = true)
        => Set(cur => keepFields
            ? Defaults with { ShowLow = cur.ShowLow, ShowLow01 = cur.ShowLow01 }
            : Defaults);

    /// <summary>
    /// Only notifies listeners. Rev and the stored look stay unchanged.
    /// </summary>
    public static void Touch() => Changed?.Invoke();

    /// <summary>auto resolves from plate state: plate on → "none", plate off →
    /// "shadow".</summary>
    public static string EffectiveFx(Look look)
        => look.TextFx != "auto" ? look.TextFx : look.Plate ? "none" : "shadow";

    /// <summary>
    /// An unknown id returns "", the same as "inter", which means no family override.
    /// </summary>
    public static string FontFamily(Look look)
    {
        foreach (var f in Fonts)
        {
            if (f.Id == look.Font) return f.Family;
        }
        return "";
    }

    /// <summary>Strict 7-char #RRGGBB only; false otherwise.</summary>
    public static bool TryInk(string? hex, out Color color)
    {
        color = Color.Empty;
        // The length and '#' checks come first. That way int.TryParse only sees six hex digits,
        // and the value fits in 24 bits.
        if (string.IsNullOrEmpty(hex) || hex.Length != 7 || hex[0] != '#') return false;
        if (!int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture,
            out var argb)) return false;
        // Alpha is always 255 because plate transparency comes from PlateAlpha instead. For
        // example, "#1A0B26" gives R 26, G 11, B 38.
        color = Color.FromArgb(255, (argb >> 16) & 0xFF, (argb >> 8) & 0xFF, argb & 0xFF);
        return true;
    }

    /// <summary>
    /// Load goes through here as well, so unknown stored values fall back to "auto", "inter" or
    /// "left", and a bad ink becomes "".
    /// </summary>
    private static Look Normalize(Look l) => l with
    {
        PlateAlpha = Math.Clamp(l.PlateAlpha, 0, 100),
        TextFx = Array.IndexOf(TextFxIds, l.TextFx) >= 0 ? l.TextFx : "auto",
        Font = Fonts.Any(f => f.Id == l.Font) ? l.Font : "inter",
        // Empty is "use the default", not "invalid".
        ValueInk = Hex(l.ValueInk), LabelInk = Hex(l.LabelInk),
        AccentInk = Hex(l.AccentInk), PlateInk = Hex(l.PlateInk),
        TextAlign = Array.IndexOf(AlignIds, l.TextAlign) >= 0 ? l.TextAlign : "left",
        TileAlign = Array.IndexOf(AlignIds, l.TileAlign) >= 0 ? l.TileAlign : "left",
    };

    /// <summary>Upper-cased #RRGGBB, or "" (= use the built-in ink) when empty
    /// or unparseable.</summary>
    private static string Hex(string raw)
    {
        // Trimming and upper-casing make " #ffffff" and "#FFFFFF" store the same value, so a
        // case-only edit does not count as a change in Save.
        var t = (raw ?? "").Trim().ToUpperInvariant();
        return TryInk(t, out _) ? t : "";
    }

    private static Look Load()
    {
        var d = Defaults;
        // Unless placement was written independently, the low readout also
        // follows the FPS display setting.
        var visible = ReadBool("OverlayHudShowLow", d.ShowLow);
        // When OverlayHudLowSolo is anything but "1", including absent, the low readout shows only
        // if the FPS display is also on. Pairs always writes "1", so after the first save this
        // coupling no longer applies.
        if (Read("OverlayHudLowSolo") != "1")
            visible = visible && ReadFpsOn();
        // For the layout, any stored value other than "column", including absent, reads as row.
        return Normalize(new Look(
            visible,
            ReadBool("OverlayHudShowLow01", d.ShowLow01),
            ReadBool("OverlayHudPlate", d.Plate),
            ReadInt("OverlayHudPlateAlpha", d.PlateAlpha),
            ReadBool("OverlayHudEdge", d.Edge),
            Read("OverlayHudTextFx", d.TextFx),
            Read("OverlayHudFont", d.Font),
            Read("OverlayHudValueInk"),
            Read("OverlayHudLabelInk"),
            Read("OverlayHudAccentInk"),
            Read("OverlayHudPlateInk"),
            Read("OverlayHudLayout", "row") == "column",
            ReadBool("OverlayHudCompact", d.Compact),
            ReadBool("OverlayHudLabels", d.Labels),
            Read("OverlayHudTextAlign", d.TextAlign),
            Read("OverlayHudTileAlign", d.TileAlign)));
    }

    private static (string k, string v)[] Pairs(Look l) =>
    [
        ("OverlayHudShowLow", l.ShowLow ? "1" : "0"),
        ("OverlayHudShowLow01", l.ShowLow01 ? "1" : "0"),
        ("OverlayHudLowSolo", "1"), // this UI always writes placement independently.
        ("OverlayHudPlate", l.Plate ? "1" : "0"),
        ("OverlayHudPlateAlpha", l.PlateAlpha.ToString(CultureInfo.InvariantCulture)),
        ("OverlayHudEdge", l.Edge ? "1" : "0"),
        ("OverlayHudTextFx", l.TextFx),
        ("OverlayHudFont", l.Font),
        ("OverlayHudValueInk", l.ValueInk),
        ("OverlayHudLabelInk", l.LabelInk),
        ("OverlayHudAccentInk", l.AccentInk),
        ("OverlayHudPlateInk", l.PlateInk),
        ("OverlayHudLayout", l.Vertical ? "column" : "row"),
        ("OverlayHudCompact", l.Compact ? "1" : "0"),
        ("OverlayHudLabels", l.Labels ? "1" : "0"),
        ("OverlayHudTextAlign", l.TextAlign),
        ("OverlayHudTileAlign", l.TileAlign),
    ];

    /// <summary>Only keys whose value actually changed are written.</summary>
    private static void Save(Look l)
    {
        try
        {
            if (!UserDataVault.IsInitialized) return;
            var prev = _saved is null ? null : Pairs(_saved);
            var next = Pairs(l);
            for (var i = 0; i < next.Length; i++)
            {
                // Pairs always returns keys in the same order, so prev[i] and next[i] name the
                // same key. Adding or reordering a pair is fine because both arrays come from the
                // same method. On the first save after start-up _saved is null, so every key is
                // written once.
                if (prev is null || prev[i].v != next[i].v)
                    UserDataVault.UpsertSettingValue(next[i].k, next[i].v);
            }
            // This is reached only when every upsert succeeded. After a throw _saved keeps the
            // older look, so the next save compares against it and rewrites what failed.
            _saved = l;
        }
        catch
        {
            // Best-effort: a vault that won't take a setting must never break
            // the live preview.
        }
    }

    /// <summary>
    /// A null or empty stored value counts as absent. Inks pass no fallback, so an unset ink stays
    /// "" and the built-in color is used.
    /// </summary>
    private static string Read(string key, string fallback = "")
    {
        try
        {
            var raw = UserDataVault.GetSettingValue(key) ?? "";
            return raw.Length == 0 ? fallback : raw;
        }
        catch
        {
            return fallback;
        }
    }

    private static bool ReadFpsOn()
    {
        // Any vault failure counts as FPS off, which hides the low readout for settings that were
        // never written independently.
        try { return UserDataVault.GetSettingBool("OverlayShowFps", false); }
        catch { return false; }
    }

    /// <summary>
    /// Only "1" and "0" are recognised. Anything else, such as "true", gives the fallback.
    /// </summary>
    private static bool ReadBool(string key, bool fallback) => Read(key) switch
    {
        "1" => true,
        "0" => false,
        _ => fallback,
    };

    /// <summary>
    /// Out-of-range numbers are accepted here and clamped by Normalize. For example, 250 becomes
    /// 100 and -5 becomes 0.
    /// </summary>
    private static int ReadInt(string key, int fallback) =>
        int.TryParse(Read(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v : fallback;

    /// <summary>One immutable style object.</summary>
    internal sealed record Look(bool ShowLow, bool ShowLow01, bool Plate, int PlateAlpha, bool Edge, string TextFx, string Font,
        string ValueInk, string LabelInk, string AccentInk, string PlateInk, bool Vertical, bool Compact, bool Labels,
        string TextAlign, string TileAlign);
}
