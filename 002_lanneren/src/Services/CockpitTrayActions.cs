/*
 * Turns a tray action id into the matching operation: it starts a process, awaits a maintenance
 * session or dialog, or opens a new tool window. RunAsync switches on the id and passes the
 * optional owner window to the sessions and dialogs that accept one. The RAM clean also requires
 * the running App and its catalog check to pass.
 */
using Microsoft.UI.Xaml;
using lanneren.Engine;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Windows;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace lanneren.Services;

/// <summary>
/// Cockpit tray icon clicks — same handlers as the Settings page; accessible from the tray
/// window without the main window's settings navigation stack.
/// </summary>
public static partial class CockpitTrayActions

{
    public static async Task RunAsync(string actionId, Microsoft.UI.Xaml.Window? owner = null)
    {
        // A null id returns at once, and any id without a case falls through the switch and does
        // nothing.
        if (actionId is null)
            return;
        switch (actionId)
        {
            case "task_manager":
                // The shell asks for elevation; a declined prompt throws and leaves the click without effect.
                try { Process.Start(new ProcessStartInfo("taskmgr.exe") { UseShellExecute = true }); }
                catch (System.ComponentModel.Win32Exception) { }
                break;
            case "fix_system":
                // Only the system repair is selected here: the app and service flags are false.
                await SystemFixSession.RunAsync(true, false, false, owner);
                break;
            case "clear_temp":
                await TempCleanSession.RunAsync(true, true, false, owner);
                break;
            case "clear_ram":
                // The RAM clean runs only when Application.Current is this App and
                // LicenseAccessGate.HasProCatalog accepts it; otherwise the click does nothing.
                if (Application.Current is App app && LicenseAccessGate.HasProCatalog(app))
                {
                    await RamCleanSession.RunAsync(true, null);
                    // The clean is counted for the trial only after it has been awaited.
                    if (app.trialbool)
                        TrialActivityTracker.RecordRamClean();
                }
                break;
            case "dns_optimize":
            // Both ids share the same automatic DNS search.
            case "dns_search":
                await new OptimizePC().GetBestDNSAsync(owner);
                break;
            case "dns_change":
                await new OptimizePC().ShowManualDnsDialogAsync(owner);
                break;
            case "clear_shader_cache":
                await ShaderCacheSession.RunAsync(owner, null);
                break;
            case "tray_configurator":
                // Each click creates a new window instance rather than reusing an open one.
                new TraySettingsWindow().ActivatePainted();
                break;
            case "cockpit_pins_settings":
                OpenCockpitTrayPinsSettings();
                break;
            case "process_killer":
                new ProcessKillerWindow().ActivatePainted();
                break;
        }
    }
}
