using System;
using System.Collections.Generic;
using System.Linq;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// Content filter for the input overlay: which keys are shown and where the
/// mouse indicator goes. Stored in the vault's flat-string store, and reads
/// never throw:
///   OverlayInputEnabled / Keys / Mouse / Style / CustomKeys
/// Defaults: Enabled false, 2 = FPS set, 1 = Beside.
/// </summary>
internal static class OverlayInputPrefs
{
    // Keyboard presets. Custom = the user's own CustomKeySet checkbox values.
    public const int KeysNone   = 0;
    public const int KeysWasd   = 1;
    public const int KeysFps    = 2;
    public const int KeysFull   = 3;
    public const int KeysCustom = 4;

    // Mouse placement. Hidden = no mouse image; Beside = mouse right of the
    // keyboard; Separate = its own overlay window.
    public const int MouseHidden   = 0;
    public const int MouseBeside   = 1;
    public const int MouseSeparate = 2;

    // Key colour theme the overlay renders with.
    public const int Style3d    = 0;
    public const int StyleNeon  = 1;
    public const int StyleFlat  = 2;
    public const int StyleLight = 3;

    // Fires when the enabled flag or the AC override changes.
    public static event Action? Changed;

    private static HashSet<string>? _custom;

    // false = the overlay stays off.
    public static bool Enabled
    {
        get => ReadBool("OverlayInputEnabled", false);
        set
        {
            // Skips the write and the event only when the stored value already equals the new one
            // and the key really exists; an unset key reads as false, so setting false the first
            // time still stores it and raises Changed.
            if (ReadBool("OverlayInputEnabled", false) == value
                && !string.IsNullOrEmpty(Read("OverlayInputEnabled"))) return;
            UserDataVault.UpsertSettingBool("OverlayInputEnabled", value);
            Changed?.Invoke();
        }
    }

    public static int Keys
    {
        get => Math.Clamp(ReadInt("OverlayInputKeys", KeysFps), KeysNone, KeysCustom);
        set => UserDataVault.UpsertSettingValue("OverlayInputKeys", Math.Clamp(value, KeysNone, KeysCustom).ToString());
    }

    public static int Mouse
    {
        get => Math.Clamp(ReadInt("OverlayInputMouse", MouseBeside), MouseHidden, MouseSeparate);
        set => UserDataVault.UpsertSettingValue("OverlayInputMouse", Math.Clamp(value, MouseHidden, MouseSeparate).ToString());
    }

    // Colour theme (3D/Neon/Flat/Light), same pattern as Keys/Mouse.
    public static int Style
    {
        get => Math.Clamp(ReadInt("OverlayInputStyle", Style3d), Style3d, StyleLight);
        set => UserDataVault.UpsertSettingValue("OverlayInputStyle", Math.Clamp(value, Style3d, StyleLight).ToString());
    }

    // Key ids ticked in the custom picker ("esc","w","tilde","ctrl","lmb",...).
    // Default = the FPS set, matching KeysFps exactly so flipping the combo to
    // Custom doesn't visually change anything it wasn't pointed at.
    public static IReadOnlySet<string> CustomKeySet
    {
        get
        {
            // The set is cached after the first read; changes made to the vault by other code are
            // not seen until the setter runs.
            if (_custom != null) return _custom;
            var s = Read("OverlayInputCustomKeys");
            // An empty stored string falls back to the FPS preset, so clearing every key in the
            // picker is stored as "" and reads back as the FPS set rather than as no keys.
            _custom = s.Length == 0
                ? OverlayInputChip.PresetIds(KeysFps)
                : new HashSet<string>(s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.Ordinal);
            return _custom;
        }
        set
        {
            // Copies the caller's set so later changes to it cannot alter the cache or drift from
            // the stored string.
            _custom = new HashSet<string>(value, StringComparer.Ordinal);
            // Sorted so the stored string is stable regardless of toggle order.
            UserDataVault.UpsertSettingValue("OverlayInputCustomKeys",
                string.Join(",", _custom.OrderBy(k => k, StringComparer.Ordinal)));
        }
    }

    // Clamp ONE stored shift into range, shared by the reader and the writer.
    // Non-finite -> 0 first: `Math.Clamp(NaN, a, b)` returns NaN.
    public const float MaxShiftX = 24f;
    public const float MaxShiftY = 10f;

    public static (float X, float Y) ClampShift(float x, float y)
    {
        // Non-finite values become 0 before clamping, because Math.Clamp passes NaN through
        // unchanged; e.g. (NaN, 30) gives (0, 10).
        if (!float.IsFinite(x)) x = 0f;
        if (!float.IsFinite(y)) y = 0f;
        return (Math.Clamp(x, -MaxShiftX, MaxShiftX), Math.Clamp(y, -MaxShiftY, MaxShiftY));
    }

    // Per-key pixel offset [x,y]. Stored as flat "key:x:y" entries joined by
    // '|' so it rides the plain key=value vault store like CustomKeySet.
    // Empty by default; offsets below 0.05 in both axes are dropped as noise.
    private static Dictionary<string, (float X, float Y)>? _shifts;
    public static IReadOnlyDictionary<string, (float X, float Y)> CustomShifts
    {
        get
        {
            if (_shifts != null) return _shifts;
            _shifts = new Dictionary<string, (float X, float Y)>(StringComparer.Ordinal);
            foreach (var part in Read("OverlayInputCustomShift").Split('|',
                         StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Entries without exactly three parts, or with a coordinate that does not parse,
                // are skipped silently; a key id holding ':' can never load back.
                var bits = part.Split(':');
                if (bits.Length == 3
                    && float.TryParse(bits[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var px)
                    && float.TryParse(bits[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var py))
                {
                    // Clamps before the noise test, so a stored "w:0.01:99" still loads as (0.01,
                    // 10) because Y stays above 0.05.
                    var clamped = ClampShift(px, py);
                    px = clamped.X;
                    py = clamped.Y;
                    // When a key appears twice, the later entry wins.
                    if (bits[0].Length > 0 && (Math.Abs(px) >= 0.05f || Math.Abs(py) >= 0.05f))
                        _shifts[bits[0]] = (px, py);
                }
            }
            return _shifts;
        }
        set
        {
            _shifts = new Dictionary<string, (float X, float Y)>(StringComparer.Ordinal);
            var parts = new List<string>();
            foreach (var kv in value)
            {
                // Clamping runs before the empty-key and noise checks so the cache and the stored
                // string keep the same values the reader would produce.
                var clamped = ClampShift(kv.Value.X, kv.Value.Y);
                var px = clamped.X;
                var py = clamped.Y;
                if (string.IsNullOrEmpty(kv.Key)) continue;
                if (Math.Abs(px) < 0.05f && Math.Abs(py) < 0.05f) continue; // noise, not an override
                _shifts[kv.Key] = (px, py);
                // Invariant culture with "0.##" keeps '.' as the separator whatever the locale;
                // 3.456 is stored as "3.46", so the cache holds a little more precision than the
                // vault until the next read.
                parts.Add($"{kv.Key}:{px.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}"
                          + $":{py.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}");
            }
            // Sorting keeps the stored string the same for the same offsets whatever the
            // dictionary order.
            parts.Sort(StringComparer.Ordinal);
            UserDataVault.UpsertSettingValue("OverlayInputCustomShift", string.Join("|", parts));
        }
    }

    // AutoColour override — when on, the keyboard renders the picked colour
    // theme. Default false.
    public static bool AcOverride
    {
        get => ReadBool("OverlayInputAcOverride", false);
        set
        {
            // Unlike Enabled, this always writes and raises Changed, even when the value is
            // unchanged.
            UserDataVault.UpsertSettingBool("OverlayInputAcOverride", value);
            Changed?.Invoke();
        }
    }

    // Fill of pressed keys. Default ON.
    public static bool KeyFill
    {
        get => ReadBool("OverlayInputKeyFill", true);
        set => UserDataVault.UpsertSettingBool("OverlayInputKeyFill", value);
    }

    // Fill opacity 0-100%, default 100.
    public static int KeyFillOpacity
    {
        get => Math.Clamp(ReadInt("OverlayInputKeyFillOpacity", 100), 0, 100);
        set => UserDataVault.UpsertSettingValue("OverlayInputKeyFillOpacity", Math.Clamp(value, 0, 100).ToString());
    }

    // Pale translucent plate behind the resting keyboard. Default ON.
    public static bool Plate
    {
        get => ReadBool("OverlayInputPlate", true);
        set => UserDataVault.UpsertSettingBool("OverlayInputPlate", value);
    }

    // Clicks-per-second HUD under the art — default ON.
    public static bool ShowCps
    {
        get => ReadBool("OverlayInputCps", true);
        set => UserDataVault.UpsertSettingBool("OverlayInputCps", value);
    }


    // Default 100, range 70-150, clamped at READ time.
    public static int Scale
    {
        get => Math.Clamp(ReadInt("OverlayInputScale", 100), 70, 150);
        set => UserDataVault.UpsertSettingValue("OverlayInputScale",
            Math.Clamp(value, 70, 150).ToString());
    }

    // The side mouse has its own image size; until it is set it follows the
    // keyboard scale.
    public static int MouseScale
    {
        get
        {
            var raw = Read("OverlayInputMouseScale");
            // Until set, this follows the current keyboard Scale; an unparsable value also falls
            // back to Scale and is then clamped to 70-150.
            if (raw.Length == 0) return Scale;
            int v = int.TryParse(raw, out var p) ? p : Scale;
            return Math.Clamp(v, 70, 150);
        }
        set => UserDataVault.UpsertSettingValue("OverlayInputMouseScale",
            Math.Clamp(value, 70, 150).ToString());
    }

    // Whole-window opacity 20-100, clamped at READ time. Default 100.
    public static int Opacity
    {
        get => Math.Clamp(ReadInt("OverlayInputOpacity", 100), 20, 100);
        set => UserDataVault.UpsertSettingValue("OverlayInputOpacity", Math.Clamp(value, 20, 100).ToString());
    }

    // Mouse-over visibility 0-100, clamped at READ time. Default 30.
    // 0 = invisible on hover, 100 = never fades.
    public static int HoverOpacity
    {
        get => Math.Clamp(ReadInt("OverlayInputHoverOpacity", 30), 0, 100);
        set => UserDataVault.UpsertSettingValue("OverlayInputHoverOpacity", Math.Clamp(value, 0, 100).ToString());
    }

    // Keyboard chip position keys.
    public static readonly OverlayChipDrag Drag = new("OverlayInputPosX", "OverlayInputPosY");

    // Separate mouse chip position keys.
    public static readonly OverlayChipDrag MouseDrag =
        new("OverlayInputMousePosX", "OverlayInputMousePosY");

    // --- storage helpers ---

    private static string Read(string key)
    {
        // Reads give "" when the vault is not initialised, when a value is missing or when a read
        // throws, so getters can run before the vault starts.
        try { return UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : ""; }
        catch { return ""; }
    }

    private static bool ReadBool(string key, bool fallback)
    {
        var raw = Read(key);
        // Missing or blank values use the fallback here instead of being left to GetSettingBool.
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        try { return UserDataVault.GetSettingBool(key, fallback); }
        catch { return fallback; }
    }

    private static int ReadInt(string key, int fallback)
        => int.TryParse(Read(key), out var v) ? v : fallback;
}
