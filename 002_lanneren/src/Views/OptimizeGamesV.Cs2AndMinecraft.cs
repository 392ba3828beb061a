using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Engine;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using Windows.UI;
using lanneren.Core;
using lanneren.Views;
using lanneren.Core.Compat;

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV : UserControl
    {
        void ShowCs2ConfigOnDisk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_lastCfgPath) || !File.Exists(_lastCfgPath)) return;
            try { Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + _lastCfgPath + "\"", UseShellExecute = true }); }
            catch (Exception) { }
        }

        void UpdateCs2LineNumbers(string text)
        {
            if (CS2ConfigLineNumbers == null) return;
            // An empty editor still shows 10 numbered lines. Otherwise there is one number per
            // '\r'-separated line, with at least 1.
            int lineCount = string.IsNullOrEmpty(text) ? 10 : text.Split('\r').Length;
            CS2ConfigLineNumbers.Text = string.Join("\n", Enumerable.Range(1, Math.Max(1, lineCount)));
        }

        void ApplyCs2SyntaxHighlighting(string text)
        {
            if (CS2_config_file_data == null || string.IsNullOrEmpty(text)) return;
            RichEditTextDocument doc = CS2_config_file_data.Document;

            // Resets the whole text to the base colour first, so spans left from an earlier pass
            // do not keep stale colours.
            ITextRange baseRange = doc.GetRange(0, text.Length);
            baseRange.CharacterFormat.ForegroundColor = Color.FromArgb(255, 228, 228, 228);

            int offset = 0;
            string[] lines = text.Split('\r');
            foreach (string rawLine in lines)
            {
                // Each line takes its length plus one character for the '\r' separator. An empty
                // line moves the offset by 1.
                if (rawLine.Length == 0) { offset += 1; continue; }

                Match commentMatch = Cs2CommentRegex.Match(rawLine);
                // Commands, numbers and strings are matched only in the part before the comment,
                // so text inside a comment is never coloured as code.
                int commandEnd = commentMatch.Success ? commentMatch.Index : rawLine.Length;
                string code = rawLine.Substring(0, commandEnd);

                Match cmdMatch = Cs2CommandRegex.Match(code);
                if (cmdMatch.Success && cmdMatch.Groups[1].Length > 0)
                {
                    int s = offset + cmdMatch.Groups[1].Index;
                    doc.GetRange(s, s + cmdMatch.Groups[1].Length).CharacterFormat.ForegroundColor = Color.FromArgb(255, 111, 211, 138);
                }

                foreach (Match m in Cs2NumberRegex.Matches(code))
                {
                    int s = offset + m.Index;
                    doc.GetRange(s, s + m.Length).CharacterFormat.ForegroundColor = Color.FromArgb(255, 126, 200, 227);
                }
                foreach (Match m in Cs2StringRegex.Matches(code))
                {
                    int s = offset + m.Index;
                    doc.GetRange(s, s + m.Length).CharacterFormat.ForegroundColor = Color.FromArgb(255, 224, 176, 107);
                }

                // The comment colour goes on last and wins over any earlier colour in the same
                // range.
                if (commentMatch.Success)
                {
                    int s = offset + commentMatch.Index;
                    doc.GetRange(s, s + commentMatch.Length).CharacterFormat.ForegroundColor = Color.FromArgb(255, 106, 106, 106);
                }

                // Matches the single '\r' removed by Split. For example, lines "ab" and "c" start
                // at offsets 0 and 3.
                offset += rawLine.Length + 1;
            }
        }

        static string SanitizeCs2SmartQuotes(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Curly quotes pasted from other editors become plain ASCII quotes, which the config
            // format needs for strings.
            return text.Replace('“', '"').Replace('”', '"').Replace('‘', '\'').Replace('’', '\'');
        }

        async Task LoadCs2ConfigAsync(string name, string knownPath = null)
        {
            if (CS2_config_file_data == null) return;
            SetCs2Status(IsPl() ? "Wczytuję konfigurację..." : "Loading configuration...");
            _loadingCs2 = true;
            try
            {
                string gameFolder = null;
                // The tracked game name is tried first. If it gives no folder, the name passed in
                // is tried next. An error in the first lookup counts as "not found".
                if (!string.IsNullOrEmpty(Gname))
                {
                    try { gameFolder = await Task.Run(() => FindGames.GetInstallLocation(Gname)); }
                    catch { }
                }
                if (string.IsNullOrWhiteSpace(gameFolder)) gameFolder = "";

                if (string.IsNullOrWhiteSpace(gameFolder))
                    gameFolder = (await Task.Run(() => FindGames.GetInstallLocation(name))) ?? "";

                string cfgFolder = ResolveCs2CfgFolder(gameFolder);
                if (string.IsNullOrEmpty(cfgFolder))
                {
                    SetCs2Status(IsPl() ? "Nie znaleziono folderu cfg CS2" : "CS2 cfg folder not found");
                    SetCs2BottomVis(false);
                    return;
                }

                string userCfg = Path.Combine(cfgFolder, "Smooth_User_Config.cfg");
                string autoexec = Path.Combine(cfgFolder, "autoexec.cfg");
                SetCs2Status(IsPl() ? "Aktualizuję autostart i odczyt kolejek..." : "Updating autostart and queue reader...");
                string content = await Task.Run(() => EnsureCs2UserConfig(userCfg, autoexec));
                // The hooked autoexec is the baseline the start-up heal writes back after a game update.
                await Task.Run(() => { Directory.CreateDirectory(Path.GetDirectoryName(optimizeGames.Cs2AutoexecBaseline)!); File.Copy(autoexec, optimizeGames.Cs2AutoexecBaseline, true); });
                ApplyCs2EditorText(content);
                _lastCfgPath = userCfg;

                SetCs2Status(IsPl() ? "Przygotowuję podgląd…" : "Preparing preview…");
                byte[] png = await Task.Run(() =>
                {
                    try { return Views.Cs2ConfigPreview.Render(content); }
                    catch { return Array.Empty<byte>(); }
                });
                if (png.Length > 0)
                {
                    // The preview is shown only after the editor and image controls exist, with a
                    // short pause so the layout has settled.
                    await WaitCs2EditorReadyAsync();
                    await Task.Delay(80);

                    BitmapImage bmp = new BitmapImage();
                    using (InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream())
                    {
                        await stream.WriteAsync(png.AsBuffer());
                        stream.Seek(0);
                        await bmp.SetSourceAsync(stream);
                    }
                    if (CS2_PreviewImage != null) CS2_PreviewImage.Source = bmp;
                    if (CS2_previewOverlay != null) CS2_previewOverlay.Visibility = Visibility.Visible;
                    if (CS2_liveCheckStripe != null) CS2_liveCheckStripe.Visibility = Visibility.Visible;
                    CS2_config_file_data.Focus(FocusState.Programmatic);
                }

                SetCs2BottomVis(true);
                string cachedRateForLabel = App.GetCachedHz();
                if (!string.IsNullOrWhiteSpace(cachedRateForLabel))
                {
                    SetCs2Status((IsPl() ? "Aktualny parametr sieci (Hz): " : "Current network rate (Hz): ") + cachedRateForLabel);
                    // Runs as fire-and-forget. The cached rate is shown right away while this
                    // check runs.
                    _ = CheckCs2Hz();
                }
                else
                {
                    SetCs2Status(IsPl() ? "Aktualny parametr sieci (Hz): -" : "Current network rate (Hz): -");
                }
                string skip = _launch_options_skip;
                if (!string.IsNullOrWhiteSpace(skip))
                    _ = SaveLaunchOptionsSkipAsync(name, skip);
            }
            catch (Exception ex)
            {
                SetCs2Status((IsPl() ? "Błąd: " : "Error: ") + ex.Message);
            }
            finally
            {
                _loadingCs2 = false;
            }
        }

        static string EnsureCs2UserConfig(string cfgFile, string autoexecFile)
        {
            // Creates empty files if missing, so the hook can always be written and the editor
            // opens an empty config instead of throwing.
            if (!File.Exists(cfgFile)) File.WriteAllText(cfgFile, "");
            if (!File.Exists(autoexecFile)) File.WriteAllText(autoexecFile, "");

            List<string> autoexecLines = File.ReadAllLines(autoexecFile).ToList();
            // Removes earlier copies of the two hook lines, in any case and with or without the
            // ".cfg" suffix, then adds them again at the end. Repeated loads never stack
            // duplicates, and the exec line always comes before host_writeconfig.
            autoexecLines.RemoveAll(line =>
            {
                string t = line.Trim();
                return t.Equals("host_writeconfig", StringComparison.OrdinalIgnoreCase)
                    || t.Equals("exec Smooth_User_Config", StringComparison.OrdinalIgnoreCase)
                    || t.Equals("exec Smooth_User_Config.cfg", StringComparison.OrdinalIgnoreCase);
            });
            autoexecLines.Add("exec Smooth_User_Config");
            autoexecLines.Add("host_writeconfig");
            File.WriteAllLines(autoexecFile, autoexecLines);

            return File.ReadAllText(cfgFile);
        }

        string ApplyCs2EditorText(string content)
        {
            // The RichEditBox stores line breaks as a bare '\r'. Offsets and line counts below
            // rely on text read back from the document, not on the raw file.
            _cs2LastSeenText = (content ?? "").Replace("\r\n", "\r").Replace("\n", "\r");
            CS2_config_file_data.Document.SetText(TextSetOptions.None, content ?? "");
            CS2_config_file_data.Document.GetText(TextGetOptions.None, out string normalized);
            _cs2LastSeenText = normalized;
            UpdateCs2LineNumbers(normalized);
            ApplyCs2SyntaxHighlighting(normalized);
            return normalized;
        }

        async Task WaitCs2EditorReadyAsync()
        {
            // Polls for up to 24 × 40 ms, about 1 s. It then returns anyway, and callers still
            // null-check the controls.
            for (int i = 0; i < 24; i++)
            {
                try
                {
                    if (CS2_config_file_data != null && CS2_PreviewImage != null)
                        return;
                }
                catch { }
                await Task.Delay(40);
            }
        }

        static string ResolveCs2CfgFolder(string installPath)
        {
            if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath)) return "";
            // The newer layout "game/csgo/cfg" is checked before "csgo/cfg". The first folder that
            // exists wins. An empty result means no config folder.
            string[] candidates =
            {
                Path.Combine("game", "csgo", "cfg"),
                Path.Combine("csgo", "cfg"),
            };
            foreach (string rel in candidates)
            {
                string full = Path.Combine(installPath, rel);
                if (Directory.Exists(full)) return full;
            }
            return "";
        }

        static async Task WaitElementLoadedAsync(FrameworkElement el)
        {
            if (el == null) return;
            // Yield even when the element is already sized, so the caller always resumes
            // asynchronously.
            if (el.ActualWidth > 0 && el.ActualHeight > 0) { await Task.Yield(); return; }
            var tcs = new TaskCompletionSource<object>();
            RoutedEventHandler handler = null;
            handler = (s, e) => { el.Loaded -= handler; tcs.TrySetResult(null); };
            el.Loaded += handler;
            // Checks again after subscribing, in case the element was laid out between the first
            // check and adding the handler, where Loaded would never fire again.
            if (el.ActualWidth > 0 && el.ActualHeight > 0) { el.Loaded -= handler; await Task.Yield(); return; }
            await tcs.Task;
        }

        void MinecraftVersionSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MinecraftVersionSearchHint != null)
                MinecraftVersionSearchHint.Visibility = string.IsNullOrEmpty(MinecraftVersionSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
            RefreshMinecraftVersionTiles();
        }

        async Task LoadMinecraftVersionsAsync()
        {
            if (MinecraftVersionTiles == null || MinecraftVersionCategoryChips == null) return;
            SetMcLoaderStatus(IsPl() ? "Ładuję wersje Minecraft..." : "Loading Minecraft versions...");
            MinecraftVersionCategoryChips.Children.Clear();
            MinecraftVersionTiles.Children.Clear();
            _mcCategoryOrder.Clear();
            _mcVersionsByCategory.Clear();
            try
            {
                _mcVersions = await Task.Run(() => lanneren.Engine.McInstall.FetchVersionList());
            }
            catch
            {
                _mcVersions = new List<string>();
            }
            if (_mcVersions.Count == 0)
            {
                SetMcLoaderStatus(IsPl() ? "Nie udało się pobrać wersji z Mojangu." : "Could not fetch versions from Mojang.");
                return;
            }
            PopulateMinecraftVersionTiles();
            SetMcLoaderStatus(null);
        }

        void PopulateMinecraftVersionTiles()
        {
            MinecraftVersionCategoryChips?.Children.Clear();
            MinecraftVersionTiles?.Children.Clear();
            _mcCategoryOrder.Clear();
            _mcVersionsByCategory.Clear();
            _selectedMcVersionTile = null;
            _selectedMcCategoryChip = null;
            _selectedMcCategory = "";
            _minecraftVersion = "";
            if (MinecraftVersionSearch != null) MinecraftVersionSearch.Text = string.Empty;
            UpdateMinecraftSummary();

            // Categories are sorted by sort key. "N.x" groups rank above "1.N" series, and
            // unparsable names (key 0) go last.
            foreach (var catGroup in _mcVersions
                .GroupBy(GetMinecraftVersionCategory)
                .OrderByDescending(g => GetMinecraftCategorySortKey(g.Key)))
            {
                string category = catGroup.Key;
                _mcCategoryOrder.Add(category);
                _mcVersionsByCategory[category] = catGroup
                    .OrderByDescending(v => v, McVersionComparer.Instance)
                    .ToList();

                if (MinecraftVersionCategoryChips == null) continue;
                Border chip = CreateMinecraftTile(category, McTileKind.Category);
                AttachMcTileClick(chip, () => SelectMinecraftCategory(category, refreshTiles: true));
                MinecraftVersionCategoryChips.Children.Add(chip);
            }

            if (_mcCategoryOrder.Count > 0)
                SelectMinecraftCategory(_mcCategoryOrder[0], refreshTiles: true);

            StartMcLoaderPrefetch(_mcVersions);
        }

        void SelectMinecraftCategory(string category, bool refreshTiles)
        {
            if (string.IsNullOrEmpty(category) || !_mcVersionsByCategory.ContainsKey(category)) return;
            if (_selectedMcCategoryChip != null) ApplyMinecraftTileSelection(_selectedMcCategoryChip, false);
            _selectedMcCategory = category;
            _selectedMcCategoryChip = MinecraftVersionCategoryChips?.Children.OfType<Border>()
                .FirstOrDefault(c => string.Equals((c.Tag as string) ?? "", category, StringComparison.Ordinal));
            if (_selectedMcCategoryChip != null) ApplyMinecraftTileSelection(_selectedMcCategoryChip, true);
            if (refreshTiles) RefreshMinecraftVersionTiles();
        }

        void RefreshMinecraftVersionTiles()
        {
            if (MinecraftVersionTiles == null) return;
            MinecraftVersionTiles.Children.Clear();
            _selectedMcVersionTile = null;

            string query = MinecraftVersionSearch?.Text?.Trim() ?? "";
            IEnumerable<string> list;
            if (query.Length > 0)
            {
                list = _mcCategoryOrder
                    .SelectMany(cat => _mcVersionsByCategory.TryGetValue(cat, out var vs) ? vs : Enumerable.Empty<string>())
                    .Where(v => v.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(v => v, McVersionComparer.Instance);
            }
            else if (!string.IsNullOrEmpty(_selectedMcCategory) && _mcVersionsByCategory.TryGetValue(_selectedMcCategory, out List<string> selected))
            {
                list = selected;
            }
            else
            {
                list = Array.Empty<string>();
            }

            string saved = _minecraftVersion;
            foreach (string version in list)
            {
                Border tile = CreateVersionTile(version);
                MinecraftVersionTiles.Children.Add(tile);
                if (!string.IsNullOrEmpty(saved) && string.Equals(version, saved, StringComparison.OrdinalIgnoreCase))
                {
                    _selectedMcVersionTile = tile;
                    ApplyMinecraftTileSelection(tile, true);
                }
            }
        }

        void ApplyMinecraftTileSelection(Border tile, bool selected)
        {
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

        void ApplyMinecraftLabels()
        {
            bool pl = IsPl();
            if (McTitle != null) McTitle.Text = pl ? "Optymalizator Minecraft" : "Minecraft optimizer";
            if (McIntro != null) McIntro.Text = pl
                ? "Wybierz wersję gry i loader. Potem wgramy Forge / Fabric / NeoForge i nasze mody."
                : "Pick the game version and loader. Then we install Forge / Fabric / NeoForge and our mods.";
            if (McStep1Title != null) McStep1Title.Text = pl ? "Wersja gry" : "Game version";
            if (McStep1Hint != null) McStep1Hint.Text = pl ? "Najpierw seria (np. 1.21), potem dokładny numer." : "Pick the series first (e.g. 1.21), then the exact version.";
            if (McSeriesLabel != null) McSeriesLabel.Text = pl ? "Seria" : "Series";
            if (McVersionLabel != null) McVersionLabel.Text = pl ? "Numer wersji" : "Version number";
            if (McStep2Title != null) McStep2Title.Text = pl ? "Loader" : "Loader";
            if (McStep2Hint != null) McStep2Hint.Text = pl ? "To baza pod mody. Wybierz ten, którego używasz na serwerze / w launcherze." : "This is the mod base. Pick the one you use on the server / in the launcher.";
            if (MinecraftVersionSearchHint != null) MinecraftVersionSearchHint.Text = pl ? "Szukaj wersji, np. 1.21.4" : "Search version, e.g. 1.21.4";
            if (OptimizeBtnClick != null) OptimizeBtnClick.Content = pl ? "Zainstaluj i optymalizuj" : "Install and optimize";
            if (McOptimizeHint != null) McOptimizeHint.Text = pl
                ? "Otworzy się okno postępu. Na końcu potwierdzisz instalację loadera i kopię modów."
                : "A progress window opens. You confirm the loader install and the mods copy at the end.";
            UpdateMinecraftSummary();
        }

        void UpdateMinecraftSummary()
        {
            if (McSelectionSummary == null) return;
            if (string.IsNullOrWhiteSpace(_minecraftVersion))
            {
                McSelectionSummary.Visibility = Visibility.Collapsed;
                return;
            }
            string base_ = (_selectedMcModBaseTile?.Tag as string) ?? "";
            McSelectionSummary.Visibility = Visibility.Visible;
            McSelectionSummary.Text = string.IsNullOrWhiteSpace(base_)
                ? (IsPl() ? "Wybrano wersję " : "Selected ") + _minecraftVersion
                : (IsPl() ? "Wybrano " : "Selected ") + _minecraftVersion + "  ·  " + base_;
        }

        static string GetMinecraftVersionCategory(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return "Other";
            string[] parts = version.Split('.');
            // "1.21.4" goes to "1.21". A version whose first part is not "1", such as "24w10a",
            // goes to "24w10a.x". Empty input goes to "Other".
            if (parts.Length >= 2 && parts[0] == "1") return "1." + parts[1];
            if (parts.Length >= 1 && parts[0].Length > 0) return parts[0] + ".x";
            return "Other";
        }

        static int GetMinecraftCategorySortKey(string category)
        {
            if (string.IsNullOrEmpty(category)) return 0;
            // For example "1.21" gives 1021 and "2.x" gives 2002. Category names that do not parse
            // give 0.
            if (category.StartsWith("1.", StringComparison.Ordinal) && int.TryParse(category.Substring(2), out int minor)) return 1000 + minor;
            if (category.EndsWith(".x", StringComparison.Ordinal) && int.TryParse(category.Substring(0, category.Length - 2), out int mainPart)) return 2000 + mainPart;
            return 0;
        }

        McLoaderIds FindCachedMcLoaders(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return null;
            lock (_mcLoaderCacheLock)
            {
                // An exact key match comes first. The loop then allows differences in case and
                // surrounding whitespace. Entries with no loader are never returned.
                if (_mcLoaderCache.TryGetValue(version, out var exact) && exact.HasAny) return exact;
                foreach (var kv in _mcLoaderCache)
                {
                    if (kv.Value.HasAny && string.Equals(kv.Key.Trim(), version.Trim(), StringComparison.OrdinalIgnoreCase))
                        return kv.Value;
                }
                return null;
            }
        }

        void StartMcLoaderPrefetch(IList<string> versions)
        {
            // Cancels any earlier prefetch, so a reload does not leave two crawls running.
            try { _mcLoaderPrefetchCts?.Cancel(); } catch { }
            _mcLoaderPrefetchCts = new CancellationTokenSource();
            var queue = versions
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (queue.Count == 0) return;
            _ = PrefetchMcLoadersAsync(queue, _mcLoaderPrefetchCts.Token);
        }

        async Task PrefetchMcLoadersAsync(List<string> versions, CancellationToken token)
        {
            // At most 12 loader lookups run at once. The gate is released in finally, so a failing
            // lookup never blocks the rest.
            const int concurrency = 12;
            using var gate = new SemaphoreSlim(concurrency, concurrency);
            var tasks = new List<Task>(versions.Count);
            foreach (var v in versions)
            {
                if (token.IsCancellationRequested) break;
                await gate.WaitAsync(token).ConfigureAwait(false);
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        if (token.IsCancellationRequested) return;
                        var ids = await McLoaderUtil.FetchVersionLoaderIdsAsync(v).ConfigureAwait(false);
                        if (ids != null && ids.HasAny)
                            CacheMcLoaders(v, ids);
                    }
                    finally
                    {
                        gate.Release();
                    }
                }, token));
            }
            // Cancellation and lookup failures are ignored. Prefetching only warms the cache.
            try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
        }

        Border CreateVersionTile(string version)
        {
            var tile = CreateMinecraftTile(version, McTileKind.Version);
            AttachMcTileClick(tile, () => SelectMinecraftVersion(tile, version));
            return tile;
        }

        static void AttachMcTileClick(Border tile, Action action)
        {
            tile.IsTapEnabled = true;
            tile.IsHitTestVisible = true;
            tile.PointerReleased += (_, e) =>
            {
                // Marks the pointer event as handled, so parent tiles do not react too. Errors in
                // the action are swallowed so a click never crashes the page.
                e.Handled = true;
                try { action(); } catch (Exception) { }
            };
        }

        Border CreateMinecraftTile(string text, McTileKind kind)
        {
            bool loader = kind == McTileKind.Loader;
            bool category = kind == McTileKind.Category;
            return new Border
            {
                Background = SwBrush("SwCardHiBrush", Color.FromArgb(255, 22, 22, 22)),
                BorderBrush = SwBrush("SwCtlLineBrush", Color.FromArgb(255, 42, 42, 42)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(category ? 16 : 10),
                Padding = new Thickness(loader ? 18 : (category ? 12 : 10), category ? 5 : 8, loader ? 18 : (category ? 12 : 10), category ? 5 : 8),
                Margin = new Thickness(0, 0, 6, 6),
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 228, 228, 228)),
                    FontSize = loader ? 14 : 12,
                    FontWeight = (loader || category) ? FontWeights.SemiBold : FontWeights.Normal
                },
                Tag = text
            };
        }

        void SelectMinecraftVersion(Border tile, string version)
        {
            if (_selectedMcVersionTile != null) ApplyMinecraftTileSelection(_selectedMcVersionTile, false);
            _selectedMcVersionTile = tile;
            ApplyMinecraftTileSelection(tile, true);
            _minecraftVersion = version;
            if (AppCurrent != null) AppCurrent.mc_version = version;
            SelectMinecraftCategory(GetMinecraftVersionCategory(version), refreshTiles: false);
            UpdateMinecraftSummary();
            _ = ShowModChooserAsync();
        }

        async Task ShowModChooserAsync()
        {
            string version = _minecraftVersion;
            if (string.IsNullOrWhiteSpace(version)) return;

            // Clears the tiles and IDs first, so loaders from the previous version never stay next
            // to the new selection.
            ApplyMcLoaderTiles(null);

            var cached = FindCachedMcLoaders(version);
            if (cached != null && cached.HasAny)
                ApplyMcLoaderTiles(cached);
            else
                SetMcLoaderStatus(IsPl() ? "Sprawdzam loadery dla tej wersji..." : "Checking loaders for this version...");

            McLoaderIds ids = await Task.Run(() => McLoaderUtil.FetchVersionLoaderIdsAsync(version).GetAwaiter().GetResult());
            // Drops the result if the user has picked another version while the fetch was running,
            // so old loaders never replace the current ones.
            if (!string.Equals(_minecraftVersion, version, StringComparison.OrdinalIgnoreCase))
                return;

            if (ids != null && ids.HasAny)
                CacheMcLoaders(version, ids);
            ApplyMcLoaderTiles(ids);
        }

        void SetMcLoaderStatus(string text)
        {
            if (McLoaderStatus == null) return;
            bool show = !string.IsNullOrWhiteSpace(text);
            McLoaderStatus.Text = text ?? "";
            McLoaderStatus.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        void ApplyMcLoaderTiles(McLoaderIds ids)
        {
            if (MinecraftModBaseTiles == null) return;
            MinecraftModBaseTiles.Children.Clear();
            _selectedMcModBaseTile = null;
            _modsid = "";
            _forgeId = "";
            _fabricId = "";
            _neoForgeId = "";

            if (ids == null || !ids.HasAny)
            {
                SetVis(ChooseModBase, true);
                SetVis(OptimizeBtnClick, false);
                SetMcLoaderStatus(IsPl()
                    ? "Brak Forge / Fabric / NeoForge dla tej wersji. Wybierz inną."
                    : "No Forge / Fabric / NeoForge for this version. Pick another.");
                return;
            }

            SetMcLoaderStatus(null);
            SetVis(ChooseModBase, true);
            Border first = null;
            // Tiles are added in the order Forge, NeoForge, Fabric. first ends up as the last one
            // added, so Fabric is preselected when it is available.
            if (ids.HasForge)
            {
                _forgeId = ids.ForgeId;
                first = AddModBaseTile("Forge");
            }
            if (ids.HasNeoForge)
            {
                _neoForgeId = ids.NeoForgeId;
                first = AddModBaseTile("NeoForge");
            }
            if (ids.HasFabric)
            {
                _fabricId = ids.FabricId;
                first = AddModBaseTile("Fabric");
            }
            if (first != null) SelectMinecraftModBase(first);
        }

        Border AddModBaseTile(string name)
        {
            var tile = CreateMinecraftTile(name, McTileKind.Loader);
            AttachMcTileClick(tile, () => SelectMinecraftModBase(tile));
            MinecraftModBaseTiles.Children.Add(tile);
            return tile;
        }

        void SelectMinecraftModBase(Border tile)
        {
            if (_selectedMcModBaseTile != null) ApplyMinecraftTileSelection(_selectedMcModBaseTile, false);
            _selectedMcModBaseTile = tile;
            ApplyMinecraftTileSelection(tile, true);
            string base_ = (tile.Tag as string) ?? "";
            // Maps the chosen tile to its loader id. If the id is empty, the install button stays
            // hidden.
            _modsid =
                base_ == "Forge" ? _forgeId :
                base_ == "NeoForge" ? _neoForgeId :
                base_ == "Fabric" ? _fabricId :
                "";
            bool haveBase = !string.IsNullOrWhiteSpace(_modsid);
            SetVis(OptimizeBtnClick, haveBase);
            SetVis(McOptimizeHint, haveBase);
            UpdateMinecraftSummary();
        }

        async void Minecraft_Optimize_Click(object sender, RoutedEventArgs e)
        {
            string version = _minecraftVersion ?? "";
            McLoaderIds ids = null;
            lock (_mcLoaderCacheLock)
                _mcLoaderCache.TryGetValue(version, out ids);
            if (ids == null)
                ids = await Task.Run(() => McLoaderUtil.FetchVersionLoaderIdsAsync(version).GetAwaiter().GetResult());
            if (ids != null && ids.HasAny)
                CacheMcLoaders(version, ids);
            if (ids != null && ids.HasAny)
            {
                _forgeId = ids.ForgeId;
                _neoForgeId = ids.NeoForgeId;
                _fabricId = ids.FabricId;
            }
            // The user's chosen tile is mapped again to the loader ids just read, so the choice is kept.
            if (_selectedMcModBaseTile != null) SelectMinecraftModBase(_selectedMcModBaseTile);

            string base_ = (_selectedMcModBaseTile?.Tag as string) ?? "";
            McLoaderIds readyIds = new McLoaderIds
            {
                ForgeId = _forgeId ?? "",
                NeoForgeId = _neoForgeId ?? "",
                FabricId = _fabricId ?? ""
            };
            if (readyIds.HasAny && !string.IsNullOrWhiteSpace(base_))
            {
                // The paywall preview flag is always turned off again, even if the first-run
                // screen throws.
                try
                {
                    if (Application.Current is App smoothApp)
                        smoothApp.SetPaywallMinecraftLoaderStatusPreview(true);
                    await ShowFirstRunScreenAsync("minecraft");
                }
                finally
                {
                    if (Application.Current is App smoothAppDone)
                        smoothAppDone.SetPaywallMinecraftLoaderStatusPreview(false);
                }
            }
            else
            {
                SetMcLoaderStatus(IsPl()
                    ? "Nie udało się ustalić loadera. Wybierz inną wersję lub spróbuj ponownie za chwilę."
                    : "Could not determine the loader. Pick another version or try again in a moment.");
                ShowOptimizedHint();
            }
        }

        async Task LoadGameModsAsync(string gameId, string gameName)
        {
            if (ModOptions == null) return;
            ModProgress?.SetAll(0, 0, "");
            await Task.Run(() => ModRuntime.EnsureManifest(_scriptsDir));
            var mods = await Task.Run(() => ModRuntime.GameGroups(gameId, gameName));
            var repCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var fileRepCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var fileKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in mods)
            {
                // The ini name is the legacy count key, with id as the fallback. The file-set key
                // tries file, then reg_file, then reg_key, then name.
                string legacyKey = !string.IsNullOrWhiteSpace(m.ini) ? m.ini : m.id;
                string fileSetKey = !string.IsNullOrWhiteSpace(m.file)
                    ? m.file
                    : (!string.IsNullOrWhiteSpace(m.reg_file) ? m.reg_file : (!string.IsNullOrWhiteSpace(m.reg_key) ? m.reg_key : m.name));
                if (!string.IsNullOrWhiteSpace(legacyKey))
                    repCount[legacyKey] = repCount.TryGetValue(legacyKey, out var c) ? c + 1 : 1;
                if (!string.IsNullOrWhiteSpace(m.id)) fileKey[m.id] = fileSetKey;
                if (!string.IsNullOrWhiteSpace(fileSetKey))
                    fileRepCount[fileSetKey] = fileRepCount.TryGetValue(fileSetKey, out var fc) ? fc + 1 : 1;
            }
            var saved = (await Task.Run(() => ModRuntime.SelectedIds(gameName))).ToList();
            var alreadyInstalled = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var installedFileSetCount = 0;
            if (Application.Current is App smoothApp)
            {
                var installedSteps = await Task.Run(() => smoothApp.GetInstalledOptimizeSteps(useCache: false));
                foreach (var st in installedSteps)
                    if (!string.IsNullOrWhiteSpace(st.OptimizeStepId)) alreadyInstalled[st.OptimizeStepId] = st.Revision;
                var installedFileSets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var st in installedSteps)
                {
                    if (string.IsNullOrWhiteSpace(st.OptimizeStepId)) continue;
                    if (fileKey.TryGetValue(st.OptimizeStepId, out var fs) && !string.IsNullOrWhiteSpace(fs))
                        installedFileSets.Add(fs);
                }
                installedFileSetCount = installedFileSets.Count;
            }
            // File-set counts are used when any exist. Otherwise it falls back to the legacy
            // ini/id counts.
            int repCountForGame = fileRepCount.Count > 0 ? fileRepCount.Values.Sum() : repCount.Values.Sum();
            int gobalCountForGame = fileRepCount.Count > 0 ? fileRepCount.Count : repCount.Count;
            if (CS2Opt != null) CS2Opt.Text = L("Zainstaluj {1} optymalizacji", "Install {1} optimizations", gameName, repCountForGame);
            _pendingModCount = repCountForGame;
            _pendingModFileCount = gobalCountForGame;
            int modRevBoost = ModRuntime.ModMenuRevisionBump;
            // The revision bump applies once: it is read, then reset to 0.
            ModRuntime.ModMenuRevisionBump = 0;
            if (Application.Current is App sa)
                ModMenuUi.ApplyRevisionForProfile(sa, FindGames.GetProfile(gameName), "Mods_" + gameName, modRevBoost);
            else
                UpdateProfileMenuReadyHint(gobalCountForGame);
            string gameTemplateId = ModRuntime.GameTemplateId(gameId);
            bool gameTemplateOnly = mods.Any(m =>
                !string.IsNullOrWhiteSpace(gameTemplateId)
                && string.Equals(m.template, gameTemplateId, StringComparison.OrdinalIgnoreCase));
            string altMemoryHint = gameTemplateOnly
                ? "Pamięć RAM nie jest dostępna w tym pakiecie gry."
                : ModRuntime.GameInfoText;
            ModOptions.SetModel(mods, repCount, saved, alreadyInstalled, gobalCountForGame, fileRepCount, altMemoryHint, fileKey, installedFileSetCount);
        }

        async Task LoadFiveMAsync()
        {
            bool repetitions = false;
            var msgGot = await Task.Run(() => CommandLine.GetFivemDataInBrackets());
            var dataFile = Path.Combine(_scriptsDir, "data.txt");
            if (!File.Exists(dataFile)) { Debug.WriteLine("FiveM data.txt не найден"); return; }
            string[] rawLines = await File.ReadAllLinesAsync(dataFile);
            var variableAssignments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var parsedLines = new List<string>();
            foreach (var raw in rawLines)
            {
                var line = raw.Split(new[] { "//" }, StringSplitOptions.None)[0];
                line = Regex.Replace(line, @"^\s*(if|elseif|else|end)\b", m => m.Value.ToUpperInvariant(), RegexOptions.IgnoreCase);
                var assign = Regex.Match(line, @"^\s*%([^%]+)%\s*=\s*(.+?)\s*$");
                if (assign.Success)
                {
                    var value = assign.Groups[2].Value.Trim();
                    if (value.StartsWith("\"", StringComparison.Ordinal) && value.EndsWith("\"", StringComparison.Ordinal))
                        value = value.Substring(1, value.Length - 2);
                    variableAssignments[assign.Groups[1].Value.Trim().ToLowerInvariant()] = value;
                }
                parsedLines.Add(line);
            }
            var dataFilePattern = Regex.Matches(File.ReadAllText(dataFile), @"{([^}]+)}")
                .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            var groups = new List<FiveMItemVM>();
            readLines(variableAssignments, parsedLines, msgGot, groups, ref repetitions, dataFilePattern);
            // When repeats were found, each repeated group's count is lowered by one, but never
            // below 0.
            if (repetitions)
                foreach (var i in groups.Where(v => v.m_reps > 0)) i.m_reps -= 1;
            FiveMLv.ItemsSource = groups;
        }

        async Task LoadFiveMModsAsync(HashSet<string> leftoverInstalled)
        {
            string[] possiblePaths = new[] { _scriptsDir, Path.Combine(_appDir, "FiveM"), _appDir };
            string dataFile = null;
            foreach (var p in possiblePaths)
            {
                var f = Path.Combine(p, "data.txt");
                if (File.Exists(f)) { dataFile = f; break; }
            }

            var groups = new Dictionary<string, FiveMModGroup>(StringComparer.OrdinalIgnoreCase);
            var singles = new List<FiveMSingle>();
            var installed = leftoverInstalled ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in _fivemInstalledKeys)
                installed.Add(key);
            var installedGroupCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            if (dataFile != null)
            {
                Debug.WriteLine("Parsing FiveM data.txt: " + dataFile);
                var lines = await File.ReadAllLinesAsync(dataFile);

                var reString = @"{([^}]+)}";

                foreach (var line in lines)
                {
                    // Removes variable-assignment lines such as "%x% = y", so they are never read
                    // as options.
                    var after = Regex.Replace(line, @"^\s*%[^%]+%\s*=\s*\S+.*$", "");
                    var parts = after.Split(new[] { "//" }, StringSplitOptions.None);
                    string option = parts[0].Trim();
                    string desc = parts.Length > 1 ? parts[1].Trim() : "";

                    // At most two passes. Every branch ends in break, so only the first pass runs
                    // the matching, and retry is 0 only if a branch is left without break.
                    for (int retry = 1; retry >= 0; retry--)
                    {
                        var matches = Regex.Matches(option, reString);

                        if (matches.Count >= 2)
                        {
                            var groupKey = matches[0].Groups[1].Value.Trim();
                            var argSet = matches[1].Groups[1].Value.Trim();
                            var reSet = Regex.Match(desc, @"\((\d+)\)$");
                            // A trailing "(n)" in the description gives the option-set number.
                            // Without it the value is 0.
                            int numericSet = reSet.Success ? int.Parse(reSet.Groups[1].Value) : 0;

                            if (!FiveMGroupBelongsToGame(groupKey)) break;

                            if (!groups.TryGetValue(groupKey, out FiveMModGroup g))
                            {
                                g = new FiveMModGroup { GroupKey = groupKey, Title = groupKey, Options = new List<FiveMSetting>(), GroupVersion = 1 };
                                groups[groupKey] = g;
                            }

                            var nameForOption = ApplyFiveMDataLabel(argSet, desc);
                            var existingOption = g.Options.FirstOrDefault(x => string.Equals(x.OptionKey, argSet, StringComparison.OrdinalIgnoreCase));
                            if (existingOption == null)
                            {
                                g.Options.Add(new FiveMSetting
                                {
                                    Name = nameForOption,
                                    OptionSet = numericSet,
                                    OptionKey = argSet,
                                    Group = g,
                                    GroupKey = groupKey,
                                    IsMutuallyExclusive = true,
                                    Installed = installed.Contains(groupKey + "\u001F" + argSet) || installed.Contains(groupKey + ":" + argSet)
                                });
                            }
                            else
                            {
                                existingOption.Name = nameForOption;
                                existingOption.OptionSet = numericSet;
                            }
                            break;
                        }
                        else if (matches.Count == 1)
                        {
                            var k = matches[0].Groups[1].Value;
                            if (!FiveMGroupBelongsToGame(k)) break;
                            var n = desc == "" ? k.Replace("_", " ") : desc;
                            singles.Add(new FiveMSingle { Name = n, AppKey = k, Installed = installed.Contains(k) });
                            break;
                        }
                        else
                        {
                            // Ends early once a blank line with no description and no option is
                            // reached again.
                            if (retry == 0 && desc == "" && string.IsNullOrEmpty(option)) break;
                            option = option.Replace("%temp%", Environment.GetEnvironmentVariable("TEMP"));
                            option = option.Replace("%appfolder%", _appDir);
                            option = option.Trim().TrimStart('.', '/', '\\');
                            option = Uri.EscapeUriString(option);
                            var uri = option.Substring(option.IndexOf('/') + 1).Trim();
                            if (uri.Length >= 8)
                            {
                                var n = desc == "" ? Path.GetFileName(uri.Replace('/', '\\')) : desc;
                                var argSet = RSPath.IsWindows ? "iexpress" : "unix";
                                var groupKey = "fl";
                                if (!groups.TryGetValue(groupKey, out FiveMModGroup g))
                                {
                                    g = new FiveMModGroup { GroupKey = groupKey, Title = groupKey, Options = new List<FiveMSetting>(), GroupVersion = 1 };
                                    groups[groupKey] = g;
                                }
                                g.Options.Add(new FiveMSetting
                                {
                                    Name = n, OptionSet = 0, OptionKey = argSet, Group = g, GroupKey = groupKey,
                                    Installed = installed.Contains(groupKey + "\u001F" + argSet) || installed.Contains(groupKey + ":" + argSet)
                                });
                            }
                            break;
                        }
                    }
                }
            }

            // Without data.txt entries, a single one-click group is created so the list is never
            // empty.
            if (groups.Count == 0)
            {
                var smoothGroup = new FiveMModGroup
                {
                    GroupKey = "smoothoptimizations",
                    Title = L2("Zoptymalizuj FiveM", "Optimize FiveM"),
                    GroupVersion = 1,
                    Options = new List<FiveMSetting>
                    {
                        new()
                        {
                            Name = L2("Zoptymalizuj FiveM", "Optimize FiveM"),
                            OptionSet = 0,
                            OptionKey = "smoothoptimizations",
                            GroupKey = "smoothoptimizations",
                            IsSmoothOptimizeMain = true,
                            Installed = installed.Contains("smoothoptimizations") || installed.Contains("smoothoptimizations\u001Fsmoothoptimizations") || installed.Contains("smoothoptimizations:smoothoptimizations")
                        }
                    }
                };
                smoothGroup.Options[0].Group = smoothGroup;
                groups[smoothGroup.GroupKey] = smoothGroup;
            }

            if (leftoverInstalled != null && leftoverInstalled.Count > 0)
            {
                int stepRev = 1;
                string gameFolder = AppCurrent?.Fivem_path ?? FindGames.GetGamePath("FiveM");
                // Keys whose separator sits furthest right come first, then ordinal order. For
                // example "abc:x" (separator at 3) is handled before "a:x" (separator at 1), so a
                // longer group key claims its equivalent keys before a shorter one can.
                var sortedLeftover = leftoverInstalled
                    .OrderByDescending(x => x.Contains('\u001F') ? x.IndexOf('\u001F') : x.IndexOf(':'))
                    .ThenBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var leftHandledKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var key in sortedLeftover)
                {
                    if (leftHandledKeys.Contains(key)) continue;
                    string g, argSet;
                    // Keys that parse as version stamps are bookkeeping entries, not installed
                    // options, so they are skipped.
                    if (NumberedVersionStamp.TrySplitStampKey(key, out g, out argSet))
                        continue;
                    int sep = key.IndexOf('\u001F');
                    if (sep > 0)
                    {
                        g = key.Substring(0, sep);
                        argSet = key.Substring(sep + 1);
                    }
                    else
                    {
                        int colon = key.IndexOf(':');
                        if (colon <= 0)
                        {
                            bool isMigrated =
                                string.Equals(key, "smoothoptimizations", StringComparison.OrdinalIgnoreCase) ||
                                key.EndsWith(":on", StringComparison.OrdinalIgnoreCase) ||
                                key.EndsWith(":off", StringComparison.OrdinalIgnoreCase);
                            if (isMigrated)
                            {
                                g = key;
                                // A bare key counts as a group-and-option pair only when it is the
                                // one-click key or ends in ":on" or ":off". Any other bare key
                                // becomes an installed single.
                                argSet = key;
                            }
                            else
                            {
                                singles.Add(new FiveMSingle { Name = key, AppKey = key, Installed = true });
                                continue;
                            }
                        }
                        else
                        {
                            g = key.Substring(0, colon);
                            argSet = key.Substring(colon + 1);
                        }
                    }

                    if (!FiveMGroupBelongsToGame(g)) continue;

                    if (!groups.TryGetValue(g, out FiveMModGroup group))
                    {
                        group = new FiveMModGroup { GroupKey = g, Title = g, GroupVersion = 1, Options = new List<FiveMSetting>() };
                        groups[g] = group;
                    }
                    group.Title = ApplyFiveMDataLabel(g, g);
                    string foundArgSet = null;
                    foreach (var ak in ResolveFiveMAppKeys(g, argSet))
                    {
                        var check = FindGames.GetAddonInstallCheck(ak);
                        if (equalsCaseInsens(check.Args, "Installed")) { foundArgSet = ak; break; }
                    }
                    if (foundArgSet == null)
                    {
                        foreach (var ak in ResolveFiveMAppKeys(g, argSet))
                        {
                            if (!TryGetBestNumberedAppVersion(g, ak, out string fileVer)) continue;
                            foundArgSet = ak;
                            group.GroupVersion = GetFiveMGroupVersion(g, ak, fileVer);
                            break;
                        }
                    }
                    // Falls back to the raw option part of the key. argSet is assigned on every
                    // path that reaches here, so the index recovery below runs only if that part
                    // is null.
                    foundArgSet = foundArgSet ?? argSet;
                    if (foundArgSet == null)
                    {
                        var idxCheck = FindGames.GetAddonInstallCheck("runnedfilewithiddleneworkingarg-" + g);
                        if (!string.IsNullOrEmpty(idxCheck.Args)
                            && int.TryParse(idxCheck.Args.Trim(),
                                System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out int foundIndex))
                        {
                            var recovered = group.Options
                                .FirstOrDefault(o => o.OptionSet == foundIndex && !string.IsNullOrWhiteSpace(o.OptionKey));
                            if (recovered != null)
                                foundArgSet = recovered.OptionKey;
                        }
                    }
                    if (foundArgSet == null) continue;

                    if (!group.Options.Any(o => o.OptionKey == foundArgSet))
                    {
                        group.Options.Add(new FiveMSetting
                        {
                            Name = foundArgSet,
                            OptionSet = 0,
                            OptionKey = foundArgSet,
                            Group = group,
                            GroupKey = g,
                            IsMutuallyExclusive = true,
                            Installed = false,
                            IsSmoothLeftoverInstalledOption = true
                        });
                    }
                    // The check above still uses the name as detected. The canonical app key is
                    // used from here on to read stamps and to mark equivalent keys handled.
                    foundArgSet = ResolveFiveMAppKeys(g, foundArgSet).FirstOrDefault() ?? foundArgSet;
                    installedGroupCounts[g] = installedGroupCounts.TryGetValue(g, out int cnt) ? cnt + 1 : 1;
                    string localVer = "1";
                    int localPaw = 1;
                    if (!string.IsNullOrWhiteSpace(gameFolder))
                    {
                        localPaw = NumberedVersionStamp.TryReadPaw(gameFolder, foundArgSet, out int paw) ? paw : 0;
                        if (localPaw > 0) localVer = localPaw.ToString();
                        else if (NumberedVersionStamp.TryReadVersion(FindGames.GetOptimizeStampFile(gameFolder, foundArgSet), out string sv)) localVer = sv;
                    }
                    group.GroupVersion = Math.Max(group.GroupVersion, GetFiveMGroupVersion(g, foundArgSet, localVer));
                    // Marks every spelling of this option (unit-separator, colon and bare) as
                    // handled, so a later leftover key that means the same option is not counted
                    // twice.
                    foreach (var k in ResolveFiveMEquivalentKeys(g, foundArgSet))
                    {
                        leftHandledKeys.Add(g + "\u001F" + k);
                        leftHandledKeys.Add(g + ":" + k);
                        leftHandledKeys.Add(k);
                    }
                }
            }

            var mainGroup = groups.Values.FirstOrDefault(g => g.Options.Any(o => o.IsSmoothOptimizeMain))
                ?? groups.Values.FirstOrDefault(g => string.Equals(g.GroupKey, "smoothoptimizations", StringComparison.OrdinalIgnoreCase));
            if (mainGroup == null) {
                mainGroup = new FiveMModGroup
                {
                    GroupKey = "smoothoptimizations",
                    Title = L2("Zoptymalizuj FiveM", "Optimize FiveM"),
                    GroupVersion = 1,
                    Options = new List<FiveMSetting>()
                };
                mainGroup.Options.Add(new FiveMSetting { Name = mainGroup.Title, OptionSet = 0, OptionKey = "smoothoptimizations", GroupKey = mainGroup.GroupKey, IsSmoothOptimizeMain = true, Group = mainGroup });
            }
            var mainOpt = mainGroup.Options.FirstOrDefault(o => o.IsSmoothOptimizeMain)
                ?? mainGroup.Options.FirstOrDefault(o => string.Equals(o.OptionKey, "smoothoptimizations", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(o.GroupKey, "smoothoptimizations", StringComparison.OrdinalIgnoreCase)
                    || o.OptionSet == 1);
            if (mainOpt == null) {
                mainOpt = mainGroup.Options.FirstOrDefault() ?? new FiveMSetting { Name = mainGroup.Title, OptionSet = 0, OptionKey = "smoothoptimizations", GroupKey = "smoothoptimizations", Group = mainGroup };
                mainOpt.IsSmoothOptimizeMain = true;
                if (!mainGroup.Options.Contains(mainOpt)) mainGroup.Options.Add(mainOpt);
                mainOpt.Group = mainGroup;
                mainOpt.GroupKey = "smoothoptimizations";
            }
            mainOpt.Installed =
                installed.Contains("smoothoptimizations")
                || installed.Contains("smoothoptimizations:smoothoptimizations")
                || installed.Contains("smoothoptimizations\u001Fsmoothoptimizations")
                || installedGroupCounts.Values.Any(c => c > 0);

            foreach (var g in groups.Values.ToList())
            {
                if (g.GroupKey == "smoothoptimizations") continue;
                BuildFiveMExclusiveOptions(g, installed);
            }

            int fivemOptimizedCount = 0;
            foreach (var g in groups.Values.ToList())
            {
                if (g.GroupKey == "smoothoptimizations") continue;
                if (!FiveMGroupBelongsToGame(g.GroupKey)) continue;
                string topKey = g.Options.FirstOrDefault(o => !string.IsNullOrWhiteSpace(o.OptionKey))?.OptionKey;
                foreach (var o in g.Options.ToList())
                {
                    o.IsMutuallyExclusive = true;
                    if (string.IsNullOrWhiteSpace(o.OptionKey)
                        || o.IsSmoothOptimizeToggle()
                        || o.IsSmoothOptimizeMain
                        || o.IsSmoothOptimizeOption)
                        continue;
                    if (!string.IsNullOrEmpty(topKey)
                        && !string.Equals(topKey, o.OptionKey, StringComparison.OrdinalIgnoreCase))
                        o.IsHiddenAsAdditionalOption = true;
                }
                int groupParts =
                    g.Options.Count(o => o.IsSmoothOptimizeToggle()
                        || o.IsSmoothOptimizeMain
                        || o.IsSmoothOptimizeOption
                        || !string.IsNullOrWhiteSpace(o.OptionKey));
                int done = CountFiveMInstalledFiles(g.GroupKey);
                int expected = groupParts > 0 ? groupParts : Math.Max(1, g.Options.Count);
                // Puts a summary row at the top showing "done/expected". For example, 2 files
                // found out of 3 keyed options gives "Title · 2/3". Its installed state comes from
                // any active option or the group's own install key.
                g.Options.Insert(0, new FiveMSetting
                {
                    Name = g.Title + " · " + done + "/" + expected,
                    OptionSet = 0,
                    OptionKey = g.GroupKey,
                    GroupKey = g.GroupKey,
                    Group = g,
                    IsSmoothOptimizeMain = true,
                    IsMutuallyExclusive = true,
                    Installed =
                        g.Options.Any(o => o.IsSmoothOptimizeStackActive())
                        || installed.Contains(GetFiveMOptionInstallKey(g, new FiveMSetting { OptionKey = g.GroupKey })),
                    PendingMissingFileCount = FiveMGroupHasMissingFileForInstalledOption(g) ? 1 : 0
                });
                // A group adds at least the number it has done, and never more than its distinct
                // canonical option ids, unless done is higher. For example, done=1 with 3 distinct
                // ids and groupMax=5 adds 3.
                int groupPhys = Math.Max(1,
                        g.Options.DistinctBy(o => lanneren.Views.ModSelectionCodec.CanonicalizeOptimizeId(o.OptionKey)).Count());
                int groupMax = g.Options.Count <= 1
                    ? (done > 0 ? Math.Max(1, done) : 0)
                    : Math.Max(1, g.Options.Count(o => o.OptionSet > 0)
                        + g.Options.Count(o => o.IsSmoothOptimizeToggle() || o.IsSmoothOptimizeOption || o.IsSmoothOptimizeMain || !string.IsNullOrWhiteSpace(o.OptionKey)));
                fivemOptimizedCount += Math.Max(done, Math.Min(groupPhys, Math.Max(1, groupMax)));
            }

            var oneClickOnly = new FiveMModGroup
            {
                GroupKey = "smoothoptimizations",
                Title = L2("Zoptymalizuj FiveM", "Optimize FiveM"),
                GroupVersion = 1,
                OneClickOnly = true,
                Options = new List<FiveMSetting>()
            };
            var oneClickMain = new FiveMSetting
            {
                Name = oneClickOnly.Title,
                OptionSet = 0,
                OptionKey = "smoothoptimizations",
                GroupKey = "smoothoptimizations",
                IsSmoothOptimizeMain = true,
                IsMutuallyExclusive = true,
                Group = oneClickOnly,
                Installed =
                    installed.Contains("smoothoptimizations")
                    || installed.Contains("smoothoptimizations:smoothoptimizations")
                    || installed.Contains("smoothoptimizations\u001Fsmoothoptimizations")
                    || installedGroupCounts.Values.Any(c => c > 0)
            };
            oneClickOnly.Options.Add(oneClickMain);
            // The one-click group is kept under a reserved key and put first in the list. Groups
            // keyed "smoothoptimizations" and mainGroup are left out below, so the main action
            // appears only once.
            groups["__oneclick__"] = oneClickOnly;

            // Taken before the list is trimmed and a possible selection reset, so the label count
            // does not drop when the saved selection is cleared.
            int detectedBeforeOneClick = Math.Max(GetLocalFiveMWorkTotal(), fivemOptimizedCount);
            bool preserveManualSelection = _fivemManualSelection.Count > 0;

            var orderedGroups = new List<FiveMModGroup>();
            if (groups.TryGetValue("__oneclick__", out var one))
                orderedGroups.Add(one);
            foreach (var g in groups.Values)
            {
                if (ReferenceEquals(g, mainGroup) || (!string.IsNullOrEmpty(g.GroupKey) && string.Equals(g.GroupKey, "smoothoptimizations", StringComparison.OrdinalIgnoreCase))) continue;
                if (g.Options.Count > 0) orderedGroups.Add(g);
            }

            foreach (var gg in orderedGroups)
                RemovePhantomAddonMarkers(gg);

            int total = orderedGroups.Count;
            int saved = GetFiveMSelectionCount(orderedGroups);
            int local = GetLocalFiveMWorkTotal();
            int effectiveOptimized = Math.Max(local, detectedBeforeOneClick);

            // Fallback for a stored selection that looks corrupt: at least 20 saved picks that
            // outnumber the scanned groups by more than 5, or more than 1000 groups. It is skipped
            // when the user has picked options by hand this session.
            if (saved >= 20 && (total > 1000 || total + 5 < saved) && !preserveManualSelection)
            {
                Debug.WriteLine($"[FiveM] corrupted selection fallback: saved={saved}, scanned={total}, local={local}");
                clearFiveMSelections(orderedGroups);
                SetFiveMToggleState(mainOpt, installed.Contains(GetFiveMOptionInstallKey(mainGroup, mainOpt)));
                total = orderedGroups.Count;
                saved = GetFiveMSelectionCount(orderedGroups);
            }

            if (FiveMLv != null) FiveMLv.ItemsSource = orderedGroups;
            if (FiMods != null && FiveM != null) FiMods.Text = L("Zainstaluj {1} optymalizacji", "Install {1} optimizations", "FiveM", effectiveOptimized);
            _pendingModCount = 0;
            _pendingModFileCount = 1;
            // From 50 installed items on, the remove label shows the full count. Below that, the
            // wording comes from CS2OptimizeLabels.
            string fiveMStatus = effectiveOptimized >= 50
                ? L("Usunąć wszystkie optymalizacje ({0})", "Remove all optimizations ({0})", effectiveOptimized)
                : CS2OptimizeLabels.RemoveAny(effectiveOptimized);
            if (FiMods != null) FiMods.Content = fiveMStatus;
            if (FiModsLabel != null) FiModsLabel.Title = fiveMStatus;
        }
    }
}
