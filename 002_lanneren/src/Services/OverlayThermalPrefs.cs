using System;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// Settings of the overlay's thermal chip.
internal static class OverlayThermalPrefs
{
    /// How the chip is drawn: Always keeps the chip on screen; Alert draws it only when
    /// there is something to say.
    public const int ModeAlways = 0;
    public const int ModeAlert = 1;
    public const int DefaultCpuLimit = 85;
    public const int DefaultGpuLimit = 80;

    private static bool _floorFixed;
    private static readonly object FloorGate = new();

    /// One-time repair: a stored 60/60 limit pair is the old written default and is reset
    /// to the current defaults. Runs at most once per process - after that a stored 60 is
    /// a genuine choice.
    private static void FixSliderFloor()
    {
        // The repair is not marked done before the vault is ready, so a later read can still
        // perform it.
        if (!UserDataVault.IsInitialized) return;
        lock (FloorGate)
        {
            if (_floorFixed) return;
            // The flag is set before the check, so a pair that does not match is never looked at
            // again in this process.
            _floorFixed = true;
            // Both limits must read exactly 60. A missing key reads as -1 and leaves things
            // unchanged.
            if (ReadInt("OverlayThermalCpuLimit", -1) != 60 || ReadInt("OverlayThermalGpuLimit", -1) != 60) return;
            UserDataVault.UpsertSettingValue("OverlayThermalCpuLimit", DefaultCpuLimit.ToString());
            UserDataVault.UpsertSettingValue("OverlayThermalGpuLimit", DefaultGpuLimit.ToString());
        }
    }

    public static event Action Changed;

    public static bool Enabled
    {
        // A missing key means off; the value is only written when it changes or was
        // never stored.
        get => ReadBool("OverlayThermalEnabled", false);
        set
        {
            // A matching value is still written when the key is missing, so the default gets
            // stored once. Changed fires only on a real write.
            if (ReadBool("OverlayThermalEnabled", false) == value && Read("OverlayThermalEnabled").Length > 0) return;
            UserDataVault.UpsertSettingBool("OverlayThermalEnabled", value);
            Changed?.Invoke();
        }
    }

    /// Whether a part running at full load raises the chip's alert.
    public static bool LoadAlert
    {
        get => ReadBool("OverlayThermalLoadAlert", true);
        // This setter and the limit setters write every time. Only Enabled and LoadAlert raise
        // Changed.
        set { UserDataVault.UpsertSettingBool("OverlayThermalLoadAlert", value); Changed?.Invoke(); }
    }

    /// ModeAlways or ModeAlert.
    public static int Mode
    {
        // Out-of-range or unparsable stored modes fall back into ModeAlways..ModeAlert.
        get => System.Math.Clamp(ReadInt("OverlayThermalMode", ModeAlways), ModeAlways, ModeAlert);
        set => UserDataVault.UpsertSettingValue("OverlayThermalMode", System.Math.Clamp(value, ModeAlways, ModeAlert).ToString());
    }

    /// CPU temperature limit, 60-105.
    public static int CpuLimit
    {
        // The repair runs before reading, so an old 60/60 pair is already replaced on the first
        // read.
        get { FixSliderFloor(); return System.Math.Clamp(ReadInt("OverlayThermalCpuLimit", DefaultCpuLimit), 60, 105); }
        set => UserDataVault.UpsertSettingValue("OverlayThermalCpuLimit", System.Math.Clamp(value, 60, 105).ToString());
    }

    /// GPU temperature limit, 60-100.
    public static int GpuLimit
    {
        get { FixSliderFloor(); return System.Math.Clamp(ReadInt("OverlayThermalGpuLimit", DefaultGpuLimit), 60, 100); }
        set => UserDataVault.UpsertSettingValue("OverlayThermalGpuLimit", System.Math.Clamp(value, 60, 100).ToString());
    }

    public static int Scale
    {
        get => System.Math.Clamp(ReadInt("OverlayThermalScale", 100), 70, 150);
        set => UserDataVault.UpsertSettingValue("OverlayThermalScale", System.Math.Clamp(value, 70, 150).ToString());
    }

    public static int Opacity
    {
        get => System.Math.Clamp(ReadInt("OverlayThermalOpacity", 100), 20, 100);
        set => UserDataVault.UpsertSettingValue("OverlayThermalOpacity", System.Math.Clamp(value, 20, 100).ToString());
    }

    public static int HoverOpacity
    {
        get => System.Math.Clamp(ReadInt("OverlayThermalHoverOpacity", 30), 0, 100);
        set => UserDataVault.UpsertSettingValue("OverlayThermalHoverOpacity", System.Math.Clamp(value, 0, 100).ToString());
    }

    public static readonly OverlayChipDrag Drag = new("OverlayThermalPosX", "OverlayThermalPosY");

    private static string Read(string key)
    {
        // An uninitialised vault, a null value or a read that throws all give an empty string,
        // which callers treat as missing.
        try { return UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : ""; }
        catch { return ""; }
    }

    private static bool ReadBool(string key, bool fallback)
    {
        // Checking for a blank value first means a missing or blank key returns the caller's
        // fallback.
        if (string.IsNullOrWhiteSpace(Read(key))) return fallback;
        try { return UserDataVault.GetSettingBool(key, fallback); } catch { return fallback; }
    }

    private static int ReadInt(string key, int fallback) =>
        int.TryParse(Read(key), out int value) ? value : fallback;
}
