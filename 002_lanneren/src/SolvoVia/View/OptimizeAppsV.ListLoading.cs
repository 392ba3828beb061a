/*
 * Drives the apps page's list loading and its NVIDIA Control Panel buttons. LoadAppsListAsync
 * reads the app list off the UI thread and parses it. It skips the rebuild when the list
 * fingerprint is unchanged; otherwise it repopulates the view model and starts background
 * completion work. The Loaded handler decides whether to reload or restore that state, using the
 * _appsListUiReady and _lastAppListFingerprint fields. The NVIDIA handlers apply a preset or take
 * a backup, report the result in NvidiaCpStatus, then refresh that panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using lanneren.SolvoVia.ViewModel;
using lanneren.Core;
using lanneren.Core.Dispose;
using lanneren.Engine;
using lanneren.Models;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeAppsV : System.Windows.Controls.UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Runs the follow-up steps once the visible list exists, swallowing cancellation and any
        /// other exception so this background task never faults.
        /// </summary>
        private async Task AwaitAndCompleteAppListLoadAsync(
            List<AppData> processedApps,
            bool fetchedFromServerThisLoad,
            string[] appList,
            bool cacheIsStale,
            Engine.Functions functions)
        {
            try
            {
                // Waits 150 ms before processing, yielding briefly before the heavier work starts.
                await Task.Delay(150).ConfigureAwait(false);
                await RunProcessAppsAsync(processedApps).ConfigureAwait(false);
                // A server refresh is only tried when this load did not already fetch from the
                // server and a non-empty list was read.
                if (!fetchedFromServerThisLoad && appList != null && appList.Length > 0)
                {
                    // A stale cache is refreshed and merged before this method finishes; otherwise
                    // the refresh runs fire-and-forget and this method returns without waiting for
                    // it.
                    if (cacheIsStale)
                    {
                        await RefreshAppListFromServerAndMergeAsync(functions);
                    }
                    else
                    {
                        _ = RefreshAppListFromServerAndMergeAsync(functions);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Runs the installed-app scan on the thread pool, then performs the merge on the UI thread
        /// through the Dispatcher.
        /// </summary>
        private async Task ScanInstalledAppsAndMergeAsync(CancellationToken cancellationToken)
        {
            await Task.Run<List<InstalledAppInfo>>(() => InstalledAppsScanner.Scan(), cancellationToken).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(new Action(MergeScannerIntoInstalledProgramsList)).Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Fills missing banner paths for the newly added entries; returns at once when the view
        /// model is null or that section is empty.
        /// </summary>
        private async Task FillNewlyAddedAppBannersAsync(OptimizeAppsVM vm)
        {
            if (vm == null || !vm.IsNewlyAddedPopulated) return;
            foreach (var snap in vm.SnapshotNewlyAdded())
            {
                if (snap == null || string.IsNullOrWhiteSpace(snap.Id)) continue;
                var existing = snap.BannerPath;
                // A banner path that already points at an existing file is kept, so only missing
                // or dangling paths trigger a lookup.
                if (!string.IsNullOrWhiteSpace(existing) && File.Exists(existing)) continue;
                var id = snap.Id;
                // The lookup runs on the thread pool. ConfigureAwait(true) resumes on the captured
                // context, so BannerPath is set there; a failed lookup stores an empty string,
                // never null.
                var resolved = await Task.Run(() => GetCachedBannerPath(GetBannerSearchCandidates(id))).ConfigureAwait(true);
                snap.BannerPath = resolved ?? string.Empty;
            }
        }

        /// <summary>
        /// Loads and shows the app list. With refresh false it may skip the rebuild entirely when
        /// the content is unchanged.
        /// </summary>
        private async Task LoadAppsListAsync(bool refresh)
        {
            // Run file I/O + server fetch OFF the UI thread
            var functions = new Engine.Functions();
            var MainApp = Application.Current as App;

            // A basic license returns before anything is read, so the list stays as it was.
            if (MainApp.license_type == "basic")
            {
                return;
            }

            bool loadedFromCache = false;
            bool cacheIsStale = false;
            bool fetchedFromServerThisLoad = false;
            string[] appList = await Task.Run(() =>
            {
                return functions.ReadAppList(refresh, out fetchedFromServerThisLoad);
            });

            var processedApps = ParseAppListEntries(appList);

            // Skips the rebuild only if all three hold: this is not a forced refresh, the list is
            // already populated, and the ordinal fingerprint equals the last one built.
            if (DataContext is OptimizeAppsVM optVmSkip && !refresh &&
                optVmSkip.IsAppListPopulated &&
                string.Equals(BuildListFingerprint(appList), _lastAppListFingerprint, StringComparison.Ordinal))
            {
                return;
            }

            // Recorded before repopulating, so the next identical load takes the early return
            // above.
            _lastAppListFingerprint = BuildListFingerprint(appList);

            var pageVm = DataContext as OptimizeAppsVM;
            if (pageVm != null)
            {
                // Both collections are cleared before the population call, which is not awaited,
                // so new items never mix with old ones.
                pageVm.ClearAppsListFound();
                pageVm.ClearAppsListSource();
                PopulateAppListWithIconsAsync(pageVm, processedApps);
            }
            // Not awaited: the list appears while the remaining background work continues.
            _ = CompleteAppListBackgroundWorkAsync(processedApps, functions, fetchedFromServerThisLoad, cacheIsStale, appList);
        }

        /// <summary>
        /// Fetches instructions for one app id in the current UI language and hands them to
        /// DisplayInstructions.
        /// </summary>
        private async Task LoadAppInstructionsAsync(string id)
        {
            string lang = string.Empty;
            string[] instructionsList = null;

            // The language is read on the UI thread through the Dispatcher.
            await Dispatcher.InvokeAsync(() => lang = ((App)Application.Current).language);

            try
            {
                var optimizer = new optimizeApps();
                instructionsList = optimizer.GetInstructions(id, lang);
                // Both a null result and an exception become an empty array, so
                // DisplayInstructions always receives a non-null list.
                if (instructionsList == null)
                    instructionsList = new string[0];
            }
            catch (Exception)
            {
                instructionsList = new string[0];
            }

            await Dispatcher.InvokeAsync(() => DisplayInstructions(id, instructionsList));
        }

        /// <summary>
        /// Handles each Loaded event, either restoring existing state or starting a list load.
        /// </summary>
        private async void OptimizeAppsV_Loaded(object sender, RoutedEventArgs e)
        {
            // Cancels a pending image unload for this control, since it is visible again.
            ImageUnloadDebouncer.Cancel(this);
            if (_appsListUiReady)
            {
                if (DataContext is OptimizeAppsVM readyVm && !readyVm.IsAppListPopulated)
                {
                    // Clearing the flag and the fingerprint lets the reload get past the
                    // unchanged-fingerprint skip.
                    _appsListUiReady = false;
                    _lastAppListFingerprint = "";
                    _ = LoadAppListButtons("", false, false);
                }
                return;
            }

            _appsListUiReady = true;
            OptionsOfGame.Visibility = Visibility.Collapsed;
            // Without proTest the first load stops here, after hiding OptionsOfGame.
            if (!proTest)
                return;

            try
            {
                var vm = DataContext as OptimizeAppsVM;
                if (vm != null && vm.IsAppListPopulated)
                {
                    // Restores the found-on-PC section from the populated view model instead of
                    // reloading the list.
                    if (vm.IsFoundAppsPopulated)
                    {
                        GamesFoundOnPC.Visibility = Visibility.Visible;
                        FoundOnPCList.Visibility = Visibility.Visible;
                        NoFoundAppsText.Visibility = Visibility.Collapsed;
                    }
                    if (vm.IsNewlyAddedPopulated)
                        _ = FillNewlyAddedAppBannersAsync(vm);
                    return;
                }

                await LoadAppListButtons("", false, false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // === NVIDIA Control Panel (preset-based, Base Profile, auto-backup) ===

        private async void NvidiaCpApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // On a non-NVIDIA GPU the click does nothing and shows no status.
            if (!NvidiaControlPanel.IsNvidiaGpu())
                return;

            string language = ((App)Application.Current).language;
            string npiVersion = GetSelectedNvidiaCpNpiVersionString();
            NvidiaControlPanel.PresetOptions options = CollectNvidiaCpOptionsFromUi();

            if (NvidiaCpStatus != null)
            {
                // pl-PL gets Polish text; every other language gets English.
                NvidiaCpStatus.Text = language == "pl-PL" ? "Aplikuję ustawienia…" : "Applying settings…";
                NvidiaCpStatus.Foreground = new SolidColorBrush(Colors.White);
            }

            // ConfigureAwait(true) keeps the continuation on the UI thread, which the status
            // updates below need.
            bool ok = await new NvidiaControlPanel().ApplyPresetAsync(options, npiVersion).ConfigureAwait(true);

            if (NvidiaCpStatus != null)
            {
                NvidiaCpStatus.Text = ok
                    ? (language == "pl-PL" ? "Wgrano do Base Profile (globalny profil NVIDIA)." : "Applied to Base Profile (NVIDIA global profile).")
                    : (language == "pl-PL" ? "Nie udało się zastosować ustawień." : "Failed to apply settings.");
                // Green text for success, red for failure.
                NvidiaCpStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ok ? "#9fd89f" : "#e88"));
            }

            // Refreshes the panel after either outcome, so it shows the profile's current state.
            await RefreshNvidiaCpUiAsync(null).ConfigureAwait(true);
        }

        /// <summary>
        /// Mirrors the apply handler: same GPU check, same status colours and same refresh, but it
        /// backs up the current settings for the selected version.
        /// </summary>
        private async void NvidiaCpBackupButton_Click(object sender, RoutedEventArgs e)
        {
            if (!NvidiaControlPanel.IsNvidiaGpu())
                return;

            string language = ((App)Application.Current).language;
            string npiVersion = GetSelectedNvidiaCpNpiVersionString();

            if (NvidiaCpStatus != null)
            {
                NvidiaCpStatus.Text = language == "pl-PL" ? "Tworzę backup…" : "Creating backup…";
                NvidiaCpStatus.Foreground = new SolidColorBrush(Colors.White);
            }

            // Resumes on the UI thread so NvidiaCpStatus can be updated afterwards.
            bool ok = await new NvidiaControlPanel().BackupCurrentAsync(npiVersion).ConfigureAwait(true);

            if (NvidiaCpStatus != null)
            {
                NvidiaCpStatus.Text = ok
                    ? (language == "pl-PL" ? "Backup zapisany." : "Backup saved.")
                    : (language == "pl-PL" ? "Backup nie powiódł się." : "Backup failed.");
                NvidiaCpStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ok ? "#9fd89f" : "#e88"));
            }

            await RefreshNvidiaCpUiAsync(null).ConfigureAwait(true);
        }
    }
}
