/*
 * Handles part of the apps-optimization view: NVIDIA control panel options, switching between the
 * catalog dashboard and an app's options panel, finding the selected app's start command, and
 * running backup or restore behind a progress window. Blocking work runs through Task.Run, and
 * ConfigureAwait(true) brings each method back to the UI context so it can update controls
 * afterwards.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Properties.Langs;
using lanneren.Services;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Views;

public sealed partial class OptimizeAppsV : UserControl, IDisposable, ITrayRestorable
{
    /// <summary>
    /// Caches the API functions string and applies it, then checks for a profile backup to set the
    /// restore button and the status text.
    /// </summary>
    private async Task InitializeNvidiaCpOptionsAsync(string functionsFromApi)
    {
        try
        {
            // An empty input keeps the earlier cache, so the last known options are applied again.
            if (!string.IsNullOrEmpty(functionsFromApi))
                _nvidiaCpFunctionsCache = functionsFromApi;

            ApplyNvidiaCpOptionsFromApi(_nvidiaCpFunctionsCache);

            bool has = await Task.Run(() => _nvcp.HasBackup()).ConfigureAwait(true);

            if (NvidiaCpRestoreBtn != null) NvidiaCpRestoreBtn.IsEnabled = has;
            if (NvidiaCpStatus != null) NvidiaCpStatus.Text = has
                ? (IsPl() ? "Backup profilu dostępny." : "Profile backup available.")
                : (IsPl() ? "Gotowe - opcje z API, możesz zmienić przed Zastosuj." : "Ready - API defaults loaded; tweak before Apply.");
        }
        catch (Exception) { }
    }

    private async Task PlayOptimizationsBorderAnimationAsync(bool animate, bool dash)
    {
        // lockBool stops transitions from overlapping. An animated request for the page already
        // shown does nothing. For example, animate=true with current_page=true and dash=true
        // returns here. A non-animated call always applies the state again.
        if (lockBool || (animate && current_page == dash)) return;
        lockBool = true;
        try
        {
            current_page = dash;

            if (ListOfGamesBorder != null)
                ListOfGamesBorder.Visibility = dash ? Visibility.Visible : Visibility.Collapsed;

            // The apps border is only hidden when leaving the dashboard. Entering the dashboard
            // leaves its visibility as it is.
            if (!dash && ListOfAppsBorder != null)
                ListOfAppsBorder.Visibility = Visibility.Collapsed;

            if (dash) UpdateCatalogSearchUi();

            // Without animation, both panels go to full opacity and their visibility is switched
            // at once.
            if (!animate)
            {
                if (Dashboard_games != null)
                {
                    Dashboard_games.Opacity = 1;
                    Dashboard_games.Visibility = dash ? Visibility.Visible : Visibility.Collapsed;
                }

                if (OptionsOfGame != null)
                {
                    OptionsOfGame.Opacity = 1;
                    OptionsOfGame.Visibility = dash ? Visibility.Collapsed : Visibility.Visible;
                }

                DashboardSearchRowAnimator.Snap(
                    Button_dashboard_stackpanel,
                    null,
                    null,
                    !dash);
                return;
            }

            // The panels follow dash. With dash=true, OptionsOfGame is the first panel passed and
            // Dashboard_games the second.
            await DashboardSearchRowAnimator.PlayAsync(
                Button_dashboard_stackpanel,
                null,
                null,
                dash ? OptionsOfGame : Dashboard_games,
                dash ? Dashboard_games : OptionsOfGame,
                !dash).ConfigureAwait(true);
        }
        finally
        {
            // Releases the lock even if the animation throws, so later switches still work.
            lockBool = false;
        }
    }

    private async Task DefaultExe2PathAsync(string exe, string appName, string functions, CancellationToken token)
    {
        // Clears the earlier command and hides the start button before resolving, so a stale
        // command is never shown while the lookup runs.
        _appStartCommand = "";
        if (MainStartButton != null)
            MainStartButton.Visibility = Visibility.Collapsed;

        string app_start;
        try
        {
            app_start = await Task.Run(() => InstallPathResolver.ResolveStartExecutableOrCommand(exe, appName, functions), token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            // Any other failure counts as having no start command.
            app_start = "";
        }

        if (token.IsCancellationRequested) return;
        // The selection can change while the lookup runs. The result is dropped unless the
        // selected name still matches appName, ignoring case.
        if (_selected == null || !string.Equals(_selected.Name, appName, StringComparison.OrdinalIgnoreCase))
            return;

        _appStartCommand = app_start ?? "";

        if (string.IsNullOrWhiteSpace(_appStartCommand))
        {
            if (MainStartButton != null) MainStartButton.Visibility = Visibility.Collapsed;
            ApplyStartCommandUi("");
            return;
        }

        if (MainStartButton != null) MainStartButton.Visibility = Visibility.Visible;
        if (AppStartToolTipText != null) AppStartToolTipText.Text = _appStartCommand;
        ApplyStartCommandUi(_appStartCommand);
    }

    /// <summary>
    /// Shows a progress window around GConfigAsync. Only a result that starts with "BackupDone"
    /// counts as success. The raw result, or "" if null, is returned either way, and "" if nothing
    /// is selected.
    /// </summary>
    private async Task<string> ProgressBackupOrRestoreAppAsync(
        string startStatus,
        string action,
        string doneStatus,
        string? restoreSessionId = null)
    {
        if (_selected == null) return "";

        var window = new OptimizeWindowProgress();
        window.ShowProgress(_selected.Name ?? "", 10, startStatus);

        string result = "";
        try
        {
            await Task.Delay(300).ConfigureAwait(true);
            result = await _games.GConfigAsync(
                _selected.Id ?? "",
                action,
                "app",
                _selected.Name ?? "",
                _selected.PathNeed == "1",
                false,
                window,
                restoreSessionId,
                null).ConfigureAwait(true);

            var success = result != null && result.StartsWith("BackupDone", StringComparison.OrdinalIgnoreCase);
            window.UpdateProgress(success ? 100 : 0, success ? doneStatus : (IsPl() ? "Nie udało się" : "Failed"));
            // Keeps the final status on screen for 900 ms before the window closes.
            await Task.Delay(900).ConfigureAwait(true);
        }
        finally
        {
            // Closing sits in finally, so the window closes even on failure. Errors from closing
            // are ignored.
            try { window.Close(); } catch { }
        }

        return result ?? "";
    }

    private async void OpenExeFileInExF(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;

        // Calls GetInstallFolder with the "reset" action off the UI thread, then refreshes the
        // install-folder and backup UI.
        await Task.Run(() => _games.GetInstallFolder(_selected.Id ?? "", "reset", "app", _selected.Name ?? "")).ConfigureAwait(true);
        await RefreshInstallFolderAndBackupUiAsync().ConfigureAwait(true);
    }

}
