// Older generations of OptimizeAppsV's members, moved here from OptimizeAppsV.AmdAndPaywall/.SteamAndPriority/.ExePathAndBackup.cs, OptimizeAppsV.g.cs and OptimizeApp.xaml.cs.
// They drive the same buttons as the built generation (AMD: OptimizeAppsV.g.cs ApplyAmdCpBtn_Click/AmdCpBackupBtn_Click/
// AmdCpRestoreBtn_Click; NVIDIA: OptimizeAppsV.Nvidia.cs NvidiaCp*Click; optimize: OptimizeAppsV.Invoke.cs InvokeApp_Click;
// config backup: OptimizeAppsV.g.cs GConfigBackupAsync; start: OptimizeAppsPage.xaml.cs AppStart_Click) through helpers of
// the earlier app (win, L, MessagesSmooth, GStore, NvidiaUpdate, _config, FolderEdit, Log.LogInfo, ShowToast ...) that the
// built generation replaced. This file stays out of the build (lanneren.csproj exclude list).
// The built generation's counterparts: CheckIfAppInstalledAsync, LoadAppPriorityAsync, LoadAppHeroIconAsync/SetAppHeroBannerAsync,
// RunTweakerFixByIdAsync (instructions), DefaultExe2PathAsync (start command), RefreshPaywallDetectedAppsAsync,
// ProgressBackupOrRestoreAppAsync (config run), BackupFolder_Click/OpenExeFileInExF (install folder set/reset).
using H.NotifyIcon;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace lanneren.Views;

public sealed partial class OptimizeAppsV
{
    async void SetPath_Click(object sender, RoutedEventArgs e)
    {
        FolderPicker picker = new()
        {
            ViewMode = PickerViewMode.List,
            SuggestedStartLocation = PickerLocationId.Downloads,
        };
        picker.FileTypeFilter.Clear();
        picker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(Start.win));

        StorageFolder f = await picker.PickSingleFolderAsync();
        if (f is null) return;

        string path = f.Path;
        InstallFolder.Text = path;
        if (AppCurrent.isDarklegacy) await _darkLegacy?.AddPath(path);
        if (AppCurrent.isRetroelec) await _elec?.AddPath(path, _selected.Id);
        if (AppCurrent.isEmulator) await _emul?.AddPath(path, _selected.Id);
        await AppCurrent.Folder(path);
        OpenFolder.IsEnabled = true;
        ResetPath.Visibility = Visibility.Collapsed;
        SetBackup();
        Log("path user app", path);
    }

    async void ResetPath_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(InstallFolder.Text)) return;

        // The per-mode registry calls run before the confirmation, so they still run if the user
        // then cancels.
        if (AppCurrent.isDarklegacy) await _darkLegacy?.Registry();
        if (AppCurrent.isRetroelec) await _elec?.Registry();
        if (AppCurrent.isEmulator) await _emul?.Registry();
        string title = L.Lan == "pl" ? "Reset ścieżki instalacji" : "Reset app path";
        string message = L.Lan == "pl"
            ? "Czy na pewno chcesz wyczyścić ścieżkę instalacji? LanneRen zapomni, że ta aplikacja jest zainstalowana w tym folderze i odblokuje wszystkie funkcje."
            : "Are you sure you want to clear the install path? LanneRen will forget this app is installed there and unlock all tools.";
        // Anything other than the primary button, including closing the dialog, cancels the reset.
        // The "don't ask again" option is offered except in Darklegacy mode.
        if (await MessagesSmooth.ShowConfirm(win, title, message, "OK", Lang.Get("cancel"), !AppCurrent.isDarklegacy, Lang.Get("dont_ask_again"), MessagesSmooth.GetMessageType("app_reset_path_confirm")) != ContentDialogResult.Primary) return;

        try
        {
            await AppCurrent.Folder("");
            InstallFolder.Text = "";
            OpenFolder.IsEnabled = false;
            ResetPath.Visibility = Visibility.Visible;
            BackupFolderBtn.Visibility = Visibility.Collapsed;
            BackupConfigBtn.Visibility = Visibility.Collapsed;
            StatusApp.Text = "";
            AfterOptimization.Visibility = Visibility.Collapsed;
            AppPriority.Visibility = Visibility.Collapsed;
            Log("path app", "Path cleared OK");
        }
        catch (Exception ex) { Log("path app", ex.Message); }
        finally
        {
            // Runs even after an exception: a non-empty path box means the clear did not take
            // effect, so the user is told to restart the process. The app selection page is
            // reopened in every case.
            if (InstallFolder.Text.Length > 0)
                await MessagesSmooth.ShowInfo(win, "Uninstall", L.Lan == "pl"
                    ? "Nie udało się wyczyścić ścieżki. Rozpocznij proces od nowa."
                    : "Not cleared. Please start again.", Lang.Get("ok"));
            await OpenAppPleaseSelectAppAsync(win);
        }
    }

    async void OptimizeButton_click(object sender, RoutedEventArgs e)
    {
        if (_config is null) return;

        // Only selections 1 to 3 continue; any other value means the remote choice was dismissed.
        int remoteSel = PrepareBatchRemote();
        if (remoteSel != 1 && remoteSel != 2 && remoteSel != 3)
            return;

        // Selection 3 switches on the all-apps download only for the duration of the optimize run
        // and switches it off afterwards.
        if (remoteSel == 3)
            GamingAppOfferCaches.EnsureAllAppsDownloadForOptimize(true);

        AppConfigRunResult r = await _config.OptimizeCurrent(_batchRemotePahLines);

        switch (remoteSel)
        {
            case 1: GamingAppCaches.ResetGamingSessionCaches(); break;
            case 2: GamingAppCaches.InvalidateAll(); GamingAppOfferCaches.InvalidateAll(); break;
        }

        if (remoteSel == 3)
            GamingAppOfferCaches.EnsureAllAppsDownloadForOptimize(false);

        int skippedSvg = r.SkippedCount;
        string sid = r.SessionId;
        bool pickCancelled = r.PickCancelled;
        bool ok = r.Succeeded;

        // The app view is refreshed even when the file pick was cancelled, so the UI reflects
        // whatever the run changed.
        await RefreshAppAfterOptimizeAsync();
        if (pickCancelled) return;

        if (skippedSvg > 0)
            Log("optimize app", IsPl() ? $"Pominięte SVG (brak pliku lub brak w remote, bo już w sidebarze): {skippedSvg}" : $"Skipped SVG (file missing or already on sidebar): {skippedSvg}");

        if (!ok)
            win.DispatcherQueue.TryEnqueue(() =>
                MessagesSmooth.ShowInfo(win, "lanneren",
                    IsPl() ? "Optymalizacja nie dokończyła configu. Uruchom aplikację choć raz i spróbuj ponownie." : "Config optimize did not finish. Launch the app once, then try again.", Lang.Get("ok")));
    }

    async void BackupConfigBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_config is null) return;

        int remoteSel = PrepareBatchRemote();
        if (remoteSel != 1 && remoteSel != 2 && remoteSel != 3)
            return;

        if (remoteSel == 3)
            GamingAppOfferCaches.EnsureAllAppsDownloadForOptimize(true);

        AppConfigRunResult r = await _config.BackupCurrent(_batchRemotePahLines);

        switch (remoteSel)
        {
            case 1: GamingAppCaches.ResetGamingSessionCaches(); break;
            case 2: GamingAppCaches.InvalidateAll(); GamingAppOfferCaches.InvalidateAll(); break;
        }
        if (remoteSel == 3)
            GamingAppOfferCaches.EnsureAllAppsDownloadForOptimize(false);

        int skippedSvg = r.SkippedCount;
        string sid = r.SessionId;
        bool pickCancelled = r.PickCancelled;
        bool ok = r.Succeeded;

        await RefreshAppAfterOptimizeAsync();
        if (pickCancelled) return;

        if (skippedSvg > 0)
            Log("backup app", IsPl() ? $"Pominięte SVG (brak pliku lub brak w remote, bo już w sidebarze): {skippedSvg}" : $"Skipped SVG (file missing or already on sidebar): {skippedSvg}");

        if (!ok)
            win.DispatcherQueue.TryEnqueue(() =>
                MessagesSmooth.ShowInfo(win, "lanneren", IsPl() ? "Backup nie dokończony. Uruchom aplikację i zainstaluj ponownie." : "Backup did not finish. Open the app then try again."));
    }

    async Task<string> RunAppGConfigAsync(string action, string startStatus, string doneStatus, string? restoreSessionId = null)
    {
        if (_config is null) return "-";

        // Remote users are blocked for up to 30000 ms while the config runs and released once it
        // finishes.
        bool use = FolderEdit.BlockRemoteUsers(true, 30000);

        await Task.Run(() =>
        {
            if (DispatcherQueue is null)
                win.StatusBar.Text = startStatus;
            else
                DispatcherQueue.TryEnqueue(() => win.StatusBar.Text = startStatus);
        });

        AppConfigRunResult r = await _config.RunForCurrent(action, restoreSessionId);
        string sid = r.SessionId;

        await Task.Run(() =>
        {
            if (DispatcherQueue is null)
            {
                AfterOptimization.Visibility = Visibility.Visible;
                win.StatusBar.Text = doneStatus;
            }
            else
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    AfterOptimization.Visibility = Visibility.Visible;
                    win.StatusBar.Text = doneStatus;
                });
            }

            FolderEdit.BlockRemoteUsers(false, 500);
        });

        return sid;
    }

    async void StartApp_Button_click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;

        BackupConfigBtn.Visibility = Visibility.Collapsed;
        AfterOptimization.Visibility = Visibility.Collapsed;
        AppPriority.Visibility = Visibility.Collapsed;
        StatusApp.Text = "";

        StartApp(_selected.Id);
        // One second is allowed for the process to show up before it is checked; Paramount apps
        // get a further four seconds because they start slower.
        await Task.Delay(1000);

        bool started = ProcessOfAppId.IsRunning(_selected.Id);
        if (!started && AppCurrent.isParamount)
        {
            await Task.Delay(4000);
            started = ProcessOfAppId.IsRunning(_selected.Id);
        }

        if (started)
        {
            win.StatusBar.Text = "Verified";
            Log("start app", _selected.Id + " started OK");
            return;
        }

        // When the start cannot be verified, the install folder is opened so the user can launch
        // the app by hand.
        if (Directory.Exists(InstallFolder?.Text))
        {
            ExplorerFolder.TryOpen(InstallFolder.Text);
            Log("start folder", InstallFolder.Text);
        }

        if (App.GetIcon(_selected.Id) is { } icon)
            TrayIcon.Icon = new System.Drawing.Icon(icon);
        win.StatusBar.Text = "No response";
        Log("start app", _selected.Id + " start failed");
    }

    async void NvidiaCp_Apply_Click(object sender, RoutedEventArgs e)
    {
        await EnsureProfilePreparedAndOpenedForScriptAsync(win);
        // Every Nvidia action proceeds only once profile switching is active and run by owner 1;
        // otherwise the panel is just refreshed.
        if (!GStore.ProfileSwitching || GStore.ProfileRunWho != 1)
        {
            await RefreshNvidiaCpUiAsync();
            return;
        }

        EnsureProfilesListed();

        string? appName = _selected?.Name;
        if (string.IsNullOrWhiteSpace(appName))
        {
            await RefreshNvidiaCpUiAsync();
            return;
        }

        // Interlocked keeps the batch id unique across overlapping async clicks; each click
        // compares its own id against the field after every await.
        int batch = Interlocked.Increment(ref _nvidiaCpGConfigBatchId);
        _nvidiaCpBackupBusy = true;
        NvidiaCp_Cancel.Visibility = Visibility.Visible;
        try
        {
            string raw = NvidiaCp_Functions.Text ?? "";
            if (NvidiaCp_UseDefinition.IsChecked == true)
                raw = NvidiaProfile.PrepareTextboxApplyRaw(raw);
            // An empty textbox, or one emptied by definition preparation, falls back to the cached
            // catalog functions.
            if (string.IsNullOrWhiteSpace(raw))
                raw = _nvidiaCpFunctionsCache ?? "";

            NvidiaUpdate.GConfigResult result = await NvidiaUpdate.ApplyGConfigFilterAsync(appName!, new NvidiaUpdate.GConfigApplyOptions
            {
                UseCustomText = NvidiaCp_UseDefinition.IsChecked == true,
                RawText = raw,
                IncludeVelocity = NvidiaCp_OptVelocity is null || NvidiaCp_OptVelocity.IsChecked == true,
                IncludeGDeviceGeneral = NvidiaCp_OptGDeviceGeneral is null || NvidiaCp_OptGDeviceGeneral.IsChecked == true,
            });

            // A newer Apply click has taken over this batch id; returning here leaves its status
            // and busy flag alone. The finally block also clears the busy flag only when the ids
            // still match.
            if (batch != _nvidiaCpGConfigBatchId) return;

            if (result.Cancelled) return;

            if (!result.Ok)
            {
                await Task.Run(() => DispatcherQueue.TryEnqueue(() => win.StatusBar.Text = L.Lan == "pl" ? "GConfig: niepowodzenie" : "GConfig: failed"));
                return;
            }

            await RefreshNvidiaCpUiAsync();
            // The UI is repainted from the text that was actually applied, not from the catalog
            // cache.
            ApplyNvidiaCpOptionsFromApi(raw);
            await Task.Run(() => DispatcherQueue.TryEnqueue(() => win.StatusBar.Text = L.Lan == "pl" ? "GConfig: przygotowany przez WSP" : "GConfig prepared by WSP"));

            bool restart = await MessagesSmooth.ShowConfirm(
                win,
                L.Lan == "pl" ? "Restart CP" : "Restart CP",
                L.Lan == "pl" ? "Ustawienia NCP zostały przygotowane. Czy zrestartować Panel sterowania NVIDIA?" : "NCP settings are prepared. Restart NVIDIA Control Panel process?",
                L.Lan == "pl" ? "Tak" : "Yes",
                L.Lan == "pl" ? "Nie" : "No",
                false,
                Lang.Get("dont_ask_again"),
                MessagesSmooth.GetMessageType("nvidia_cp_restart_after_prepare"));

            if (restart)
            {
                try
                {
                    // The restart batch file is written into the WSP folder, so that folder must
                    // exist first.
                    Directory.CreateDirectory(Paths.WpsRoot);
                    NvidiaCp.RestartBlockingFromBatFile(NvidiaControlPanel.WriteRestartNvidiaCpBatAlwaysInWspDir());
                    await Task.Run(() => DispatcherQueue.TryEnqueue(() => win.StatusBar.Text = L.Lan == "pl" ? "NCP zrestartowane" : "NCP restarted"));
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("NvidiaCpV.Apply.RestartCp", ex);
                    await MessagesSmooth.ShowError(win, L.Lan == "pl" ? "Restart CP" : "Restart CP", ex.Message, MessagesSmooth.GetMessageType("nvidia_cp_restart_error"));
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog.Write("NvidiaCpV.Apply.GConfig", ex);
            RunUi(() => win.StatusBar.Text = ex.Message);
        }
        finally
        {
            NvidiaCp_Cancel.Visibility = Visibility.Collapsed;
            if (batch == _nvidiaCpGConfigBatchId)
                _nvidiaCpBackupBusy = false;
        }
    }

    async void NvidiaCp_Backup_Click(object sender, RoutedEventArgs e)
    {
        await EnsureProfilePreparedAndOpenedForScriptAsync(win);
        if (!GStore.ProfileSwitching || GStore.ProfileRunWho != 1)
        {
            await RefreshNvidiaCpUiAsync();
            return;
        }

        EnsureProfilesListed();

        await ExportCurrentProfileAsync();
    }

    async void NvidiaCp_Restore_Click(object sender, RoutedEventArgs e)
    {
        await EnsureProfilePreparedAndOpenedForScriptAsync(win);
        if (!GStore.ProfileSwitching || GStore.ProfileRunWho != 1)
        {
            await RefreshNvidiaCpUiAsync();
            return;
        }

        EnsureProfilesListed();

        await RestoreCurrentProfileAsync();
    }

    private async void AmdCp_Apply_Click(object sender, RoutedEventArgs e)
    {
        // The shared busy flag makes Apply, Backup and Restore mutually exclusive. A click
        // while any of them runs is ignored.
        if (_optimizeBusy) return;
        bool any = CollectAmdCpOptionsFromUi().Any(o => o.Enabled);
        _optimizeBusy = true;
        AmdCpApplyBtn.IsEnabled = false;
        AmdCpBackupBtn.IsEnabled = false;
        AmdCpRestoreBtn.IsEnabled = false;
        OptimizeProgress.IsActive = true;
        OptimizeProgress.Visibility = Visibility.Visible;
        using var progressCts = new CancellationTokenSource();
        var progressTask = RunFeatureProgressAsync(progressCts.Token);
        try
        {
            bool ok = await ApplyAmdCpFromUiAsync();
            await OptimizeBeautyProgress.StopAsync();
            ShowToast(ok, ok ? OptimizeSuccessMsg()
                : AmdText("Nie udało się ustawić opcji AMD — zob. logi (Amd Profile).",
                          "Failed to apply AMD options — check logs (Amd Profile)."));
            await Task.Delay(1600);
        }
        catch (Exception ex)
        {
            Log.LogInfo("amd_panel_apply_ui_error", ex);
            await OptimizeBeautyProgress.StopAsync();
            ShowToast(false, AmdText("Nie udało się ustawić opcji AMD — zob. logi (Amd Profile).",
                                     "Failed to apply AMD options — check logs (Amd Profile)."));
            await Task.Delay(1600);
        }
        finally
        {
            // The progress loop is cancelled and awaited before the busy flag is cleared. The
            // await swallows the cancellation exception, so the finally block can't throw. The
            // status refresh comes last so the Restore button reflects a backup that Apply may
            // have created.
            progressCts.Cancel();
            try { await progressTask; } catch { }
            _optimizeBusy = false;
            UpdateActionButtons();
            await RefreshAmdCpStatusAsync();
        }
    }

    private async void AmdCp_Backup_Click(object sender, RoutedEventArgs e)
    {
        if (_optimizeBusy) return;
        _optimizeBusy = true;
        AmdCpApplyBtn.IsEnabled = false;
        AmdCpBackupBtn.IsEnabled = false;
        AmdCpRestoreBtn.IsEnabled = false;
        OptimizeProgress.IsActive = true;
        OptimizeProgress.Visibility = Visibility.Visible;
        try
        {
            bool ok = await AmdSoftwarePanel.BackupCurrentSettingsAsync();
            ShowToast(ok, ok ? AmdText("Zapisano kopię aktualnych ustawień AMD.", "Current AMD settings saved.")
                : AmdText("Nie udało się zapisać kopii ustawień.", "Failed to save the settings backup."));
            await Task.Delay(1600);
        }
        catch (Exception ex)
        {
            Log.LogInfo("amd_panel_backup_ui_error", ex);
            ShowToast(false, AmdText("Nie udało się zapisać kopii ustawień.", "Failed to save the settings backup."));
            await Task.Delay(1600);
        }
        finally
        {
            _optimizeBusy = false;
            UpdateActionButtons();
        }
    }

    private async void AmdCp_Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_optimizeBusy) return;
        _optimizeBusy = true;
        AmdCpApplyBtn.IsEnabled = false;
        AmdCpBackupBtn.IsEnabled = false;
        AmdCpRestoreBtn.IsEnabled = false;
        OptimizeProgress.IsActive = true;
        OptimizeProgress.Visibility = Visibility.Visible;
        try
        {
            bool ok = await AmdSoftwarePanel.RestorePreviousSettingsAsync();
            await OptimizeBeautyProgress.StopAsync();
            if (ok)
            {
                // After a successful restore, the checkboxes are rebuilt from freshly read
                // functions so the UI shows the restored state. A null result is treated as an
                // empty string.
                _amdOptions = AmdSoftwarePanel.ParseOptionsFromFunctions(await PcHardware.GetFunctionsAsync("amdcp") ?? "");
                _amdChecks.Clear();
                AmdCpOptions.Children.Clear();
                foreach (var o in _amdOptions)
                {
                    var cb = new CheckBox
                    {
                        Content = AmdOptionLabel(o.Key),
                        IsChecked = o.Enabled,
                        Margin = new Thickness(0, 0, 12, 7),
                        Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SwFgBrush"]
                    };
                    _amdChecks[o.Key] = cb;
                    AmdCpOptions.Children.Add(cb);
                }
            }
            // A false result from restore is reported as "no backup yet". Exceptions get a
            // separate message in the catch block below.
            ShowToast(ok, ok ? AmdText("Przywrócono poprzednie ustawienia AMD.", "Previous AMD settings restored.")
                : AmdText("Brak kopii — najpierw zastosuj tweak raz.", "No backup yet — apply the tweak once first."));
            await Task.Delay(1600);
        }
        catch (Exception ex)
        {
            Log.LogInfo("amd_panel_restore_ui_error", ex);
            await OptimizeBeautyProgress.StopAsync();
            ShowToast(false, AmdText("Nie udało się przywrócić ustawień.", "Failed to restore the settings."));
            await Task.Delay(1600);
        }
        finally
        {
            _optimizeBusy = false;
            UpdateActionButtons();
            await RefreshAmdCpStatusAsync();
        }
    }

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private async Task RefreshAppInstallDetectionAsync(CancellationToken token, string name)
    {
        var installedNameString = name;
        string folderText = string.Equals(AppCurrent?.language, "pl-PL", StringComparison.OrdinalIgnoreCase) ? "nie znaleziono" : "Not found";

        try
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    if (!token.IsCancellationRequested)
                    {
                        bool pl = string.Equals(AppCurrent?.language, "pl-PL", StringComparison.OrdinalIgnoreCase);
                        var (installInfo, _) = lanneren.Services.Apps.AppStateService.GetAppInfo(_items, _origins, _selected);
                        (installedNameString, folderText) = lanneren.Services.Apps.AppStateService.FormatInstallInfo(installInfo, name, pl);
                    }
                }
                catch { }
            }, token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch { }

        if (token.IsCancellationRequested) return;

        if (InstalledName != null)
        {
            string nameText = installedNameString ?? "";
            if (nameText.Contains('|')) nameText = nameText.Split('|')[1];
            if (nameText.Length == 0 || nameText.Equals("yes", StringComparison.OrdinalIgnoreCase) || nameText.Equals("no", StringComparison.OrdinalIgnoreCase)) nameText = name;
            InstalledName.Text = nameText;
            InstalledName.Visibility = Visibility.Visible;
        }

        if (InstallFolder != null)
        {
            InstallFolder.Text = folderText;
            InstallFolder.Visibility = Visibility.Visible;
        }
    }

    // from OptimizeApp.xaml.cs
    private async Task ApplyExistingPriorityAsync(CancellationToken token)
    {
        var exe = _selected?.Exe ?? "";
        if (string.IsNullOrWhiteSpace(exe))
            return;

        string priorityReg = "";
        try
        {
            priorityReg = await Task.Run(() => RegistryHelper.GetAppProcessPriority(exe), token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { return; }
        catch { return; }

        if (token.IsCancellationRequested || ChoosePriority is null) return;

        // Setting the index from saved state must not trigger a save back to the registry; the
        // flag is cleared in finally even if selection throws.
        _suppressPrioritySave = true;
        try
        {
            // Maps the saved text to a selector index: containing "High" gives 2, "Above" gives 1,
            // and anything else, including empty, gives 0.
            int index = priorityReg.Contains("High", StringComparison.OrdinalIgnoreCase) ? 2 :
                priorityReg.Contains("Above", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            ChoosePriority.SetSelectedIndex(index, false);
        }
        finally
        {
            _suppressPrioritySave = false;
        }
    }

    private async Task ApplyAppHeroIconAsync(AppsListDataSimple app, CancellationToken token)
    {
        if (app is null || string.IsNullOrWhiteSpace(app.Id))
            return;
        var main = AppCurrent?.mainfolderofapp ?? AppPaths.Root;
        string? path = "";
        try
        {
            path = await Task.Run(() => RemoteImageHelper.EnsureAppIconOnDiskAsync(main, app.Id!), token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { return; }

        // The selection may have changed during the download; the result is dropped unless this
        // app is still selected.
        if (token.IsCancellationRequested || !ReferenceEquals(_selected, app))
            return;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;
        var src = await BitmapDecodeHelper.LoadFromFileCopiedAsync(path, 48).ConfigureAwait(true);
        // Checked again because decoding awaits too, and a newer selection must not get this icon.
        if (token.IsCancellationRequested || !ReferenceEquals(_selected, app))
            return;
        if (src is not null)
            ApplyAppHeroIconSource(src);
    }

    // from OptimizeAppsV.SteamAndPriority.cs
    async Task LoadInstructionsAppAsync(string id, CancellationToken token)
    {
        SetPolishInstructions(id, await AppInstructions.GetAsync(id, token));
        if (token.IsCancellationRequested) return;
        instruction.Text = AddInstruction.TextFile(AppCurrent.Instructions);
    }

    // from OptimizeAppsV.SteamAndPriority.cs
    async Task ResolveAppStartCommandAsync(string appName, string exe, string? functions, CancellationToken token)
    {
        if (_selected is not { } app || !SameApp(app.Name, appName) || token.IsCancellationRequested)
            return;

        // A non-zero lookup generation means a local product scan has completed, so the resolver
        // is allowed to use it.
        bool fromProduct = InstalledAppScanner.LocalLookupGeneration > 0;
        string? resolved = await InstalledAppScanner.TryResolveStartCommandAsync(appName, exe, functions, fromProduct, token)
            .ConfigureAwait(false);

        if (token.IsCancellationRequested) return;

        RunUi(() =>
        {
            // Checked again after the await, which resumed off the UI thread; a different selected
            // app must not get this command.
            if (token.IsCancellationRequested || _selected is null || !SameApp(_selected.Name, appName))
                return;

            ApplyStartCommandUi(resolved ?? "");
        });
    }

    // from OptimizeAppsV.ExePathAndBackup.cs
    private async Task LoadPaywallMatchedAppsAsync()
    {
        if (PaywallMatchedAppsList == null) return;

        try
        {
            PaywallMatchedAppsDock.Visibility = Visibility.Visible;
            PaywallAppsLoading.Visibility = Visibility.Visible;
            _paywallSpinnerStoryboard?.Begin();
            PaywallNoFoundAppsText.Visibility = Visibility.Collapsed;
            PaywallMatchedAppsList.Visibility = Visibility.Collapsed;
            _paywallMatchedApps.Clear();

            var app = (App)Application.Current;
            // No cancellation token is passed, so the scan always runs to the end.
            var match = await PaywallAppCatalogMatchService.ScanAsync(app, default).ConfigureAwait(true);

            PaywallAppsLoading.Visibility = Visibility.Collapsed;
            _paywallSpinnerStoryboard?.Stop();

            // With no matches the whole dock is hidden, not only the list.
            if (match.MatchedApps == null || match.MatchedApps.Count == 0)
            {
                PaywallMatchedAppsDock.Visibility = Visibility.Collapsed;
                PaywallMatchedAppsList.Visibility = Visibility.Collapsed;
                return;
            }

            var unlockText = lang.ResourceManager.GetString("apps_unlock_pro") ?? "";
            foreach (var matchedApp in match.MatchedApps)
            {
                matchedApp.UnlockText = unlockText;
                _paywallMatchedApps.Add(matchedApp);
            }

            PaywallMatchedAppsList.Visibility = Visibility.Visible;
            PaywallViewportScrollHelper.Attach(PaywallMatchedAppsDock, PaywallAppsScroll, "AppContentScroll");
            // Not awaited: images load after the list is already shown.
            PaywallAppCatalogMatchService.LoadImagePathsAsync(match.MatchedApps, app.mainfolderofapp);
        }
        catch
        {
            PaywallAppsLoading.Visibility = Visibility.Collapsed;
            _paywallSpinnerStoryboard?.Stop();
            PaywallMatchedAppsDock.Visibility = Visibility.Collapsed;
            PaywallMatchedAppsList.Visibility = Visibility.Collapsed;
            _paywallMatchedApps.Clear();
        }
    }

    // from OptimizeAppsV.ExePathAndBackup.cs
    private async Task LoadAppHeroImageAsync(string id, CancellationToken token)
    {
        string imagePath = "";
        try
        {
            if (!string.IsNullOrWhiteSpace(id))
                imagePath = await Task.Run(() => ResolveAppHeroImagePath(id), token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The selection may have changed while the path was resolved; an image for an app that is
        // no longer selected must not replace the current hero.
        if (token.IsCancellationRequested || !string.Equals(_selected?.Id, id, StringComparison.OrdinalIgnoreCase))
            return;

        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            ApplyAppHeroSource(null);
            return;
        }

        var image = await BitmapDecodeHelper.LoadFromFileCopiedAsync(imagePath, 480).ConfigureAwait(true);

        // Checked again because decoding is awaited too, and the selection can change during it.
        if (token.IsCancellationRequested || !string.Equals(_selected?.Id, id, StringComparison.OrdinalIgnoreCase))
            return;

        if (image != null) ApplyAppHeroSource(image);
    }
}
