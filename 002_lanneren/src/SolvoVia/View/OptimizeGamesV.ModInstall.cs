/*
 * Installs a FiveM mod file downloaded from a URL, runs a game's config optimization, and loads
 * this view's game list. The install flow first finds the mods folder, trying the path from
 * optimizeGames, then a default under LocalApplicationData, then a folder the user picks. It can
 * remove an earlier Citizen file, checks the size the server reports, and downloads to the temp
 * folder with retries and stall detection. It then moves the file into the mods folder, while a
 * progress window reports each step. The config methods call GConfigAsync and show or hide backup
 * buttons based on BackupEgzist. The list loader compares a fingerprint of the entries with
 * earlier ones to choose between a light refresh of the existing view model and a full rebuild.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection.Emit;
using System.Security.RightsManagement;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using lanneren.SolvoVia.ViewModel;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Models;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows.Threading;
using static lanneren.Engine.optimizeGames;
using System.Management;
using System.Runtime.CompilerServices;
using static lanneren.Helpers.GameImageLoader;

namespace lanneren.SolvoVia.View;

public partial class OptimizeGamesV : UserControl, ITabUiCancellable, ITrayRestorable, IDisposable
{
    /// <summary>
    /// With citizen set, other known Citizen files are removed first and a removable row for
    /// currentCitizen is added afterwards. removeButton and installButton may be null; when given,
    /// they are swapped only after a successful move.
    /// </summary>
    private async void InstallModButton_Click(string url, bool citizen, Button removeButton, Button installButton)
    {
        // Only absolute, well-formed URLs pass, so a relative path is rejected before any window
        // opens.
        if (string.IsNullOrWhiteSpace(url) || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
        {
            MessageBox.Show("Invalid URL for mod install.");
            return;
        }
        // The progress window is shown before the awaited folder lookup, so every early return
        // below has to close it.
        var installWindow = new InstallProgressWindow
        {
            Owner = Application.Current.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        installWindow.Show();

        var installer = new optimizeGames();
        string FivemModFilesPath = await installer.InstallFivemModGetPath();
        // The reported path is discarded if it is blank, holds characters Path rejects, or is not
        // an existing directory, so later Combine and Move calls get a usable folder.
        if (string.IsNullOrWhiteSpace(FivemModFilesPath) ||
            FivemModFilesPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
            !Directory.Exists(FivemModFilesPath))
        {
            FivemModFilesPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FiveM", "FiveM.app", "mods");
            // An existing default folder is kept as is; otherwise the user picks one, and
            // cancelling closes the window and ends the install with nothing downloaded.
            if (Directory.Exists(FivemModFilesPath)) { }
            else if (lanneren.Core.FolderBrowserDialogHelper.TryPickFolder(
                (lang == "pl-PL"
                    ? "Nie znaleziono folderu z modami FiveM.\nWskaż katalog ręcznie (np. ...\\FiveM.app\\mods)"
                    : "Could not find your FiveM mods folder.\nPlease select the folder manually (e.g. ...\\FiveM.app\\mods)"),
                Environment.GetFolderPath(Environment.SpecialFolder.MyComputer),
                out var pickPath))
            {
                FivemModFilesPath = pickPath;
            }
            else
            {
                installWindow.Close();
                return;
            }
        }

        // The name comes from the URL path without its query string, with every invalid file-name
        // character removed by splitting on those characters and joining the pieces.
        // Uri.AbsolutePath keeps percent-escapes, so encoded names stay encoded.
        var currentcitizenname = Path.GetFileName(new Uri(url).AbsolutePath);
        var invalidChars = Path.GetInvalidFileNameChars();
        var safeFileName = string.Concat(currentcitizenname.Split(invalidChars));
        // Each non-empty name in fivem_citizen_list_filenames that exists in the mods folder is
        // checked: a match with the new name stops the install as already done, and any other
        // present name is deleted before the download.
        if (citizen)
        {
            string[] array = fivem_citizen_list_filenames;
            foreach (var fileName in array)
            {
                if (fileName != "" && File.Exists(Path.Combine(FivemModFilesPath, fileName)))
                {
                    if (fileName == safeFileName)
                    {
                        // This return happens outside the try, so the finally block does not run
                        // and no row is added; the window closes here after a short pause so the
                        // message can be read.
                        var infomsg = "Citizen is already installed";
                        if(lang == "pl-PL") infomsg = "Citizen jest już zainstalowany";
                        installWindow.UpdateProgress(100, infomsg);
                        await Task.Delay(500);
                        installWindow.Close();
                        return;
                    }
                    else
                    {
                        var infomsg = "Removing previous Citizen.";
                        if (lang == "pl-PL") infomsg = "Usuwam poprzedni Citizen.";
                        installWindow.UpdateProgress(0, infomsg);
                        // The old file is deleted here, before any download, and the list panel is
                        // cleared so the finally block can add the new row.
                        File.Delete(Path.Combine(FivemModFilesPath, fileName));
                        Citizen_list_installed.Children.Clear();
                        
                    }
                }
            }
        }


        try
        {
            // Same name derivation as above; the download lands first in the system temp folder
            // under this name and is moved into the mods folder only after a complete download.
            string originalFileName = Path.GetFileName(new Uri(url).AbsolutePath);
            var charsToRemove = Path.GetInvalidFileNameChars();
            var cleanFileName = string.Concat(originalFileName.Split(charsToRemove));

            string destinationPath = Path.Combine(FivemModFilesPath, cleanFileName);
            string tempFile = Path.Combine(Path.GetTempPath(), cleanFileName);
            var pathAndQuery = new Uri(url).PathAndQuery;
            // Only the path and query are passed, not the host. A size of 0 or less aborts before
            // any download; otherwise this byte count is what every later completeness check
            // compares against.
            long totalBytes = await GetFileSizeFromServer(pathAndQuery);
            Console.WriteLine(totalBytes);
            if (totalBytes <= 0)
            {
                var infomsg = "Failed to get file size. Installation aborted.";
                if (lang == "pl-PL") infomsg = "Nie udało się pobrać rozmiaru pliku. Instalacja przerwana.";
                MessageBox.Show(infomsg);
                installWindow.Close();
                return;
            }

            // Up to three attempts are made. Only HttpRequestException, from connection errors or
            // a non-success status caught by EnsureSuccessStatusCode, leads to another attempt
            // after 2 seconds. Other exceptions go to the outer catch, including the
            // TaskCanceledException that an HttpClient timeout raises.
            int maxRetries = 3;
            int retryCount = 0;

            while (retryCount < maxRetries)
            {
                try
                {
                    // A new client per attempt with ConnectionClose set means each retry opens a
                    // fresh connection instead of reusing one from the failed attempt.
                    using var httpClient = new HttpClient();
                    httpClient.Timeout = TimeSpan.FromMinutes(30);

                    httpClient.DefaultRequestHeaders.ConnectionClose = true;

                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // through the 8 KB buffer instead of being loaded into memory first.
                    var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    long expectedBytes = totalBytes;
                    // FileMode.Create truncates any temp file left by an earlier attempt, so each
                    // attempt writes from byte 0.
                    using var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None);
                    using var stream = await response.Content.ReadAsStreamAsync();
                    var buffer = new byte[8192];
                    long totalRead = 0;
                    // Each zero-byte read before expectedBytes is reached counts toward a streak.
                    // Ten in a row, each followed by a 100 ms wait, end the loop after about a
                    // second; any read that returns data resets the streak.
                    int retryStreak = 10;
                    int retries = 0;

                    while (true)
                    {
                        var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                        if (bytesRead <= 0)
                        {
                            if (totalRead >= expectedBytes)
                                break;

                            retries++;
                            if (retries >= retryStreak)
                            {
                                var stopmsg = lang == "pl-PL" ? "Serwer przestał wysyłać dane. Pobieranie przerwane." : "Server stopped sending data. Download aborted.";
                                installWindow.UpdateProgress(0, stopmsg);
                                break;
                            }

                            await Task.Delay(100);
                            continue;
                        }

                        retries = 0;
                        fs.Write(buffer, 0, bytesRead);
                        totalRead += bytesRead;

                        // Progress is megabytes read over megabytes expected; 5 MB read of 20 MB
                        // reports (5/20)*100 = 25 percent. mbTotal cannot be zero here because
                        // totalBytes was checked to be positive.
                        double mbRead = totalRead / 1048576.0;
                        double mbTotal = expectedBytes / 1048576.0;
                        var infomsg = lang == "pl-PL" ? $"Pobieranie... {mbRead:F2} MB / {mbTotal:F2} MB" : $"Downloading... {mbRead:F2} MB / {mbTotal:F2} MB";
                        installWindow.UpdateProgress((int)((mbRead / mbTotal) * 100), infomsg);

                        // The loop stops as soon as the expected size is reached, even if the
                        // server would send more bytes.
                        if (totalRead >= expectedBytes)
                            break;
                    }

                    // A short download is reported by resetting progress to 0 with a warning, and the
                    // install stops there.
                    if (totalRead < expectedBytes)
                    {
                        var infomsg = lang == "pl-PL" ? "Pobieranie niekompletne. Plik może być uszkodzony." : "Download incomplete. The file may be corrupted.";
                        installWindow.UpdateProgress(0, infomsg);
                        // This return still passes through the finally block, so the window closes
                        // and a Citizen row may be added even though no file was moved.
                        return;
                    }

                    // Any attempt that got a successful response and the whole file ends the retry
                    // loop.
                    break;
                }
                catch (HttpRequestException ex)
                {
                    // On the third failed attempt the error is shown and the method returns
                    // through finally; otherwise it waits 2 seconds and loops.
                    retryCount++;
                    if (retryCount >= maxRetries)
                    {
                        MessageBox.Show((lang == "pl-PL" ? "Błąd instalacji moda: Nie udało się pobrać pliku." : "Installation error: Failed to download file.") + "\n" + ex.Message);
                        return;
                    }

                    await Task.Delay(2000);
                }
            }

            Console.WriteLine("Pobieranie zakończone. Rozpoczynam kopiowanie...");

            // File.Move with two arguments throws if the target exists, so an older copy with the
            // same name is deleted first; CreateDirectory does nothing when the folder is already
            // there.
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);

            Directory.CreateDirectory(FivemModFilesPath);

            File.Move(tempFile, destinationPath);

            // The buttons are swapped only after the move succeeds.
            if (removeButton != null) removeButton.Visibility = Visibility.Visible;
            if (installButton != null) installButton.Visibility = Visibility.Collapsed;

            var infomsg2 = "Installation completed!";
            if (lang == "pl-PL") infomsg2 = "Instalacja zakończona!";
            installWindow.UpdateProgress(100, infomsg2);
        }
        catch (Exception ex)
        {
            var infomsg = "Installation error:";
            if (lang == "pl-PL") infomsg = "Błąd instalacji moda:";
            MessageBox.Show($"{infomsg} {ex.Message}");
            var infomsg2 = "Installation error.";
            if (lang == "pl-PL") infomsg2 = "Błąd instalacji.";
            installWindow.UpdateProgress(0, infomsg2);
        }
        finally
        {
            // Runs after success, after failure and after every return inside the try; the 500 ms
            // pause keeps the last progress message visible before the window closes.
            await Task.Delay(500);
            installWindow.Close();
            // A row with a Remove button is built whenever citizen is set and currentCitizen is
            // non-empty, whether or not this install succeeded; currentCitizen is not set anywhere
            // in this method.
            if (citizen && currentCitizen != "")
            {
                Fivem_citizen_currently_installed.Visibility = Visibility.Visible;
                var mainPanel2 = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 5, 0, 5)
                };

                var textBlock = new TextBlock()
                {
                    Text = currentCitizen,
                    Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#e4e4e4")),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    FontSize = 16,
                    Width = double.NaN,
                    TextAlignment = TextAlignment.Left,
                    FontWeight = FontWeights.Normal,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 20, 0)
                };
                var rightPanel2 = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                var removeButtonD = new Button
                {
                    Content = lang == "pl-PL" ? "Usuń" : "Remove",
                    Style = (Style)this.FindResource("RemoveButton"),
                };
                rightPanel2.Children.Add(removeButtonD);
                mainPanel2.Children.Add(textBlock);
                mainPanel2.Children.Add(rightPanel2);
                // The handler refuses to delete while a FiveM process is running. It then deletes
                // every path FindFileAllPath returns for currentCitizen and checks again which of
                // them still exist.
                removeButtonD.Click += async (s, e) =>
                {
                    var process = await functions.CheckIfProcessIsRunningAsync<optimizeGames>("FiveM");
                    if (process.exists)
                    {
                        var infomsg = "Close FiveM before removing citizen";
                        if (lang == "pl-PL") infomsg = "Zamknij grę przed usunięciem Citizena.";
                        MessageBox.Show(infomsg);
                        return;
                    }
                    try
                    {
                        List<string> filesRemain = new List<string>();
                        string[] array = functioncheck.FindFileAllPath(currentCitizen);
                        string[] array2 = array;
                        foreach (var a in array2)
                        {
                            string text = a;
                            if (File.Exists(text))
                            {
                                file.DeleteFile(text);
                            }
                            if (File.Exists(text))
                            {
                                filesRemain.Add(text);
                            }
                        }
                        // Only when every path is gone are currentCitizen, the list and the
                        // heading reset. Otherwise the remaining paths are written to the console
                        // and the button text becomes "Retry" so the user can click again; any
                        // exception also leaves "Retry".
                        if (filesRemain.Count == 0)
                        {
                            currentCitizen = "";
                            Citizen_list_installed.Children.Clear();
                            Fivem_citizen_currently_installed.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            Console.WriteLine("[Citizen] couldn't remove:");
                            foreach (string item in filesRemain)
                            {
                                Console.WriteLine(item);
                            }
                            removeButtonD.Content = "Retry";
                        }
                    }
                    catch
                    {
                        removeButtonD.Content = "Retry";
                    }
                };
                Citizen_list_installed.Children.Add(mainPanel2);
            }
        }
    }

    /// <summary>
    /// The path flags come from text fields, where exactly "1" means true. The backup check runs
    /// only after GConfigAsync completes, so it sees whatever that call left on disk.
    /// </summary>
    private async void RunGameConfigOptimization()
    {
        var installer = new optimizeGames();
        bool pathNeed = PathNeed.Text == "1";
        bool pathNeedSteam = PathNeed_Steam.Text == "1";
        await installer.GConfigAsync(GAMEID.Text, "optimize", "game", Right_name.Text, pathNeed, pathNeedSteam, null);

        if (installer.BackupEgzist(GAMEID.Text, "game"))
        {
            BackupConfig.Visibility = Visibility.Visible;
            BackupFolder.Visibility = Visibility.Visible;
        }
        else
        {
            BackupConfig.Visibility = Visibility.Collapsed;
            BackupFolder.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Same flow as RunGameConfigOptimization, but one visibility value is applied to both the
    /// original and the _new backup buttons.
    /// </summary>
    private async void RunGameConfigOptimizationWithNewButtons()
    {
        var installer = new optimizeGames();
        bool pathNeed = PathNeed.Text == "1";
        bool pathNeedSteam = PathNeed_Steam.Text == "1";
        await installer.GConfigAsync(GAMEID.Text, "optimize", "game", Right_name.Text, pathNeed, pathNeedSteam, null);

        bool backupExists = installer.BackupEgzist(GAMEID.Text, "game");
        var visibility = backupExists ? Visibility.Visible : Visibility.Collapsed;
        BackupConfig.Visibility = visibility;
        BackupFolder.Visibility = visibility;
        BackupFolder_new.Visibility = visibility;
        BackupConfig_new.Visibility = visibility;
    }

    private async Task LoadGameListAsync(bool refresh)
    {
        // The hard-failure counter resets on every load. The cache purge runs only for the caller
        // that first swaps the flag from 0 to 1, so later loads skip it; a failing purge is
        // ignored and the flag stays 1.
        Interlocked.Exchange(ref _gameImageHardFailures, 0);
        if (Interlocked.Exchange(ref _poisonedImageCachePurgedOnce, 1) == 0)
        {
            try
            {
                string mainFolder = ((App)Application.Current)?.mainfolderofapp;
                // ConfigureAwait(true) resumes on the UI thread, which the control updates below
                // need.
                await Task.Run(() => PurgePoisonedGameImageCache(mainFolder)).ConfigureAwait(true);
            }
            catch (Exception)
            {
            }
        }

        var installer = new optimizeGames();
        var functions = new Functions();
        string[] lastOptimizedIds = installer.GetLastOptimizedGamesIDs();
        // The ID array is reversed in place before it is passed to the background work and to the
        // last-updated display.
        Array.Reverse(lastOptimizedIds);
        bool loadedFromCache = false;
        bool cacheIsStale = false;
        bool fetchedFromServerThisLoad = false;

        // The three flags are locals captured by the lambda and set by LoadGameListEntries on a
        // worker thread. They are read only after the await, once that call has finished.
        string[] entries = await Task.Run(() => LoadGameListEntries(functions, refresh,
            ref loadedFromCache, ref cacheIsStale, ref fetchedFromServerThisLoad));

        var games = ParseGameListEntries(entries);
        string fingerprint = BuildListFingerprint(entries);

        // Fast path, taken when refresh is false, the view model is already populated and the
        // fingerprint equals the last or the session fingerprint. The existing list is kept and
        // only missing icons are reloaded. Then either the found-games work is completed or the
        // last-updated panel is refreshed.
        if (DataContext is OptimizeGamesVM cachedVm && !refresh && cachedVm.IsGameListPopulated &&
            (fingerprint == _lastGameListFingerprint || fingerprint == _sessionGameListFingerprint))
        {
            _lastGameListFingerprint = fingerprint;
            _sessionGameListFingerprint = fingerprint;
            if (ListOfGamesBorder != null) ListOfGamesBorder.Visibility = Visibility.Visible;
            // These helper calls are not awaited, so LoadGameListAsync returns while they may
            // still be running.
            ReloadMissingGameIconsAsync(cachedVm, games);
            if (!cachedVm.IsFoundGamesPopulated)
            {
                CompleteGameListBackgroundWorkAsync(games, lastOptimizedIds, functions, fetchedFromServerThisLoad, cacheIsStale, entries);
            }
            else
            {
                if (LastUpdatedGames.Count == 0) ShowLastUpdatedOptimizations();
                ShowLastUpdatedOptimizationsSafeAsync(games, lastOptimizedIds);
            }
            return;
        }

        // Every other case rebuilds the list. Both fingerprints take the new value, and the view
        // model's found and source lists and LastDoneGames are cleared. The list is then
        // repopulated before the background work starts.
        _lastGameListFingerprint = fingerprint;
        _sessionGameListFingerprint = fingerprint;

        if (DataContext is OptimizeGamesVM vm)
        {
            vm.ClearGameListFound();
            vm.ClearGameListSource();
        }
        LastDoneGames.Clear();
        LastDoneOptimizationsDockPanel.Visibility = Visibility.Collapsed;

        if (DataContext is OptimizeGamesVM listVm) PopulateGameListWithIconsAsync(listVm, games);
        if (ListOfGamesBorder != null) ListOfGamesBorder.Visibility = Visibility.Visible;
        if (LastUpdatedGames.Count == 0) ShowLastUpdatedOptimizations();
        CompleteGameListBackgroundWorkAsync(games, lastOptimizedIds, functions, fetchedFromServerThisLoad, cacheIsStale, entries);
    }
}
