/*
 * Two boolean switches read from and written to the UserDataVault settings store, with a Changed
 * event raised after each write so listeners can re-read them.
 */
using lanneren.Engine.Management;

namespace lanneren.Services;

// Process-entry detection prefs, stored as "1" / "0" settings values.
internal static class OverlayDetectPrefs
{
    public static event Action? Changed;

    public static bool ManualPin
    {
        get => ReadBool("OverlayManualPin", true);
        set => WriteBool("OverlayManualPin", value);
    }

    public static bool ManualBypass
    {
        get => ReadBool("OverlayManualBypass", false);
        set => WriteBool("OverlayManualBypass", value);
    }

    private static bool ReadBool(string key, bool fallback)
    {
        try
        {
            // Only an exact "1" or "0" counts; an uninitialized vault, a missing value, any other
            // text or a throw gives the fallback.
            return (UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : "") switch
            {
                "1" => true,
                "0" => false,
                _ => fallback,
            };
        }
        catch { return fallback; }
    }

    private static void WriteBool(string key, bool value)
    {
        try { UserDataVault.UpsertSettingValue(key, value ? "1" : "0"); } catch { }
        // Raised even when the upsert threw.
        Changed?.Invoke();
    }
}
