using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace lanneren.Services;

/// <summary>
/// The Windows switches the seek runner measures and puts back: Game Mode (the current user's
/// GameBar values) and whether the PC runs on battery.
/// </summary>
internal static class SeekSysTweaks
{
    private const string GameBarKey = @"Software\Microsoft\GameBar";
    private static readonly string[] GameModeValues = { "AutoGameModeEnabled", "AllowAutoGameMode" };

    /// <summary>Game Mode as found before a run: each value's DWORD, or null where it was not set.</summary>
    internal sealed class GameModeState
    {
        public int?[] Values = new int?[GameModeValues.Length];
    }

    /// <summary>True/false for Game Mode on/off; an unset value is Windows' default, on. Null when
    /// the registry cannot be read.</summary>
    public static bool? ReadGameMode()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GameBarKey);
            return key?.GetValue(GameModeValues[0]) is int v ? v != 0 : true;
        }
        catch { return null; }
    }

    /// <summary>Writes both values and reads them back; false when Game Mode did not switch.</summary>
    public static bool SetGameMode(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GameBarKey, true);
            foreach (var name in GameModeValues) key.SetValue(name, on ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { return false; }
        return ReadGameMode() == on;
    }

    public static GameModeState CaptureGameMode()
    {
        var state = new GameModeState();
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GameBarKey);
            for (int i = 0; i < GameModeValues.Length; i++)
                state.Values[i] = key?.GetValue(GameModeValues[i]) is int v ? v : null;
        }
        catch { }
        return state;
    }

    /// <summary>Puts each value back as captured; a value that was not set is removed again.</summary>
    public static void RestoreGameMode(GameModeState state)
    {
        if (state == null) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GameBarKey, true);
            for (int i = 0; i < GameModeValues.Length; i++)
            {
                if (state.Values[i] is int v) key.SetValue(GameModeValues[i], v, RegistryValueKind.DWord);
                else key.DeleteValue(GameModeValues[i], false);
            }
        }
        catch { }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    /// <summary>True only when Windows reports the AC line as off.</summary>
    public static bool OnBattery()
    {
        try { return GetSystemPowerStatus(out var s) && s.ACLineStatus == 0; }
        catch { return false; }
    }
}
