/*
 * Fills the monitor and NVIDIA driver-profile controls for a selected game, loads or restores the
 * game dashboard, and applies or removes LOD bias for the current game. PrefillURLsandValues
 * checks for an NVIDIA GPU, takes the NPI version from the App, and fills the monitor picker on
 * the dispatcher. On NVIDIA it then fills the NPI combo and shows the LOD bias panel; otherwise it
 * hides the panel. LoadGamesAsync uses _gameListUiReady and the interlocked
 * _gameListLoadInProgress flag to avoid repeated loads. The LOD bias checkbox handlers save the
 * game's state only when ChangeLODBIAS reports success.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using lanneren.SolvoVia.ViewModel;
using lanneren.Core;
using lanneren.Core.Dispose;
using lanneren.Engine;
using lanneren.Models;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeGamesV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Rebuilds the monitor list from MonitorInfo and selects the entry whose text before the
        /// first colon, trimmed, equals the monitor saved for the game; for example, item "2:
        /// Display" yields "2". A saved value of "no" leaves nothing selected.
        /// </summary>
        private async Task prefilllodbias(string name)
        {
            string[] monitors = MonitorInfo.GetMonitorDescriptions();
            // Clearing first keeps repeated calls from adding the same monitors twice.
            Choose_start_monitor.Items.Clear();
            foreach (string monitor in monitors)
                Choose_start_monitor.Items.Add(monitor);

            string start_monitor = new AppStartTruSmooth().CheckMonitorStart(name);
            Console.WriteLine($"Zapisany monitor dla gry {name}: {start_monitor}");
            if (start_monitor == "no")
                return;

            for (int i = 0; i < Choose_start_monitor.Items.Count; i++)
            {
                // Items without a colon are compared using their whole trimmed text.
                string[] monitorName = Choose_start_monitor.Items[i].ToString().Split(':');
                if (monitorName.Length == 0 || monitorName[0].Trim() != start_monitor)
                    continue;

                Choose_start_monitor.SelectedIndex = i;
                break;
            }
        }

        private async Task PrefillURLsandValues(string name)
        {
            bool isNvidia = new lanneren.Engine.optimizeGames().CheckIFGpuIsNvidia();
            Console.WriteLine($"[DEBUG] Is Nvidia GPU detected: {isNvidia}");

            LodBias_NPI_Version_local = ((App)Application.Current).LodBias_NPI_Version;
            // Runs on the dispatcher because it edits the Choose_start_monitor combo box.
            await Dispatcher.InvokeAsync(() => prefilllodbias(name));

            if (isNvidia && ChooseNPIversion != null)
            {
                string? savedNpiVersion = NvidiaNpiCatalog.ReadSavedVersionString();
                // The App-wide version serves as the fallback if no saved version applies.
                int fallbackDefaultNpiVersion = LodBias_NPI_Version_local;

                // The combo is enabled only while it is being filled, and it is disabled again on
                // both success and failure.
                await Dispatcher.InvokeAsync(() => ChooseNPIversion.IsEnabled = true);
                try
                {
                    int refreshedNpiVersion = await NvidiaNpiCatalog.PopulateComboAsync(ChooseNPIversion, savedNpiVersion, fallbackDefaultNpiVersion).ConfigureAwait(true);
                    // After a failure the App-wide version read above stays in
                    // LodBias_NPI_Version_local.
                    LodBias_NPI_Version_local = refreshedNpiVersion;
                }
                catch (Exception)
                {

                }
                await Dispatcher.InvokeAsync(() => ChooseNPIversion.IsEnabled = false);
            }

            await Dispatcher.InvokeAsync(() =>
            {
                if (isNvidia)
                {
                    LodBiasPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    LodBiasPanel.Visibility = Visibility.Collapsed;

                    // Without NVIDIA the checkbox is cleared and locked, so LOD bias cannot be
                    // toggled.
                    CheckLodBias.IsChecked = false;
                    CheckLodBias.IsEnabled = false;
                }
            });
        }

        private async void LoadGamesAsync()
        {
            // Cancels any pending image unload for this view before the list is shown again.
            ImageUnloadDebouncer.Cancel(this);
            // With the flag already set, a view model that already holds the list ends the call
            // here, as does a missing view model. Otherwise the flag is reset and then set again,
            // so loading continues.
            if (_gameListUiReady)
            {
                if (!(DataContext is OptimizeGamesVM current) || current.IsGameListPopulated) return;
                _gameListUiReady = false;
            }
            _gameListUiReady = true;

            if (((App)Application.Current).license_type == "pro") _ = ((App)Application.Current).trialbool;

            RestoreGamesDashboardView();
            UpdateOfflineGamesBanner();
            // When proTest is false, the call stops here, after the dashboard and offline banner
            // have been refreshed.
            if (!proTest) return;

            try
            {
                // Fast path: the view model already holds the list, so only bindings, missing
                // icons and the found-games section are refreshed.
                if (DataContext is OptimizeGamesVM { IsGameListPopulated: true } games)
                {
                    EnsureGameListBindings();
                    loadingInstalled.Visibility = Visibility.Collapsed;
                    ListOfGamesBorder.Visibility = Visibility.Visible;
                    if (LastDoneGames.Count > 0)
                        LastDoneOptimizationsDockPanel.Visibility = Visibility.Visible;

                    var gamelistNow = ((App)Application.Current).gamelist ?? Array.Empty<string>();
                    var entries = ParseGameListEntries(gamelistNow);
                    ReloadMissingGameIconsAsync(games, entries);

                    // The spinner appears only when no found games exist yet, so an existing list
                    // stays visible while stale data is rescanned.
                    if (!games.IsFoundGamesPopulated || ((App)Application.Current).IsInstalledProgramsDataStale())
                    {
                        loadingInstalled.Visibility = games.IsFoundGamesPopulated
                            ? Visibility.Collapsed
                            : Visibility.Visible;

                        if (((App)Application.Current).IsInstalledProgramsDataStale())
                        {
                            UpdateSomeDataInBackground();
                        }

                        await RescanFoundGamesFromCachedListAsync().ConfigureAwait(true);
                    }

                    if (games.IsFoundGamesPopulated)
                    {
                        GamesFoundOnPC.Visibility = Visibility.Visible;
                        FoundOnPCList.Visibility = Visibility.Visible;
                        NoFoundGamesText.Visibility = Visibility.Collapsed;
                    }

                    if (games.IsNewlyAddedPopulated)
                    {
                        _ = FillNewlyAddedGameBannersAsync(games);
                    }

                    // The recent lists are filled only while they are empty, so returning to the
                    // view does not rebuild them.
                    if (LastUpdatedGames.Count == 0) ShowLastUpdatedOptimizations();
                    if (LastDoneGames.Count == 0)
                    {
                        // A failure while reading the last optimized IDs leaves that panel empty
                        // and does not stop the rest of the view from showing.
                        try
                        {
                            string[]? gameIds = new optimizeGames().GetLastOptimizedGamesIDs();
                            if (gameIds != null && gameIds.Length > 0)
                            {
                                // Reversed in place, so the last ID in the returned array is shown
                                // first.
                                Array.Reverse(gameIds);
                                _ = ShowLastUpdatedOptimizationsSafeAsync(entries, gameIds);
                            }
                        }
                        catch
                        {

                        }
                    }

                    return;
                }

                // Sets the flag to 1 only if it is 0. A concurrent call sees 1 and returns, so a
                // full load never runs twice at once.
                if (Interlocked.CompareExchange(ref _gameListLoadInProgress, 1, 0) != 0)
                {
                    return;
                }

                loadingInstalled.Visibility = Visibility.Visible;

                try
                {
                    await LoadGameListButtons("", false, false).ConfigureAwait(true);
                    ShowLastUpdatedOptimizations();
                }
                finally
                {
                    // Resetting in finally lets a later call load again even after an exception.
                    Interlocked.Exchange(ref _gameListLoadInProgress, 0);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Turns LOD bias off without a progress window. The saved state and UI change only when
        /// the call reports success.
        /// </summary>
        private async void CheckLodBias_Unchecked(object sender, RoutedEventArgs e)
        {
            var optimize = new optimizeGames();
            string gameId = GAMEID.Text;
            int lodBiasIndex = ChooseLODBIAS.SelectedIndex;
            int npiVersion = LodBias_NPI_Version_local;
            string? selectedNpiVersion = NvidiaNpiCatalog.GetSelectedVersion(ChooseNPIversion);

            if (await optimize.ChangeLODBIAS("nVidia", "off", GAMEEXE.Text, gameId, lodBiasIndex, null, npiVersion, selectedNpiVersion))
            {
                SaveLodBiasGameState(gameId, false, lodBiasIndex, npiVersion);
                ApplyLodBiasSavedStateToUi(gameId);
            }
        }

        /// <summary>
        /// Reads the selections before awaiting, shows a progress window centred on the main
        /// window, and closes it once ChangeLODBIAS returns.
        /// </summary>
        private async void CheckLodBias_Checked(object sender, RoutedEventArgs e)
        {
            var optimize = new optimizeGames();
            int lodBiasIndex = ChooseLODBIAS.SelectedIndex;
            int npiVersion = LodBias_NPI_Version_local;
            string? selectedNpiVersion = NvidiaNpiCatalog.GetSelectedVersion(ChooseNPIversion);
            string gameId = GAMEID.Text;

            OptimizeWindowProgress progress = new OptimizeWindowProgress
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            progress.Show();

            string message = "Starting setting LOD BIAS";
            // The starting message is localized when the language is pl-PL.
            if (lang == "pl-PL") message = "Rozpoczynam ustawienie LOD BIAS";
            progress.UpdateProgress(0, message);

            bool applied = await optimize.ChangeLODBIAS("nVidia", "on", GAMEEXE.Text, gameId, lodBiasIndex, progress, npiVersion, selectedNpiVersion);
            progress.Close();

            if (applied)
            {
                // Stores the on state together with the index and NPI version that were applied,
                // then refreshes the UI from that saved state.
                SaveLodBiasGameState(gameId, true, lodBiasIndex, npiVersion);
                ApplyLodBiasSavedStateToUi(gameId);
            }
        }
    }
}
