/*
 * Installs FiveM mods and Citizen builds, lists the FiveM Citizen builds that are available and
 * installed, and loads the CS2 config into an editor. PopulateFiveMButtonsAsync parses the Citizen
 * catalogue and fills _fivemCitizenList and _fivemCitizenFilenames in step.
 * DownloadAndInstallModAsync later reads those file names to delete other Citizen builds before it
 * installs one. LoadCs2CfgAsync uses _cs2ApplyingDocument, _cs2ReadyToSave, _lastCfgPath and
 * _cs2SaveGen to tell other code when the editor text is being replaced and whether it may be
 * saved.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using lanneren.Engine.Windows;

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV
    {
        /// <summary>
        /// Returns true when the file ends up in the mods folder, including when it was already
        /// there. Returns false for a bad URL, a missing mods folder or any exception, after
        /// showing a message.
        /// </summary>
        private async Task<bool> DownloadAndInstallModAsync(string url, string fileNameHint, bool replaceCitizen)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                OptimizeMessageWindow.ShowOnUi(IsPl() ? "Nieprawidłowy URL moda." : "Invalid URL for mod install.");
                return false;
            }

            // Created before the try so that the finally can close it; paths that close it early
            // are closed again there, inside an empty catch.
            InstallProgressWindow window = new InstallProgressWindow();
            window.ShowProgress(0, IsPl() ? "Przygotowanie..." : "Preparing...");
            try
            {
                var modsDir = await ResolveFivemModsFolderAsync().ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(modsDir))
                {
                    window.Close();
                    OptimizeMessageWindow.ShowOnUi(IsPl() ? "Nie znaleziono folderu mods FiveM." : "Could not find the FiveM mods folder.");
                    return false;
                }

                var fileName = string.Concat((string.IsNullOrWhiteSpace(fileNameHint)
                    ? Path.GetFileName(new Uri(url).AbsolutePath)
                    : fileNameHint).Split(Path.GetInvalidFileNameChars()));

                if (replaceCitizen)
                {
                    // Only names already loaded by PopulateFiveMButtonsAsync are removed. The file
                    // being installed is skipped, so the already-installed check below still
                    // applies to it.
                    foreach (var oldName in _fivemCitizenFilenames)
                    {
                        if (string.IsNullOrWhiteSpace(oldName) || oldName == fileName) continue;
                        string oldPath = Path.Combine(modsDir, oldName);
                        if (File.Exists(oldPath))
                        {
                            window.UpdateProgress(5, IsPl() ? "Usuwam poprzedni Citizen." : "Removing previous Citizen.");
                            File.Delete(oldPath);
                        }
                    }
                }

                var target = Path.Combine(modsDir, fileName);
                // An existing file counts as installed, and its content is not compared.
                if (File.Exists(target))
                {
                    window.UpdateProgress(100, IsPl() ? "Plik jest już zainstalowany" : "File is already installed");
                    await Task.Delay(350).ConfigureAwait(true);
                    window.Close();
                    return true;
                }

                window.UpdateProgress(20, IsPl() ? "Pobieram..." : "Downloading...");
                // ResponseHeadersRead lets the body be streamed to disk instead of buffered.
                // Progress stays at 20 for the whole download.
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(true);
                response.EnsureSuccessStatusCode();

                // Copying into a ".part" file means the final name only appears once the copy has
                // completed. If the copy throws, the target name is never created.
                await using (var src = await response.Content.ReadAsStreamAsync().ConfigureAwait(true))
                await using (var dst = File.Create(target + ".part"))
                {
                    await src.CopyToAsync(dst).ConfigureAwait(true);
                }
                File.Move(target + ".part", target, true);

                window.UpdateProgress(100, IsPl() ? "Zainstalowano" : "Installed");
                await Task.Delay(350).ConfigureAwait(true);
                return true;
            }
            catch (Exception)
            {
                // This also catches non-success HTTP statuses raised by EnsureSuccessStatusCode
                // and failed deletions of old Citizen files.
                OptimizeMessageWindow.ShowOnUi(IsPl() ? "Instalacja nie powiodła się." : "Install failed.");
                return false;
            }
            finally
            {
                try { window.Close(); } catch { }
            }
        }

        /// <summary>
        /// Finds the CS2 cfg folder, reads the config text and pushes it into the editor. Saving is
        /// enabled only when every step succeeds.
        /// </summary>
        private async Task LoadCs2CfgAsync(string name, string? knownPath)
        {
            // Saving is disabled and the path is cleared before any work, so nothing can save to a
            // previous path during the load. The generation is incremented atomically here and
            // again in the finally.
            _cs2ApplyingDocument = true;
            _cs2ReadyToSave = false;
            _lastCfgPath = "";
            Interlocked.Increment(ref _cs2SaveGen);
            try
            {
                var existing = knownPath ?? "";
                // "no", "Not found" and "nie znaleziono" are treated like an empty or non-existent
                // path, and a folder search then runs off the UI thread.
                if (string.IsNullOrWhiteSpace(existing) || existing == "no"
                    || existing.Equals("Not found", StringComparison.OrdinalIgnoreCase)
                    || existing.Equals("nie znaleziono", StringComparison.OrdinalIgnoreCase)
                    || !Directory.Exists(existing))
                {
                    existing = await Task.Run(() => FindCs2CfgFolder(name)).ConfigureAwait(true);
                }
                // Both a given path and a found path go through ResolveCs2CfgFolder.
                existing = ResolveCs2CfgFolder(existing);

                if (string.IsNullOrWhiteSpace(existing))
                {
                    if (CfgPath_CS2 is not null) CfgPath_CS2.Text = IsPl()
                        ? "Nie znaleziono folderu cfg CS2. Ustaw ścieżkę instalacji gry."
                        : "CS2 cfg folder not found. Set the game install path.";
                    SetVis(func_cs2_custom_config, true);
                    return;
                }

                // ReadCs2ConfigFile receives both file paths, but only Smooth_User_Config.cfg is
                // recorded as _lastCfgPath for saving.
                var cfgFile = Path.Combine(existing, "Smooth_User_Config.cfg");
                var autoexecFile = Path.Combine(existing, "autoexec.cfg");
                var configText = await Task.Run(() => ReadCs2ConfigFile(cfgFile, autoexecFile)).ConfigureAwait(true);
                configText = SanitizeCs2SmartQuotes(configText ?? "");

                if (CfgPath_CS2 is not null) CfgPath_CS2.Text = existing;
                SetVis(func_cs2_custom_config, true);

                // If the editor control is still null after waiting, the method returns with
                // saving left disabled.
                await WaitCs2EditorReadyAsync().ConfigureAwait(true);
                if (CS2_config_file_data is null)
                    return;

                CS2_config_file_data.Visibility = Visibility.Visible;
                var loaded = ApplyCs2EditorText(configText);

                // If the editor returns nothing but line breaks for non-empty text, the text is
                // applied once more after 80 ms. For example, source "fps_max 0" with loaded
                // "\r\n" triggers the retry.
                if (!string.IsNullOrWhiteSpace(configText) &&
                    string.IsNullOrWhiteSpace((loaded ?? "").Trim('\r', '\n')))
                {
                    await Task.Delay(80).ConfigureAwait(true);
                    loaded = ApplyCs2EditorText(configText);
                }

                _lastCfgPath = cfgFile;
                _cs2ReadyToSave = true;
            }
            catch (Exception ex)
            {
                SetVis(func_cs2_custom_config, true);
                if (CfgPath_CS2 is not null) CfgPath_CS2.Text = ex.Message;
            }
            finally
            {
                _cs2ApplyingDocument = false;
                Interlocked.Increment(ref _cs2SaveGen);
            }
        }

        private async Task PopulateFiveMButtonsAsync()
        {
            bool fivemInstalled = false;
            // A failed check is treated as FiveM not installed.
            try { fivemInstalled = await _games.CheckFolderFivemBool().ConfigureAwait(true); } catch { }

            SetVis(func_mods_loading, false);
            if (!fivemInstalled)
            {
                SetVis(func_game_not_installed, true);
                return;
            }

            SetVis(func_fivem_cache, true);
            SetVis(func_fivem_citizen, true);
            SetVis(func_fivem_mods, true);

            string citizenJson = "";
            string installedModsCsv = "";
            try
            {
                // If the second call throws, the Citizen data is kept and the installed list stays
                // empty.
                citizenJson = await _games.GetFiveMData("citizen").ConfigureAwait(true);
                installedModsCsv = await _games.GetFiveMData("mods").ConfigureAwait(true);
            }
            catch { }

            // Case-insensitive set: "a.rpf; B.rpf;;" gives {"a.rpf", "B.rpf"}.
            var installedModFileNames = new HashSet<string>(
                (installedModsCsv ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                StringComparer.OrdinalIgnoreCase);

            // Both lists and the combo box are filled in the same loop, after the placeholder.
            // Combo index i therefore matches list index i-1.
            _fivemCitizenList.Clear();
            _fivemCitizenFilenames.Clear();
            if (Choose_Citizen != null)
            {
                Choose_Citizen.ClearItems();
                Choose_Citizen.AddItem(IsPl() ? "Wybierz Citizen" : "Choose Citizen", null);
                Choose_Citizen.SetSelectedIndex(0, false);
            }
            if (Citizen_list_installed is not null) Citizen_list_installed.Children.Clear();
            if (Mod_list_fivem is not null) Mod_list_fivem.Children.Clear();
            if (Mod_list_fivem_unknown is not null) Mod_list_fivem_unknown.Children.Clear();
            SetVis(Unknown_text_fivem, false);

            // The JSON array is split by hand: records on "},{", fields on ",", and key from value
            // on "\":\"". Only quoted string values are read.
            foreach (var record in (citizenJson ?? "").Split("},{", StringSplitOptions.None))
            {
                var fields = record
                    .Replace("[", "")
                    .Replace("{", "")
                    .Replace("}", "")
                    .Replace("]", "")
                    .Replace("\r", "")
                    .Replace("\n", "");

                string id = "", name = "", about = "", img = "", download = "";
                foreach (var field in fields.Split(','))
                {
                    var keyValue = field.Split("\":\"", StringSplitOptions.None);
                    if (keyValue.Length < 2) continue;
                    var key = keyValue[0].Replace("\"", "");
                    var val = keyValue[1].Replace("\"", "");
                    switch (key)
                    {
                        case "id": id = val; break;
                        case "name": name = val; break;
                        case "about": about = val; break;
                        case "img_url": img = val.Replace("\\", ""); break;
                        case "download_url": download = val.Replace("\\", ""); break;
                    }
                }

                // Records without a name are left out of all lists.
                if (string.IsNullOrWhiteSpace(name)) continue;
                string modTargetName = "";
                if (!string.IsNullOrWhiteSpace(download))
                {
                    // If the URL cannot be parsed, the text after the last '/' is used as the file
                    // name.
                    try { modTargetName = Path.GetFileName(new Uri(download).AbsolutePath); }
                    catch { modTargetName = download.Split('/').LastOrDefault() ?? ""; }
                }
                _fivemCitizenList.Add($"{id}|{name}|{about}|{img}|{download}");
                _fivemCitizenFilenames.Add(modTargetName);
                Choose_Citizen?.AddItem(name, null);
                // Remove runs before the null check on Citizen_list_installed, so an installed
                // Citizen file is always taken out of the set. The set passed on therefore holds
                // only non-Citizen files.
                if (!string.IsNullOrWhiteSpace(modTargetName) && installedModFileNames.Remove(modTargetName)
                    && Citizen_list_installed is not null)
                {
                    SetVis(Fivem_citizen_currently_installed, true);
                    Citizen_list_installed.Children.Add(CreateCitizenInstalledRow(name, modTargetName));
                }
            }

            // Only the installed file names that matched no Citizen build are passed on.
            await LoadFiveMModsAsync(installedModFileNames).ConfigureAwait(true);
        }
    }
}
