/*
 * Handles the settings page's switches, language choice, settings export and import, the Guardian
 * quarantine panel and the cockpit tray display mode. Most toggle handlers follow one path: return
 * early while the shared _syncing flag is set or no app instance exists, copy the control's state
 * onto the app object, then persist it with SettingUse under a string key. Some handlers also push
 * the change straight to the main window or shell. File pickers get their owner window from
 * ResolveHwnd, and the cockpit radio handlers are gated by their own _updatingCockpitDisplay and
 * _cockpitDisplayReady flags.
 */
using H.NotifyIcon;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Engine.Management;
using lanneren.Services;
using Microsoft.UI.Dispatching;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace lanneren.Views;

/// <summary>
/// Ustawienia — uruchamianie, tray, język (PL/EN), kompaktowość, Hardware Monitor.
/// </summary>
public sealed partial class SettingsV : UserControl
{
    private void ChooseLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _syncing marks changes the code makes to controls itself, so those are ignored; an index
        // below zero means nothing is selected.
        if (_syncing || ChooseLanguage.SelectedIndex < 0) return;
        // Index 1 maps to pl-PL; every other index, including 0, maps to en-GB.
        var want = ChooseLanguage.SelectedIndex == 1 ? "pl-PL" : "en-GB";
        var app = AppCurrent;
        if (app is null) return;
        // Re-selecting the language already stored in the language file does nothing, so it
        // triggers no restart; the comparison ignores case.
        if (string.Equals(app.ReadLangFile(), want, StringComparison.OrdinalIgnoreCase)) return;

        // The combo is disabled before LangChanger runs with a restart requested, so a second pick
        // cannot start another change.
        ChooseLanguage.IsEnabled = false;
        app.LangChanger(want, restartProgram: true, preview: true);
    }

    private void WindowGlass_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing || AppCurrent is null || WindowGlassSwitch is null) return;
        var on = WindowGlassSwitch.IsOn;
        // Customization access is checked only when turning glass on; turning it off is always
        // allowed.
        if (on && !AppearanceAccess.CanCustomize(AppCurrent))
        {
            // The switch is reverted under _syncing, so the Toggled event that this write raises
            // returns early instead of saving the value.
            _syncing = true;
            try { WindowGlassSwitch.IsOn = false; }
            finally { _syncing = false; }
            AppearanceAccess.ShowUpsell(XamlRoot);
            return;
        }
        // The value is set on the app, persisted as "UiWindowGlass", then ApplyStored applies the
        // stored appearance.
        AppCurrent.UiWindowGlass = on;
        AppCurrent.SettingUse("UiWindowGlass", on);
        AppearanceAccess.ApplyStored(AppCurrent);
    }

    private void NavCollapsed_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing || AppCurrent is null) return;
        var collapsed = NavCollapsedSwitch.IsOn;
        AppCurrent.NavCollapsed = collapsed;
        AppCurrent.SettingUse("NavCollapsed", collapsed);
        // With no main window the setting is still saved; only the live shell update is skipped.
        var main = App.ResolveMainWindow();
        main?.AppShell.SetNavCollapsed(collapsed);
    }

    private async void BtnExportSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileSavePicker();
            // Desktop WinUI pickers need an owner window handle; ResolveHwnd yields nint.Zero when
            // there is no main window.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, ResolveHwnd());
            picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            picker.SuggestedFileName = LanneRenBranding.SettingsBackupFolder(LanneRenBranding.BackupBrand);
            picker.FileTypeChoices.Add(LangExtension.Get("settings_data_file_type", "(LanneRen)"), new List<string> { ".json" });
            var file = await picker.PickSaveFileAsync();
            // A null file means the user cancelled, so nothing is exported and the status text
            // stays as it was.
            if (file is null) return;

            AppProfileService.ExportSettings(file.Path);
            SettingsDataStatus.Text = "";
        }
        catch (Exception ex) { StatusLog.Err($"Settings export: {ex.Message}"); SettingsDataStatus.Text = LangExtension.Get("settings_share_export_fail"); }
    }

    private async void BtnImportSettings_Click(object sender, RoutedEventArgs e)
    {
        // Declared outside the try so the catch can tell whether the import itself had already
        // finished.
        AppProfileService.ImportOutcome? imported = null;
        try
        {
            var picker = new FileOpenPicker();
            WinRT.Interop.InitializeWithWindow.Initialize(picker, ResolveHwnd());
            picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            picker.FileTypeFilter.Add(".json");
            var file = await picker.PickSingleFileAsync();
            if (file is null) return;

            imported = AppProfileService.ImportSettings(file.Path);
            // A file carrying profiles takes the profiles import path instead of the restart
            // prompt; the status TextBlock is looked up by name and may be passed as null.
            if (imported.HasProfiles)
            {
                StatusLog.Info(
                    $"Settings import: JSON contained {imported.Profiles!.Version} profiles — importing profiles via Profiles import.");
                ProfilesImport.ExportScheme.ImportFile(file.Path, FindName("SettingsDataStatus") as TextBlock);
                // The Profiles tab builds its list once, so it is rebuilt to show the added profile.
                RebuildProfiles();
                return;
            }
            // If the named TextBlock is not found, the status line is skipped.
            if (FindName("SettingsDataStatus") is TextBlock status)
                status.Text = LangExtension.Get("settings_data_restart", "Settings imported. Restart the app to apply everywhere.");

            var dlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = LangExtension.Get("settings_data_import_title", "Settings imported"),
                Content = LangExtension.Get("settings_data_import_restart", "Restart LanneRen now?"),
                PrimaryButtonText = LangExtension.Get("btn_restart", "Restart"),
                SecondaryButtonText = LangExtension.Get("btn_edit", "Later"),
                DefaultButton = ContentDialogButton.Primary,
            };
            // Only the primary Restart button restarts; Later or dismissing keeps the imported
            // settings for the next start.
            if (await dlg.ShowAsync() == ContentDialogResult.Primary)
                App.RestartApplication();
        }
        // A failure after the import (the restart prompt) leaves the imported line.
        catch (Exception ex) { StatusLog.Err($"Settings import: {ex.Message}"); if (imported is null) SettingsDataStatus.Text = LangExtension.Get("settings_share_import_fail"); }
    }

    private static Task WaitClosedAsync(Window window)
    {
        // The task completes on the window's Closed event; TrySetResult tolerates the event firing
        // more than once.
        var tcs = new TaskCompletionSource();
        window.Closed += (_, _) => tcs.TrySetResult();
        return tcs.Task;
    }

    private void BtnAutostart_btn(object sender, RoutedEventArgs e)
    {
        if (_syncing || AppCurrent is null) return;
        var want = Autostart.IsOn;
        // AutoStartChange reports success as a bool; on failure the switch is forced off under
        // _syncing, whichever direction was requested.
        var ok = AppCurrent.AutoStartChange(want);
        // The page reads the switch back from app.autostart on its next load (as the cockpit's autostart step sets it).
        if (ok) AppCurrent.autostart = want;
        if (!ok)
        {
            _syncing = true;
            Autostart.IsOn = false;
            _syncing = false;
        }
    }

    private void StartMinimized_btn(object sender, RoutedEventArgs e)
    {
        if (_syncing || AppCurrent is null) return;
        AppCurrent.startMinimized = StartMinimized.IsOn;
        // Once the vault is initialized the value is stored there; before that it goes through
        // SettingUse as "startMinimized".
        if (lanneren.Engine.Management.UserDataVault.IsInitialized)
            lanneren.Engine.Management.UserDataVault.SetStartMinimized(StartMinimized.IsOn);
        else
            AppCurrent.SettingUse("startMinimized", StartMinimized.IsOn);
    }

    private void SystemGuardian_btn(object sender, RoutedEventArgs e)
    {
        if (_syncing || AppCurrent is null) return;
        AppCurrent.SystemGuardian = SystemGuardianSwitch.IsOn;
        AppCurrent.SettingUse("SystemGuardian", SystemGuardianSwitch.IsOn);
        // The quarantine panel depends on SystemGuardian, so it is refreshed after every change.
        SyncGuardianQuarantine();
    }

    private void SyncGuardianNew()
        => GuardianNewBadge.Visibility = SeenNew.Has("settings-guardian")
            ? Visibility.Collapsed : Visibility.Visible;

    // Pokazanie wiersza Guardiana = przejrzane -> "New" raz, bez wzgledu na przelaczenie.
    private void GuardianRow_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // After the first mark, later pointer entries return here without touching the badge.
        if (SeenNew.Has("settings-guardian")) return;
        SeenNew.Mark("settings-guardian");
        SyncGuardianNew();
    }

    // Strona kwarantanny: czyscimy kwarantanne krokow.
    private void GuardianReset_Click(object sender, RoutedEventArgs e)
    {
        BasicStepGuard.ClearQuarantine();
        SyncGuardianQuarantine();
    }

    private void SyncGuardianQuarantine()
    {
        var quarantined = BasicStepGuard.Quarantined();
        // The panel shows only when at least one step is quarantined and the guardian is on; with
        // no app instance the guardian counts as on. For example, two quarantined steps with
        // SystemGuardian false keep it hidden.
        var show = quarantined.Count > 0 && (AppCurrent?.SystemGuardian ?? true);
        GuardianQuarantinePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            // Step names are joined with ", " into the template's {0}; the fallback template "{0}"
            // shows just the list.
            var names = string.Join(", ", quarantined.Select(OptimizeRunner.StepNamePl));
            GuardianQuarantineText.Text = string.Format(
                LangExtension.Get("settings_guardian_quarantined", "{0}"), names);
        }
    }

    private void BtnSystemTray_btn(object sender, RoutedEventArgs e)
    {
        if (_syncing || AppCurrent is null) return;
        AppCurrent.systemTray = SystemTray.IsOn;
        // Persisted under the key "systemTR", not the property name.
        AppCurrent.SettingUse("systemTR", SystemTray.IsOn);
        App.ResolveMainWindow()?.ShowTrayIcon(SystemTray.IsOn);
    }

    private void BtnTrayOptimizeProgressPopup_btn(object sender, RoutedEventArgs e)
    {
        if (_syncing || AppCurrent is null) return;
        AppCurrent.TrayOptimizeProgressPopup = TrayOptimizeProgressPopup.IsOn;
        AppCurrent.SettingUse("TrayOptimizeProgressPopup", TrayOptimizeProgressPopup.IsOn);
    }

    private void HideHwNotices_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing || AppCurrent is null) return;
        // Storing the value is left to ProHwMismatchService, which receives the app instance.
        ProHwMismatchService.SetNoticesHidden(AppCurrent, HideHwNoticesSwitch.IsOn);
    }

    private void BtnHardwareMonitorPreload_btn(object sender, RoutedEventArgs e)
    {
        if (_syncing || AppCurrent is null) return;
        AppCurrent.PreloadHardwareMonitorAtStartup = HardwareMonitorPreload.IsOn;
        AppCurrent.SettingUse("HardwareMonitorPreload", HardwareMonitorPreload.IsOn);
    }

    private void OpenTrayConfig_click(object sender, RoutedEventArgs e)
    {
        // Ustawienia tray otwieramy w osobnym oknie.
        new TraySettingsWindow().ActivatePainted();
    }

    private void OpenMobileMacros_click(object sender, RoutedEventArgs e)
    {
        new MobileMacrosWindow().ActivatePainted();
    }

    /// <summary>
    /// Tapping a row checks its radio button, which then raises the matching Checked handler below.
    /// </summary>
    private void CockpitTrayDisplayListRow_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        => RbCockpitDisplayList.IsChecked = true;

    private void CockpitTrayDisplaySubmenuRow_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        => RbCockpitDisplaySubmenu.IsChecked = true;

    private void CockpitTrayDisplayList_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events are ignored while the code sets the radios itself or before the display
        // section is ready, so setup does not write the display mode back.
        if (_updatingCockpitDisplay || !_cockpitDisplayReady) return;
        CockpitTrayPinManager.SetDisplayMode(CockpitTrayDisplayMode.List);
    }

    private void CockpitTrayDisplaySubmenu_Checked(object sender, RoutedEventArgs e)
    {
        if (_updatingCockpitDisplay || !_cockpitDisplayReady) return;
        CockpitTrayPinManager.SetDisplayMode(CockpitTrayDisplayMode.SubMenu);
    }

    private static nint ResolveHwnd()
    {
        var main = App.ResolveMainWindow();
        return main is not null ? WindowNative.GetWindowHandle(main) : nint.Zero;
    }
}
