using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// PRO "ExperimentalPRO": the newer graphics paths Windows ships switched off — hardware-
/// accelerated GPU scheduling (HwSchMode 2, after a restart) and the flip-model upgrade for
/// windowed games (SwapEffectUpgradeEnable).
/// </summary>
public static class ExperimentalFeaturesHelper
{
    private const string Gfx = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
    private const string GpuPrefs = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string GlobalValue = "DirectXUserGlobalSettings";

    public static void Normal()
    {
        if (!OperatingSystem.IsWindows()) return;
        string before = Snapshot();
        SysOptReg.WriteDword(Registry.LocalMachine, Gfx, "HwSchMode", 2);
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GpuPrefs, writable: true);
            key.SetValue(GlobalValue, WithUpgrade(key.GetValue(GlobalValue) as string), RegistryValueKind.String);
        }
        catch (Exception)
        {
        }
        TweakSnapshot.Record("ExperimentalFeatures", before, Snapshot());
    }

    /// <summary>The "name=value;" list with SwapEffectUpgradeEnable=1, other entries kept.</summary>
    internal static string WithUpgrade(string current)
    {
        var parts = (current ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.TrimStart().StartsWith("SwapEffectUpgradeEnable=", StringComparison.OrdinalIgnoreCase))
            .Append("SwapEffectUpgradeEnable=1");
        return string.Join(";", parts) + ";";
    }

    private static string Snapshot()
    {
        string prefs = string.Empty;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GpuPrefs, writable: false);
            prefs = key?.GetValue(GlobalValue) as string ?? string.Empty;
        }
        catch (Exception)
        {
        }
        return "hwsch=" + SysOptReg.ReadDword(Registry.LocalMachine, Gfx, "HwSchMode") + " prefs=" + prefs;
    }
}
