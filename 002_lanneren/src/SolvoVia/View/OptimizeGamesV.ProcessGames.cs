/*
 * Handles the game-list scan and mod removal for the optimize-games view. Removing a mod shows a
 * progress window, swaps or hides the mod's controls, and hides a section header once none of its
 * rows stay visible. A scan merges the app's parsed game list into App.LoadDataGames on the UI
 * thread and adds a menu button for each new game. Loaded games still marked unseen are then
 * probed for an install folder on the thread pool, six at a time. The shared _processGamesCts is
 * replaced on each run, so starting a new scan cancels the one before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO.Compression;
using lanneren.SolvoVia.ViewModel;
using lanneren.Engine;
using lanneren.Models;
using lanneren.Core;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeGamesV
    {
        /// <summary>
        /// With installButton given, the remove and install buttons swap places; without it, the
        /// mod's row (parent or parent_citizen) is hidden instead.
        /// </summary>
        async private void RemoveModButton_Click(string modName, Button removeButton, Button? installButton = null, Grid? parent = null, StackPanel? parent_citizen = null)
        {
            // The window is owned by the main window and shown before the await, so it stays up
            // for the whole removal.
            RemoveProgressWindow progressWindow = new RemoveProgressWindow();
            progressWindow.Owner = System.Windows.Application.Current.MainWindow;
            progressWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            progressWindow.Show();
            try
            {
                optimizeGames functionOptimize = new optimizeGames();
                bool result = await functionOptimize.RemoveFivemMod(modName);
                // A false result leaves every button and row untouched and only reports failure in
                // the progress window.
                if (result)
                {
                    removeButton.Visibility = Visibility.Hidden;
                    if (installButton != null)
                    {
                        installButton.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        if (parent != null)
                        {
                            parent.Visibility = Visibility.Hidden;
                            // The header is hidden only if no child of Mod_list_fivem_unknown is
                            // still Visible; parent is hidden first, so if it belongs to that list
                            // it no longer counts.
                            bool hideTitle = true;
                            foreach (UIElement child in Mod_list_fivem_unknown.Children)
                            {
                                if (child.Visibility == Visibility.Visible)
                                {
                                    hideTitle = false;
                                    break;
                                }
                            }
                            if (hideTitle)
                            {
                                Unknown_text_fivem.Visibility = Visibility.Hidden;
                            }
                        }

                        if (parent_citizen != null)
                        {
                            parent_citizen.Visibility = Visibility.Hidden;
                            // Same check as above for the installed Citizen list and its header.
                            bool hideTitle = true;
                            foreach (UIElement child in Citizen_list_installed.Children)
                            {
                                if (child.Visibility == Visibility.Visible)
                                {
                                    hideTitle = false;
                                    break;
                                }
                            }
                            if (hideTitle)
                            {
                                Fivem_citizen_currently_installed.Visibility = Visibility.Hidden;
                            }
                        }

                    }
                    string successText = "Remove completed!";
                    // Only "pl-PL" switches to Polish; any other lang value keeps the English
                    // text.
                    if (lang == "pl-PL") successText = "Usuwanie zakończone!";
                    progressWindow.UpdateProgress(100, successText);
                }
                else
                {
                    string failText = "Error while removing.";
                    if (lang == "pl-PL") failText = "Błąd usuwania.";
                    progressWindow.UpdateProgress(0, failText);
                }
            }
            catch (Exception ex)
            {
                // An exception both pops a message box with ex.Message and sets the progress
                // window to 0 with a short error.
                string errText = "Error while removing mod:";
                if (lang == "pl-PL") errText = "Błąd usuwania moda:";
                System.Windows.MessageBox.Show(errText + " " + ex.Message);
                string errUi = "Error while removing.";
                if (lang == "pl-PL") errUi = "Błąd usuwania.";
                progressWindow.UpdateProgress(0, errUi);
            }
            finally
            {
                // Runs after success, failure or exception alike, keeping the last message visible
                // for 500 ms before the window closes.
                await Task.Delay(500);
                progressWindow.Close();
            }
        }
    }

    public partial class OptimizeGamesV
    {
        private async Task SearchFolderGames_Click(object sender, RoutedEventArgs e)
        {
            var app = (App)System.Windows.Application.Current;
            // Returns early on a null or empty list, and again when parsing yields nothing, so the
            // view model's found list is only cleared when there is something to replace it.
            if (app.gamelist == null || app.gamelist.Length == 0)
                return;

            // Case-insensitive name order fixes the order in which new menu buttons are appended,
            // because ProcessGamesAsync adds them in list order.
            var processedGames = ParseGameListEntries(app.gamelist)
                                 .OrderBy(g => g.name, StringComparer.OrdinalIgnoreCase)
                                 .ToList();

            if (processedGames.Count == 0)
                return;

            if (DataContext is OptimizeGamesVM vm)
                vm.ClearGameListFound();
            await RunProcessGamesAsync(processedGames);
        }

        async private void CustomFolderRemove_Click(object sender, RoutedEventArgs e)
        {
            string gameId = GAMEID.Text;
            optimizeGames functionOptimize = new optimizeGames();
            // The stored folder is reset first and then read back, so InstallFolder shows whatever
            // remains after the reset.
            functionOptimize.GetInstallFolder(gameId, "reset", "game", Right_name.Text);
            string? installFolder = functionOptimize.GetInstallFolder(gameId, "get", "game", Right_name.Text);
            CustomFolderRemove.Visibility = Visibility.Hidden;
            CustomFolderSet.Visibility = Visibility.Visible;
            InstallFolder.Text = installFolder;
            // beforeid is set to the string "null", not a null reference, before the detail view
            // is rebuilt.
            beforeid = "null";
            ShowGameOptimize(gameId, Right_name.Text, GAMEEXE.Text, IMGURL.Text, FUNC.Text, PathNeed.Text, PathNeed_Steam.Text, CFG_COUNTER_VER.Text);
        }

        private async Task RunProcessGamesAsync(IEnumerable<GameData> processedGames)
        {
            // Cancelling and disposing the previous source makes an older scan stop at its next
            // token check before the new one starts.
            _processGamesCts?.Cancel();
            _processGamesCts?.Dispose();
            _processGamesCts = new CancellationTokenSource();
            try
            {
                // ToList takes a snapshot, so later changes to the source sequence do not affect
                // this run.
                await ProcessGamesAsync(processedGames.ToList(), _processGamesCts.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task ProcessGamesAsync(List<GameData> gamesSnapshot, CancellationToken cancellationToken)
        {
            List<GameData>? missing = null;
            // Phase one runs on the UI thread because it touches controls and App.LoadDataGames.
            // ConfigureAwait(false) lets phase two continue off the UI thread, which is why later
            // UI work goes through Dispatcher.
            await Dispatcher.InvokeAsync(() =>
            {
                if (Right_no_select_view.Visibility == Visibility.Visible)
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                bool addNewGame = false;
                var app = (App)System.Windows.Application.Current;
                foreach (var game in gamesSnapshot)
                {
                    // A break here skips the remaining games but still runs the PartPreload block
                    // below.
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    // Games are matched by Id. An existing entry is only marked seen; a new one is
                    // copied field by field with seen = true and gets a menu button.
                    var existingGame = app.LoadDataGames.FirstOrDefault(g => g.Id == game.Id);
                    if (existingGame != null)
                    {
                        if (existingGame.seen == false)
                        {
                            existingGame.seen = true;
                            addNewGame = true;
                        }
                    }
                    else
                    {
                        existingGame = new GameData
                        {
                            Id = game.Id,
                            name = game.name,
                            imgurl = game.imgurl,
                            function = game.function,
                            pathneed = game.pathneed,
                            pathneed_steam = game.pathneed_steam,
                            cfg_counter_versions = game.cfg_counter_versions,
                            seen = true
                        };
                        AddButtonGameToMenuList(existingGame);
                        app.LoadDataGames.Add(existingGame);
                        addNewGame = true;
                    }
                }
                // Only when PartPreload is 0 are the preview controls reset, the search cleared
                // and disabled, and missing filled; otherwise missing stays null and phase two is
                // skipped.
                if (app.PartPreload == 0)
                {
                    Music_audio_mini.Stop();
                    Music_audio_mini.Visibility = Visibility.Hidden;
                    Music_audio_info.Visibility = Visibility.Hidden;
                    Music_refresh_list.Visibility = Visibility.Hidden;
                    Search_input_game.Text = "";
                    SearchFolderGames.IsEnabled = false;
                    UpdateButtonTextBasedOnWidth(SearchFolderGames);
                    // These are loaded games that are neither in this snapshot nor marked seen
                    // earlier.
                    missing = app.LoadDataGames.Where(g => g.seen == false).ToList();
                }
            }).Task.ConfigureAwait(false);

            if (missing != null && missing.Count > 0 && !cancellationToken.IsCancellationRequested)
            {
                // The semaphore caps concurrent CheckGame calls. For example, with 20 missing
                // games at most 6 run at once and the other 14 wait for a release.
                var semaphore = new SemaphoreSlim(6);
                try
                {
                    await Task.WhenAll(missing.Select(async g =>
                    {
                        string? installedFolder, exename = null;
                        // WaitAsync sits outside the try, so Release only runs after a successful
                        // wait. A cancel while waiting throws OperationCanceledException, which
                        // WhenAll passes up to RunProcessGamesAsync.
                        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try
                        {
                            // CheckGame blocks and returns the exe name through an out parameter,
                            // so it runs on the thread pool and writes into the captured exename.
                            installedFolder = await Task.Run(() => {
                                return new optimizeGames().CheckGame(g.Id, g.pathneed, g.pathneed_steam, out exename);
                            }).ConfigureAwait(false);

                            if (!string.IsNullOrEmpty(installedFolder))
                            {
                                await Dispatcher.InvokeAsync(() =>
                                {
                                    // The detail panel is filled only if it currently shows this
                                    // game and the search box holds fewer than two characters.
                                    if (Right_name.Text == g.name && Search_input_game.Text.Length < 2)
                                    {
                                        GAMEID.Text = g.Id;
                                        PathNeed.Text = g.pathneed;
                                        PathNeed_Steam.Text = g.pathneed_steam;
                                        CFG_COUNTER_VER.Text = g.cfg_counter_versions;
                                        GAMEEXE.Text = exename;
                                        Right_name_link.Text = exename;
                                        OpenGamePathButton(installedFolder, g.Id, g.name);
                                    }
                                });
                            }
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    })).ConfigureAwait(false);
                }
                finally
                {
                    // Disposed only after WhenAll returns, so no task still holds or waits on the
                    // semaphore.
                    semaphore.Dispose();
                }
            }
        }
    }

    public partial class OptimizeGamesV
    {
        async private Task checkManualGames(string installedFolder, string exename, CancellationToken cancellationToken)
        {
            // FindEXEFile runs on the thread pool with the token; an empty or null result takes
            // the else branch.
            string? filePath = await Task.Run(() => new optimizeGames().FindEXEFile(installedFolder, exename, cancellationToken));
            if (!string.IsNullOrEmpty(filePath))
            {
                // startcommand and the stored "set" path are written before the cancellation
                // check, so a found exe is saved even when the caller has cancelled.
                startcommand = filePath;
                Dispatcher.Invoke(() =>
                {
                    new optimizeGames().GetInstallFolder(GAMEID.Text, "set", "game", Right_name.Text, filePath);
                    StartTxtBox.Text = filePath;
                    StartPanel.Visibility = Visibility.Visible;
                    // After cancellation the start panel is shown but the installed panel and
                    // folder buttons are left unchanged.
                    if (cancellationToken.IsCancellationRequested) return;
                    Right_installed.Visibility = Visibility.Visible;
                    var (fileName, infoFile, currentModList, backupPath, cfginCommandsOne) = new optimizeGames().InfoFileForGame(GAMEID.Text);
                    EngineFolder.Visibility = Visibility.Visible;
                    InstallFolder.Text = installedFolder;
                    // The remove-custom-folder button appears only for a custom folder and only
                    // for titles other than BeamNG.drive and American truck simulator.
                    if (new optimizeGames().IsCustomSet(GAMEID.Text) == true && Right_name.Text != "BeamNG.drive" && Right_name.Text != "American truck simulator")
                    {
                        CustomFolderRemove.Visibility = Visibility.Visible;
                        CustomFolderSet.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        CustomFolderRemove.Visibility = Visibility.Hidden;
                        CustomFolderSet.Visibility = Visibility.Visible;
                    }
                    // Garry's Mod alone gets the RForix panel and a blacklist refresh.
                    if (Right_name.Text == "Garry's Mod")
                    {
                        RForix.Visibility = Visibility.Visible;
                        UpdateBlackList();
                    }
                });
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    // With no exe found, the installed panel is hidden unless the work was
                    // cancelled.
                    if (cancellationToken.IsCancellationRequested) return;
                    Right_installed.Visibility = Visibility.Hidden;
                });
            }
        }
        #region GAME BUTTONS EVENT
        #region ASYST REMOVE ROOTING
        /// <summary>
        /// The method clears startcommand and scrolls to the top, then starts a background task
        /// that is not awaited. CommandText is therefore assigned from a thread-pool thread once
        /// UpdateCommandVerCache finishes.
        /// </summary>
        async private void ShowGameOptimize(string id, string name, string exe, string imgurl, string func, string pathneed, string pathneed_steam, string cfg_counter_versions)
        {
            startcommand = "";
            if (Right_main_scroll != null)
                Right_main_scroll.ScrollToTop();
            Task.Run(async () =>
            {
                var optimizeGames = new optimizeGames();
                var currentCommand = await optimizeGames.UpdateCommandVerCache();
                CommandText = currentCommand;
            });
        }
        #endregion
        #endregion
    }
}
