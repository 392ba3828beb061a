using lanneren.Engine.Management;

namespace lanneren.Services;

/// The settings-store helpers the prefs classes share (OverlayManualProPrefs, OverlayProStatusPrefs,
/// NotifyPrefs). Put/PutBool raise the caller's own Changed event after the write.
internal static class PrefsStore
{
    // A stored value that is not one of the choices reads as the default.
    public static string Pick(string key, string fallback, params string[] choices)
    {
        string v = Read(key);
        return Array.IndexOf(choices, v) >= 0 ? v : fallback;
    }

    public static void Put(string key, string value, Action? changed)
    {
        UserDataVault.UpsertSettingValue(key, value ?? "");
        changed?.Invoke();
    }

    public static void PutBool(string key, bool value, Action? changed)
    {
        UserDataVault.UpsertSettingBool(key, value);
        changed?.Invoke();
    }

    public static string Read(string key)
    {
        try { return UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : ""; }
        catch { return ""; }
    }

    public static bool ReadBool(string key, bool fallback)
    {
        if (string.IsNullOrWhiteSpace(Read(key))) return fallback;
        try { return UserDataVault.GetSettingBool(key, fallback); } catch { return fallback; }
    }

    public static int ReadInt(string key, int fallback) =>
        int.TryParse(Read(key), out int value) ? value : fallback;
}
