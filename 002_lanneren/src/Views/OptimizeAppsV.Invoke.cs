/*
 * Runs the optimization actions of the apps view for the entry held in _selected, and refreshes
 * the controls those actions change. InvokeApp_Click reads the entry's semicolon-separated
 * Function string and runs the requested steps in a fixed order: priority, config, Steam, NVIDIA,
 * then AMD. A progress window shows a percentage for each step, and the run counts as successful
 * if any one step succeeds. After the config step, RefreshInstallFolderAndBackupUiAsync re-reads
 * the stored install folder and backup state so the folder and backup controls match the new
 * state. RefreshAppsCatalogBtn_Click reloads the catalog behind a flag that blocks overlapping
 * clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Services.Optimize;

namespace lanneren.Views;

public sealed partial class OptimizeAppsV : UserControl, IDisposable, ITrayRestorable
{
    private async void InvokeApp_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected entry there is nothing to optimize, so no progress window is opened.
        if (_selected == null) return;

        string Fuck = _selected.Function ?? "";
        string gameId = _selected.Id ?? "";
        string gameName = _selected.Name ?? "";
        bool wantsConfig = false;
        bool wantsPriority = false;
        // Tokens are trimmed, empty ones are dropped and matching ignores case, so "config;
        // Priority;;x" sets both flags and ignores "x".
        foreach (var f in Fuck.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (f.Equals("config", StringComparison.OrdinalIgnoreCase)) wantsConfig = true;
            else if (f.Equals("priority", StringComparison.OrdinalIgnoreCase)) wantsPriority = true;

        // The NVIDIA step needs both the token and a detected NVIDIA GPU, so on other hardware it
        // is skipped silently.
        bool wantsNvidia = NvidiaControlPanel.HasNvidiaCpToken(Fuck) && NvidiaControlPanel.IsNvidiaGpu();

        var prog = new lanneren.Engine.Windows.OptimizeWindowProgress();
        prog.ShowProgress(_selected.Name ?? "", 0, IsPl() ? "Rozpoczynanie optymalizacji aplikacji" : "Starting to optimize the app");

        LoadBoxFunc(true);
        // allOk is OR-ed across the steps, so one successful step is enough for the "App
        // optimized" message and the feedback prompt.
        bool allOk = false;
        bool configOk = false;
        bool pickerCancelled = false;
        GConfigRunSummary? gConfigSummary = null;
        try
        {
            if (wantsPriority)
            {
                prog.UpdateProgress(15, IsPl() ? "Aktualizowanie priorytetu" : "Updating priority");
                await Task.Delay(50).ConfigureAwait(true);
                // Runs on the thread pool with the "abovenormal" level for the exe.
                // ConfigureAwait(true) resumes on the UI thread, which the progress and status
                // updates that follow require.
                bool okP = await Task.Run(() => _games.Priority("abovenormal", _selected.Exe ?? "")).ConfigureAwait(true);
                if (okP)
                {
                    allOk = true;
                    // Reloads the shown priority only after success, and the handler does not
                    // await it.
                    LoadAppPriorityAsync(_detailLoadCts?.Token ?? CancellationToken.None);
                }
            }

            if (wantsConfig)
            {
                prog.UpdateProgress(35, IsPl() ? "Optymalizacja konfiguracji" : "Optimizing config");
                await Task.Delay(100).ConfigureAwait(true);
                var res = await _games.GConfigAsync(
                    _selected.Id ?? "", "optimize", "app", _selected.Name ?? "", _selected.PathNeed == "1", false, prog
                ).ConfigureAwait(true);
                // The summary is read right after this call, so it belongs to this run and is
                // later passed to ShowGConfigRunSummary.
                gConfigSummary = _games.LastGConfigRun;
                // Only the result "ConfigOptimized" counts as success. "FolderPickCancelled" is
                // tracked separately so the summary can report a cancelled folder pick.
                configOk = string.Equals(res, "ConfigOptimized", StringComparison.OrdinalIgnoreCase);
                allOk = allOk || configOk;
                pickerCancelled = string.Equals(res, "FolderPickCancelled", StringComparison.OrdinalIgnoreCase);
                await RefreshInstallFolderAndBackupUiAsync().ConfigureAwait(true);
            }

            // Steam settings are also applied when the selected exe is steam.exe, even without a
            // Steam token.
            bool needsSteamSettings = SteamClientSettings.HasToken(Fuck)
                || string.Equals(_selected.Exe, "steam.exe", StringComparison.OrdinalIgnoreCase);
            if (needsSteamSettings)
            {
                prog.UpdateProgress(55, IsPl() ? "Stosowanie ustawień Steam" : "Applying Steam settings");
                var steamRes = ApplySteamFromUi();
                // ApplySteamFromUi has already run, so the order of the OR does not decide whether
                // it executes.
                allOk = steamRes.Ok || allOk;
                PaintSteamStatus(steamRes);
            }

            if (wantsNvidia)
            {
                prog.UpdateProgress(70, IsPl() ? "Stosowanie ustawień NVIDIA" : "Applying NVIDIA settings");
                if (NvidiaCpStatus != null) NvidiaCpStatus.Text = IsPl() ? "Aplikuję ustawienia…" : "Applying settings…";
                var opts = CollectNvidiaCpOptionsFromUi();
                string? npiV = NvidiaNpiCatalog.GetSelectedVersion(ChooseNvidiaCpNpiVersion);
                // An empty version from the picker is passed as null.
                bool ok = await _nvcp.ApplyPresetAsync(opts, string.IsNullOrEmpty(npiV) ? null : npiV).ConfigureAwait(true);
                // The preset is marked user-owned only when applying it succeeded.
                if (ok) _nvcp.MarkUserOwned();
                allOk = ok || allOk;
                if (NvidiaCpStatus != null) NvidiaCpStatus.Text = ok
                    ? (IsPl() ? "Wgrano do Base Profile (globalny profil NVIDIA)." : "Applied to Base Profile (NVIDIA global profile).")
                    : (IsPl() ? "Nie udało się zastosować ustawień." : "Failed to apply settings.");
                await RefreshNvidiaCpUiAsync().ConfigureAwait(true);
            }

            // Unlike the NVIDIA step, nothing here checks for an AMD GPU; the step depends only on
            // the token.
            if (AmdSoftwarePanel.HasToken(Fuck))
            {
                prog.UpdateProgress(80, IsPl() ? "Stosowanie ustawień AMD" : "Applying AMD settings");
                bool okAmd = await ApplyAmdCpFromUiAsync().ConfigureAwait(true);
                allOk = okAmd || allOk;
            }

            // The bar ends at 100 on success and 0 on failure.
            prog.UpdateProgress(allOk ? 100 : 0, allOk ? (IsPl() ? "Aplikacja zoptymalizowana" : "App optimized") : (IsPl() ? "Błąd optymalizacji" : "Optimize failed"));
            // Keeps the final message visible for one second before the window closes.
            await Task.Delay(1000).ConfigureAwait(true);
        }
        finally
        {
            // The finally block clears the busy state and closes the window even if a step throws;
            // an exception from Close is swallowed.
            LoadBoxFunc(false);
            try { prog.Close(); } catch { }
        }

        // The config summary is shown only after the progress window is gone, and only if config
        // was requested.
        if (wantsConfig)
            ShowGConfigRunSummary(pickerCancelled, configOk, gConfigSummary);

        if (allOk)
            await BetaFeedback.AskAfterOptimizeAsync(this.XamlRoot, "app", gameId, gameName, Fuck);
    }

    /// <summary>
    /// Queries the AMD helper for status, then enables or disables the AMD controls and sets their
    /// labels based on the detected GPUs and the settings it reports as supported.
    /// </summary>
    private async Task RefreshAmdCpUiAsync()
    {
        var res = await Task.Run(() => AmdSoftwarePanel.RunAsync("status")).ConfigureAwait(true);
        using (JsonDocument? doc = res.Json)
        {
            List<string> gpus = AmdSoftwarePanel.GpuNames(doc);
            // The controls are usable only when the helper call succeeded and reported at least
            // one GPU name.
            bool available = res.Ok && gpus.Count > 0;
            if (AmdCpApplyBtn != null) AmdCpApplyBtn.IsEnabled = available;
            AmdCpBackupBtn.IsEnabled = available;
            AmdCpBetaChip.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            if (available) ToolTipService.SetToolTip(AmdCpBetaChip, AmdText("Nowy panel AMD w wersji testowej. Przed pierwszą zmianą robimy kopię ustawień - „Przywróć” cofa wszystko.", "New AMD panel in testing. Your settings are backed up before the first change - Restore undoes everything."));
            if (!available)
            {
                AmdCpStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 232, 176, 106));
                // The error "helper_missing" gets its own message; any other failure is reported
                // as no AMD GPU or driver.
                AmdCpStatus.Text = res.Error == "helper_missing"
                    ? AmdText("Brak SwAmdTune.exe w folderze aplikacji - zaktualizuj LanneRen.", "SwAmdTune.exe is missing from the app folder - update LanneRen.")
                    : AmdText("Nie wykryto karty AMD ani sterownika AMD Software.", "No AMD GPU or AMD Software driver found.");
                return;
            }

            HashSet<string> supported = SupportedKeys(doc!.RootElement);
            // Unsupported options are disabled, unchecked and labelled as unavailable. This loop
            // does not reset the label of a supported box.
            foreach (var (key, box) in _amdChecks)
            {
                bool isSupported = supported.Contains(key);
                box.IsEnabled = isSupported;
                if (!isSupported)
                {
                    box.IsChecked = false;
                    box.Content = AmdOptionLabel(key) + AmdText(" (niedostępne)", " (not available)");
                }
            }
            AmdCpStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 159, 216, 159));
            AmdCpStatus.Text = AmdText("Wykryto: ", "Detected: ") + string.Join(", ", gpus);
        }
    }

    private async void RefreshAppsCatalogBtn_Click(object sender, RoutedEventArgs e)
    {
        // The flag blocks a second refresh while one is still running; the finally block always
        // restores the button, icon and flag.
        if (_refreshingAppsCatalog) return;
        _refreshingAppsCatalog = true;
        if (RefreshAppsCatalogBtn != null) RefreshAppsCatalogBtn.IsEnabled = false;
        if (RefreshAppsCatalogIcon != null) RefreshAppsCatalogIcon.Visibility = Visibility.Collapsed;
        if (RefreshAppsCatalogSpinner != null) RefreshAppsCatalogSpinner.Visibility = Visibility.Visible;
        try
        {
            await LoadAppsCatalogAsync(true).ConfigureAwait(true);
        }
        finally
        {
            if (RefreshAppsCatalogSpinner != null) RefreshAppsCatalogSpinner.Visibility = Visibility.Collapsed;
            if (RefreshAppsCatalogIcon != null) RefreshAppsCatalogIcon.Visibility = Visibility.Visible;
            if (RefreshAppsCatalogBtn != null) RefreshAppsCatalogBtn.IsEnabled = true;
            _refreshingAppsCatalog = false;
        }
    }

    /// <summary>
    /// Hides the path, config and priority sections, then sets the install-folder text, the
    /// set/remove/open folder buttons and the backup buttons from the stored folder and backup
    /// state.
    /// </summary>
    private async Task RefreshInstallFolderAndBackupUiAsync()
    {
        if (_selected == null) return;
        string gameId = _selected.Id ?? "";
        string gameName = _selected.Name ?? "";
        PathNeededItems.Visibility = Visibility.Collapsed;
        func_config.Visibility = Visibility.Collapsed;
        func_priority.Visibility = Visibility.Collapsed;

        string FuncP = "";
        try
        {
            // If the lookup throws, FuncP stays empty and the folder is treated as not set.
            FuncP = await Task.Run(() => _games.FuncP(gameId)).ConfigureAwait(true);
        }
        catch { /* ignore */ }

        // A folder counts as set when the value is not blank and not the literal "no".
        bool FuncP_Bool = !string.IsNullOrWhiteSpace(FuncP) && FuncP != "no";
        if (FuncP_Bool && InstallFolder != null)
        {
            InstallFolder.Text = FuncP;
            InstallFolder.Visibility = Visibility.Visible;
        }
        else if (InstallFolder != null) InstallFolder.Text = "";
        if (CustomFolderRemove != null) CustomFolderRemove.Visibility = FuncP_Bool ? Visibility.Visible : Visibility.Collapsed;
        if (CustomFolderSet != null) CustomFolderSet.Visibility = FuncP_Bool ? Visibility.Collapsed : Visibility.Visible;
        // OpenFolder is visible only when the path is set, not "no", and contains none of
        // "SHELL|", "nie znaleziono" or "Not found". With no folder set, InstallFolder.Text was
        // just cleared, so the button is hidden; for example, FuncP "D:\Games\X" shows it and "no"
        // hides it.
        if (OpenFolder != null) OpenFolder.Visibility = (string.IsNullOrWhiteSpace(FuncP_Bool ? FuncP : InstallFolder?.Text ?? "") || !((FuncP_Bool ? FuncP : InstallFolder?.Text ?? "") != "no") || (FuncP_Bool ? FuncP : InstallFolder?.Text ?? "").Contains("SHELL|", StringComparison.OrdinalIgnoreCase) || (FuncP_Bool ? FuncP : InstallFolder?.Text ?? "").Contains("nie znaleziono", StringComparison.OrdinalIgnoreCase) || (FuncP_Bool ? FuncP : InstallFolder?.Text ?? "").Contains("Not found", StringComparison.OrdinalIgnoreCase)) ? Visibility.Collapsed : Visibility.Visible;

        bool backupExists = false;
        try
        {
            // Failure of the backup check is treated as no backup, which hides both backup
            // buttons.
            backupExists = await Task.Run(() => _games.BackupExists(gameId, gameName)).ConfigureAwait(true);
        }
        catch { /* ignore */ }
        BackupConfig_new.Visibility = backupExists ? Visibility.Visible : Visibility.Collapsed;
        BackupFolder_new.Visibility = backupExists ? Visibility.Visible : Visibility.Collapsed;
    }

}
