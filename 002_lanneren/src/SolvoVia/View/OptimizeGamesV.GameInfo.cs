/*
 * Handles several actions for the game optimization view: it clears three cache subfolders under a
 * game data path behind a progress window, copies startup commands for the game id in GAMEID, and
 * resolves a launch command for a game into the shared startcommand field. FetchGameInfo tries its
 * resolvers in a fixed order and returns at the first one that yields a command. If none does, it
 * falls back to SetExeFilePath on the install folder. Control changes go through Dispatcher so
 * that code running off the UI thread can still update the view.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Engine;
using System.Collections.Generic;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using MessageBox = System.Windows.MessageBox;
using lanneren.SolvoVia.TaskWindow;
using System.Windows.Threading;
using System.Threading;
using System.IO.Compression;
using static lanneren.Core.InstalledAppScanner;
using System.Linq;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Media;
using lanneren.Models;
using lanneren.Core.LiveServer;
using System.Windows.Resources;
using System.Windows.Shell;
using WpfAnimatedGif;
using Hardware.Info;
using LibreHardwareMonitor.Hardware;
using Microsoft.Extensions.DependencyInjection;
using lanneren.SolvoVia.ViewModel;


namespace lanneren.SolvoVia.View
{
    public partial class OptimizeGamesV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        private async void Clear_Click(object sender, RoutedEventArgs e)
        {
            // The window is shown non-modally, so the awaited deletes below keep the UI responsive
            // while it displays progress.
            var progressWindow = new RemoveProgressWindow
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            progressWindow.Show();

            try
            {
                var gamepath = await new optimizeGames().InstallFivemDataGetPath();
                
                string cachePath = Path.Combine(gamepath, "cache");
                string serverCachePath = Path.Combine(gamepath, "server-cache");
                string serverCachePrivPath = Path.Combine(gamepath, "server-cache-priv");

               
                // The size of all three folders is measured before anything is deleted, so each
                // delete reports against the combined total. For example, 30 MB + 50 MB + 20 MB
                // gives a totalSize of 100 MB.
                double totalSize = GetFolderSize(cachePath) + GetFolderSize(serverCachePath) + GetFolderSize(serverCachePrivPath);
                double deletedBytes = 0;

                // Each call gets the shared total and a getter that reads deletedBytes. The first
                // exception skips the remaining deletes and goes straight to the catch.
                await DeleteFolderWithProgress(cachePath, progressWindow, totalSize, () => deletedBytes);
                await DeleteFolderWithProgress(serverCachePath, progressWindow, totalSize, () => deletedBytes);
                await DeleteFolderWithProgress(serverCachePrivPath, progressWindow, totalSize, () => deletedBytes);

                var message = "Removed cache.";
                if (lang == "pl-PL") message = "Wyczyszczono pamięć podręczną.";
                // Completion is reported only after all three deletes finish. When lang is "pl-PL"
                // the Polish text is used; otherwise the English text is used.
                progressWindow.UpdateProgress(100, message);
            }
            catch (Exception ex)
            {
                var error = "Error while clearing cache:";
                if (lang == "pl-PL") error = "Błąd usuwania pamięci podręcznej:";

                MessageBox.Show($"{error} {ex.Message}");
                var error2 = "Error while removing";
                if (lang == "pl-PL") error2 = "Błąd usuwania.";
                // Progress is reset to 0 after the error box is dismissed.
                progressWindow.UpdateProgress(0, error2);
            }
            finally
            {
                // The half-second pause runs on both success and failure, so the last status stays
                // visible before the window closes.
                await Task.Delay(500);
                progressWindow.Close();
            }
        }
        /// <summary>
        /// Waits briefly, processes the games, and then refreshes the list from the server only if
        /// this load did not already fetch it and the local list is non-empty. A stale cache awaits
        /// the refresh; a fresh cache starts it without waiting. All exceptions are swallowed.
        /// </summary>
        private async Task ProcessGamesBannersInBackgroundAsync(string[] lastOptimizedIds, List<GameData> processedGames, bool fetchedFromServerThisLoad, string[] gameList, bool cacheIsStale, Functions functions)
        {
            try
            {
                // Because of ConfigureAwait(false), the rest of this method may run on a
                // thread-pool thread.
                await Task.Delay(150).ConfigureAwait(false);

                await RunProcessGamesAsync(processedGames).ConfigureAwait(false);

                if (!fetchedFromServerThisLoad && gameList != null && gameList.Length != 0)
                {
                    if (cacheIsStale)
                    {
                        await RefreshGameListFromServerAndMergeAsync(functions);
                    }
                    else
                    {
                        // The refresh task is discarded, so any exception it throws is not caught
                        // by the handlers below.
                        _ = RefreshGameListFromServerAndMergeAsync(functions);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        private async void CopyCommandsButton_Click(object sender, RoutedEventArgs e)
        {
            // sender is null-checked because it may not be a Button. Disabling it blocks repeated
            // clicks until the finally block re-enables it.
            var btn = sender as Button;
            if (btn != null)
                btn.IsEnabled = false;

            try
            {
                var optimizeGames = new optimizeGames();

                // ConfigureAwait(true) resumes on the UI thread, where the message boxes and the
                // IsEnabled change must run.
                var success = await optimizeGames
                    .GetStartupCommandsAsync(GAMEID.Text)
                    .ConfigureAwait(true);

                if (success)
                {
                    MessageBox.Show(CopyCommandsSUC.Text);
                }
                else
                {

                    {
                        // The language is read from App.language and compared case-insensitively
                        // with "pl-PL".
                        MessageBox.Show(string.Equals(((App)Application.Current).language, "pl-PL", StringComparison.OrdinalIgnoreCase) ? "Nie udało się skopiować komend startowych (API / schowek). Sprawdź internet i spróbuj ponownie." : "Could not copy startup commands (API / clipboard). Check your connection and try again.", "LanneRen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                  
                }
            }
            catch (Exception ex)
            {

                {
                    MessageBox.Show("Copy startup commands failed: " + ex.Message, "LanneRen", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                
            }
            finally
            {
                if (btn != null)
                    btn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Resolvers are tried in this order: scanner start command, the "Minecraft" name check,
        /// not installed, SHELL| path, Epic, GOG, steamapps, Riot Games folder, and finally
        /// executable selection.
        /// </summary>
        public async Task FetchGameInfo(string gamename, string exename, CancellationToken cancellationToken)
        {
            // A command from the scanner wins outright, and no install lookup is done.
            var startcommandNew = InstalledAppScanner.GetStartCommand(gamename);
            if (!string.IsNullOrEmpty(startcommandNew))
            {
                startcommand = startcommandNew;
                Dispatcher.Invoke(() => CopyGameButton.IsEnabled = true);
                return;
            }

            var optgames = new optimizeGames();
            var isInstalled = optgames.FindIfGameIsInstalled(gamename, "");

            // A result of the form "x|Name" is reduced to the part after the bar. For example,
            // "abc|Some Game" becomes "Some Game". Any other result falls back to gamename.
            if (isInstalled.Contains("|")) isInstalled = isInstalled.Split('|')[1];
            else isInstalled = gamename;

            if (isInstalled.Contains("Minecraft"))
            {
                // A "no" result returns early and leaves startcommand with whatever it already
                // held.
                if (optgames.FindIfGameIsInstalled(isInstalled, exename) == "no") return;
                var shellMCcommand = $"SHELL|Minecraft Launcher";
                Dispatcher.Invoke(() => CopyGameButton.IsEnabled = true);
                startcommand = shellMCcommand;
                return;
            }

            // The out values report whether the install is Epic, plus the Epic and GOG app names
            // used by the branches below.
            var installedFolder = optgames.FindPathIfGameIsInstalled(isInstalled, out bool isEpic, out string epicAppName, out string gogAppName);

            // When no install folder is found, the command is cleared and the copy button is
            // hidden rather than just disabled.
            if (installedFolder == "no" || installedFolder == "")
            {
                startcommand = "";
                Dispatcher.Invoke(() => CopyGameButton.Visibility = Visibility.Collapsed);
                return;
            }

            try
            {
                if (installedFolder.StartsWith("SHELL|"))
                {
                    // A folder value prefixed with SHELL| is already a command and is stored
                    // unchanged.
                    startcommand = installedFolder;
                    Dispatcher.Invoke(() => CopyGameButton.IsEnabled = true);
                    return;
                }

                if (isEpic)
                {
                    // The Epic launcher URI is built from the app name returned by the install
                    // lookup.
                    var epicCommand = $"com.epicgames.launcher://apps/{epicAppName}?action=launch";
                    startcommand = epicCommand;
                    Dispatcher.Invoke(() => CopyGameButton.IsEnabled = true);
                    return;
                }

                // A non-empty GOG name leaves the command empty, disables copying, and enables the
                // executable list instead.
                if (gogAppName != "")
                {
                    var gogCommand = $"";
                    Dispatcher.Invoke(() => CopyGameButton.IsEnabled = false);
                    startcommand = gogCommand;
                    Dispatcher.Invoke(() => ExecutableList.IsEnabled = true);
                    return;
                }

                if (installedFolder.Contains("steamapps"))
                {
                    // If no app id is found for a steamapps folder, the code falls back to
                    // choosing an executable.
                    string appId = FindSteamAppId(installedFolder, isInstalled);
                    if (!string.IsNullOrEmpty(appId))
                    {
                        var steamCommand = $"steam://run/{appId}";
                        startcommand = steamCommand;
                        Dispatcher.Invoke(() => CopyGameButton.IsEnabled = true);
                        return;
                    }

                    await SetExeFilePath(installedFolder, exename, cancellationToken);
                    return;
                }

                if (installedFolder.Contains("Riot Games"))
                {
                    // An empty result from GetRiotCommand also falls back to executable selection.
                    var riotCommand = GetRiotCommand(isInstalled);
                    if (!string.IsNullOrEmpty(riotCommand))
                    {
                        startcommand = riotCommand;
                        Dispatcher.Invoke(() => CopyGameButton.IsEnabled = true);
                        return;
                    }

                    await SetExeFilePath(installedFolder, exename, cancellationToken);
                    return;
                }

                await SetExeFilePath(installedFolder, exename, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation and other errors are only written to the console, so startcommand
                // keeps its last assigned value.
                Console.WriteLine("Operacja wyszukiwania została anulowana.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Błąd: {ex.Message}");
            }
        }

        private async Task LoadInstalledAppsAsync(CancellationToken cancellationToken)
        {
            // The token is passed to Task.Run, which only prevents the work from starting if
            // cancellation happens first. The returned matches are not used in this method.
            var installedMatches = await Task.Run(() => BuildInstalledKeysCache(), cancellationToken).ConfigureAwait(false);


            // Merging touches view data, so it is marshalled to the UI thread and awaited before
            // the staleness check.
            await Dispatcher.InvokeAsync(() =>
            {
                MergeScannerIntoInstalledProgramsList();
            }).Task.ConfigureAwait(false);

            var app = (App)System.Windows.Application.Current;

            if (app.IsInstalledProgramsDataStale())
            {
                // A new background refresh starts only when none is tracked or the tracked one has
                // finished, so at most one is in flight from here.
                if (_installedKeysRefreshTask == null || _installedKeysRefreshTask.IsCompleted)
                    _installedKeysRefreshTask = UpdateSomeDataInBackground();
            }
        }
    }
}
