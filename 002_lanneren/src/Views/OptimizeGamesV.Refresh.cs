/*
 * Refreshes the per-game panels of a WinUI games page: install folder and the startup options that
 * depend on it, NVIDIA LOD bias settings, Minecraft version tiles, the config update date, the
 * running process priority and the startup command preview. Slow lookups run inside Task.Run, and
 * results are applied to controls after the await because ConfigureAwait(true) resumes on the
 * captured context. Most failures are caught and dropped, so controls keep their cleared or
 * default state. The priority and startup command refreshes check their CancellationToken after
 * awaiting, and the startup command refresh also re-checks the selected game before showing a late
 * result.
 */
using CommunityToolkit.WinUI.Media;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Newtonsoft.Json.Linq;
using lanneren.Engine;
using lanneren.Engine.Windows;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV : UserControl
    {
        /// <summary>
        /// Finds the install folder for a just-installed game, shows it or a localized "not found"
        /// text, and shows the monitor and SteamVR options only when a real folder exists.
        /// </summary>
        private async Task RefreshPageAfterInstallAsync(string name, bool showMonitor, bool showSteamVr)
        {
            // The lambda below overwrites these locals, so the values read after the await are
            // whatever the background lookup produced.
            string installedName = name;
            string path = "";
            bool isEpic = false;
            // Path guessing is allowed only when the selected game's PathNeed is exactly "1" under
            // ordinal comparison.
            bool allowGuess = string.Equals(_selected?.PathNeed, "1", StringComparison.Ordinal);
            try
            {
                await Task.Run(() =>
                {
                    // The Epic lookup returns a tuple that replaces all three values, including
                    // the display name.
                    var enriched = _games.EnrichRegistryFromEpicWhenAvailable(name, installedName, path, isEpic);
                    installedName = enriched.installedName;
                    path = enriched.path;
                    isEpic = enriched.isEpic;

                    // "no" counts as no path, so an empty result or "no" falls back to
                    // FindGamePath.
                    if (string.IsNullOrWhiteSpace(path) || path == "no")
                        path = _games.FindGamePath(installedName, name, allowGuess);
                });
            }
            catch { }

            // If the lookup threw, installedName and path keep whatever was assigned before the
            // exception.
            if (InstalledName != null)
                InstalledName.Text = installedName;

            // A path counts only if it names an existing directory, so "SHELL|"-prefixed entries
            // are excluded even though they are non-empty.
            bool hasPath = !string.IsNullOrWhiteSpace(path)
                && path != "no"
                && !path.StartsWith("SHELL|", StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(path);

            if (InstallFolder != null)
            {
                InstallFolder.Text = hasPath ? path : (IsPl() ? "nie znaleziono" : "Not found");
                InstallFolder.Visibility = Visibility.Visible;
            }

            // An empty string is passed when no folder was found.
            ApplyInstallPathSourceHint(hasPath ? path : "", isEpic, false, name);

            SetVis(OpenFolder, hasPath);
            // The hint appears when monitor or SteamVR options were requested but cannot be shown
            // for lack of a folder.
            SetVis(StartupOptionsNeedsPathHint, (showMonitor || showSteamVr) && !hasPath);

            if (showMonitor && hasPath)
            {
                SetVis(Choose_Monitor_cont, true);
                LoadMonitorCombo(name);
            }
            else
            {
                SetVis(Choose_Monitor_cont, false);
            }

            if (showSteamVr && hasPath)
            {
                SetVis(Close_steamvr_afterstart_cont, true);
                if (SteamVR_close != null)
                {
                    // The flag stays raised only while IsOn is set from the stored value, and
                    // finally clears it even if the check throws; any stored value other than "0"
                    // turns the toggle on.
                    _suppressSteamVrSave = true;
                    try { SteamVR_close.IsOn = _startMonitor.CheckSteamVRStart(name) != "0"; }
                    finally { _suppressSteamVrSave = false; }
                }
            }
            else
            {
                SetVis(Close_steamvr_afterstart_cont, false);
            }

            await GetCustomPathAsync();

            if (_selected != null && HasGameFunc(_selected, "cs2"))
                await LoadCs2ConfigAsync(_selected.Name ?? "", InstallFolder?.Text);
        }

        // ── Settings load ─────────────────────────────────────────────────────

        private async Task LoadSettingsAsync(string id)
        {
            bool eligible = false;
            // An exception from the GPU check leaves eligible false, which hides the LOD bias
            // section.
            try { eligible = await Task.Run(NvidiaControlPanel.IsNvidiaGpu).ConfigureAwait(true); } catch { }

            SetVis(func_lodbias, eligible);
            // Returning here skips the combo and tile setup, so the LOD bias fields keep their
            // earlier values.
            if (!eligible || ChooseNPIversion == null) return;

            ApplyLodBiasLabels();
            await NvidiaNpiCatalog.PopulateComboAsync(
                ChooseNPIversion, NvidiaNpiCatalog.ReadSavedVersionString(),
                AppCurrent?.LodBias_NPI_Version ?? 0).ConfigureAwait(true);
            int savedMode = 1;
            bool savedEnabled = false;
            // A saved mode is selected without raising an event, and only if it is a valid combo
            // index; mode 7 in a 7-item combo is ignored.
            if (TryReadLodBiasGameState(id, out savedEnabled, out savedMode, out _)
                && ChooseLODBIAS != null && savedMode >= 0 && savedMode < ChooseLODBIAS.ItemCount)
                ChooseLODBIAS.SetSelectedIndex(savedMode, false);
            _lodBiasEnabled = savedEnabled;
            // -1 means no mode is applied; an enabled mode is clamped to 0..6, so a saved 9
            // becomes 6.
            _lodBiasAppliedMode = savedEnabled ? Math.Clamp(savedMode, 0, 6) : -1;
            PopulateLodBiasModeTiles(savedMode);
            if (LodBiasSavedHint != null) LodBiasSavedHint.Visibility = Visibility.Collapsed;
            UpdateLodBiasActions();
        }

        private async Task RefreshMinecraftVersionsFromDbAsync()
        {
            ApplyMinecraftLabels();

            // The version list is cached on the app object, so the API is called only when the
            // cache is empty.
            string jsonVersions = AppCurrent?.listofapivermc ?? "";

            if (string.IsNullOrWhiteSpace(jsonVersions))
            {
                // An "error" result is not cached, so the next refresh tries the API again.
                try { jsonVersions = await new Minecraft().Get_Minecraft_Api_VersionsAsync().ConfigureAwait(true); } catch { }

                if (AppCurrent != null && !string.IsNullOrWhiteSpace(jsonVersions) && jsonVersions != "error")
                    AppCurrent.listofapivermc = jsonVersions;
            }

            // The list is cleared first, so a failed fetch leaves no version tiles.
            _mcVersions.Clear();
            if (!string.IsNullOrWhiteSpace(jsonVersions) && jsonVersions != "error")
            {
                // Entries may be separated by pipes or line breaks; "1.20.4|1.20.1\n1.19" yields
                // three versions, and "error" or "notfound" entries are skipped.
                foreach (var line in lanneren.Engine.Minecraft.NormalizeApiText(jsonVersions).Split(new[] { '|', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (line.Equals("error", StringComparison.OrdinalIgnoreCase) || line.Equals("notfound", StringComparison.OrdinalIgnoreCase)) continue;
                    _mcVersions.Add(line);
                }
            }
            PopulateMinecraftVersionTiles();
        }

        private async Task RefreshOptimizeUpdateDateAsync(string? id)
        {
            if (OptimizeUpdateDate == null || string.IsNullOrWhiteSpace(id)) return;
            try
            {
                // The date lookup runs off the UI thread; when the formatted date is empty the
                // label is cleared rather than left with only a prefix.
                string raw = await Task.Run(() => _games.GetOptimizeUpdateDate(id)).ConfigureAwait(true);
                string date = FormatOptimizeUpdateDateDisplay(raw);
                bool pl = AppCurrent?.language == "pl-PL";
                OptimizeUpdateDate.Text = string.IsNullOrWhiteSpace(date) ? "" : (pl ? "Ostatnia aktualizacja configów: " : "Last config update: ") + date;
            }
            catch { }
        }

        private async Task RefreshCurrentPriorityAsync(CancellationToken token)
        {
            string exe = _selected?.Exe ?? "";
            if (string.IsNullOrWhiteSpace(exe)) return;
            string result = "";
            // Cancellation or any other failure returns without touching the priority controls.
            try { result = await Task.Run(() => { var prio = CsRelaunch.GetProcessPriority(exe); return prio ?? ""; }, token).ConfigureAwait(true); }
            catch (OperationCanceledException) { return; }
            catch { return; }
            // The token is checked again because cancellation may arrive after the read finishes.
            if (token.IsCancellationRequested) return;
            // An empty result shows "...". Priority text containing "High" selects index 2, text
            // containing "Above" selects 1, and anything else selects 0.
            if (CurrentPr != null) CurrentPr.Text = string.IsNullOrWhiteSpace(result) ? "..." : result;
            // Set without raising SelectionChanged, so showing the read priority never writes it back.
            if (ChoosePriority != null) ChoosePriority.SetSelectedIndex(result.Contains("High", StringComparison.OrdinalIgnoreCase) ? 2 : result.Contains("Above", StringComparison.OrdinalIgnoreCase) ? 1 : 0, raise: false);
        }

        private async Task RefreshStartupCommandsPreviewAsync(string gameId, CancellationToken token)
        {
            if (startup_commadns_input_text == null || string.IsNullOrWhiteSpace(gameId)) return;
            // The preview is cleared and hidden before the await, so a previous game's commands
            // are not shown while loading.
            startup_commadns_input_text.Text = "";
            startup_commadns_input_text.Visibility = Visibility.Collapsed;
            if (StartupCommandsCodeBox != null) StartupCommandsCodeBox.Visibility = Visibility.Collapsed;
            string value = "";
            // The token is not passed to this call; it is only checked after the await.
            try { value = await _games.GetStartupCommandsStringAsync(gameId); } catch (OperationCanceledException) { return; } catch { return; }
            if (token.IsCancellationRequested) return;
            // The result is dropped if another game was selected meanwhile, comparing ids
            // case-insensitively.
            if (_selected == null || !string.Equals(_selected.Id, gameId, StringComparison.OrdinalIgnoreCase)) return;
            startup_commadns_input_text.Text = value ?? "";
            bool has = !string.IsNullOrWhiteSpace(value);
            startup_commadns_input_text.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            if (StartupCommandsCodeBox != null) StartupCommandsCodeBox.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Turns LOD bias off for the selected game, and only when that succeeds records the
        /// disabled state together with the chosen mode and NPI index.
        /// </summary>
        private async void SaveLodBiasAsync()
        {
            if (_selected == null) return;
            // The stored mode index is used when the combo is missing or has no selection (-1).
            int modeIndex = ChooseLODBIAS?.SelectedIndex ?? _lodBiasModeIndex;
            if (modeIndex < 0) modeIndex = _lodBiasModeIndex;
            int npiIndex = ChooseNPIversion?.SelectedIndex ?? 0;
            string npiVersionString = NvidiaNpiCatalog.GetSelectedVersion(ChooseNPIversion);
            bool ok = await _games.ChangeLODBIAS("nVidia","off",_selected.Exe ?? "",_selected.Id ?? "",modeIndex,null,npiIndex,npiVersionString).ConfigureAwait(true);
            // On failure nothing is saved and the enabled and applied fields stay unchanged.
            if (!ok) return;
            SaveLodBiasGameState(_selected.Id ?? "", false, modeIndex, npiIndex);
            _lodBiasEnabled = false;
            // -1 is the same "no applied mode" marker that LoadSettingsAsync uses.
            _lodBiasAppliedMode = -1;
            UpdateLodBiasActions();
            if (LodBiasSavedHint != null) LodBiasSavedHint.Visibility = Visibility.Collapsed;
        }
    }
}
