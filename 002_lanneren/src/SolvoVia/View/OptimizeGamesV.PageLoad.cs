/*
 * Loads the mod-management tab. It checks whether the game folder exists, then fetches three data
 * sets through optimizeGames: citizen files, installed mods and available mods. Each set is parsed
 * from JSON-like text by plain string splitting, and every entry is pushed to the UI through
 * Dispatcher calls. The installed-mods string is shared across the steps: each catalogue match is
 * removed from it, so whatever remains is later listed as other installed files. Exception
 * messages from each stage are collected into one string that is shown at the end.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using lanneren.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static System.Net.WebRequestMethods;
using File = System.IO.File;
using lanneren.Engine;
using Ookii.Dialogs.Wpf;

namespace lanneren.SolvoVia.View
{
    /// <summary>
    /// Logika interakcji dla klasy OptimizeGamesV.xaml
    /// </summary>
    public partial class OptimizeGamesV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Odpala się po załadowaniu widoku
        /// </summary>
        private async Task load()
        {
            optimizeGames games = new optimizeGames();
            // The installed check only chooses which panel is shown; loading continues either way.
            bool installed = await games.CheckFolderFivemBool();
            if (!installed)
            {
                Dispatcher.Invoke(() => ShowFiveMNotInstalled());
            }
            else
            {
                Dispatcher.Invoke(() => ShowFiveMInstalled());
            }

            string citizenData = await games.GetFiveMData("citizen");
            // Collects exception messages from the three try blocks; if it is still empty at the
            // end, every stage finished.
            string error = "";
            // A pipe-separated list of installed file names. It is consumed as catalogue entries
            // match, so what remains drives the other-files section.
            string installedMods = await games.GetFiveMData("installed_mods");
            // Splits the array text at object boundaries, e.g. [{...},{...}] gives two pieces.
            // Brackets and braces left on the ends are stripped per entry below, and text with no
            // boundary yields a single entry.
            string[] citizenEntries = citizenData.Split(new string[] { "},{" }, StringSplitOptions.None);
            // Both arrays are sized to the entry count and filled by index, so slot i belongs to
            // citizenEntries[i].
            fivem_citizen_list = new string[citizenEntries.Length];
            fivem_citizen_list_filenames = new string[citizenEntries.Length];
            if (lang == "pl-PL")
            {
                Dispatcher.Invoke(() => SetCitizenHeaderPl());
            }
            else
            {
                Dispatcher.Invoke(() => SetCitizenHeaderEn());
            }
            Dispatcher.Invoke(() => ClearModLists());

            try
            {
                foreach (string entry in citizenEntries)
                {
                    // Removes brackets, braces and line breaks, then cuts the entry into key/value
                    // fields on commas, so a value containing a comma is split into extra fields.
                    string[] fields = entry.Replace("[", "").Replace("{", "").Replace("}", "").Replace("]", "").Replace("\r", "").Replace("\n", "").Split(',');
                    string line = "";
                    string filename = "";
                    string name = "";
                    bool found = false;
                    foreach (string field in fields)
                    {
                        // Splits "key":"value" on the quote-colon-quote sequence. A field without
                        // it has no element 1, which throws, and the catch then ends this whole
                        // loop.
                        string[] split6 = field.Split(new string[] { "\":\"" }, StringSplitOptions.None);
                        split6[0] = split6[0].Replace("\"", "");
                        split6[1] = split6[1].Replace("\"", "");
                        switch (split6[0])
                        {
                            case "id":
                                // id starts the stored line, and later keys append with |, giving
                                // id|name|about|img|download in the order the keys appear.
                                line = split6[1];
                                break;
                            case "name":
                                name = split6[1];
                                line = line + "|" + split6[1];
                                Dispatcher.Invoke(() => ShowCitizenName(split6[1]));
                                break;
                            case "about":
                                line = line + "|" + split6[1];
                                break;
                            case "img_url":
                                // Drops backslashes so escaped slashes in JSON URLs become plain
                                // /.
                                split6[1] = split6[1].Replace("\\", "");
                                line = line + "|" + split6[1];
                                break;
                            case "download_url":
                                split6[1] = split6[1].Replace("\\", "");
                                line = line + "|" + split6[1];
                                string[] urlParts = split6[1].Split('/');
                                // The last URL path segment is taken as the file name, e.g.
                                // .../files/pack.zip gives pack.zip.
                                filename = urlParts[urlParts.Length - 1];
                                if (installedMods != "")
                                {
                                    foreach (string installedFile in installedMods.Split('|'))
                                    {
                                        if (installedFile == filename)
                                        {
                                            found = true;
                                            // Removing the matched name together with its
                                            // separator keeps it out of the other-files list built
                                            // later.
                                            installedMods = installedMods.Replace(installedFile + "|", "");
                                            break;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                    if (found)
                    {
                        // name and filename are loop-local, so the queued call marks this entry
                        // and not a later one.
                        await Dispatcher.InvokeAsync(() => MarkCitizenInstalled(name, filename));
                    }
                    // Array.IndexOf locates this entry's slot in the arrays sized above.
                    fivem_citizen_list_filenames[Array.IndexOf(citizenEntries, entry)] = filename;
                    fivem_citizen_list[Array.IndexOf(citizenEntries, entry)] = line;
                }
            }
            catch (Exception ex)
            {
                error += ex.Message;
            }

            string modsData = await games.GetFiveMData("mods");
            // Uses the same boundary split as the citizen data, so the mods array holds one slot
            // per piece.
            string[] modEntries = modsData.Split(new string[] { "},{" }, StringSplitOptions.None);
            fivem_mods_list = new string[modEntries.Length];

            try
            {
                foreach (string entry in modEntries)
                {
                    string[] fields = entry.Replace("[", "").Replace("{", "").Replace("}", "").Replace("]", "").Replace("\r", "").Replace("\n", "").Split(',');
                    string line = "";
                    string name = "";
                    string filename = "";
                    string about = "";
                    string url = "";
                    bool installedMod = false;
                    foreach (string field in fields)
                    {
                        string[] split = field.Split(new string[] { "\":\"" }, StringSplitOptions.None);
                        split[0] = split[0].Replace("\"", "");
                        split[1] = split[1].Replace("\"", "");
                        switch (split[0])
                        {
                            case "id":
                                line = split[1];
                                break;
                            case "name":
                                line = line + "|" + split[1];
                                name = split[1];
                                break;
                            case "about":
                                line = line + "|" + split[1];
                                about = split[1];
                                break;
                            // Mods match the installed list by their filename field, whereas
                            // citizen entries use the tail of their download URL.
                            case "filename":
                                filename = split[1];
                                line = line + "|" + split[1];
                                if (installedMods != "")
                                {
                                    foreach (string installedFile in installedMods.Split('|'))
                                    {
                                        if (installedFile == split[1])
                                        {
                                            installedMod = true;
                                            installedMods = installedMods.Replace(installedFile + "|", "");
                                            break;
                                        }
                                    }
                                }
                                break;
                            case "download_url":
                                split[1] = split[1].Replace("\\", "");
                                line = line + "|" + split[1];
                                url = split[1];
                                break;
                        }
                    }
                    // Every parsed mod is added whether installed or not; installedMod only sets
                    // its state.
                    await Dispatcher.InvokeAsync(() => AddModItem(name, about, filename, url, installedMod));
                    fivem_mods_list[Array.IndexOf(modEntries, entry)] = line;
                }
            }
            catch (Exception ex)
            {
                error += ex.Message;
            }

            try
            {
                // Only names not consumed by the two catalogue loops remain here.
                if (installedMods != "")
                {
                    Dispatcher.Invoke(() => ShowOtherModsHeader());
                    foreach (string filename in installedMods.Split('|'))
                    {
                        // Skips blank pieces and citizen files, e.g. the list a|b| yields a, b and
                        // an empty string, and the empty string is skipped.
                        if (filename == "" || Array.Exists(fivem_citizen_list_filenames, f => f == filename))
                        {
                            continue;
                        }
                        await Dispatcher.InvokeAsync(() => AddOtherInstalledFile(filename));
                    }
                }
            }
            catch (Exception ex)
            {
                error += ex.Message;
            }

            // Runs ShowLoadResultAsync on the UI thread with the collected messages. Awaiting the
            // dispatcher operation yields its task, which is not awaited further here.
            await Dispatcher.InvokeAsync<Task>(() => ShowLoadResultAsync(error));
        }

        /// <summary>
        /// Pobiera rozmiar pliku z serwera PHP na podstawie ścieżki
        /// </summary>
        private static async Task<long> GetFileSize(string filePath)
        {
            using (HttpClient client = new HttpClient())
            {
                FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "path", filePath }
                });
                try
                {
                    // Sends the path as a form field and expects a plain-text reply.
                    HttpResponseMessage response = await client.PostAsync("https://app.gametuner.example/filesize.php", content);
                    response.EnsureSuccessStatusCode();
                    string result = await response.Content.ReadAsStringAsync();
                    // The reply SMALLFILE maps to 1, a number maps to itself and any other text to
                    // -1, e.g. a reply of 2048 gives 2048.
                    if (result == "SMALLFILE")
                    {
                        return 1L;
                    }
                    if (long.TryParse(result, out long size))
                    {
                        return size;
                    }
                    return -1L;
                }
                catch (Exception ex)
                {
                    // Network or status failures show a message box and return -1, the same value
                    // as an unparsable reply.
                    MessageBox.Show("Błąd pobierania rozmiaru pliku: " + ex.Message);
                    return -1L;
                }
            }
        }

        /// <summary>
        /// Funkcja wywoływana po kliknięciu na guzik instalacji mody
        /// </summary>
        private async void install_mod(string gid, string modid)
        {
            loading_anim.Visibility = Visibility.Visible;
            // The short delay yields to the dispatcher so the loading animation can render before
            // ModToGame is called.
            await Task.Delay(50);
            // Passes the game id, the installmod action, the mod id and the name shown in
            // Right_name.
            new optimizeGames().ModToGame(gid, "installmod", modid, Right_name.Text);
            loading_anim.Visibility = Visibility.Collapsed;
        }

        private async void CheckCustomFolder(object sender, RoutedEventArgs e)
        {
            string gameId = GAMEID.Text;
            // getcustom asks for a user-set folder, and the reply no means none is set.
            string folder = new optimizeGames().GetInstallFolder(gameId, "getcustom", "game", Right_name.Text);
            if (folder != "no")
            {
                // A set folder is displayed, and the remove and open buttons are shown. In the no
                // branch, OpenFolder keeps its current visibility.
                InstallFolder.Text = folder;
                CustomFolderRemove.Visibility = Visibility.Visible;
                CustomFolderSet.Visibility = Visibility.Collapsed;
                OpenFolder.Visibility = Visibility.Visible;
            }
            else
            {
                CustomFolderRemove.Visibility = Visibility.Collapsed;
                CustomFolderSet.Visibility = Visibility.Visible;
            }
        }
    }
}
