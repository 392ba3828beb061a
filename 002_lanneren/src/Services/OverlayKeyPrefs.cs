using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// Overlay hotkeys:
///   OverlayXhOnHotkey  / OverlayXhOffHotkey
///     = "-" (none) or a combo such as "CUST:CTRL+O".
/// </summary>
internal static class OverlayKeyPrefs
{
    // Default = "-" (no hotkey).
    public static string XhOn
    {
        // The stored combo goes through OverlayHotkeyCombo.Keep with "-" as the default; a missing
        // or unreadable value reads as "".
        get => OverlayHotkeyCombo.Keep(Read("OverlayXhOnHotkey"), "-");
        // Null is stored as "-", the no-hotkey value; other strings are stored without any check
        // here.
        set => UserDataVault.UpsertSettingValue("OverlayXhOnHotkey", value ?? "-");
    }

    public static string XhOff
    {
        get => OverlayHotkeyCombo.Keep(Read("OverlayXhOffHotkey"), "-");
        set => UserDataVault.UpsertSettingValue("OverlayXhOffHotkey", value ?? "-");
    }

    private static string Read(string key)
    {
        // Same guarded read as OverlayInputPrefs: no exception ever leaves, and an uninitialised
        // vault gives "".
        try { return UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : ""; }
        catch { return ""; }
    }
}
