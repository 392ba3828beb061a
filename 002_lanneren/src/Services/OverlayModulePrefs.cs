/*
 * Reads and writes global on/off switches for overlay modules as boolean settings in
 * UserDataVault. Each switch defaults to true, and Changed is raised after every write that is
 * actually stored.
 */
using System;
using lanneren.Engine.Management;
namespace lanneren.Services;

// Global on/off switches for the overlay's built-in modules.
internal static class OverlayModulePrefs
{
    public static event Action? Changed;

    public static bool Perf { get => Read("OverlayModPerf", true); set => Write("OverlayModPerf", value); }
    public static bool Oc { get => Read("OverlayModOc", true); set => Write("OverlayModOc", value); }
    public static bool Look { get => Read("OverlayModLook", true); set => Write("OverlayModLook", value); }
    public static bool Seek { get => Read("OverlayModSeek", true); set => Write("OverlayModSeek", value); }
    public static bool Mixer { get => Read("OverlayModMixer", true); set => Write("OverlayModMixer", value); }
    public static bool Sens { get => Read("OverlayModSens", true); set => Write("OverlayModSens", value); }
    public static bool Web { get => Read("OverlayModWeb", true); set => Write("OverlayModWeb", value); }
    private static bool Read(string key, bool fallback)
    {
        try
        {
            if (!UserDataVault.IsInitialized) return fallback;
            var v = UserDataVault.GetSettingValue(key) ?? "";
            // Missing, empty or unreadable values give the fallback. Only "1", "true" or "True"
            // read as true, and anything else reads as false.
            return v.Length == 0 ? fallback : v is "1" or "true" or "True";
        }
        catch { return fallback; }
    }

    private static void Write(string key, bool value)
    {
        // Passing !value as the fallback means an absent key never looks equal, so setting a
        // switch to its default still stores it once. A write is skipped only when a non-empty
        // stored value already matches.
        if (Read(key, !value) == value && UserDataVault.IsInitialized && (UserDataVault.GetSettingValue(key) ?? "").Length > 0) return;
        UserDataVault.UpsertSettingBool(key, value);
        Changed?.Invoke();
    }
}
