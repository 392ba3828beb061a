/*
 * Drives part of the app-optimization tab. It reloads the NPI version list and its preset options,
 * mirrors a parsed functions string onto six checkboxes and a low-latency combo box, and saves
 * changes through handlers that check _isInitialized, _isLoadingSettings and selectchangelock. It
 * also resets one executable's stored optimization from a picked file and filters search results
 * into detached copies for the list. It warms up a bounded batch of app images behind a progress
 * panel and shows release and paywall details in message boxes. Code raises selectchangelock or
 * _isLoadingSettings while it sets controls itself, so the change handlers don't save those values
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using lanneren.Core;
using lanneren.Engine;
using static lanneren.Core.PaywallState;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeAppsV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Rebinds the version combo box and keeps the previous index only while it is still in
        /// range. For example, index 2 survives a 5-item list, but with a 2-item list it falls back
        /// to NvidiaNpiCatalog.ResolveSelectionOrDefault(). It then requests the custom presets
        /// with refresh, builds and trims the functions string, caches it and pushes it onto the
        /// toggles.
        /// </summary>
        private async Task RefreshNvidiaCpNpiCustomPresetsAsync()
        {
            try
            {
                // The catalog is loaded before its Items are read and bound on the next lines.
                NvidiaNpiCatalog.EnsureLoaded();
                var items = NvidiaNpiCatalog.Items;
                int prevNv = ChooseNvidiaCpNpiVersion.SelectedIndex;
                ChooseNvidiaCpNpiVersion.ItemsSource = items;
                // An empty catalog sets the index to -1, so the combo box shows no selection
                // instead of a stale one.
                if (items.Count > 0)
                    ChooseNvidiaCpNpiVersion.SelectedIndex = prevNv >= 0 && prevNv < items.Count
                        ? prevNv
                        : NvidiaNpiCatalog.ResolveSelectionOrDefault();
                else
                    ChooseNvidiaCpNpiVersion.SelectedIndex = -1;

                var (ok, _, npi, err) = await lanneren.Engine.NvidiaApiService.GetNpiCustomPresetsAsync(refresh: true);
                // The await can finish after the control has been unloaded, and then nothing is
                // cached or written to its controls.
                if (!IsLoaded) return;

                // A failed call or a response without values clears the cache and leaves the
                // toggles as they were.
                if (!ok || npi == null || npi.Values == null)
                {
                    _nvidiaCpFunctionsCache = null;
                    return;
                }

                _nvidiaCpFunctionsCache = HttpV.BuildNvidiaCpFunctionsStringFromNpi(npi)?.Trim();
                // Toggles are set inside _isLoadingSettings, so the guarded selection handlers
                // don't save the values they receive here.
                ApplyNvidiaCpTogglesFromFunctions(_nvidiaCpFunctionsCache);
            }
            catch
            {
                // Any failure while loading or parsing drops the cache, but only while the control
                // is still loaded.
                if (IsLoaded)
                    _nvidiaCpFunctionsCache = null;
            }
        }

        /// <summary>
        /// Wires every toggle to the same save path. Each call adds another subscription, so
        /// calling it twice would handle every change twice.
        /// </summary>
        private void HookNvidiaCpToggles()
        {
            NvidiaCp_OptPower.Checked += OnSettingChanged;
            NvidiaCp_OptPower.Unchecked += OnSettingChanged;
            NvidiaCp_OptTex.Checked += OnSettingChanged;
            NvidiaCp_OptTex.Unchecked += OnSettingChanged;
            NvidiaCp_OptThreaded.Checked += OnSettingChanged;
            NvidiaCp_OptThreaded.Unchecked += OnSettingChanged;
            NvidiaCp_OptPreRender.Checked += OnSettingChanged;
            NvidiaCp_OptPreRender.Unchecked += OnSettingChanged;
            NvidiaCp_OptVsync.Checked += OnSettingChanged;
            NvidiaCp_OptVsync.Unchecked += OnSettingChanged;
            NvidiaCp_OptLod.Checked += OnSettingChanged;
            NvidiaCp_OptLod.Unchecked += OnSettingChanged;
            // The guard skips saves while settings load, before initialization, and while priority
            // code holds selectchangelock, such as when ApplyNvidiaCpTogglesFromFunctions picks
            // the mode.
            NvidiaCp_LlmMode.SelectionChanged += (_, _) =>
            {
                if (!_isInitialized || _isLoadingSettings || selectchangelock) return;
                SaveSettings();
            };

            // A user version change stores both the index and the version, resets the preset
            // options to that version's defaults, and drops the cached functions string. It then
            // reloads presets for the new version.
            ChooseNvidiaCpNpiVersion.SelectionChanged += (_, _) =>
            {
                if (!_isInitialized || _isLoadingSettings || selectchangelock) return;
                NvidiaNpiCatalog.SaveSelection(
                    ChooseNvidiaCpNpiVersion.SelectedIndex,
                    NvidiaNpiCatalog.GetSelectedVersion(ChooseNvidiaCpNpiVersion));
                NvidiaNpiCatalog.ApplyDefaultPresetOptionsForSelection();
                _nvidiaCpFunctionsCache = null;
                // The refresh is not awaited; its own catch handles failures, so nothing surfaces
                // here.
                _ = RefreshNvidiaCpNpiCustomPresetsAsync();
            };
        }

        /// <summary>
        /// Ignored until the view is initialized and while settings are loading, so a restore can't
        /// interleave with a load.
        /// </summary>
        private void BtnNvidiaCpRestore_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized || _isLoadingSettings)
                return;

            try
            {
                _nvidiaCpFunctionsCache = null;
                NvidiaNpiCatalog.ApplyDefaultPresetOptionsForSelection();
                // The cache is first filled from the stored defaults, and the refresh below
                // replaces it with the fetched presets when that call succeeds. A failure inside
                // this try is swallowed, and the refresh still runs.
                _nvidiaCpFunctionsCache = NvidiaNpiCatalog.GetStoredFunctionsString()?.Trim();
            }
            catch
            {
            }

            _ = RefreshNvidiaCpNpiCustomPresetsAsync();
        }

        /// <summary>
        /// Maps a functions string to the checkboxes and the low-latency mode. _isLoadingSettings
        /// stays set for the whole mapping so the guarded handlers return early.
        /// </summary>
        private void ApplyNvidiaCpTogglesFromFunctions(string? functions)
        {
            _isLoadingSettings = true;
            try
            {
                var o = NvidiaControlPanel.ParseOptionsFromFunctions(functions);
                // Each option is checked only when its parsed value equals
                // SmooSheet.JsonUtfSchemaInfo.Id, ignoring case; any other value unchecks it.
                NvidiaCp_OptPower.IsChecked = o.Power.Equals(SmooSheet.JsonUtfSchemaInfo.Id, StringComparison.OrdinalIgnoreCase);
                NvidiaCp_OptTex.IsChecked = o.TexFilter.Equals(SmooSheet.JsonUtfSchemaInfo.Id, StringComparison.OrdinalIgnoreCase);
                NvidiaCp_OptThreaded.IsChecked = o.Threaded.Equals(SmooSheet.JsonUtfSchemaInfo.Id, StringComparison.OrdinalIgnoreCase);
                NvidiaCp_OptPreRender.IsChecked = o.PreRender.Equals(SmooSheet.JsonUtfSchemaInfo.Id, StringComparison.OrdinalIgnoreCase);
                NvidiaCp_OptVsync.IsChecked = o.Vsync.Equals(SmooSheet.JsonUtfSchemaInfo.Id, StringComparison.OrdinalIgnoreCase);
                NvidiaCp_OptLod.IsChecked = o.LodBias.Equals(SmooSheet.JsonUtfSchemaInfo.Id, StringComparison.OrdinalIgnoreCase);
                // A missing low-latency value is treated as "UltraLow". Mapping: "off" (any case)
                // gives index 1 and "On" gives index 2. Anything else, including the default,
                // gives index 0.
                var ll = o.LowLatency ?? "UltraLow";
                if (string.Equals(ll, "off", StringComparison.OrdinalIgnoreCase))
                    NvidiaCp_LlmMode.SelectedIndex = 1;
                else if (string.Equals(ll, "On", StringComparison.OrdinalIgnoreCase))
                    NvidiaCp_LlmMode.SelectedIndex = 2;
                else
                    NvidiaCp_LlmMode.SelectedIndex = 0;
            }
            finally
            {
                // Reset in finally so a parse exception can't leave saves blocked; the exception
                // still propagates to the caller.
                _isLoadingSettings = false;
            }
        }

        /// <summary>
        /// Reads the priority currently set for the executable in APPEXE and selects the matching
        /// combo entry while selectchangelock blocks priority-change handling. The lock is held 20
        /// ms longer before release. A value that matches none of the three strings leaves the
        /// selection unchanged.
        /// </summary>
        private async Task ChangeColorSlowly()
        {
            try
            {
                selectchangelock = true;
                string priority = new optimizeGames().CheckPriority(APPEXE.Text);

                // The comparison is case-sensitive. Both "abovenormal" and "above normal" map to
                // index 1.
                if (priority == "normal") ChoosePriority.SelectedIndex = 0;
                else if (priority == "abovenormal" || priority == "above normal") ChoosePriority.SelectedIndex = 1;
                else if (priority == "high") ChoosePriority.SelectedIndex = 2;

                await Task.Delay(20);
                selectchangelock = false;
            }
            catch (Exception e)
            {
                // Remove debug technical popup - use Debug output instead for debugging
                System.Diagnostics.Debug.WriteLine($"ChangeColorSlowly error: {e.Message}");
            }
        }

        /// <summary>
        /// 0 means idle and 1 means a reset is running; it is only changed through Interlocked so
        /// two quick clicks can't both start.
        /// </summary>
        private int _isResetting = 0; // Prevent multiple simultaneous resets
        
        /// <summary>
        /// A second click while a reset is running returns immediately because the compare-exchange
        /// sees 1. Otherwise the user picks an executable, it is matched to a known app, and that
        /// app's config reset is applied. The backups whose names start with the exe name are then
        /// listed in the result message.
        /// </summary>
        private async void ResetPath_Click(object sender, RoutedEventArgs e)
        {
            // Instant debounce protection
            if (Interlocked.CompareExchange(ref _isResetting, 1, 0) != 0)
            {
                return; // Already processing, ignore duplicate click
            }
            
            try
            {
                selectchangelock = true; // Block game-specific events
                
                // Show dialog to let user select any executable file
                var dialog = new Ookii.Dialogs.Wpf.VistaOpenFileDialog();
                dialog.Title = "Select Executable File to Reset Optimization";
                dialog.Filter = "Executable Files (*.exe)|*.exe|All Files (*.*)|*.*";
                dialog.FilterIndex = 1;
                
                // Cancelling the dialog does nothing more; the finally block still clears both
                // flags.
                if (dialog.ShowDialog() == true)
                {
                    string selectedExePath = dialog.FileName;
                    string exeFileName = Path.GetFileName(selectedExePath);
                    string exeNameWithoutExt = Path.GetFileNameWithoutExtension(exeFileName);

                    // Find matching game by exe name (exact match only)
                    var matchingGame = _allGames.FirstOrDefault(g => 
                        string.Equals(g.Exe, exeFileName, StringComparison.OrdinalIgnoreCase));

                    // The match used the file name with extension and ignored case. For example,
                    // "Game.exe" matches an app whose Exe is "game.exe", but not one stored as
                    // "game".
                    if (matchingGame != null)
                    {
                        // Get backup path
                        string backupFolder = BackupFolderV.GetCurrentBackupFolder();

                        try
                        {
                            // The reset runs only when a config path is returned and that file
                            // exists; otherwise a warning explains that nothing was applied.
                            string yaml = _optimizeGames.FindConfigPath(matchingGame.Id);
                            if (!string.IsNullOrEmpty(yaml) && File.Exists(yaml))
                            {
                                _optimizeGames.ApplyResetFromCfg(matchingGame.Id);

                                // Provide detailed feedback
                                string[] backupFiles = Directory.GetFiles(backupFolder, "*.backup");
                                // Backup names are gathered only for the message. Any *.backup in
                                // the backup folder whose name, without its last extension, starts
                                // with the exe name (case-sensitive) is listed. For example, exe
                                // "game.exe" lists "game.ini.backup" as "game.ini". If the folder
                                // can't be read, the catch below reports "Reset Failed" even
                                // though ApplyResetFromCfg has already run.
                                var restoredFiles = new List<string>();

                                foreach (string backupFile in backupFiles)
                                {
                                    string backupFileName = Path.GetFileNameWithoutExtension(backupFile);
                                    if (backupFileName.StartsWith(exeNameWithoutExt))
                                    {
                                        restoredFiles.Add(backupFileName);
                                    }
                                }

                                string message = $"✅ Reset Complete: {matchingGame.Name}\n" +
                                               $"Executable: {exeFileName}\n" +
                                               $"Config: Reverted to stock (yaml alt:0 branch)";

                                if (restoredFiles.Count > 0)
                                {
                                    message += $"\n\n🔄 FILES RESTORED ({restoredFiles.Count}):\n";
                                    // Lists at most five names. With 8 backups, five are shown
                                    // followed by "... and 3 more files".
                                    foreach (string file in restoredFiles.Take(5)) // Show max 5 files
                                    {
                                        message += $"• {file}\n";
                                    }
                                    if (restoredFiles.Count > 5)
                                    {
                                        message += $"• ... and {restoredFiles.Count - 5} more files\n";
                                    }
                                }
                                else
                                {
                                    message += $"\n\n⚠️ No backup files found for this executable";
                                }

                                CustomMessageHelper.ShowSuccess(
                                    $"Configuration Reset",
                                    message
                                );
                            }
                            else
                            {
                                CustomMessageHelper.ShowWarning("No Configuration Found",
                                    $"No configuration file found for '{matchingGame.Name}'.\n" +
                                    $"This game may not have any optimizations applied.");
                            }
                        }
                        catch (Exception restoreEx)
                        {
                            // The backup folder path is included so the user can restore files by
                            // hand.
                            CustomMessageHelper.ShowError(
                                "Reset Failed",
                                $"Failed to reset configuration:\n\n" +
                                $"Game: {matchingGame.Name}\n" +
                                $"Error: {restoreEx.Message}\n\n" +
                                $"You may need to manually restore files from:\n{backupFolder}");
                        }
                    }
                    else
                    {
                        // Show detailed dialog with the parameters used for the lookup
                        // (matchingGame is null; backup folder, APPEXE).
                        var msg = new System.Text.StringBuilder();
                        // The diagnostic text shows the selected file, the backup folder, APPEXE,
                        // the app count and up to ten known Exe names for comparison.
                        msg.AppendLine("=== No Matching Game Found - OptimizeAppsV.ResetPath_Click ===");
                        msg.AppendLine($"Selected Exe: {exeFileName}");
                        msg.AppendLine($"Selected Path: {selectedExePath}");
                        msg.AppendLine();
                        msg.AppendLine("--- OptimizeAppsV Parameters ---");
                        msg.AppendLine($"BackupFolderV.GetCurrentBackupFolder(): {BackupFolderV.GetCurrentBackupFolder()}");
                        msg.AppendLine($"APPEXE.Text: {APPEXE.Text}");
                        msg.AppendLine();
                        msg.AppendLine($"Games Count: {_allGames.Count}");
                        msg.AppendLine();
                        msg.AppendLine("Reason: exact Exe filename did not match any app row or Config/*.yaml optimizeGames entry (Games Count below).");
                        msg.AppendLine();
                        msg.AppendLine("Sample App Exes:");
                        foreach (var game in _allGames.Take(10))
                        {
                            msg.AppendLine($"- {game.Exe} ({game.Name})");
                        }
                        
                        CustomMessageHelper.Show(
                            "No Matching Game Found",
                            msg.ToString(),
                            0,
                            new UnifiedMessageOptions { CenterWithinOwner = this, CenterUseOwnerSize = true });
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the dialog and the lookup that the inner restore catch
                // does not cover.
                CustomMessageHelper.ShowError(
                    "PC Scan Error",
                    $"Error scanning PC for optimized games: {ex.Message}");
            }
            finally
            {
                // Release resetting flag and restore game events
                selectchangelock = false;
                // Releasing the flag in finally lets the next click start a reset even after an
                // error.
                Interlocked.Exchange(ref _isResetting, 0);
            }
        }

        /// <summary>
        /// Fetches the latest release record and shows the raw response body in a success box.
        /// Failures go only to debug output, and the response is disposed in every case.
        /// </summary>
        private async void upgradeLicensce_click(object sender, RoutedEventArgs e)
        {
            System.Net.Http.HttpResponseMessage response = null!;
            try
            {
                string API = "https://api.github.com/repos/Evvetro-Ch/smoothgaming2.0/releases/latest";
                response = await HttpV.CreateHttpMsgAsync(API);
                string result = await response.Content.ReadAsStringAsync();
                CustomMessageHelper.ShowSuccess("UPGRADE PREMIUM", result);
            }
            catch (Exception ex)
            {
                // Remove debug technical popup - use Debug output instead
                System.Diagnostics.Debug.WriteLine($"upgradeLicensce_click error: {ex.Message}");
            }
            finally
            {
                // Always dispose to prevent memory leak
                response?.Dispose();
            }
        }

        /// <summary>
        /// Rotates the source used by FetchApiUpdate on each call: 1, then 2, then 3, then back to
        /// 1. If FetchApiUpdate throws, fetchindexs is not advanced, so the next call retries the
        /// same index. A value outside 1–3 makes the call do nothing.
        /// </summary>
        public async Task SwitchAPIAsync()
        {
            try
            {
                if (fetchindexs == 1)
                {
                    await FetchApiUpdate(1);
                    fetchindexs = 2;
                }
                else if (fetchindexs == 2)
                {
                    await FetchApiUpdate(2);
                    fetchindexs = 3;
                }
                else if (fetchindexs == 3)
                {
                    await FetchApiUpdate(3);
                    fetchindexs = 1;
                }
            }
            catch (Exception ex)
            {
                CustomMessageHelper.ShowError("NETWORK", "Lỗi mạng, vui lòng bỏ app vào danh sách ngoại trừ firewall và thử lại sau! " + ex.Message);
            }
        }

        /// <summary>
        /// When PaywallGate allows activation, the saved app state is decoded and summarised;
        /// otherwise an upgrade warning is shown.
        /// </summary>
        private async void test_pro_click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PaywallGate.AllowActivate)
                {
                    string timeleft;
                    try
                    {
                        // Four outcomes: nothing saved, a payload that can't be unprotected, a
                        // deserialized payload (null becomes a new empty one, giving "No app
                        // batch"), or any exception during decoding.
                        string saved = PaywallStorage.GetAppState();
                        if (string.IsNullOrWhiteSpace(saved))
                        {
                            timeleft = "No time left (first-run calibration)";
                        }
                        else
                        {
                            if (PaywallState.TryUnprotectPayload(saved, out string dataStr, out DateTime _))
                            {
                                var data = JsonSerializer.Deserialize<AppPayload>(dataStr)
                                    ?? new AppPayload(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, new List<AppsListDataSimple>());
                                // Only the first app name of the payload is reported.
                                timeleft = data.Payload.Count > 0
                                    ? "Last published paywall batch (first app): " + data.Payload[0].Name
                                    : "No app batch in saved payload";
                            }
                            else
                            {
                                timeleft = "Time left data loading error";
                            }
                        }
                    }
                    catch
                    {
                        timeleft = "Error Loading Time left";
                    }

                    CustomMessageHelper.ShowSuccess("UPGRADE PREMIUM", timeleft);
                }
                else
                {
                    CustomMessageHelper.ShowWarning("VERIFY", "Please upgrade to premium for unlimited time of use");
                }
            }
            catch (Exception ex)
            {
                CustomMessageHelper.ShowError("VERIFY", "Lỗi mạng, vui lòng bỏ app vào danh sách ngoại trừ firewall và thử lại sau! " + ex.Message);
            }
        }
        
        /// <summary>
        /// A banner that fails to load is only logged; the list keeps showing the item.
        /// </summary>
        private void Banner_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Remove debug popup entirely - just log to Debug output
            System.Diagnostics.Debug.WriteLine($"Banner image left : {e.ErrorException?.Message}");
        }

        /// <summary>
        /// Rebuilds the list from _searchApps by case-insensitive substring match on Name or Id.
        /// Each hit is copied into a new AppFoundData, so the list holds copies rather than the
        /// search objects.
        /// </summary>
        private async void ApplyFilter()
        {
            if (PaywallMatchedAppsList == null) return;

            // No search results clears the list regardless of the query.
            if (_searchApps.Count == 0)
            {
                PaywallMatchedAppsList.ItemsSource = null;
                return;
            }

            var query = searchBox.Text?.ToLower() ?? "";
            IEnumerable<AppFoundData> filtered;

            if (string.IsNullOrWhiteSpace(query))
            {
                filtered = _searchApps;
            }
            else
            {
                // A null Name or Id counts as no match for that field.
                filtered = _searchApps.Where(x => 
                    (x.Name?.ToLowerInvariant().Contains(query) ?? false) || 
                    (x.Id?.ToLowerInvariant().Contains(query) ?? false));
            }

            // The Where query is evaluated twice, once for Count and once in the copy loop; both
            // passes must see the same _searchApps for the array to be filled exactly.
            var safeList = new AppFoundData[filtered.Count()];
            int index = 0;
            foreach (var i in filtered)
            {
                safeList[index++] = new AppFoundData
                {
                    Name = i.Name,
                    Id = i.Id,
                    Desc = i.Desc,
                    Banner = i.Banner,
                    Badge = i.Badge,
                    LaunchImage = i.LaunchImage
                };
            }

            PaywallMatchedAppsList.ItemsSource = safeList;
        }

        /// <summary>
        /// Loads app banners for search results in background without blocking UI.
        /// </summary>
        private async Task LoadAppBannersInBackgroundAsync()
        {
            // Looks at no more than the first 24 results and stops once 8 have a banner. Results
            // whose banner is already cached on disk count without a download. For example, if the
            // first 24 all lack banners and every download returns nothing, loaded stays 0 and the
            // loop ends at i = 24.
            try
            {
                const int visibleTarget = 8;
                const int maxScan = 24;
                int loaded = 0;

                for (int i = 0; i < _searchApps.Count && loaded < visibleTarget && i < maxScan; i++)
                {
                    var app = _searchApps[i];
                    // A banner counts as present only when it is set, is not a missing file in the
                    // app-image folder, and has a cached path.
                    if (!string.IsNullOrWhiteSpace(app.Banner) &&
                        !IsAppIconMissingOnDisk(app.Banner!) &&
                        HttpV.TryGetCachedAppBannerPath(app.Banner) != null)
                    {
                        loaded++;
                        continue;
                    }

                    // The lookup or download runs on the thread pool. A null result is stored as
                    // "", so the banner is never null afterwards.
                    var bannerPath = await Task.Run(() => LoadOrDownloadAppBanner(app.Id, LoadFaviconOnDemand));
                    app.Banner = bannerPath ?? "";

                    if (!string.IsNullOrWhiteSpace(bannerPath)) loaded++;
                }
            }
            catch
            {
                // Ignore individual banner failures - just continue silently
            }
        }

        /// <summary>
        /// Shows app list immediately without waiting for banners.
        /// </summary>
        private void ShowAppListWithoutBanners(string query)
        {
            // Matching uses ordinal ignore-case IndexOf, so a null Name or Id compares as false
            // and never matches.
            IEnumerable<AppFoundData> filteredApps;
            
            if (string.IsNullOrWhiteSpace(query))
            {
                filteredApps = _searchApps;
            }
            else
            {
                filteredApps = _searchApps.Where(a => 
                    (a.Name?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (a.Id?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // The list is cleared first; if nothing matches, it stays empty because ItemsSource is
            // only set for a non-empty array.
            PaywallMatchedAppsList.ItemsSource = null;

            // Create safe copies without banner paths
            var safeApps = new AppFoundData[filteredApps.Count()];
            int index = 0;
            foreach (var app in filteredApps)
            {
                // Copies get an empty Banner and no LaunchImage, and any null text field becomes
                // "".
                var safeApp = new AppFoundData
                {
                    Id = app.Id ?? "",
                    Name = app.Name ?? "",
                    Desc = app.Desc ?? "",
                    Banner = "", // Empty - will be loaded later
                    Badge = app.Badge ?? ""
                };
                safeApps[index++] = safeApp;
            }

            if (safeApps != null && safeApps.Length > 0)
            {
                PaywallMatchedAppsList.ItemsSource = safeApps;
            }
        }

        /// <summary>
        /// Resolution order: the resolved detail image, then the full path of the cached banner for
        /// ImageUrl, then ImageUrl itself, then "" for a null app or a null ImageUrl.
        /// </summary>
        private static string ResolvedAppDetailOrEmpty(AppsListDataSimple? app)
        {
            if (app == null) return "";
            return app.DetailImageResolved
                ?? (HttpV.TryGetCachedAppBannerPath(app.ImageUrl) is { } p ? Path.GetFullPath(p) : (app.ImageUrl ?? ""));
        }

        /// <summary>
        /// Returns null when the download call completes and the exception text when it throws;
        /// callers tell success from failure by checking for null.
        /// </summary>
        private async Task<string> DownloadAppBannerAsync(string appName, CancellationToken token)
        {
            try
            {
                string blobUrl = @"https://evvetro4.blob.core.windows.net/imagereferences3/references-apps/";

                // app cover image only (stored as ./components/apps/app-<sanitized-id>.img)
                await HttpV.DownloadAppImage(blobUrl, appName);
                return null;
            } catch (Exception ex) { return ex.ToString(); }
        }

        /// <summary>
        /// Returns true only for a non-empty path that lies inside the app-image base folder and
        /// whose file is absent. For example, a missing file in that folder gives true, while an
        /// empty path or a path elsewhere gives false even if that file is absent.
        /// </summary>
        private bool IsAppIconMissingOnDisk(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return false;

            string fullPath = Path.GetFullPath(filePath);
            string appsFolder = Path.GetFullPath(HttpV.GetIconBaseFolder());

            // Only treat files inside the persistent app-image folder as valid for incremental downloads.
            if (!fullPath.StartsWith(appsFolder, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return !File.Exists(fullPath);
        }

        /// <summary>
        /// Ensures per-app icon images exist on disk. Uses
        /// <see cref="HttpV.DownloadAppImage(string, string, bool)"/> only for the apps whose image is missing.
        /// </summary>
        private async Task DownloadAllAppIconsInBackground()
        {
            // Only apps with no ImageUrl or a missing local image are selected, and only the first
            // 8 of those are downloaded, one after another. The progress panel stays visible until
            // each of them has been counted.
            try
            {
                if (OnlineData.hiddenApps == null || OnlineData.hiddenApps.Count == 0) return;

                var apps = OnlineData.hiddenApps;
                string blobUrl = @"https://evvetro4.blob.core.windows.net/imagereferences3/references-apps/";

                // Check which apps need downloads: missing ./Components/apps or wrong path shape.
                var appsToDownload = apps
                    .Where(appItem =>
                        string.IsNullOrWhiteSpace(appItem.ImageUrl) ||
                        IsAppIconMissingOnDisk(appItem.ImageUrl))
                    .ToList();

                const int uiCap = 8;
                var uiPending = appsToDownload.Take(uiCap).ToList();
                int total = uiPending.Count;
                // Both counters are reset before the first progress update so a previous run's
                // values can't hide the panel early.
                Interlocked.Exchange(ref _iconDownloadUiDone, 0);
                Interlocked.Exchange(ref _iconDownloadUiTotal, total);

                await Dispatcher.InvokeAsync(() => UpdateIconDownloadProgressUi(0, total));

                // Sequential: one HTTP fetch per file; avoids flooding Blob / hurting first-run click latency.
                foreach (var appItem in uiPending)
                {
                    try
                    {
                        // The continue still runs the finally block, so a skipped entry advances
                        // the progress count just like a downloaded one.
                        if (appItem == null || string.IsNullOrWhiteSpace(appItem.Name)) continue;
                        string appName = appItem.Name;
                        try
                        {
                            // The normalized blob key replaces the name only when it is non-empty;
                            // if normalization throws, the raw name is used.
                            string normPriv = HttpV.NormalizeAppBannerBlobKey(appName);
                            if (!string.IsNullOrEmpty(normPriv))
                                appName = normPriv;
                        }
                        catch
                        {
                        }
                        await HttpV.DownloadAppImage(blobUrl, appName, true);
                    }
                    finally
                    {
                        // Each counted item posts its progress to the UI thread. If a download
                        // throws, the exception leaves the loop after this count, and the outer
                        // catch ends the remaining downloads.
                        int doneNow = Interlocked.Increment(ref _iconDownloadUiDone);
                        await Dispatcher.InvokeAsync(() => UpdateIconDownloadProgressUi(doneNow, total));
                    }
                }
            }
            catch
            {
                // Ignore bounded UI warm-up failures.
            }
        }

        /// <summary>
        /// The panel is shown only while 0 &lt;= done &lt; total with total &gt; 0. With total 3,
        /// (0,3) and (2,3) show it, (3,3) hides it, and total 0 hides it at once.
        /// </summary>
        private void UpdateIconDownloadProgressUi(int done, int total)
        {
            try
            {
                if (IconDownloadProgressPanel is null) return;

                if (total <= 0 || done >= total)
                {
                    IconDownloadProgressPanel.Visibility = Visibility.Collapsed;
                    return;
                }

                IconDownloadProgressPanel.Visibility = Visibility.Visible;
            }
            catch
            {
                // Ignore
            }
        }

        /// <summary>
        /// HttpV.Dispose is called on the type rather than on an instance, so whatever HttpV holds
        /// is released for every user of it, not just this view. Errors are swallowed.
        /// </summary>
        public void Dispose()
        {
            // Clean up resources to prevent memory leaks
            try
            {
                // Dispose HttpV resources if available
                HttpV.Dispose();
            }
            catch
            {
                // Ignore disposal errors
            }
        }

        private void upgradeSettings_Click(object sender, RoutedEventArgs e)
        {
            // Opens the optimize-apps view through WindowServices; the sender is not used.
            WindowServices.ShowOptimizeApps();
        }

        /// <summary>
        /// Shows an optimization game by clearing the results and putting its name into the search field.
        /// Called when user clicks on an app in the slide bar.
        /// </summary>
        public void ShowOptimizationGame(string gameId, string gameName)
        {
            // An empty or whitespace id leaves everything unchanged. Otherwise the list and
            // _searchApps are cleared and the id becomes DataViewSwitchV.SelectedAppId. The search
            // box gets the name, or the id when the name is null.
            try
            {
                if (string.IsNullOrWhiteSpace(gameId)) return;

                // Always blank search results when opening from slide bar
                PaywallMatchedAppsList.ItemsSource = null;  // Clear display
                _searchApps.Clear();
                DataViewSwitchV.SelectedAppId = gameId;

                // Update search field with the game name
                string searchQuery = gameName ?? gameId;
                if (!string.IsNullOrWhiteSpace(searchQuery))
                {
                    searchBox.Text = searchQuery;

                    if (_allGames == null || _allGames.Count == 0)
                    {
                        // Keep empty silently
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Remove debug technical popup - use Debug output instead
                System.Diagnostics.Debug.WriteLine($"ShowOptimizationGame error: {ex.Message}");
            }
        }

        public void RefreshOptimizeDataStatus()
        {
        }

        /// <summary>
        /// Returning false reports the escape as not handled by this tab.
        /// </summary>
        public bool TryHandleEscapeGlobalCancel() => false;

        public bool TryHandleErrorTabUiCancel() => false;

        /// <summary>
        /// Posts the work to the dispatcher and reapplies the executable's current priority to the
        /// combo box, skipping it until the view is initialized, data is present and settings
        /// aren't loading. The finally block releases selectchangelock before ChangeColorSlowly
        /// performs the same lookup again and holds the lock for its extra 20 ms.
        /// </summary>
        public void RestoreFromTray()
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_isInitialized || _isLoadingSettings || AppData == null || ChoosePriority == null)
                        return;

                    try
                    {
                        selectchangelock = true;
                        var appPath = APPEXE.Text;
                        var priority = new optimizeGames().CheckPriority(appPath);
                        if (priority == "normal") ChoosePriority.SelectedIndex = 0;
                        else if (priority == "abovenormal" || priority == "above normal") ChoosePriority.SelectedIndex = 1;
                        else if (priority == "high") ChoosePriority.SelectedIndex = 2;
                    }
                    finally
                    {
                        selectchangelock = false;
                    }

                    _ = ChangeColorSlowly();
                }));
            }
            catch
            {
            }
        }
    }
}
