using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;

namespace lanneren.Views
{
    /// <summary>The games page's catalog load, trial button and file/cover helpers its parts call.</summary>
    public sealed partial class OptimizeGamesV
    {
        private readonly Functions _functions = new();

        /// <summary>
        /// Loads the PRO game catalog (cache first, the server when the cache is missing, stale or
        /// a refresh is forced), then fills the sidebar and the dashboard lists. A newer load or a
        /// tier change (generation bump) drops the results of an older one.
        /// </summary>
        private async Task LoadGamesCatalogAsync(bool forceRefresh = false)
        {
            LeftPanelC.Page = this;
            if (!_isProLicense || _gamesCatalogBusy) return;
            if (_allGames.Count > 0 && !forceRefresh) return;
            _gamesCatalogBusy = true;
            int gen = ++_gamesCatalogGen;
            ShowCatalogLoadOverlay(true);
            try
            {
                var cache = GameListCache.TryLoad();
                string[] lines = cache.HasGames ? cache.Games : Array.Empty<string>();
                if (forceRefresh || lines.Length == 0 || cache.IsStale(GameListCache.DefaultMaxAge))
                {
                    var fresh = await _functions.GetGamesWithTimeoutAsync().ConfigureAwait(true);
                    // An empty answer (offline, timeout) keeps the cached list.
                    if (fresh.Length > 0)
                    {
                        lines = fresh;
                        GameListCache.SaveGameTitles(fresh);
                    }
                }
                if (gen != _gamesCatalogGen) return;
                if (Application.Current is App app) app.gamelist = lines;

                var games = lines.Select(ParseGameLine).Where(g => g != null).Select(g => g!)
                    .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
                _allGames.Clear();
                _allGames.AddRange(games);
                ApplySidebarFilter(SearchGame?.Text);
                UpdateCatalogSearchUi();

                Refill(_newlyAddedGames, _allGames.Where(g => g.IsNew));
                // The log keeps the newest last; the list shows the newest first, as RememberLastDone adds them.
                Refill(_lastDoneGames, FindCatalogGames(Enumerable.Reverse(SafeGetLastOptimizedGamesIDs())).Take(7));
                Refill(_lastUpdatedGames, FindCatalogGames(SafeLastUpdatedGamesOptimizations()));
                ApplyGameOptStatus();
                RefreshSelectedGameFromCatalog();

                SetFoundOnPcScanUi(true);
                var all = _allGames.ToArray();
                await Task.Run(() => ScanInstalledGames(all)).ConfigureAwait(true);
                if (gen != _gamesCatalogGen) return;
                Refill(_foundOnPcGames, all.Where(g => !string.IsNullOrWhiteSpace(g.Date)));
                ApplyFoundOnPcUi();

                await LoadCatalogLiteBannersAsync(forceRefresh).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                CrashProbe.Line("OptimizeGamesV.LoadGamesCatalogAsync: " + ex.Message);
            }
            finally
            {
                _gamesCatalogBusy = false;
                if (gen == _gamesCatalogGen) ShowCatalogLoadOverlay(false);
            }
        }

        private static void Refill(ObservableCollection<GameCardItem> list, IEnumerable<GameCardItem> items)
        {
            list.Clear();
            foreach (var g in items) list.Add(g);
        }

        /// <summary>
        /// Catalog cards for stored ids or names (a line "id|name|date" counts by its id), in the
        /// stored order; unknown ones are skipped.
        /// </summary>
        private IEnumerable<GameCardItem> FindCatalogGames(IEnumerable<string> idsOrNames)
        {
            foreach (var key in idsOrNames.Select(k => (k ?? "").Split('|')[0].Trim()).Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var g = _allGames.FirstOrDefault(x => string.Equals(x.Id, key, StringComparison.OrdinalIgnoreCase))
                        ?? _allGames.FirstOrDefault(x => Matches(x, key));
                if (g != null) yield return g;
            }
        }

        /// <summary>A card matches a game name when the names are equal, ignoring case and outer spaces.</summary>
        private static bool Matches(GameCardItem card, string name)
            => !string.IsNullOrWhiteSpace(name)
               && string.Equals((card?.Name ?? "").Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>The paywall's trial button: it opens the plans page (no trial starts here), then re-reads the gate.</summary>
        private async void test_pro_click(object sender, RoutedEventArgs e)
        {
            try { await _functions.BTNTrial(); }
            catch { }
            ApplyLicenseGateUi();
        }

        /// <summary>The tile's image as a local file: a local path as it is, a remote one only when already cached.</summary>
        private static string ResolveLocalTileImagePath(GameCardItem tile)
        {
            var src = tile?.ImagePath ?? "";
            if (string.IsNullOrWhiteSpace(src)) return "";
            if (!RemoteImageHelper.IsRemoteHttpUrl(src)) return File.Exists(src) ? src : "";
            return RemoteImageHelper.TryGetCachedPath(RemoteImageHelper.NormalizeCatalogImageUrl(src)) ?? "";
        }

        /// <summary>The detail cover (banner, else image) as a local file, downloaded into the image cache when needed.</summary>
        private static string GetCoverCached(GameCardItem item)
        {
            foreach (var src in new[] { item?.BannerPath, item?.ImagePath })
            {
                if (string.IsNullOrWhiteSpace(src)) continue;
                if (!RemoteImageHelper.IsRemoteHttpUrl(src))
                {
                    if (File.Exists(src)) return src;
                    continue;
                }
                var url = RemoteImageHelper.NormalizeCatalogImageUrl(src);
                var path = RemoteImageHelper.TryGetCachedPath(url)
                           ?? RemoteImageHelper.DownloadToCacheAsync(url).GetAwaiter().GetResult();
                if (!string.IsNullOrWhiteSpace(path)) return path;
            }
            return "";
        }

        /// <summary>Before the play view opens: refreshes whether (and where) the game is installed.</summary>
        private void PrepareGameLaunch(GameCardItem item)
        {
            if (item == null) return;
            try
            {
                string? result = _games.FindIfGameIsInstalled(item.Name ?? "", item.Exe ?? "");
                item.Date = !string.IsNullOrWhiteSpace(result) && result != "no" ? result : item.Date;
            }
            catch { }
        }

        /// <summary>The game's install folder from the installed-games lookup ("" when not installed).</summary>
        private string FindCs2CfgFolder(string name)
        {
            var path = _games.FindPathIfGameIsInstalled(name, out _, out _, out _);
            return string.IsNullOrWhiteSpace(path) || path == "no" || !Directory.Exists(path) ? "" : path;
        }

        /// <summary>The user config's text, else the autoexec's; empty when neither is there yet.</summary>
        private static string ReadCs2ConfigFile(string cfgFile, string autoexecFile)
            => File.Exists(cfgFile) ? File.ReadAllText(cfgFile) : File.Exists(autoexecFile) ? File.ReadAllText(autoexecFile) : "";
    }
}

namespace lanneren.Views
{
    /// <summary>The games page's status lines, text helpers and run bookkeeping its parts share.</summary>
    public sealed partial class OptimizeGamesV
    {
        private bool _isPl => IsPl();
        private GConfigRunSummary _configRunSummary = new();
        /// <summary>The game a G-Config run works on, for the length of the run.</summary>
        private GameCardItem _global_variable = new();
        private string? _configRestoreSessionId;
        private string? _activeRestoreGameId;
        private string? _activeRestorePath;
        private string? _activeRestoreSessionId;
        private int _cs2SaveStatusGeneration;
        private bool _loadingCs2;
        private string? _loadedLodBiasGameId;
        private int _pendingModCount;
        private int _pendingModFileCount;

        /// <summary>Polish or English text, formatted with the arguments.</summary>
        private string L(string pl, string en, params object[] args) => string.Format(IsPl() ? pl : en, args);

        private string L2(string pl, string en) => IsPl() ? pl : en;

        /// <summary>A localized app text by key (the key itself when the language has none).</summary>
        private static string AppText(string key) => lanneren.Core.LangExtension.Get(key, key);

        /// <summary>A localized G-Config text ("config." + key), formatted with the arguments.</summary>
        private static string ConfigT(string key, params object[] args)
        {
            string text = lanneren.Core.LangExtension.Get("config." + key, key);
            return args.Length == 0 ? text : string.Format(text, args);
        }

        private static bool equalsCaseInsens(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static string GameDisplayName(GameCardItem? item) => item?.Name ?? item?.Id ?? "";

        private string GetInstallFolderText() => InstallFolder?.Text ?? "";

        /// <summary>The actions that change game files need the app started as administrator.</summary>
        private void PermissionSaysYouShouldntDoThis()
            => lanneren.Engine.Windows.OptimizeMessageWindow.ShowOnUi(L2(
                "Ta akcja wymaga uruchomienia aplikacji jako administrator.",
                "This action needs the app to run as administrator."));

        /// <summary>One dispatcher turn, so the progress UI set just before renders.</summary>
        private Task AwaitUiDispatcherYieldAsync()
        {
            var tcs = new TaskCompletionSource();
            if (!DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => tcs.TrySetResult()))
                tcs.TrySetResult();
            return tcs.Task;
        }

        /// <summary>The G-Config run's status line.</summary>
        private void SetActionStatus(string status)
        {
            if (GConfigStatusText == null) return;
            GConfigStatusText.Text = status ?? "";
            if (GConfigStatusRow != null) GConfigStatusRow.Visibility = string.IsNullOrEmpty(status) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>The CS2 editor's status line.</summary>
        private void SetCs2Status(string status)
        {
            if (Cs2SaveStatus == null) return;
            Cs2SaveStatus.Text = status ?? "";
            Cs2SaveStatus.Visibility = string.IsNullOrEmpty(status) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Shows or hides the CS2 editor's lower part (editor and preview).</summary>
        private void SetCs2BottomVis(bool visible)
        {
            SetVis(CS2ConfigScroll, visible);
            SetVis(CS2_PreviewImage, visible);
        }

        /// <summary>The CS2 editor's current text, read from its document.</summary>
        private string Cs2EditorText()
        {
            if (CS2_config_file_data == null) return "";
            CS2_config_file_data.Document.GetText(Microsoft.UI.Text.TextGetOptions.None, out string text);
            return text ?? "";
        }
    }
}

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV
    {
        /// <summary>FiveM add-on keys the user picked by hand (kept over a re-read of the list).</summary>
        private readonly HashSet<string> _fivemManualSelection = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>FiveM add-on keys found installed by the last read.</summary>
        private readonly HashSet<string> _fivemInstalledKeys = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Remembers the loader ids of a Minecraft version (FindCachedMcLoaders reads them).</summary>
        private void CacheMcLoaders(string version, McLoaderIds? ids)
        {
            if (string.IsNullOrWhiteSpace(version) || ids == null) return;
            lock (_mcLoaderCacheLock) _mcLoaderCache[version.Trim()] = ids;
        }
    }

    /// <summary>The views' debug and error lines into the trace log (games page: Log; support page: Error).</summary>
    internal static class Logger
    {
        public static void Log(string message) => LiveTraceLog.Write(message);

        public static void Error(Exception ex) => LiveTraceLog.Log("error", ex.GetType().Name + ": " + ex.Message);
    }

    internal static class LogRepository
    {
        public static void Append(string category, string message) => LiveTraceLog.Log(category, message);
    }

    /// <summary>Marks a G-Config run: while it runs, RiskPolicy blocks a second read/write.</summary>
    internal static class ConfigProgressEngine
    {
        public static void Start() => RiskPolicy.RunBlocked = true;

        public static void Stop() => RiskPolicy.RunBlocked = false;
    }
}

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV
    {
        /// <summary>
        /// One G-Config run for the game of this run (_global_variable) through the engine, with
        /// its progress window (made on the UI thread); the result goes into the summary and the
        /// status line, and is returned (empty when nothing ran).
        /// </summary>
        private async Task<string> RunGConfigAsync(string action, string startStatus, System.Diagnostics.Stopwatch sw, int hb,
            Action<string> status, string? restoreSessionId, GConfigRunSummary summary, IReadOnlyList<string>? removeOnlyPaths)
        {
            var item = _global_variable;
            if (item == null || string.IsNullOrWhiteSpace(item.Id)) return "";
            summary.GameId = item.Id ?? "";
            summary.Action = action ?? "";
            summary.GameOrApp = "game";

            lanneren.Engine.Windows.OptimizeWindowProgress? progress = null;
            var shown = new TaskCompletionSource();
            if (!DispatcherQueue.TryEnqueue(() =>
                {
                    try
                    {
                        progress = new lanneren.Engine.Windows.OptimizeWindowProgress();
                        progress.ShowProgress(item.Name ?? "", 10, startStatus);
                    }
                    catch { progress = null; }
                    finally { shown.TrySetResult(); }
                }))
                shown.TrySetResult();
            await shown.Task.ConfigureAwait(false);
            if (progress == null) return "";

            try
            {
                status(startStatus);
                string result = await _games.GConfigAsync(item.Id ?? "", action ?? "", "game", item.Name ?? "",
                    item.PathNeed == "1", item.PathNeedSteam == "1", progress, restoreSessionId, removeOnlyPaths).ConfigureAwait(false) ?? "";
                status(result.Length > 0 ? result : startStatus);
                // The engine's account of this run (its issues and counts, a cancelled folder pick) is the run's summary.
                if (result.Length > 0 && _games.LastGConfigRun is { } run && run.Action == action)
                {
                    foreach (var issue in run.Issues) summary.Add(issue);
                    summary.ChangeCount = run.ChangeCount;
                    summary.RestoredCount = run.RestoredCount;
                    summary.NoInternetForBackup = run.NoInternetForBackup;
                    summary.Canceled = run.Canceled;
                }
                return result;
            }
            finally
            {
                var done = progress;
                DispatcherQueue.TryEnqueue(() => { try { done.Close(); } catch { } });
            }
        }
    }
}

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV
    {
        private readonly GamesPaywallCounter _paywall = new();
    }
}

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV
    {
        /// <summary>How many FiveM choices are on (selected / installed) across the groups.</summary>
        private static int GetFiveMSelectionCount(IEnumerable<FiveMModGroup> groups)
            => groups.Sum(g => g.Options.Count(o => o.Installed && !o.IsHiddenAsAdditionalOption));

        /// <summary>Turns every FiveM choice off and forgets the hand-made selection.</summary>
        private void clearFiveMSelections(IEnumerable<FiveMModGroup> groups)
        {
            foreach (var o in groups.SelectMany(g => g.Options)) o.Installed = false;
            _fivemManualSelection.Clear();
        }

        private static void SetFiveMToggleState(FiveMSetting option, bool on)
        {
            if (option != null) option.Installed = on;
        }
    }
}

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV
    {
        /// <summary>The app's install folder (FiveM add-on data sits in it or in its scripts folder).</summary>
        private string _appDir => AppCurrent?.mainfolderofapp ?? AppPaths.Root;

        private string _scriptsDir => Path.Combine(_appDir, "scripts");

        /// <summary>The id of the game the page has open (the older install-path code's notify id).</summary>
        internal string SelectedGameId => _selected?.Id ?? "";

        /// <summary>The name of the game the page has open.</summary>
        private string? Gname => _selected?.Name;

        /// <summary>A FiveM choice's label: its description, else its key with '_' as spaces.</summary>
        private static string ApplyFiveMDataLabel(string key, string description)
            => !string.IsNullOrWhiteSpace(description) ? description.Trim() : (key ?? "").Replace('_', ' ').Trim();
    }

    /// <summary>The remove-optimizations button texts of the CS2/FiveM mod lists.</summary>
    internal static class CS2OptimizeLabels
    {
        public static string RemoveAny(int count)
        {
            bool pl = lanneren.Core.LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);
            if (count <= 0) return pl ? "Brak optymalizacji do usunięcia" : "No optimizations to remove";
            return count == 1
                ? (pl ? "Usuń optymalizację" : "Remove the optimization")
                : (pl ? $"Usuń optymalizacje ({count})" : $"Remove optimizations ({count})");
        }
    }
}

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV
    {
        /// <summary>The text as one file name: characters a file name cannot hold become '_'.</summary>
        private static string SafeFileSystemNameSegment(string? text)
        {
            var chars = (text ?? "").Trim().ToCharArray();
            var invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
                if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
            return new string(chars);
        }
    }
}

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV
    {
        /// <summary>
        /// The key a FiveM choice is stored under among the installed keys: the group key alone for
        /// the group's own choice, else "group\u001Fchoice".
        /// </summary>
        private static string GetFiveMOptionInstallKey(FiveMModGroup group, FiveMSetting option)
        {
            string g = group?.GroupKey ?? "";
            string o = option?.OptionKey ?? "";
            return o.Length == 0 || string.Equals(o, g, StringComparison.OrdinalIgnoreCase) ? g : g + "\u001F" + o;
        }
    }
}

namespace lanneren.Views
{
    /// <summary>The older install-path code's folder picker: the picked folder, "" when cancelled.</summary>
    internal static class FolderPickerHelper
    {
        public static async Task<string> PickFolderAsync()
        {
            var (ok, path) = await lanneren.Core.FolderBrowserDialogHelper.PickFolderAsync(
                lanneren.Core.LangExtension.Get("choose_folder", "Choose the game folder")).ConfigureAwait(true);
            return ok ? path ?? "" : "";
        }
    }
}
