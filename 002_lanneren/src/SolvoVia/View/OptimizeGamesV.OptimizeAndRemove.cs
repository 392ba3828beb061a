/*
 * Runs the per-game actions of the OptimizeGamesV control: removing game files, raising process
 * priority, optimizing or backing up the game config, opening script folders in Explorer, and
 * caching Minecraft loader ids per version. RemoveGameFiles and OptimizeGame each open a progress
 * window centred on the main window and disable MainOptimizeButton while they work. They pass an
 * action keyword ("removefiles", "optimize", "backup", "modsolution") and two flags to
 * optimizegames.GConfigAsync, then read its result string. The flags come from hidden text fields
 * where "1" means true. "ConfigOptimized" counts as success, "NoInstallPath" and "NoSteamPath"
 * fail without a message box, and any other result shows a localized hint to run the game first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using lanneren.Core;
using lanneren.Engine;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeGamesV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Success is shown only when GConfigAsync returns "ConfigOptimized": progress then goes to
        /// 100 with the done text, otherwise it stays at 35. The window closes after the same delay
        /// on both paths.
        /// </summary>
        public async Task RemoveGameFiles()
        {

            OptimizeWindowProgress optimizeWindow = new OptimizeWindowProgress();
            optimizeWindow.Owner = Application.Current.MainWindow; // If your main window is the owner
            optimizeWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            optimizeWindow.Show();
            bool alldone = false;


            MainOptimizeButton.IsEnabled = false;

            // Only "pl-PL" switches the texts here; every other language code keeps the English
            // defaults.
            string language = ((App)Application.Current).language;
            string LngStartProcces = "Starting removing files from the game";
            string LngRemoving = "Removing files";
            string LngDone = "All files has been removed";

            if (language == "pl-PL") //polish
            {
                LngStartProcces = "Rozpoczynanie usuwania plików z gry";
                LngRemoving = "Usuwanie plików";
                LngDone = "Wszystkie pliki zostały usunięte";
            }


            optimizeWindow.UpdateProgress(0, LngStartProcces);
            optimizeWindow.UpdateProgress(35, LngRemoving);

            // This local shadows the PathNeed control of the same name, so this.PathNeed is needed
            // to read the control. Only the exact text "1" gives true; empty or any other text
            // gives false.
            bool PathNeed = false;
            if (this.PathNeed.Text == "1")
                PathNeed = true;

            bool PathNeed_Steam = false;
            if (this.PathNeed_Steam.Text == "1")
                PathNeed_Steam = true;

            // The progress window is handed to GConfigAsync along with the game id, the "game"
            // type and Right_name.Text.
            string result = await optimizegames.GConfigAsync(GAMEID.Text, "removefiles", "game", Right_name.Text, PathNeed, PathNeed_Steam, optimizeWindow);

            if (result == "ConfigOptimized")
            {
                alldone = true;
            }
            else
            {
                alldone = false;
                // The two missing-path results are excluded here and get no hint box.
                if (result != "NoInstallPath" && result != "NoSteamPath")
                {
                    string suggestionMessage = "";
                    string titlemessage = "";
                    if (language == "pl-PL") //polish
                    {
                        suggestionMessage = "Pamiętaj, żeby uruchomić grę choć raz przed wykonaniem optymalizacji w celu wygenerowania plików. Uruchom grę zmień coś w opcjach i spróbuj ponownie.";
                        titlemessage = "Ważne";
                    }
                    else //english or other language //default
                    {
                        suggestionMessage = "Make sure to run the game at least once before optimizing to generate files. Run the game, change something in the options and try again.";
                        titlemessage = "Important";
                    }
                    // The body joins ErrorOptimzieGame.Text, a full stop, a line break and the
                    // hint. The title joins the localized word and
                    // OptimizeStatusGameMessageBox.Text, e.g. "Important" + " " + status text.
                    _ = MessageBox.Show(ErrorOptimzieGame.Text + ".\r\n" + suggestionMessage, titlemessage + " " + OptimizeStatusGameMessageBox.Text, MessageBoxButton.OK);
                }
            }

            if (alldone)
                optimizeWindow.UpdateProgress(100, LngDone);

            MainOptimizeButton.IsEnabled = true;

            // The short wait keeps the final progress text on screen before the window closes.
            await Task.Delay(500);
            optimizeWindow.Close();
        }

        /// <summary>
        /// priority and config are independent switches: either step, both or neither can run in
        /// one call, and the window opens and closes every time.
        /// </summary>
        public async Task OptimizeGame(bool priority, bool config)
        {

            OptimizeWindowProgress optimizeWindow = new OptimizeWindowProgress();
            optimizeWindow.Owner = Application.Current.MainWindow; // If your main window is the owner
            optimizeWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            optimizeWindow.Show();
            bool alldone = false;


            MainOptimizeButton.IsEnabled = false;

            string language = ((App)Application.Current).language;
            string LngStartProcces = "Starting to optimize the game";
            string LngPriority = "Updating priority";
            string LngConfig = "Optimizing config";
            string LngDone = "Game optimized";

            // Unlike the failure hint below, which also has German, these progress texts only have
            // Polish and English.
            if (language == "pl-PL") //polish
            {
                LngStartProcces = "Rozpoczynanie optymalizacji gry";
                LngPriority = "Aktualizowanie priorytetu";
                LngConfig = "Optymalizacja konfiguracji";
                LngDone = "Gra zoptymalizowana";
            }


            optimizeWindow.UpdateProgress(0, LngStartProcces);


            if (priority)
            {
                // Awaiting the delay yields to the dispatcher, so the progress window can render
                // before the next update.
                await Task.Delay(50);
                optimizeWindow.UpdateProgress(15, LngPriority);
                // The game's executable, named by GAMEEXE.Text, is set to "abovenormal".
                // CheckPriority runs on a pool thread only when Priority returns true.
                if (optimizegames.Priority("abovenormal", GAMEEXE.Text))
                {
                    await Task.Run(() =>
                    {
                        CheckPriority();
                    });
                    alldone = true;

                }

            }


            if (config)
            {
                await Task.Delay(100);
                optimizeWindow.UpdateProgress(35, LngConfig);



                bool PathNeed = false;
                if (this.PathNeed.Text == "1")
                    PathNeed = true;

                bool PathNeed_Steam = false;
                if (this.PathNeed_Steam.Text == "1")
                    PathNeed_Steam = true;

                string result = await optimizegames.GConfigAsync(GAMEID.Text, "optimize", "game", Right_name.Text, PathNeed, PathNeed_Steam, optimizeWindow);


                await Task.Delay(200);

                // Only a successful config optimization calls TryShowTrialFirstWinUpsell; a
                // priority-only run never reaches it.
                if (result == "ConfigOptimized")
                {
                    alldone = true;
                    TryShowTrialFirstWinUpsell();
                }
                else
                {
                    alldone = false;
                    if (result != "NoInstallPath" && result != "NoSteamPath")
                    {
                        string suggestionMessage = "";
                        string titlemessage = "";
                        // This hint has a de-DE variant that RemoveGameFiles lacks, and it drops
                        // the extra sentence about changing an option.
                        if (language == "pl-PL") //polish
                        {
                            suggestionMessage = "Pamiętaj, żeby uruchomić grę choć raz przed wykonaniem optymalizacji w celu wygenerowania plików.";
                            titlemessage = "Ważne";
                        }
                        else if (language == "de-DE") //germany
                        {
                            suggestionMessage = "Stellen Sie sicher, dass Sie das Spiel mindestens einmal ausführen, bevor Sie Optimierungen zum Generieren der Dateien durchführen.";
                            titlemessage = "Wichtig";
                        }
                        else //english or other language //default
                        {
                            suggestionMessage = "Make sure to run the game at least once before optimizing to generate files.";
                            titlemessage = "Important";
                        }
                        _ = MessageBox.Show(ErrorOptimzieGame.Text + ".\r\n" + suggestionMessage, titlemessage + " " + OptimizeStatusGameMessageBox.Text, MessageBoxButton.OK);
                    }

                }

                // Whether a backup exists for this game decides the final state, whatever
                // GConfigAsync returned. With a backup, all four backup buttons show and progress
                // reads 100 with the done text. Without one, they are hidden and progress drops to
                // 0 with the error text.
                if (optimizegames.BackupEgzist(GAMEID.Text, "game"))
                {
                    BackupConfig.Visibility = System.Windows.Visibility.Visible;
                    BackupFolder.Visibility = System.Windows.Visibility.Visible;
                    BackupConfig_new.Visibility = System.Windows.Visibility.Visible;
                    BackupFolder_new.Visibility = System.Windows.Visibility.Visible;
                    await Task.Delay(100);
                    optimizeWindow.UpdateProgress(100, LngDone);
                }
                else
                {
                    BackupConfig.Visibility = System.Windows.Visibility.Hidden;
                    BackupFolder.Visibility = System.Windows.Visibility.Hidden;
                    BackupConfig_new.Visibility = System.Windows.Visibility.Hidden;
                    BackupFolder_new.Visibility = System.Windows.Visibility.Hidden;
                    await Task.Delay(100);
                    optimizeWindow.UpdateProgress(0, ErrorOptimzieGame.Text);
                }
            }
            alldone = false;

            MainOptimizeButton.IsEnabled = true;

            // This wait is twice as long as in RemoveGameFiles and runs even when neither step
            // ran.
            await Task.Delay(1000);
            optimizeWindow.Close();
        }

        /// <summary>
        /// When enabled is false, the loader becomes "vanilla" and the version comes from the
        /// minecraftMcupdatevalue label. For example, enabled=false with loader "fabric" sends
        /// "vanilla". When enabled is true but version is empty, the loader is kept and the version
        /// still falls back to the label.
        /// </summary>
        private async Task UpdateModSolutionForMinecraftAsync(string gameId,
            string modSlug,
            string loader,
            string version,
            bool needPath, bool needPathSteam,
            bool enabled,
            OptimizeWindowProgress optwin = null)
        {
            string finalloader = enabled ? loader : "vanilla";
            string finalversion = enabled && !string.IsNullOrEmpty(version) ? version : (string)minecraftMcupdatevalue.Content;
            // The mod slug is sent as the name under the "modpacks" type, and null is passed in
            // place of a progress window.
            await optimizegames.GConfigAsync(gameId, "modsolution", "modpacks", modSlug, needPath, needPathSteam, null, finalloader, finalversion);
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing if the folder exists, so Explorer always gets an
        /// existing "&lt;AppLocation&gt;/scripts/games/&lt;id&gt;_modpacks/" folder to open.
        /// </summary>
        private void OpenScriptFolderModpacks(object sender, RoutedEventArgs e)
        {
            string exePath = ((App)Application.Current).AppLocation;
            Directory.CreateDirectory(exePath +
                "/scripts/games/" + GAMEID.Text + "_modpacks/");
            _ = Process.Start("explorer.exe", exePath +
                "/scripts/games/" + GAMEID.Text + "_modpacks/");
           
        }

        /// <summary>
        /// Creates the shared scripts/games folder, then opens this game's own subfolder below it
        /// in Explorer.
        /// </summary>
        private void oadOwDll_Copy_Click(object sender, RoutedEventArgs e)
        {
            string exePath = ((App)Application.Current).AppLocation;
            Directory.CreateDirectory(exePath + 
                "/scripts/games/");
            _ = Process.Start("explorer.exe", exePath + 
                "/scripts/games/" + GAMEID.Text + "/");
        }

        /// <summary>
        /// As an async void event handler, the button is disabled first so a second click cannot
        /// start another backup while this one is awaited. It uses no progress window.
        /// </summary>
        private async void BackupConfig_new_Click(object sender, RoutedEventArgs e)
        {

            BackupConfig_new.IsEnabled = false;
            bool PathNeed = false;
            if (this.PathNeed.Text == "1")
                PathNeed = true;

            bool PathNeed_Steam = false;
            if (this.PathNeed_Steam.Text == "1")
                PathNeed_Steam = true;

            string result = await optimizegames.GConfigAsync(GAMEID.Text, "backup", "game", Right_name.Text, PathNeed, PathNeed_Steam);


            // Only the two "_new" backup buttons are refreshed here; BackupConfig and BackupFolder
            // keep their current visibility.
            if (optimizegames.BackupEgzist(GAMEID.Text, "game"))
            {
                BackupConfig_new.Visibility = System.Windows.Visibility.Visible;
                BackupFolder_new.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                BackupConfig_new.Visibility = System.Windows.Visibility.Hidden;
                BackupFolder_new.Visibility = System.Windows.Visibility.Hidden;
            }


            // A result such as "BackupDone|folder" passes the check. The prefix is then stripped,
            // and "folder" is shown after the RestoredBackupFrom label. Any result without the
            // marker shows a plain "Error" box.
            if (result.Contains("BackupDone"))
            {
                string suggestionMessage = result.Replace("BackupDone|", "");
                _ = MessageBox.Show(RestoredBackupFrom.Text + ": " + suggestionMessage);

            }
            else
            {
                _ = MessageBox.Show("Error");
            }

            BackupConfig_new.IsEnabled = true;
        }

        /// <summary>
        /// Fills _mcLoaderCache for Minecraft version v at most once per successful fetch. It skips
        /// the work when the token is already cancelled or v is already cached, and waits on the
        /// caller's semaphore to limit how many fetches run at once. Because of
        /// ConfigureAwait(false), the rest may run off the UI thread, which is why every cache
        /// access goes through _mcLoaderCacheLock.
        /// </summary>
        private async Task SafeEnterCacheAsync(string v, CancellationToken token, SemaphoreSlim gate)
        {
            if (token.IsCancellationRequested)
                return;

            lock (_mcLoaderCacheLock)
            {
                if (_mcLoaderCache.ContainsKey(v))
                    return;
            }

            // WaitAsync throws OperationCanceledException if the token is cancelled while waiting.
            // In that case the gate was never entered, and the finally block below is not reached.
            await gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // The token is checked again because cancellation may arrive while waiting for a
                // gate slot.
                if (token.IsCancellationRequested)
                    return;

                // The raw loader data for v is fetched synchronously while the gate slot is held
                // and parsed into ids. The lock is taken only afterwards, so other threads can
                // read the cache during the fetch.
                var ids = Minecraft.ParseLoaderIds(
                    new Minecraft().Get_ForgeFabricIDS(v));

                lock (_mcLoaderCacheLock)
                {
                    _mcLoaderCache[v] = ids;
                }
            }
            finally
            {
                // Releasing in finally returns the slot even when the fetch throws or the
                // cancellation check returns early, so other waiters are not blocked forever.
                gate.Release();
            }
        }
    }
}
