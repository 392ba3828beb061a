using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;

// The install-path and LOD-bias helpers the games page's install-state, custom-path and
// LOD-bias loaders call (OptimizeGamesV.LodBias.cs). Small: only what those loaders call.
namespace lanneren.Views
{
    /// <summary>
    /// The games page's detail column ("left panel"): the folder row, the game id and the monitor /
    /// SteamVR path lines. The page registers itself when it loads its catalog.
    /// </summary>
    internal static class LeftPanelC
    {
        internal static OptimizeGamesV? Page { get; set; }

        public static LeftPanel? GetLeftPanel() => Page is null ? null : new LeftPanel(Page);

        /// <summary>The page has no separate monitor / SteamVR path lines: null (nothing to fill).</summary>
        public static TextBlock? GetMonitorPath() => Page?.FindName("MonitorPath") as TextBlock;

        public static TextBlock? GetSteamVrPath() => Page?.FindName("SteamVrPath") as TextBlock;

        /// <summary>The id of the game the page has open.</summary>
        public static string GetNotifyIdValue() => Page?.SelectedGameId ?? "";

        public static void SetFolderPathValue(string path) => GetLeftPanel()?.ApplyFolderHint(path, false, true);
    }

    internal sealed class LeftPanel
    {
        private readonly OptimizeGamesV _page;

        internal LeftPanel(OptimizeGamesV page) => _page = page;

        public object? FindName(string name) => _page.FindName(name);

        /// <summary>Shows the folder in the page's folder row ("no" = not found).</summary>
        public void ApplyFolderHint(string path, bool isEpic, bool isCustom)
        {
            if (_page.FindName("InstallFolder") is not TextBlock folder) return;
            bool none = string.IsNullOrWhiteSpace(path) || path == "no";
            folder.Text = none ? (lanneren.Core.LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal) ? "nie znaleziono" : "Not found") : path;
            folder.Visibility = Visibility.Visible;
        }
    }

    internal static class DefaultPaths
    {
        /// <summary>The app's own folder (the "LANNEREN" entry of the games list).</summary>
        public static string LanneRenInstallPath => lanneren.Core.AppPaths.Root;

        /// <summary>The monitors of this PC, as the start-monitor choice lists them.</summary>
        internal static class GlobalMonitorCatalog
        {
            public static MonitorCatalog Get() => new(lanneren.Core.TrayDisplayHelper.GetMonitors()
                .Select(m => $"{m.Index1Based}: {m.Bounds.Width}x{m.Bounds.Height} @ {m.Bounds.X},{m.Bounds.Y}").ToArray());
        }

        internal sealed class MonitorCatalog
        {
            private readonly string[] _monitors;

            internal MonitorCatalog(string[] monitors) => _monitors = monitors ?? Array.Empty<string>();

            public void ApplyToTextBlock(TextBlock block)
            {
                block.Text = string.Join(Environment.NewLine, _monitors);
                block.Visibility = _monitors.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    internal static class ResolvedPathHelper
    {
        public static string NormalizePath(string? path)
        {
            string p = (path ?? "").Trim().Trim('"').Replace("\"\"", "\"");
            return p.Length > 3 ? p.TrimEnd('\\', '/') : p;
        }

        /// <summary>The shown path is the folder the user set for the game (the kept custom folder).</summary>
        public static bool IsUserCustomPath(App? app, string gameId, string storedNormalized, string resolved)
            => !string.IsNullOrEmpty(storedNormalized) && string.Equals(storedNormalized, NormalizePath(resolved), StringComparison.OrdinalIgnoreCase);
    }

    internal static class InstallPathHelper
    {
        /// <summary>The game's folder: the kept custom folder first, else the installed-games search ("no" = not found).</summary>
        public static string ResolveForUi(App? app, string name, GameSettingEntry? game, out bool isEpic, out bool isCustom)
        {
            isEpic = false;
            string kept = ResolvedPathHelper.NormalizePath(game?.pathinstall);
            isCustom = kept.Length > 0;
            if (isCustom) return kept;
            string found = new lanneren.Engine.optimizeGames().FindPathIfGameIsInstalled(name, out isEpic, out _, out _);
            return string.IsNullOrWhiteSpace(found) ? "no" : found;
        }

        /// <summary>The folder hint says whether the folder is there.</summary>
        public static Task UpdateFolderReputationAsync(TextBlock hint, string path)
        {
            bool pl = lanneren.Core.LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);
            bool there = !string.IsNullOrWhiteSpace(path) && path != "no" && Directory.Exists(path);
            hint.Text = there ? (pl ? "folder znaleziony" : "folder found") : (pl ? "folder nie istnieje" : "folder does not exist");
            return Task.CompletedTask;
        }
    }

    /// <summary>The command queue pause while a folder picker is open (nested pauses count).</summary>
    internal static class QueueProcessorService
    {
        private static int _paused;

        public static void PauseCollectingCommands() => Interlocked.Increment(ref _paused);

        public static void ResumeCollectingCommands()
        {
            if (Interlocked.Decrement(ref _paused) < 0) Interlocked.Exchange(ref _paused, 0);
        }
    }

    internal sealed class LodBiasRegistryEntry
    {
        public RegistryKey Root { get; init; } = Registry.CurrentUser;
        public string SubKey { get; init; } = "";
        public string ValueName { get; init; } = "";
        public string GameId { get; init; } = "";
    }

    /// <summary>
    /// The registry places a game's LOD bias may sit in. No list of them is in the sources (the
    /// LOD bias is written through the NVIDIA profile files), so there is none and the saved
    /// per-game state alone counts.
    /// </summary>
    internal static class RegistrySearchListProvider
    {
        public static List<LodBiasRegistryEntry> LoadEffectiveList() => new();
    }

    internal static class LodBiasRegistryLocator
    {
        public static IEnumerable<LodBiasRegistryEntry> Resolve(string gameId, IEnumerable<LodBiasRegistryEntry> list)
            => list.Where(e => string.Equals(e.GameId, gameId, StringComparison.OrdinalIgnoreCase));
    }

    internal static class RegistryHelper
    {
        public static bool TryReadInt32(RegistryKey root, string subKey, string valueName, out int value)
        {
            int? read = lanneren.Scripts.SystemOpt.SysOptReg.Dword(root, subKey, valueName);
            value = read ?? 0;
            return read.HasValue;
        }
    }

    internal static class LodBiasRegistryMapping
    {
        /// <summary>A stored LOD bias value is the mode index itself (1..6 are the tiles).</summary>
        public static int MapFromLodBias(int value) => value;
    }

    /// <summary>The mode the driver profile has for the game: the NVIDIA profile files say on/off only, so there is none.</summary>
    internal static class LodBiasCommandMapping
    {
        public static bool TryResolveMode(string gameId, out int mode)
        {
            mode = 1;
            return false;
        }
    }
}
