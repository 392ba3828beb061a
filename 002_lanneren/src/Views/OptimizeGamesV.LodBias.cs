/*
 * Drives the install-folder panel, the backup switch, the LOD bias mode picker and the hero banner
 * for the game selected on the optimize-games page. Install state is shown twice: first from
 * stored settings on the calling thread, then again after a background resolve posts its result
 * back through the dispatcher queue. The LOD bias section loads a game's state from its config
 * entry or, failing that, from registry values, and keeps it in the shared _lodBias fields. It
 * then rebuilds seven mode tiles whose selection drives the texture preview, the FPS bars, the
 * hint text and the apply button. Tile taps change only the selected mode, and
 * UpdateLodBiasActions compares it with the applied mode to decide what the button offers.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.AI.MachineLearning;
using Windows.Devices.Lights;
using Windows.UI;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Services;
using lanneren.Properties.Langs;
using H.NotifyIcon.Core;
using Windows.Foundation;

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV : UserControl
    {
        // Resolves install path and fills reputation hint next to folder field (leftpanel only).
        private async Task LoadInstallStateAsync(string name, bool showMonitor, bool showSteamVr)
        {
            // Returns early when there is no left panel, so neither the folder hint nor the
            // monitor and SteamVR paths are filled for that call.
            var panel = LeftPanelC.GetLeftPanel();
            if (panel == null)
                return;

            var gameList = AppCurrent?.AppSettings?.games;
            // Matches the game by display name, ignoring case, and takes the first match if names
            // repeat. With no match gm is null, and the name itself serves as the game id.
            var gm = gameList?.FirstOrDefault(g =>
                string.Equals(g?.name, name, StringComparison.OrdinalIgnoreCase));
            string gameId = !string.IsNullOrWhiteSpace(gm?.gameid) ? gm.gameid : name;

            // LANNEREN always maps to its default install path. Any other game with no stored
            // path gets the sentinel "no", which ApplyInstallPathSourceHint reports as not found.
            string resolved = name == "LANNEREN"
                ? DefaultPaths.LanneRenInstallPath
                : (gm?.pathinstall ?? "no");

            // Compares the normalized stored path with the resolved one for this game id to decide
            // whether the folder counts as user-chosen.
            bool userCustom = ResolvedPathHelper.IsUserCustomPath(
                AppCurrent,
                gameId,
                ResolvedPathHelper.NormalizePath(gm?.pathinstall),
                resolved);

            bool isEpic = string.Equals(gm?.provider, "Epic Games", StringComparison.OrdinalIgnoreCase);

            // First pass: shows the stored path at once, so the panel is not empty while the
            // background resolve runs.
            panel.ApplyFolderHint(resolved, isEpic, userCustom);
            // The source hint is written only when the panel has a folderReputationHint block, the
            // same gate the background pass uses.
            if (panel.FindName("folderReputationHint") is TextBlock fromCache)
                ApplyInstallPathSourceHint(resolved, isEpic, userCustom, gm?.name ?? name);

            // Second pass: the resolve runs off the UI thread, and the last argument labels the
            // work item. The await covers only the resolve and the enqueue, so the queued UI
            // update may finish after this method returns.
            await ThreadHelper.RunOnBackgroundAsync(() =>
            {
                string path = InstallPathHelper.ResolveForUi(
                    AppCurrent,
                    name,
                    gm,
                    out bool resolvedIsEpic,
                    out bool resolvedCustom);

                // Back on the UI thread through the dispatcher queue, the left panel is looked up
                // again rather than reusing the earlier reference.
                _ = DispatcherQueue.TryEnqueue(async () =>
                {
                    var p = LeftPanelC.GetLeftPanel();
                    p?.ApplyFolderHint(path, resolvedIsEpic, resolvedCustom);
                    if (p?.FindName("folderReputationHint") is TextBlock hint)
                    {
                        ApplyInstallPathSourceHint(path, resolvedIsEpic, resolvedCustom, gm?.name ?? name);
                        try
                        {
                            // Reputation lookup failures are logged with the game name instead of
                            // escaping the queued callback.
                            await InstallPathHelper.UpdateFolderReputationAsync(hint, path);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"OptimizeGamesV folder reputation error -> {name}: {ex.Message}");
                        }
                    }
                });
            }, $"ResolveFolderPath:{name}");

            // The monitor catalog is read once and applied to whichever of the two path blocks is
            // requested and present.
            if (showMonitor || showSteamVr)
            {
                var catalog = DefaultPaths.GlobalMonitorCatalog.Get();

                if (showMonitor && LeftPanelC.GetMonitorPath() is TextBlock monBlock)
                    catalog.ApplyToTextBlock(monBlock);

                if (showSteamVr && LeftPanelC.GetSteamVrPath() is TextBlock steamBlock)
                    catalog.ApplyToTextBlock(steamBlock);
            }
        }

        /// <summary>Skąd wzięła się ścieżka: Epic, własna, Steam, GOG, system / nie znaleziono.</summary>
        private void ApplyInstallPathSourceHint(string path, bool isEpic, bool isCustom, string gameName)
        {
            // The hint block is optional in the layout, and without it the method does nothing.
            if (InstallPathSourceHint == null)
                return;

            // Treats empty input, the "no" sentinel from LoadInstallStateAsync and both localized
            // not-found texts as a missing install.
            if (string.IsNullOrWhiteSpace(path) || path == "no" ||
                string.Equals(path, "nie znaleziono", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(path, "Not found", StringComparison.OrdinalIgnoreCase))
            {
                InstallPathSourceHint.Text = IsPl()
                    ? "źródło: nie znaleziono"
                    : "source: not found";
                InstallPathSourceHint.Visibility = Visibility.Visible;
                return;
            }

            // Checks run in priority order, so a user-chosen path is labeled custom even inside a
            // Steam or Epic folder. The Epic test also matches on path text when isEpic is false.
            // Example: C:\Games\steamapps\common\X with isCustom and isEpic false has no "Epic
            // Games" in it but contains steamapps, so it is labeled Steam.
            string label;
            if (isCustom)
                label = IsPl() ? "źródło: własna" : "source: custom";
            else if (isEpic || path.Contains("Epic Games", StringComparison.OrdinalIgnoreCase))
                label = IsPl() ? "źródło: Epic" : "source: Epic";
            else if (path.Contains("steamapps", StringComparison.OrdinalIgnoreCase) ||
                     SteamAppIdInstallProbe.IsSteamAppIdPath(path, gameName))
                label = IsPl() ? "źródło: Steam" : "source: Steam";
            else if (path.Contains("GOG Galaxy", StringComparison.OrdinalIgnoreCase) ||
                     path.Contains("\\GOG Games", StringComparison.OrdinalIgnoreCase))
                label = IsPl() ? "źródło: GOG" : "source: GOG";
            else
                label = IsPl() ? "źródło: system" : "source: system";

            InstallPathSourceHint.Text = label;
            InstallPathSourceHint.Visibility = Visibility.Visible;
        }

        private async Task GetCustomPathAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            // Only when the flag equals 3 is command collection in the queue processor paused
            // while the picker is open, and the method then waits on the completion source.
            bool pausedCollecting = false;
            if (AppCurrent.ppVirtualNumber347thVersion == 3)
            {
                pausedCollecting = true;
                QueueProcessorService.PauseCollectingCommands();
                tcs = new TaskCompletionSource<bool>();
            }

            await ThreadHelper.RunOnUIAsync(async () =>
            {

                // An empty or null result, as from a cancelled picker, leaves the stored path and
                // the folder field untouched.
                var path = await FolderPickerHelper.PickFolderAsync();

                if (!string.IsNullOrEmpty(path))
                {
                    // The path is Unicode-normalized and doubled quote pairs are collapsed to one.
                    // It is then stored under the id read from the left panel and shown in the
                    // folder field.
                    AppCurrent.AddOrUpdateGamePath(LeftPanelC.GetNotifyIdValue(), path.Normalize().Replace("\"\"", "\""));

                    LeftPanelC.SetFolderPathValue(path.Normalize().Replace("\"\"", "\""));
                }
                // Collection resumes whether or not a folder was picked. The completion source is
                // set first so that the outer await can continue.
                if (pausedCollecting)
                {
                    tcs.TrySetResult(true);
                    QueueProcessorService.ResumeCollectingCommands();
                }
            });

            // Without the pause, the method returns as soon as RunOnUIAsync returns.
            if (pausedCollecting)
                await tcs.Task;
        }

        private async Task CheckIfBackupAsync(string id)
        {
            // The switch is found by name and may be absent, so every later step checks it for
            // null.
            var toggleSwitch = this.FindName("backupSwitch2") as ToggleSwitch;
            bool toggleState = false;

            // Reads the switch on the UI thread into a local that the later steps share.
            await ThreadHelper.RunOnUIAsync(async () =>
            {
                if (toggleSwitch != null && toggleSwitch.IsOn)
                    toggleState = true;
            });

            var completionSource = new TaskCompletionSource<bool>();

            await ThreadHelper.RunOnBackgroundAsync(() =>
            {
                // Looks up the game by exact id. Only isgamebackup true forces the state on; a
                // false or missing entry keeps the state read from the switch.
                var lg = AppCurrent?.AppSettings?.games?.FirstOrDefault(g => g?.gameid == id);
                if (lg != null && lg.isgamebackup == true)
                {
                    // Also sets the app-wide backup flag for this game. Nothing in this method
                    // clears it when the game has no backup.
                    AppCurrent.IsBackupForTheseGame = true;
                    toggleState = true;
                    _ = DispatcherQueue.TryEnqueue(() =>
                    {
                        if (toggleSwitch != null) toggleSwitch.IsOn = true;
                    });
                }

                // Set on every path through the lambda, including when no game matches, so the
                // await below does not hang.
                completionSource.TrySetResult(true);
            });

            await completionSource.Task;

            // As the last step, the switch is set to the state captured at the start, or on when
            // the game has a stored backup. This runs after the background step has queued its own
            // update.
            await ThreadHelper.RunOnUIAsync(async () =>
            {
                if (toggleSwitch != null)
                    toggleSwitch.IsOn = toggleState;
            });

            // The page's backup buttons and status chip follow the game's backups.
            await LoadBackupInfoNewAsync(id);
        }

        private async Task LoadLodBiasAsync(string id)
        {
            // Track which game this panel was loaded for — prevents selection clicks on
            // stale items from writing to the wrong game
            _loadedLodBiasGameId = id;

            // Defaults when nothing is found: off, mode 1 and the app-wide NPI version.
            bool enabled = false;
            int modeIndex = 1;
            int npiIndex = AppCurrent?.LodBias_NPI_Version ?? 0;

            bool loadedFromDisk = false;

            // The per-game config entry takes precedence over the registry. loadedFromDisk is true
            // when any of the three fields was saved: enabled, or a non-null mode or NPI index. An
            // entry with all three unset falls through to the registry.
            if (AppCurrent?.Setting?.GameChooseSetting != null)
            {
                var gamesConfig = AppCurrent.Setting.GameChooseSetting.FirstOrDefault(x => x?.GameID == id);
                if (gamesConfig != null)
                {
                    enabled = gamesConfig.LodBiasEnabled;
                    modeIndex = gamesConfig.LodBiasMode ?? modeIndex;
                    npiIndex = gamesConfig.LodBiasNpiIndex ?? npiIndex;
                    loadedFromDisk = enabled || gamesConfig.LodBiasMode != null || gamesConfig.LodBiasNpiIndex != null;
                    LogRepository.Append("LodBiasDebug",
                        $"LOAD Game='{id}' from-config Enabled={gamesConfig.LodBiasEnabled} Mode={gamesConfig.LodBiasMode} Npi={gamesConfig.LodBiasNpiIndex} loadedFromDisk={loadedFromDisk}");
                }
            }

            if (!loadedFromDisk)
            {
                await ThreadHelper.RunOnBackgroundAsync(() =>
                {
                    // Walks the registry locations resolved for this id, in order, and stops at
                    // the first that holds a positive value. If Disable ShaderLOD cannot be read,
                    // Disable LOD under the same key is tried instead; any other unreadable value
                    // is skipped.
                    foreach (var reg in LodBiasRegistryLocator.Resolve(id, RegistrySearchListProvider.LoadEffectiveList()))
                    {
                        if (!RegistryHelper.TryReadInt32(reg.Root, reg.SubKey, reg.ValueName, out int val))
                        {
                            if (reg.ValueName.Equals("Disable ShaderLOD", StringComparison.OrdinalIgnoreCase)
                                && RegistryHelper.TryReadInt32(reg.Root, reg.SubKey, "Disable LOD", out int disableLod))
                                val = disableLod;
                            else
                                continue;
                        }
                        // Zero or negative values count as off, and the search continues.
                        if (val <= 0)
                            continue;

                        enabled = true;
                        // A mapped result above 6 falls outside the tile range. int.MaxValue marks
                        // it for the command-mapping lookup below instead of clamping it to 6
                        // here.
                        int mapped = LodBiasRegistryMapping.MapFromLodBias(val);
                        modeIndex = mapped > 6 ? int.MaxValue : mapped;
                        break;
                    }
                    return Task.CompletedTask;
                }, "LoadLodBias");
            }
            else
            {
                LogRepository.Append("LodBiasDebug",
                    $"LOAD Game='{id}' from gameconfig.json SKIPPED registry read because loadedFromDisk=True");
            }

            // These writes run after the background step, so the fields hold the registry result
            // when one was found.
            _lodBiasEnabled = enabled;
            // Example: a registry value that maps to 9 becomes int.MaxValue, then the mode
            // LodBiasCommandMapping gives for this game, or 1 when it has none.
            if (modeIndex == int.MaxValue)
                modeIndex = LodBiasCommandMapping.TryResolveMode(id, out int cmdMode) ? cmdMode : 1;

            // The loaded mode also counts as the applied mode, so the apply button starts with no
            // pending change once enabled.
            _lodBiasModeIndex = Math.Clamp(modeIndex, 0, 6);
            _lodBiasAppliedMode = _lodBiasModeIndex;

            // Tiles and hints are rebuilt on the UI thread after this method has set the fields.
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                // Guard: if the user switched to a different game before this loaded,
                // don't overwrite the newly loaded game's mode.
                if (_loadedLodBiasGameId != null && _loadedLodBiasGameId != id)
                    return;
                // UpdateLodBiasActions runs last and writes the same status hint block. When that
                // block exists, its text replaces the one set by UpdateLodBiasStatusHint.
                PopulateLodBiasModeTiles(_lodBiasModeIndex);
                UpdateLodBiasStatusHint(_lodBiasEnabled, _lodBiasModeIndex);
                UpdateLodBiasActions();
            });
        }

        private void ApplyLodBiasLabels()
        {
            // Each label is optional, and missing ones are skipped.
            if (LodBiasPreviewNearLabel != null)
                LodBiasPreviewNearLabel.Text = lang.LodBias_preview_near;
            if (LodBiasPreviewFarLabel != null)
                LodBiasPreviewFarLabel.Text = lang.LodBias_preview_far;
            if (LodBiasNpiLabel != null)
                LodBiasNpiLabel.Text = lang.LodBias_npi_label + ":";
        }

        private void PopulateLodBiasModeTiles(int selectedIndex)
        {
            if (LodBiasModeTiles == null)
                return;

            // Dropping the old selected-tile reference keeps SelectLodBiasModeTile from restyling
            // a tile that has just been removed.
            LodBiasModeTiles.Children.Clear();
            _selectedLodBiasTile = null;

            selectedIndex = Math.Clamp(selectedIndex, 0, 6);
            _lodBiasModeIndex = selectedIndex;

            // Builds exactly seven tiles, for modes 0 through 6. The matching tile is selected
            // without a preview refresh, and the four preview parts are refreshed once after the
            // loop.
            for (int i = 0; i < 7; i++)
            {
                var tile = CreateLodBiasModeTile(i);
                LodBiasModeTiles.Children.Add(tile);
                if (i == selectedIndex)
                    SelectLodBiasModeTile(tile, i, refreshPreview: false);
            }

            // The apply button and the dots are not updated here; LoadLodBiasAsync calls
            // UpdateLodBiasActions right after.
            UpdateLodBiasPreview(selectedIndex);
            UpdateLodBiasFpsBars(selectedIndex);
            UpdateLodBiasModeHintText(selectedIndex);
            UpdateLodBiasAboveRecommendedWarning(selectedIndex);
        }

        private void UpdateLodBiasAboveRecommendedWarning(int modeIndex)
        {
            if (LodBiasAboveRecommendedWarning == null)
                return;

            // Modes 2 to 6 show the warning, while 0 and 1 hide it.
            LodBiasAboveRecommendedWarning.Visibility = modeIndex > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static Brush SwBrush(string key, Color fallback)
        {
            // Uses the application resource only when it exists and is a brush. Otherwise, or when
            // there is no current application, it returns a new solid brush of the fallback color.
            if (Microsoft.UI.Xaml.Application.Current?.Resources.TryGetValue(key, out var res) == true
                && res is Brush b)
                return b;
            return new SolidColorBrush(fallback);
        }

        private Border CreateLodBiasModeTile(int modeIndex)
        {
            // Tag carries the mode index, which UpdateLodBiasActions reads back to match tiles
            // with the applied mode.
            var tile = new Border
            {
                MinHeight = 30,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Background = SwBrush("SwCardHiBrush", Color.FromArgb(255, 22, 22, 22)),
                BorderBrush = SwBrush("SwCtlLineBrush", Color.FromArgb(255, 42, 42, 42)),
                Padding = new Thickness(10, 5, 10, 5),
                Tag = modeIndex
            };

            // The dot marks the applied mode, not the selected one, and shows only while LOD bias
            // is enabled.
            var dot = new Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = SwBrush("SwAccBrush", Color.FromArgb(255, 47, 234, 21)),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = _lodBiasEnabled && _lodBiasAppliedMode == modeIndex
                    ? Visibility.Visible
                    : Visibility.Collapsed
            };

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            // The dot must stay the row's first child: UpdateLodBiasActions looks for it at index
            // 0 and skips tiles of any other shape.
            row.Children.Add(dot);
            row.Children.Add(new TextBlock
            {
                Text = GetLodBiasModeName(modeIndex),
                Foreground = SwBrush("SwFgBrush", Color.FromArgb(255, 216, 216, 222)),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            tile.Child = row;
            // A tap selects the tile and refreshes the preview parts and the button; it does not
            // apply the mode.
            tile.Tapped += (_, _) =>
            {
                SelectLodBiasModeTile(tile, modeIndex, refreshPreview: true);
            };
            UiCursor.Hand(tile);

            return tile;
        }

        private void SelectLodBiasModeTile(Border tile, int modeIndex, bool refreshPreview)
        {
            // Only one tile is highlighted at a time, so the previous one is reset first.
            if (_selectedLodBiasTile != null)
                ApplyLodBiasTileSelection(_selectedLodBiasTile, false);

            _selectedLodBiasTile = tile;
            _lodBiasModeIndex = Math.Clamp(modeIndex, 0, 6);
            ApplyLodBiasTileSelection(tile, true);

            // ChooseLODBIAS is moved to the same index only when it has an item at that index.
            if (ChooseLODBIAS != null && _lodBiasModeIndex < ChooseLODBIAS.ItemCount)
                ChooseLODBIAS.SetSelectedIndex(_lodBiasModeIndex, false);

            // False only from PopulateLodBiasModeTiles, which refreshes these parts itself after
            // building every tile.
            if (refreshPreview)
            {
                UpdateLodBiasPreview(_lodBiasModeIndex);
                UpdateLodBiasFpsBars(_lodBiasModeIndex);
                UpdateLodBiasModeHintText(_lodBiasModeIndex);
                UpdateLodBiasAboveRecommendedWarning(_lodBiasModeIndex);
                UpdateLodBiasActions();
            }
        }

        /// <summary>
        /// Prefers a non-empty localized string for the key. Otherwise it picks the Polish or
        /// English literal by the current UI culture.
        /// </summary>
        private static string LbL(string key, string pl, string en) =>
            LangExtension.Get(key, "") is { Length: > 0 } s ? s :
            (IsPlStatic() ? pl : en);

        private static bool IsPlStatic() =>
            System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pl";

        private void UpdateLodBiasActions()
        {
            // hasPending is true while LOD bias is off, or when it is on and the selection differs
            // from the applied mode. Example: enabled, applied 2 and selected 4 give true, so the
            // button reads Apply with mode 4's name, takes the accent style, and the hint turns
            // orange. Selecting 2 again gives false: a disabled On ✓ button and an accent-colored
            // hint.
            int modeIndex = Math.Clamp(_lodBiasModeIndex, 0, 6);
            string modeName = GetLodBiasModeName(modeIndex);
            bool hasPending = !_lodBiasEnabled || _lodBiasAppliedMode != modeIndex;

            if (LodBiasModeTiles != null)
            {
                foreach (UIElement child in LodBiasModeTiles.Children)
                {
                    // Children not built by CreateLodBiasModeTile are skipped.
                    if (child is not Border border
                        || border.Tag is not int tileMode
                        || border.Child is not StackPanel sp
                        || sp.Children.Count == 0
                        || sp.Children[0] is not Ellipse dot)
                    {
                        continue;
                    }

                    dot.Visibility = _lodBiasEnabled && _lodBiasAppliedMode == tileMode
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }

            if (LodBiasApplyBtn != null)
            {
                LodBiasApplyBtn.Content = !_lodBiasEnabled
                    ? string.Format(LbL("lodbias_btn_enable", "Włącz: {0}", "Turn on: {0}"), modeName)
                    : hasPending
                        ? string.Format(LbL("lodbias_btn_apply", "Zastosuj: {0}", "Apply: {0}"), modeName)
                        : LbL("lodbias_btn_active", "Włączony ✓", "On ✓");
                // The button can be clicked only when there is a pending change.
                LodBiasApplyBtn.IsEnabled = hasPending;

                // Switches between the accent and secondary styles by key. A missing or non-Style
                // resource leaves the current style in place.
                if (Microsoft.UI.Xaml.Application.Current?.Resources.TryGetValue(hasPending ? "SwAccentButton" : "SwBtn2", out var style) == true
                    && style is Style stl)
                    LodBiasApplyBtn.Style = stl;

                // The pending state clears the local foreground so the style's color shows, while
                // the idle state forces white.
                if (hasPending)
                    LodBiasApplyBtn.ClearValue(Microsoft.UI.Xaml.Controls.Control.ForegroundProperty);
                else
                    LodBiasApplyBtn.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
            }

            // The off button is visible only while LOD bias is enabled.
            if (LodBiasOffBtn != null)
                LodBiasOffBtn.Visibility = _lodBiasEnabled ? Visibility.Visible : Visibility.Collapsed;

            if (LodBiasStatusHint != null)
            {
                // Three texts: off names the selected mode; pending names the applied mode and
                // then the selected one; active names the selected mode, which equals the applied
                // one.
                if (!_lodBiasEnabled)
                {
                    LodBiasStatusHint.Text = string.Format(LbL("lodbias_state_off", "Teraz: wyłączony. Wybierz tryb i kliknij „Włącz: {0}”.", "Now: off. Pick a mode and click \"Turn on: {0}\"."), modeName);
                    LodBiasStatusHint.Foreground = SwBrush("SwMutedBrush", Color.FromArgb(255, 136, 136, 136));
                }
                else if (hasPending)
                {
                    LodBiasStatusHint.Text = string.Format(LbL("lodbias_state_pending", "Teraz włączony: {0}. Wybrany tryb {1} nie jest jeszcze zastosowany - kliknij „Zastosuj”.", "Now on: {0}. The picked mode {1} is not applied yet - click \"Apply\"."),
                        GetLodBiasModeName(_lodBiasAppliedMode),
                        modeName);
                    LodBiasStatusHint.Foreground = new SolidColorBrush(Color.FromArgb(255, 242, 169, 59));
                }
                else
                {
                    LodBiasStatusHint.Text = string.Format(LbL("lodbias_state_on", "Teraz włączony: {0}. Zmiana działa po ponownym uruchomieniu gry.", "Now on: {0}. The change works after you restart the game."), modeName);
                    LodBiasStatusHint.Foreground = SwBrush("SwAccBrush", Color.FromArgb(255, 47, 234, 21));
                }
            }
        }

        private static void ApplyLodBiasTileSelection(Border tile, bool selected)
        {
            // Only the border brush and background differ between states. The thickness stays 1 in
            // both, so the tile does not shift.
            if (selected)
            {
                tile.BorderBrush = SwBrush("SwAccBrush", Color.FromArgb(255, 47, 234, 21));
                tile.BorderThickness = new Thickness(1);
                tile.Background = SwBrush("SwAccSoftBrush", Color.FromArgb(255, 26, 46, 26));
            }
            else
            {
                tile.BorderBrush = SwBrush("SwCtlLineBrush", Color.FromArgb(255, 42, 42, 42));
                tile.BorderThickness = new Thickness(1);
                tile.Background = SwBrush("SwCardHiBrush", Color.FromArgb(255, 22, 22, 22));
            }
        }

        private void UpdateLodBiasPreview(int modeIndex)
        {
            // Both previews are rebuilt from scratch on each call, at 76 by 44.
            if (LodBiasPreviewNearHost != null)
            {
                LodBiasPreviewNearHost.Children.Clear();
                LodBiasPreviewNearHost.Children.Add(BuildTexturePreview(true, modeIndex, width: 76, height: 44));
            }

            if (LodBiasPreviewFarHost != null)
            {
                LodBiasPreviewFarHost.Children.Clear();
                LodBiasPreviewFarHost.Children.Add(BuildTexturePreview(false, modeIndex, width: 76, height: 44));
            }
        }

        private UIElement BuildTexturePreview(bool isNear, int modeIndex, double width, double height)
        {
            int cols, rows;
            double haze, mute;

            // The near preview is fixed at full detail whatever the mode; only the far one follows
            // the mode.
            if (isNear)
            {
                cols = 12;
                rows = 7;
                haze = 0;
                mute = 0;
            }
            else
            {
                (cols, rows, haze, mute) = MapLodBiasTextureQuality(modeIndex);
            }

            var root = new Grid { Width = width, Height = height };
            var grid = new Grid();
            // Star-sized rows and columns split the fixed size evenly, so fewer cells mean larger
            // blocks.
            for (int c = 0; c < cols; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int r = 0; r < rows; r++)
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    var cell = new Border
                    {
                        Background = new SolidColorBrush(SampleTextureColor(c, r, cols, rows, mute))
                    };
                    Grid.SetRow(cell, r);
                    Grid.SetColumn(cell, c);
                    grid.Children.Add(cell);
                }
            }

            root.Children.Add(grid);

            // Haze adds a gray-blue layer with alpha haze times 180, and a white layer at 35%
            // opacity when haze exceeds 0.35. Example: mode 3 has haze 0.42, which gives alpha 75
            // and a second layer with alpha (0.42 - 0.2) * 120 = 26. Mode 2, at 0.32, gets only
            // the first layer, with alpha 57.
            if (haze > 0.01)
            {
                root.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb((byte)(haze * 180), 200, 208, 216))
                });
                if (haze > 0.35)
                {
                    root.Children.Add(new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb((byte)((haze - 0.2) * 120), 255, 255, 255)),
                        Opacity = 0.35
                    });
                }
            }

            return root;
        }

        private static Color SampleTextureColor(int col, int row, int cols, int rows, double mute)
        {
            // The cell position feeds a fixed integer mix, so each cell gets the same color on
            // every rebuild. Example: cell (0,0) gives n = 997288, so baseR = 55 + 88 = 143, baseG
            // = 143 - 8 - 8 = 127 and baseB = 143 - 18 - 13 = 112. The lowest possible baseB is 55
            // - 18 - 24 = 13, so the byte casts never wrap.
            int n = (col + 1) * 928371 + (row + 1) * 68917;
            byte baseR = (byte)(55 + (n % 90));
            byte baseG = (byte)(baseR - 8 - (n % 20));
            byte baseB = (byte)(baseR - 18 - (n % 25));

            // Rows past 55% of the height use a separate palette. Example: with 7 rows the cutoff
            // is 3.85, so rows 4 to 6 take it.
            if (row > rows * 0.55)
            {
                baseG = (byte)(80 + (n % 40));
                baseR = (byte)(72 + (n % 35));
                baseB = (byte)(58 + (n % 30));
            }

            // Mute blends each channel toward the cell's gray average. Mute 0.28 keeps 72% of the
            // channel and adds 28% of the gray.
            if (mute > 0)
            {
                byte gray = (byte)((baseR + baseG + baseB) / 3);
                baseR = (byte)(baseR * (1 - mute) + gray * mute);
                baseG = (byte)(baseG * (1 - mute) + gray * mute);
                baseB = (byte)(baseB * (1 - mute) + gray * mute);
            }

            return Color.FromArgb(255, baseG, baseR, baseB);
        }

        /// <summary>
        /// Higher modes give fewer cells and more haze and mute. Any index outside 0 to 5,
        /// including 6 and negatives, takes the last row.
        /// </summary>
        private static (int Cols, int Rows, double Haze, double Mute) MapLodBiasTextureQuality(int modeIndex)
        {
            return modeIndex switch
            {
                0 => (10, 6, 0.08, 0.08),
                1 => (8, 5, 0.18, 0.18),
                2 => (6, 4, 0.32, 0.28),
                3 => (5, 4, 0.42, 0.38),
                4 => (3, 3, 0.58, 0.52),
                5 => (2, 3, 0.72, 0.62),
                _ => (2, 2, 0.85, 0.72)
            };
        }

        private void UpdateLodBiasFpsBars(int modeIndex)
        {
            if (LodBiasFpsBars == null)
                return;

            LodBiasFpsBars.Children.Clear();
            // Modes 0 to 4 light 1 to 5 bars, and 5, 6 or any other value lights all 5.
            int activeBars = modeIndex switch
            {
                0 => 1,
                1 => 2,
                2 => 3,
                3 => 4,
                4 => 5,
                5 => 5,
                _ => 5
            };

            activeBars = Math.Clamp(activeBars, 1, 5);
            // The bars grow from 6 to 14 pixels high in steps of 2 and are aligned to the bottom.
            for (int i = 0; i < 5; i++)
            {
                bool active = i < activeBars;
                LodBiasFpsBars.Children.Add(new Border
                {
                    Width = 7,
                    Height = 6 + i * 2,
                    CornerRadius = new CornerRadius(1),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Background = new SolidColorBrush(active
                        ? Color.FromArgb(255, 47, 234, 21)
                        : Color.FromArgb(255, 42, 42, 42))
                });
            }
        }

        private void UpdateLodBiasModeHintText(int modeIndex)
        {
            if (LodBiasModeHint == null)
                return;

            LodBiasModeHint.Text = GetLodBiasModeHint(modeIndex);
        }

        private void UpdateLodBiasStatusHint(bool enabled, int modeIndex)
        {
            if (LodBiasStatusHint == null)
                return;

            // Out-of-range values are clamped to 0 or 6 here, rather than falling back to mode 1
            // as GetLodBiasModeName would on its own.
            string mode = GetLodBiasModeName(Math.Clamp(modeIndex, 0, 6));
            LodBiasStatusHint.Text = enabled
                ? string.Format(lang.LodBias_ProbablyOn, mode)
                : string.Format(lang.LodBias_SavedOff, mode);
        }

        /// <summary>
        /// Any index outside 0 to 6 gets mode 1's name.
        /// </summary>
        private static string GetLodBiasModeName(int modeIndex) => modeIndex switch
        {
            0 => lang.LODBIAS_0,
            1 => lang.LODBIAS_1,
            2 => lang.LODBIAS_2,
            3 => lang.LODBIAS_3,
            4 => lang.LODBIAS_4,
            5 => lang.LODBIAS_5,
            6 => lang.LODBIAS_6,
            _ => lang.LODBIAS_1
        };

        /// <summary>
        /// Any index outside 0 to 6 gets mode 1's hint.
        /// </summary>
        private static string GetLodBiasModeHint(int modeIndex) => modeIndex switch
        {
            0 => lang.LodBias_hint_0,
            1 => lang.LodBias_hint_1,
            2 => lang.LodBias_hint_2,
            3 => lang.LodBias_hint_3,
            4 => lang.LodBias_hint_4,
            5 => lang.LodBias_hint_5,
            6 => lang.LodBias_hint_6,
            _ => lang.LodBias_hint_1
        };

        private void SaveLodBiasGameState(string gameid, bool enabled, int modeIndex, int npiIndex)
        {
            if (string.IsNullOrWhiteSpace(gameid) || AppCurrent == null)
                return;

            // Stored as on or off, the mode and the NPI index joined by |, under LodBiasGame_ plus
            // the trimmed id. Example: enabled, mode 3 and NPI 2 save on|3|2, which
            // TryReadLodBiasGameState reads back.
            AppCurrent.SettingStringSave(
                "LodBiasGame_" + gameid.Trim(),
                (enabled ? "on" : "off") + "|" + modeIndex + "|" + npiIndex);
        }

        private bool TryReadLodBiasGameState(string gameid, out bool enabled, out int modeIndex, out int npiIndex)
        {
            // The outputs are set to their defaults first, so a false return still leaves off,
            // mode 1 and the app-wide NPI version.
            enabled = false;
            modeIndex = 1;
            npiIndex = AppCurrent?.LodBias_NPI_Version ?? 0;

            if (string.IsNullOrWhiteSpace(gameid) || AppCurrent == null)
                return false;

            string saved = AppCurrent.SettingStringRead("LodBiasGame_" + gameid.Trim(), "");
            if (string.IsNullOrWhiteSpace(saved))
                return false;

            // Missing trailing parts keep their defaults. A mode or NPI part that does not parse
            // becomes 0, since int.TryParse writes 0 on failure, and a mode outside 0 to 6 is
            // reset to 1. Any first part other than on, ignoring case, means off.
            string[] parts = saved.Split('|');
            enabled = parts[0].Trim().Equals("on", StringComparison.OrdinalIgnoreCase);
            if (parts.Length > 1)
                int.TryParse(parts[1], out modeIndex);
            if (parts.Length > 2)
                int.TryParse(parts[2], out npiIndex);
            if (modeIndex < 0 || modeIndex > 6)
                modeIndex = 1;

            return true;
        }

        private async Task SetGameHeroBannerAsync(GameCardItem item, CancellationToken token)
        {
            try
            {
                // A missing hero image control ends the method without loading anything.
                var heroImg = SelectedGameHeroImage;
                if (heroImg == null) return;
                // heroKey falls back from the game id to the install path. ConfigureAwait(true)
                // resumes on the captured context, where TrySetBanner then builds the bitmap.
                var poolResult = await GameCoverPool.ApplyAndLoadHeroAsync(
                    heroImg,
                    item?.Name,
                    item?.CoverLowUrl,
                    item?.CoverHighUrl,
                    heroKey: item?.GameId ?? item?.InstallPath,
                    steamClickerHeroNativeEnabled: false,
                    logPrefix: "[OptimizeGames][Hero]",
                    consentRequiredReason: null,
                    cancellationToken: token).ConfigureAwait(true);

                // Only a Ready result yields a URL, taken from the display, resolved or file
                // source, in that order.
                string? url = poolResult.State == GameImageLoadState.Ready
                    ? poolResult.DisplaySource ?? poolResult.ResolvedSource ?? poolResult.FileSource
                    : null;

                if (!string.IsNullOrEmpty(url))
                {
                    Logger.Log($"[OptimizeGames][Hero] SET to banner={url}");
                    TrySetBanner(url);
                }
            }
            catch (Exception ex)
            {
                // Any exception, cancellation through the token included, is logged here and not
                // rethrown.
                Logger.Log($"[OptimizeGames][Hero] catch: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Declared async void, but it awaits nothing, so it runs to completion before returning. A
        /// string that new Uri rejects, such as a relative path, is logged with its exception type.
        /// </summary>
        private async void TrySetBanner(string url)
        {
            try
            {
                var heroImg = SelectedGameHeroImage;
                if (heroImg == null)
                    return;
                ApplyHeroSource(
                    new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(url)));
            }
            catch (Exception ex)
            {
                App.Log("[OptimizeGames][Hero] url " + url + ": " + ex.GetType().Name + ": " + (ex.Message ?? string.Empty));
            }
        }

        /// <summary>
        /// Does the same as TrySetBanner for a path, except that any failure is swallowed without
        /// logging.
        /// </summary>
        private void ApplyHeroBitmap(string path)
        {
            try
            {
                ApplyHeroSource(new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path)));
            }
            catch
            {
            }
        }
    }
}
