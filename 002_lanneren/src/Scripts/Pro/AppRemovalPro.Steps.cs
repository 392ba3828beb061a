using System.Management.Automation;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Scripts.Pro;

/// <summary>
/// The steps around the per-app removal: the Content Delivery Manager
/// switches, the suggested-app entries, the consumer-features policy that keeps Windows from
/// installing them again, the provisioned-package script and the log.
/// </summary>
public static partial class AppRemovalPro
{
    private const string SuggestedApps = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager\SuggestedApps";
    private const string CloudContent = @"SOFTWARE\Policies\Microsoft\Windows\CloudContent";

    /// <summary>Writes each named switch as a DWORD, 1 when enabled, 0 when not.</summary>
    private static void SequenceMatchesTypeMask(RegistryKey key, IEnumerable<string> names, bool enabled)
    {
        foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
            key.SetValue(name, enabled ? 1 : 0, RegistryValueKind.DWord);
    }

    /// <summary>Removes the entries of apps Windows has lined up to suggest.</summary>
    private static void RegWalk()
    {
        using var key = Registry.CurrentUser.OpenSubKey(SuggestedApps, true);
        if (key == null) return;
        foreach (var name in key.GetValueNames())
            key.DeleteValue(name, false);
    }

    /// <summary>The consumer-features policy: Windows installs no suggested apps for this machine.</summary>
    private static void ApplyRegistrySecurity()
    {
        try
        {
            string before = "consumer=" + SysOptReg.ReadDword(Registry.LocalMachine, CloudContent, "DisableWindowsConsumerFeatures");
            SysOptReg.WriteDword(Registry.LocalMachine, CloudContent, "DisableWindowsConsumerFeatures", 1);
            TweakSnapshot.Record("AppRemovalPro.consumer", before, "consumer=" + SysOptReg.ReadDword(Registry.LocalMachine, CloudContent, "DisableWindowsConsumerFeatures"));
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log("Consumer features policy not written: " + e.Message);
        }
    }

    /// <summary>Runs one PowerShell script and logs each error it reports.</summary>
    private static Task ExecuteAppRemovalProcessAsync(string script, Action<string, int>? logAction)
    {
        return Task.Run(() =>
        {
            try
            {
                using var shell = PowerShell.Create();
                shell.AddScript(script);
                shell.Invoke();
                foreach (var error in shell.Streams.Error)
                    Log("PowerShell: " + error.Exception.Message, logAction);
            }
            catch (Exception ex)
            {
                Log("PowerShell failed: " + ex.Message, logAction);
            }
        });
    }

    private static void Log(string message, Action<string, int>? logAction = null)
    {
        LiveTraceLog.Log("AppRemovalPro", message);
        logAction?.Invoke(message, 0);
    }
}
