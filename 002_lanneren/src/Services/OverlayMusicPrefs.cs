/*
 * Persists the music chip's settings in the user settings store. Every read goes through a guarded
 * Read that yields an empty string when the store is not initialized or throws, so each getter
 * falls back to a default instead of failing. Numeric settings are clamped both when read and when
 * written, so a stored value outside its range never reaches callers. Only Enabled raises Changed,
 * and only when the stored value actually differs.
 */
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>The FPS overlay's music chip settings: when it shows, how big/opaque it is, where it sits and what the
/// hotkeys are. This class only persists them in the user settings store.</summary>
internal static class OverlayMusicPrefs
{
    public static string DefaultPlayPause = "Alt+P";
    public static string DefaultNext = "Alt+N";
    public static string DefaultPrevious = "Alt+B";

    public const int ModeOnChange = 0;   // shows when the track changes
    public const int ModeAlways = 1;     // always shown
    public const int ModeHidden = 2;     // never shown
    public static readonly TimeSpan FlashFor = TimeSpan.FromSeconds(5);

    public static bool Enabled
    {
        get => ReadBool("OverlayMusicEnabled", false);
        set
        {
            // Returning early on an unchanged value skips both the write and the event, so
            // listeners are not invoked for no-op sets.
            if (ReadBool("OverlayMusicEnabled", false) == value) return;
            UserDataVault.UpsertSettingBool("OverlayMusicEnabled", value);
            Changed?.Invoke();
        }
    }

    public static int Mode
    {
        // A stored 7 reads back as ModeHidden (2), and a non-numeric value reads back as
        // ModeOnChange.
        get => Math.Clamp(ReadInt("OverlayMusicMode", ModeOnChange), ModeOnChange, ModeHidden);
        set => UserDataVault.UpsertSettingValue("OverlayMusicMode", Math.Clamp(value, ModeOnChange, ModeHidden).ToString());
    }

    public static int Scale
    {
        // A stored 200 reads back as 150, and an unparseable value reads back as 100.
        get => Math.Clamp(ReadInt("OverlayMusicScale", 100), 70, 150);
        set => UserDataVault.UpsertSettingValue("OverlayMusicScale", Math.Clamp(value, 70, 150).ToString());
    }

    public static int Opacity
    {
        get => Math.Clamp(ReadInt("OverlayMusicOpacity", 100), 20, 100);   // 20, not 0: the chip never goes fully invisible
        set => UserDataVault.UpsertSettingValue("OverlayMusicOpacity", Math.Clamp(value, 20, 100).ToString());
    }

    public static int HoverOpacity
    {
        // Unlike Opacity, zero is allowed here.
        get => Math.Clamp(ReadInt("OverlayMusicHoverOpacity", 30), 0, 100);
        set => UserDataVault.UpsertSettingValue("OverlayMusicHoverOpacity", Math.Clamp(value, 0, 100).ToString());
    }

    public static string PlayPauseKey
    {
        get => OverlayHotkeyCombo.Keep(Read("OverlayMusicPlayKey"), "Alt+P");
        // The setter stores the string as given; the fallback combo is applied only on read,
        // through Keep.
        set => UserDataVault.UpsertSettingValue("OverlayMusicPlayKey", value);
    }

    public static string NextKey
    {
        get => OverlayHotkeyCombo.Keep(Read("OverlayMusicNextKey"), "Alt+N");
        set => UserDataVault.UpsertSettingValue("OverlayMusicNextKey", value);
    }

    public static string PreviousKey
    {
        get => OverlayHotkeyCombo.Keep(Read("OverlayMusicPrevKey"), "Alt+B");
        set => UserDataVault.UpsertSettingValue("OverlayMusicPrevKey", value);
    }

    public static readonly OverlayChipDrag Drag = new("OverlayMusicPosX", "OverlayMusicPosY");

    /// <summary>
    /// Only the Enabled setter raises this event.
    /// </summary>
    public static event Action Changed;

    private static string Read(string key)
    {
        // A missing store, a thrown exception and a null value all come back as "", so callers
        // treat all three as an absent setting.
        try { return UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : ""; }
        catch { return ""; }
    }

    private static bool ReadBool(string key, bool fallback)
    {
        // A blank value goes straight to the fallback without calling GetSettingBool.
        if (string.IsNullOrWhiteSpace(Read(key))) return fallback;
        try { return UserDataVault.GetSettingBool(key, fallback); }
        catch { return fallback; }
    }

    /// <summary>
    /// Anything that does not parse as an int, including "", gives the fallback.
    /// </summary>
    private static int ReadInt(string key, int fallback)
        => int.TryParse(Read(key), out var v) ? v : fallback;
}
