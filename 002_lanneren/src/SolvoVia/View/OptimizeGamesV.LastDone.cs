/*
 * Runs the Minecraft mod install for the game optimization view and keeps its list of recently
 * optimized games (LastDoneGames) up to date. btn1_Click runs the install steps on the thread pool
 * and reports each one in a MinecraftInstallWindow, stopping at either of two user confirmations.
 * After a successful install it records the game in the same list that UpdateLastDone maintains.
 * ChooseWindowsVersion builds version tiles from a list fetched once and cached on App, using the
 * checkmc flag. AddProcessedGamesAsync adds scanned games to the view model and shows an icon
 * download progress display while it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.SolvoVia.Classes;
using lanneren.SolvoVia.ViewModel;
using lanneren.Engine;
using lanneren.Models;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using WpfAnimatedGif;
using bin.ActivityLog;
using lanneren.Core;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeGamesV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        private async void btn1_Click(object sender, RoutedEventArgs e)
        {
            var minecraft = new Minecraft();
            // The button stays disabled until the finally block, so this handler cannot be started
            // again from it while an install is in progress.
            OptimizeBtnClick.IsEnabled = false;

            MinecraftInstallWindow minecraftInstallWindow = new MinecraftInstallWindow();
            minecraftInstallWindow.Owner = Application.Current.MainWindow;
            minecraftInstallWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            minecraftInstallWindow.Show();

            try
            {
                // Each step shows a label taken from an MC_txt element and then awaits a 30 ms
                // delay. The delay hands control back to the dispatcher so the window can draw the
                // new progress before the next background call starts.
                minecraftInstallWindow.UpdateProgress(5, MC_txt_1.Text);
                await Task.Delay(30);
                // The Minecraft calls run through Task.Run so the UI thread stays free. Their
                // results go into class fields rather than locals.
                moddownloadurl = await Task.Run(() => minecraft.getmods(minecraft_version));

                minecraftInstallWindow.UpdateProgress(15, MC_txt_2.Text);
                await Task.Delay(30);
                basemodid = await Task.Run(() => minecraft.getmodid(minecraft_version));

                minecraftInstallWindow.UpdateProgress(25, MC_txt_3.Text);
                await Task.Delay(30);
                modbasedownloadurl = await Task.Run(() => minecraft.getmodbase(minecraft_version));

                minecraftInstallWindow.UpdateProgress(40, MC_txt_4.Text);
                await Task.Delay(30);
                var installbasepath = await Task.Run(() => minecraft.findInstallationPath("versions"));

                // "Error" is the failure value of findInstallationPath. On that value only the
                // folder creation is skipped, and the flow still reaches the confirmation below.
                if (installbasepath != "Error")
                {
                    minecraftInstallWindow.UpdateProgress(55, MC_txt_5.Text);
                    await Task.Delay(30);

                    await Task.Run(() => minecraft.CreateMinecraftFolderIfNotExists());
                }

                // The window waits for the user's answer. Declining shows the MC_txt_8 failure
                // text, and no install step runs.
                bool installbase = await minecraftInstallWindow.AskConfirmAsync(MC_txt_7.Text, MC_txt_6.Text);

                if (!installbase)
                {
                    minecraftInstallWindow.ShowResult(MC_txt_8.Text, false);
                }
                else
                {
                    minecraftInstallWindow.UpdateProgress(70, MC_txt_10.Text);
                    await Task.Delay(30);

                    // Both calls share one background task, so the mods folder is looked up only
                    // after installbase has returned.
                    var mods1downloadpathTask = Task.Run(() =>
                    {
                        minecraft.installbase();
                        return minecraft.findInstallationPath("mods");
                    });

                    var installmodspath = await mods1downloadpathTask;
                    if (installmodspath == "Error")
                    {
                        minecraftInstallWindow.ShowResult(MC_txt_8.Text, false);
                    }
                    else
                    {
                        // A second confirmation guards the mod install. Declining leaves the base
                        // install in place and reports failure.
                        bool installmod = await minecraftInstallWindow.AskConfirmAsync(MC_txt_12.Text, MC_txt_11.Text);

                        if (!installmod)
                        {
                            minecraftInstallWindow.ShowResult(MC_txt_8.Text, false);
                        }
                        else
                        {
                            minecraftInstallWindow.UpdateProgress(90, MC_txt_13.Text);
                            await Task.Delay(30);

                            await Task.Run(() => minecraft.installmod());

                            // The remaining steps only record the optimization. They do not affect
                            // the install that has already finished.
                            minecraftInstallWindow.ShowResult(MC_txt_9.Text, true);
                            new optimizeGames().LastOptimieUpdate(GAMEID.Text);
                            // The trim runs before the insert. With 8 entries one is removed and
                            // the insert brings the count back to 8. With 7 entries nothing is
                            // removed and the list grows to 8.
                            if (LastDoneGames.Count > 7) LastDoneGames.RemoveAt(LastDoneGames.Count - 1);

                            var id = GAMEID.Text;
                            var name = Right_name.Text;
                            var exe = GAMEEXE.Text;
                            var imgurl = IMGURL.Text;
                            var func = FUNC.Text;
                            var pathneed = PathNeed.Text;
                            var pathneed_steam = PathNeed_Steam.Text;
                            var cfg_counter_versions = CFG_COUNTER_VER.Text;
                            // The card data is read from the view's text elements, which hold the
                            // currently selected game.
                            var imagebanner = LoadOrDownloadBanner(id);
                            
                            // If no banner path comes back, the expected local file path (banners
                            // folder plus "{id}.jpg") is stored instead.
                            if (string.IsNullOrWhiteSpace(imagebanner))
                            {
                                imagebanner = System.IO.Path.Combine(RemoteImageHelper.GetGameBannersFolder(((App)Application.Current).mainfolderofapp), $"{id}.jpg");
                            }

                            // Dodanie do last done
                            if (!LastDoneGames.Any(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)))
                            {
                                // A game that is already listed keeps its current position,
                                // because nothing is inserted for a matching Id (compared
                                // case-insensitively).
                                LastDoneGames.Insert(0, new GameLastDoneData
                                {
                                    Id = id,
                                    Name = name,
                                    ImageUrl = imagebanner,
                                    ImagePath = imagebanner,
                                    Exe = exe,
                                    LaunchImageUrl = imgurl,
                                    Function = func,
                                    PathRequired = pathneed,
                                    PathSteam = pathneed_steam,
                                    ConfigCounter = cfg_counter_versions
                                });

                                LastDoneOptimizationsDockPanel.Visibility = Visibility.Visible;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from the steps above ends in the failure result. ShowResult has
                // its own try, so an exception it throws is swallowed instead of escaping the
                // async void handler.
                try
                {
                    minecraftInstallWindow.ShowResult(MC_txt_8.Text, false);
                }
                catch { }
            }
            finally
            {
                OptimizeBtnClick.IsEnabled = true;
            }
        }

        /// <summary>
        /// Resets the mod base selection and hides the optimize button, so the user has to pick
        /// again after each call.
        /// </summary>
        private async void ChooseWindowsVersion()
        {
            ChooseModBase.Visibility = Visibility.Collapsed;
            OptimizeBtnClick.Visibility = Visibility.Collapsed;
            MinecraftModBaseTiles.Children.Clear();
            _selectedMcModBaseTile = null;

            // checkmc is true once the version tiles have been built. The mod chooser opens only
            // when a version is already chosen, and the call is not awaited.
            if (checkmc)
            {
                if (!string.IsNullOrEmpty(minecraft_version))
                    ShowModChooserAsync();
            }
            else
            {
                var listofapivermc = ((App)Application.Current).listofapivermc;
                if (string.IsNullOrEmpty(listofapivermc))
                {
                    // ConfigureAwait(true) resumes on the UI thread, which the App field write and
                    // the tile population require. A successful result is cached on App so later
                    // calls skip the fetch.
                    listofapivermc = await Task.Run(() => new Minecraft().GetLatestListOfApiVersions()).ConfigureAwait(true);
                    if (listofapivermc != "error")
                        ((App)Application.Current).listofapivermc = listofapivermc;
                }

                // "error" is the failure sentinel. checkmc is set only on success, so a failed
                // fetch is retried on the next call. An "error" result is not cached on App, so
                // the next call fetches again.
                if (listofapivermc != "error" && !string.IsNullOrWhiteSpace(listofapivermc))
                {
                    PopulateMinecraftVersionTiles(listofapivermc);
                    checkmc = true;
                }
            }
        }

        /// <summary>
        /// Records the current game's optimization and moves its card to the front of
        /// LastDoneGames.
        /// </summary>
        private async void UpdateLastDone()
        {
            new optimizeGames().LastOptimieUpdate(GAMEID.Text);

            var id = GAMEID.Text;
            var name = Right_name.Text;
            var exe = GAMEEXE.Text;
            var imgurl = IMGURL.Text;
            var func = FUNC.Text;
            var pathneed = PathNeed.Text;
            var pathneed_steam = PathNeed_Steam.Text;
            var cfg_counter_versions = CFG_COUNTER_VER.Text;

            // Ścieżka do lokalnego jpg (może być null jeśli fallback na remote)
            var imagebanner = LoadOrDownloadBanner(id);
            if (string.IsNullOrWhiteSpace(imagebanner))
            {
                // Fallback — wskaż lokalną ścieżkę przewidywaną (nawet jeśli jeszcze nie istnieje)
                imagebanner = System.IO.Path.Combine(RemoteImageHelper.GetGameBannersFolder(((App)Application.Current).mainfolderofapp), $"{id}.jpg");
            }

            bool added = false;
            // Removing the existing entry turns the later check into a move to the front.
            // Insertion is skipped only if a second entry with the same Id remains.
            var existing = LastDoneGames.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (existing != null) LastDoneGames.Remove(existing);

            // Dodanie do LastDone jeśli jeszcze nie ma — TYLKO WIZUAL (ObservableCollection robi UI sam)
            if (!LastDoneGames.Any(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)))
            {
                LastDoneGames.Insert(0, new GameLastDoneData
                {
                    Id              = id,
                    Name            = name,
                    ImageUrl        = imagebanner,
                    ImagePath       = imagebanner,
                    Exe             = exe,
                    LaunchImageUrl  = imgurl,
                    Function        = func,
                    PathRequired    = pathneed,
                    PathSteam       = pathneed_steam,
                    ConfigCounter   = cfg_counter_versions,
                });
                added = true;

                LastDoneOptimizationsDockPanel.Visibility = Visibility.Visible;
            }
            // The oldest (last) entry is dropped after the insert. For example, 7 entries plus the
            // new one gives 8, which is trimmed back to 7.
            if (added && LastDoneGames.Count > 7) LastDoneGames.RemoveAt(LastDoneGames.Count - 1);
        }

        /// <summary>
        /// Adds scanned games to the view model, then fills banners for new entries and may show a
        /// warning about image downloads.
        /// </summary>
        private async Task AddProcessedGamesAsync(OptimizeGamesVM vm, List<GameData> processedGames)
        {
            // A null list counts as zero icons, so neither the progress display nor a progress
            // reporter is created.
            int iconsToDownload = processedGames == null ? 0 : processedGames.Count(NeedsIconDownload);
            // Progress<T> built here on the UI thread posts its callbacks back to that thread, so
            // UpdateIconDownloadProgress can touch controls.
            var progress = iconsToDownload > 0
                ? new Progress<(int, int)>(p => UpdateIconDownloadProgress(p.Item1, p.Item2))
                : null;

            if (iconsToDownload > 0)
                await BeginIconDownloadProgressAsync(iconsToDownload).ConfigureAwait(true);

            try
            {
                // ConfigureAwait(true) keeps the continuations on the UI thread, which the banner
                // fill and warning steps use. ShouldShowGame filters which games are shown.
                await vm.AddItemsAndRefreshAsync(processedGames, CreateGameIconLoader(), CreateGameListDataFactory(), progress, ShouldShowGame).ConfigureAwait(true);
                await FillNewlyAddedGameBannersAsync(vm).ConfigureAwait(true);
                MaybeShowGameImageDownloadWarning();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cancellation and other exceptions are swallowed above. This step still closes
                // the progress display, and only when one was begun.
                if (iconsToDownload > 0) EndIconDownloadProgress();
            }
        }
    }
}
