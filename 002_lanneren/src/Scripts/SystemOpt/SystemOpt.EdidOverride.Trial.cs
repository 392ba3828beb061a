using System.Diagnostics;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// The trial half: an override is written with a backup of what was there, a watchdog that puts
/// the monitor's own EDID back after the given seconds unless Keep is called, and a RunOnce entry
/// doing the same at the next logon; then the adapter is restarted so the driver reads it.
/// </summary>
internal static partial class EdidOverride
{
    private static readonly object TrialGate = new();

    private static string OverridePath(string instance) =>
        @"SYSTEM\CurrentControlSet\Enum\" + instance + @"\Device Parameters\EDID_OVERRIDE";

    /// <summary>The display name of the monitor's graphics card, or null.</summary>
    public static string? AdapterName(string? instance)
    {
        if (instance == null) return null;
        try
        {
            var adapter = AdapterOf(instance);
            if (adapter == null) return null;
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + adapter, false);
            var name = (k?.GetValue("FriendlyName") ?? k?.GetValue("DeviceDesc")) as string;
            // DeviceDesc is often "@oem12.inf,%section%;Name".
            return name?.Substring(name.LastIndexOf(';') + 1);
        }
        catch { return null; }
    }

    /// <summary>Writes the override on trial (PRO only); Keep makes it stay, Revert or the watchdog undo it.</summary>
    public static int TrialApply(string? instance, byte[] edid, int seconds)
    {
        if (!HasPro()) return ErrPro;
        if (instance == null || !SafeId(instance)) return ErrNoMonitor;
        if (!EdidBuilder.Valid(edid) || edid.Length % 128 != 0 || edid.Length > 8 * 128) return ErrBadEdid;
        string? adapter;
        try { adapter = AdapterOf(instance); } catch { adapter = null; }
        if (adapter == null || !SafeId(adapter)) return ErrNoAdapter;
        lock (TrialGate)
        {
            try
            {
                using (var pending = Registry.LocalMachine.OpenSubKey(TrialKey, false))
                    if (pending?.GetValue("Instance") != null) return ErrBusy;
                var previous = Read(instance);
                using (var trial = Registry.LocalMachine.CreateSubKey(TrialKey))
                {
                    trial.SetValue("Instance", instance);
                    if (previous != null) trial.SetValue("Previous", previous, RegistryValueKind.Binary);
                }
                WriteOverride(instance, edid);
                var undo = "reg delete \"HKLM\\" + OverridePath(instance) + "\" /f & pnputil /restart-device \"" + adapter + "\"";
                using (var runOnce = Registry.LocalMachine.CreateSubKey(RunOnceKey))
                    runOnce.SetValue(RunOnceName, "cmd.exe /c " + undo);
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c powershell.exe -NoProfile -NonInteractive -Command Start-Sleep -Seconds " + Math.Max(5, seconds) + " & reg query \"HKLM\\" + TrialKey + "\" /v Instance >nul 2>&1 && (" + undo
                    + " & reg delete \"HKLM\\" + TrialKey + "\" /f & reg delete \"HKLM\\" + RunOnceKey + "\" /v " + RunOnceName + " /f)")
                { CreateNoWindow = true, UseShellExecute = false })?.Dispose();
            }
            catch
            {
                return ErrRegistry;
            }
        }
        return RestartAdapter(instance);
    }

    /// <summary>Ends the trial: the new override stays, the backup and both safety nets go.</summary>
    public static int Keep()
    {
        lock (TrialGate)
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(TrialKey, false);
                using var runOnce = Registry.LocalMachine.OpenSubKey(RunOnceKey, true);
                runOnce?.DeleteValue(RunOnceName, false);
                return Ok;
            }
            catch { return ErrRegistry; }
        }
    }

    /// <summary>Drops the override so the monitor's own EDID is read again, then restarts the adapter.</summary>
    public static int Remove(string? instance)
    {
        if (instance == null || !SafeId(instance)) return ErrNoMonitor;
        try { Registry.LocalMachine.DeleteSubKeyTree(OverridePath(instance), false); }
        catch { return ErrRegistry; }
        return RestartAdapter(instance);
    }

    /// <summary>Puts back what the trial replaced; the instance it did it for, or null without a trial.</summary>
    private static string? RestoreFromBackup()
    {
        lock (TrialGate)
        {
            try
            {
                string? instance;
                byte[]? previous;
                using (var trial = Registry.LocalMachine.OpenSubKey(TrialKey, false))
                {
                    instance = trial?.GetValue("Instance") as string;
                    previous = trial?.GetValue("Previous") as byte[];
                }
                if (instance == null || !SafeId(instance)) return null;
                if (previous != null && previous.Length >= 128 && previous.Length % 128 == 0) WriteOverride(instance, previous);
                else Registry.LocalMachine.DeleteSubKeyTree(OverridePath(instance), false);
                Registry.LocalMachine.DeleteSubKeyTree(TrialKey, false);
                using (var runOnce = Registry.LocalMachine.OpenSubKey(RunOnceKey, true))
                    runOnce?.DeleteValue(RunOnceName, false);
                return instance;
            }
            catch { return null; }
        }
    }

    /// <summary>Restarts the monitor's adapter with pnputil so the driver rereads the EDID.
    /// ErrRestart minus pnputil's exit code when it fails.</summary>
    private static int RestartAdapter(string instance)
    {
        string? adapter;
        try { adapter = AdapterOf(instance); } catch { adapter = null; }
        if (adapter == null || !SafeId(adapter)) return ErrNoAdapter;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("pnputil.exe", "/restart-device \"" + adapter + "\"")
            { CreateNoWindow = true, UseShellExecute = false });
            if (p == null) return ErrRestart - 1;
            if (!p.WaitForExit(60000)) return ErrRestart - 1;
            return p.ExitCode == 0 ? Ok : ErrRestart - Math.Abs(p.ExitCode % 20000);
        }
        catch { return ErrRestart - 1; }
    }

    private static bool HasPro()
    {
        try { return Microsoft.UI.Xaml.Application.Current is App app && app.HasProCatalogAccess(); }
        catch { return false; }
    }
}
