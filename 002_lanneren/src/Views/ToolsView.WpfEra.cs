/*
 * Handles the tool controls of ToolsView. Buttons and toggles start their work with Task.Run so
 * the UI thread is not blocked. Control then returns to the UI thread, through
 * DispatcherQueue.TryEnqueue or the continuation after an await, to show dialogs, reopen windows
 * or fill labels. Several handlers catch failures in that work and pass them to ErrorGuard.Report
 * or Logging.SilentException. The Checked handlers near the end query the current system state in
 * one background call each, then copy the results into checkboxes and labels.
 */
using Microsoft.UI;
        using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Properties;
using lanneren.Properties.Langs;
using System.Net.NetworkInformation;

namespace lanneren.Views;

public sealed partial class ToolsView : UserControl
{


    private async void ClassicRightClickInWindows11_TOGGLED(object sender, RoutedEventArgs e)
    {
        try
        {
            // The background call receives "check". Any exception it throws is rethrown by the
            // await, tagged with the method name and sent to the incident log.
            await Task.Run(() => new optimizePRO().ClassicRightCLickWin11("check"));
        }
        catch (Exception ex)
        {
            ex.Data["Method"] = $"ClassicRightClickInWindows11";
            ErrorGuard.Report(ex, toIncidentLog: true);
        }
    }


    private void ui_cockpit_pins_button_CLICK(object sender, RoutedEventArgs e)
    {
        // Closing the old window may throw; that error is swallowed, and the field is cleared
        // either way. The ensure call below therefore always starts from a null field.
        try { WindowManager.FriendCockpitPinsWindow?.Close(); } catch { }
        WindowManager.FriendCockpitPinsWindow = null;

        // Task.Run only hops to the thread pool to queue the ensure call back onto this control's
        // dispatcher. The window is therefore created on the UI thread in a later dispatcher turn,
        // after this handler returns. If TryEnqueue returns false, nothing is recreated and the
        // field stays null.
        Task.Run(() =>
        {
            DispatcherQueue.TryEnqueue(() => WindowManager.EnsureFriendCockpitPinsWindow());
        });

        e.Handled = true;
    }

    private void ui_cockpit_configure_button_CLICK(object sender, RoutedEventArgs e)
    {
        // Marked handled first, unlike the pins handler, which sets the flag last. Neither handler
        // awaits, so in both the flag is set before the handler returns.
        e.Handled = true;

        try { WindowManager.FriendCockpitWindow?.Close(); } catch { }
        WindowManager.FriendCockpitWindow = null;

        Task.Run(() =>
        {
            DispatcherQueue.TryEnqueue(() => WindowManager.EnsureFriendCockpitWindow());
        });
    }



    private void Reset_network_CLICK(object sender, RoutedEventArgs e)
    {
        // Each click builds and activates a new NetWindow and replaces the reference stored in
        // WindowManager.NetWindow.
        WindowManager.NetWindow = new NetWindow();
        WindowManager.NetWindow.Activate();
    }


    private void Registry_CLICK(object sender, RoutedEventArgs e)
    {
        // The toggle state is read here, on the UI thread and as a string, before the task starts.
        // The task turns it back into a bool, so any string other than "True" passes false to
        // ProcessKiller.
        var PreApply = Functions.BTN_State_ToString((ToggleButton)sender);
        _ = Task.Run(() =>
        {
            try
            {
                _ = optimizePRO.ProcessKiller(PreApply == "True");
            }
            catch (Exception ex)
            {
                ex.Data["Method"] = $"Registry_CLICK";
                // Both tags go into the exception's Data before silent logging, so a failure here
                // never surfaces in the UI.
                ex.Data["Check"] = $"NtoskrnlNoPaging";
                Logging.SilentException(ex);
            }
        });
        // Runs right after scheduling, so this line is logged before ProcessKiller finishes. It
        // records the toggle state as read again at this point.
        Logging.Log("Registry_CLICK", $"{Functions.BTN_State_ToString((ToggleButton)sender)}");
        e.Handled = true;
    }


    /// <summary>
    /// Being static, it uses no instance state. As async void, it hands control back to the click
    /// dispatch at the await, while the method itself stays pending until the card's client closes.
    /// </summary>
    public static async void ram_clean_skip_edit_CLICK(object sender, RoutedEventArgs e)
    {
        var window = new FriendCard { Width = 900, Height = 690 };
        window.SetFriendHeader("win-clean-skip", $"{Functions.GetLocalizedStringResource("ram_clean_skip_edit")}", "script-settings");
        window.AddFriendPage(Engine.Management.CleanerRules.BuildSkipEditor());
        window.Activate();
        await window.WaitForClientCloseAsync();
    }


    private void ui_flow_info_btn_CLICK(object sender, RoutedEventArgs e)
    {
        // BTNTrial runs on a new Functions instance on the thread pool. The task is never
        // observed, so an exception inside it does not reach this handler.
        _ = Task.Run(() => new Functions().BTNTrial());
        e.Handled = true;
    }

    private void ui_clearram_info_btn_CLICK(object sender, RoutedEventArgs e)
    {
        // Only stops the click from bubbling to handlers further up that do not ask to see handled
        // events.
        e.Handled = true;
    }

    private void RestorePoint_CLICK(object sender, RoutedEventArgs e)
    {
        _ = Task.Run(() =>
        {
            try
            {
                // OpenCreationUx runs off the UI thread. Success picks both the title key and the
                // icon: true gives "dialog_title_info" with "painter-mops", and false gives
                // "dialog_title_error" with "warn".
                var result = RestorePointManager.OpenCreationUx();
                var title = result.Success ? "dialog_title_info" : "dialog_title_error";
                // The dialog is queued to the UI thread. Its text is TitleFallback and Message
                // joined by a space and then trimmed, so the joining space drops when either part
                // adds no text.
                DispatcherQueue.TryEnqueue(() =>
                    ErrorDialog.ShowOkSync(
                        $"{result.TitleFallback} {result.Message}".Trim(),
                        title,
                        result.Success ? "painter-mops" : "warn"));
            }
            catch (Exception ex)
            {
                ErrorGuard.Report(ex, toIncidentLog: true);
            }
        });
        e.Handled = true;
    }

    /// <summary>
    /// Uses the same key and icon pair that RestorePoint_CLICK chooses on success. Because it calls
    /// ShowOkSync directly, it must be called on the UI thread.
    /// </summary>
    private static void ShowRestorePointAck(string message)
    {
        ErrorDialog.ShowOkSync(message, "dialog_title_info", "painter-mops");
    }

    /// <summary>
    /// Uses the failure pair that RestorePoint_CLICK chooses: the error title key with the warn
    /// icon.
    /// </summary>
    private static void ShowRestorePointWarning(string message)
    {
        ErrorDialog.ShowOkSync(message, "dialog_title_error", "warn");
    }

    private void ShaderCachePanel_Loaded(object sender, RoutedEventArgs e)
    {
        // The keys are x:Name values resolved with FindName. A name with no matching element, or
        // one that is not a CheckBox, is left out of the list.
        var map = new Dictionary<string, ShaderCacheCleaner.ShaderCacheTarget>
        {
            ["chk_shader_intel_gpu"]    = ShaderCacheCleaner.Targets.IntelGpu,
            ["chk_shader_nvidia_new"]   = ShaderCacheCleaner.Targets.NvidiaNew,
            ["chk_shader_nvidia_old"]   = ShaderCacheCleaner.Targets.NvidiaOld,
            ["chk_shader_nvidia_dx9"]   = ShaderCacheCleaner.Targets.NvidiaDx9,
            ["chk_shader_amd_dxc"]      = ShaderCacheCleaner.Targets.AmdDxc,
            ["chk_shader_amd_glsl"]     = ShaderCacheCleaner.Targets.AmdGlsl,
            ["chk_shader_amd_new"]      = ShaderCacheCleaner.Targets.AmdNew,
            ["chk_shader_amd_bin"]      = ShaderCacheCleaner.Targets.AmdBin,
            ["chk_shader_amd_misc"]     = ShaderCacheCleaner.Targets.AmdMisc,
            ["chk_shader_directx10"]    = ShaderCacheCleaner.Targets.DirectX10,
            ["chk_shader_directx11"]    = ShaderCacheCleaner.Targets.DirectX11,
            ["chk_shader_explorer"]     = ShaderCacheCleaner.Targets.ExplorerIco,
            ["chk_shader_tile_uwp"]     = ShaderCacheCleaner.Targets.TileCacheUwp,
            ["chk_shader_tile_store"]   = ShaderCacheCleaner.Targets.TileCacheStore,
        };

        try
        {
            var list = new List<(CheckBox chk, ShaderCacheCleaner.ShaderCacheTarget t)>();
            foreach (var kv in map)
            {
                var chk = FindName(kv.Key) as CheckBox;
                if (chk != null) list.Add((chk, kv.Value));
            }

            // Only when remember_states is 1 does this reload persisted settings and restore the
            // deep-clean box. If Consume returns no value, the box is left unchanged.
            if (Environment.remember_states == 1)
            {
                Persistence.Load();
                var v = Settings.Consume<bool>("ShaderCacheDeep");
                if (v.HasValue && chk_shader_deep != null)
                    chk_shader_deep.IsChecked = v.Value;
            }

            // The execute button is enabled only if at least one found box is checked. An
            // indeterminate box counts as unchecked through GetValueOrDefault.
            if (ui_shader_clean_execute_btn != null)
                ui_shader_clean_execute_btn.IsEnabled =
                    list.Any(c => c.Item1.IsChecked.GetValueOrDefault());
        }
        catch (Exception ex)
        {
            Logging.SilentException(ex);
        }
    }

    private void ui_shader_clean_execute_btn_CLICK(object sender, RoutedEventArgs e)
    {
        _ = Task.Run(() =>
        {
            try
            {
                // A failed Clean is logged but does not stop the next block, so the restart check
                // still runs.
                ShaderCacheCleaner.Clean();
            }
            catch (Exception ex)
            {
                ex.Data["Method"] = $"ShaderCacheCleaner";
                Logging.SilentException(ex);
            }
            // This try covers only the queueing. The lambda runs later on the UI thread, outside
            // it.
            try
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    // The restart path runs only when App_close_state is 1: it closes the other
                    // dashboard windows for this XamlRoot, then restarts. Any other value leaves
                    // the app running.
                    if (Environment.App_close_state != 1) return;
                    WindowState.CloseOtherDashboardWindows(this.XamlRoot);
                    Environment.Restart();
                });
            }
            catch (Exception ex)
            {
                ex.Data["Method"] = $"ShaderCacheCleaner.Restart";
                Logging.SilentException(ex);
            }
        });
        e.Handled = true;
    }

    #region Optimize System Extra Cleaning Methods

    private async void cb_win_updates_Checked(object sender, RoutedEventArgs e)
    {
        // All five queries run in one background call and return as one tuple. The code after the
        // await resumes on the UI thread, where the controls are set.
        var (running, bytes, ftEnabled, ftListed, items) = await Task.Run(() =>
            (Scripts.SystemOpt.SpaceTweaks.HibernationOn(),
             Scripts.SystemOpt.SpaceTweaks.HiberBytes(),
             Scripts.SystemOpt.FaultTolerantHeap.IsOn(),
             Scripts.SystemOpt.FaultTolerantHeap.Listed(),
             Scripts.SystemOpt.CleanWindowsPack.Items
                .Where(Scripts.SystemOpt.CleanWindowsPack.Available)
                .Select(i => (i, defaultOn: Scripts.SystemOpt.CleanWindowsPack.IsOnSafe(i)))
                .ToList()));

        chk_hibernation.IsChecked        = running;
        chk_hibernation.IsEnabled        = true;
        // The size label shows FormatBytes only for a positive count, otherwise a dash. The save
        // box is checked and enabled only when hibernation is on and that count is positive.
        ui_hibernation_size_label.Text   = bytes > 0 ? FormatBytes(bytes) : "—";
        chk_hibernation_save.IsChecked   = running && bytes > 0;
        chk_hibernation_save.IsEnabled   = running && bytes > 0;
        ui_ftheap_state_label.Text       = ftEnabled ? Functions.GetLocalizedStringResource("state_on") : Functions.GetLocalizedStringResource("state_off");
        // Listed apps are joined with ", ": "a.exe" and "b.exe" give "a.exe, b.exe". An empty
        // array shows a dash.
        ui_ftheap_apps_label.Text        = ftListed.Length == 0 ? "—"
                                         : string.Join(", ", ftListed);
        ui_ftheap_system_on.IsChecked    = ftEnabled;
        ui_ftheap_system_on.IsEnabled    = true;

        // Seeds defaults only once, because the flag is cleared before the loop. A box is set only
        // if it is still null, so any state already chosen is kept.
        if (_winCleanPackInit)
        {
            _winCleanPackInit = false;
            foreach (var (item, defaultOn) in items)
                if (item.Mode is Scripts.SystemOpt.CleanWindowsPack.Mode.Checkbox or Scripts.SystemOpt.CleanWindowsPack.Mode.EnableDisable
                    && WinCleanPackChecks.TryGetValue(item.Name, out var chk)
                    && !((ToggleButton)chk).IsChecked.HasValue)
                    ((ToggleButton)chk).IsChecked = defaultOn;
        }

        // These three steps leave chk_win_updates checked and enabled.
        chk_win_updates.IsEnabled = false;
        chk_win_updates.IsChecked = true;
        chk_win_updates.IsEnabled = true;
    }

    private async void chk_hibernation_Checked(object sender, RoutedEventArgs e)
    {
        // Re-queries only hibernation state and size. Unlike the handler above, this one never
        // checks the save box; it only disables and clears it when hibernation is off or the size
        // is not positive.
        var (running, bytes) = await Task.Run(() =>
            (Scripts.SystemOpt.SpaceTweaks.HibernationOn(),
             Scripts.SystemOpt.SpaceTweaks.HiberBytes()));
        chk_hibernation.IsChecked        = running;
        chk_hibernation.IsEnabled        = true;
        ui_hibernation_size_label.Text   = bytes > 0 ? FormatBytes(bytes) : "—";
        chk_hibernation_save.IsEnabled   = running && bytes > 0;
        if (!running || bytes <= 0) chk_hibernation_save.IsChecked = false;
    }

    private async void chk_reserved_storage_Checked(object sender, RoutedEventArgs e)
    {
        // The query returns a nullable. A null result leaves the box as it was, and the box is
        // enabled in either case.
        var on = await Task.Run(() => Scripts.SystemOpt.SpaceTweaks.ReservedStorageOn(false));
        if (on != null) chk_reserved_storage.IsChecked = on;
        chk_reserved_storage.IsEnabled = true;
    }


    private async void cb_system_repair_Checked(object sender, RoutedEventArgs e)
    {
        // Both queries run off the UI thread. The findings go to PopulateFindings on the UI thread
        // after the await.
        var (build, findings) = await Task.Run(() =>
            (Scripts.SystemOpt.CustomOsRepair.BuildName(),
             Scripts.SystemOpt.CustomOsRepair.Detect()));
        PopulateFindings(findings);
    }

    #endregion
}
