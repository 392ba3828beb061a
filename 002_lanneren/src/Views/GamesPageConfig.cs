using System.IO;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Services;

// The config-run helpers of the games page's startup-command, monitor, config-reset and G-Config
// run code (OptimizeGamesV.DetailActions.cs). Small: only what that code calls.
namespace lanneren.Views
{
    internal static class StartupCommandsConfig
    {
        /// <summary>The game's saved startup commands (the server's launch options), null when none.</summary>
        public static string? LoadForGameId(string? gameId)
        {
            if (string.IsNullOrWhiteSpace(gameId)) return null;
            try
            {
                string s = Task.Run(() => new optimizeGames().GetStartupCommandsStringAsync(gameId)).GetAwaiter().GetResult();
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }
            catch { return null; }
        }

        /// <summary>
        /// The config file the commands go into: the chosen location when it is a file, else the
        /// first of the game's config files inside the chosen folder; null when there is none.
        /// </summary>
        public static Task<string?> ResolveStartupCommandsPathAsync(string gameName, string? location) => Task.Run(() =>
        {
            string loc = (location ?? "").Trim().Trim('"');
            if (loc.Length == 0) return null;
            if (File.Exists(loc)) return loc;
            if (!Directory.Exists(loc)) return null;
            var game = GameMgmt.ListGames().FirstOrDefault(g => string.Equals(g.Name, gameName, StringComparison.OrdinalIgnoreCase));
            return optimizeGames.ListConfigFiles(game?.Id ?? "")
                .FirstOrDefault(f => f.StartsWith(loc.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
        });

        /// <summary>Adds the command lines the file does not have yet at its end.</summary>
        public static async Task SaveCommandsToTargetAsync(string target, string commands)
        {
            var lines = File.Exists(target) ? (await File.ReadAllLinesAsync(target)).ToList() : new List<string>();
            var have = new HashSet<string>(lines.Select(l => l.Trim()), StringComparer.OrdinalIgnoreCase);
            foreach (var cmd in (commands ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (have.Add(cmd)) lines.Add(cmd);
            await File.WriteAllLinesAsync(target, lines);
        }

        /// <summary>
        /// Sets the monitor the game starts on in its config file. The key is not in the sources:
        /// a "monitor" line the file has is set (keeping its '=' or ' ' form), else "monitor=" is added.
        /// </summary>
        public static async Task ApplyMonitorToTargetAsync(string target, string display)
        {
            var lines = File.Exists(target) ? (await File.ReadAllLinesAsync(target)).ToList() : new List<string>();
            int i = lines.FindIndex(l => l.TrimStart().StartsWith("monitor", StringComparison.OrdinalIgnoreCase));
            if (i < 0) lines.Add("monitor=" + display);
            else lines[i] = lines[i].Contains('=') ? lines[i].Substring(0, lines[i].IndexOf('=') + 1) + display : "monitor \"" + display + "\"";
            await File.WriteAllLinesAsync(target, lines);
        }
    }

    internal static class ConfigFilesResetHelper
    {
        /// <summary>The game's config files on this PC (the ones the config reset may delete).</summary>
        public static List<string> CollectResetPaths(GameCardItem game, App? app, Func<string> installFolder)
            => optimizeGames.ListConfigFiles(game?.Id ?? "");
    }

    /// <summary>
    /// After a config run (or its cancel): puts back, from the game's newest G-Config backup, the
    /// config files the run left missing.
    /// </summary>
    internal sealed class GameConfigPathsPurgeService
    {
        private readonly bool _admin;
        private readonly App? _app;
        private readonly GameCardItem? _game;

        public GameConfigPathsPurgeService(bool admin, App? app, GameCardItem? game, bool isPl, string folder)
        {
            _admin = admin;
            _app = app;
            _game = game;
        }

        public Task RestoreAllBackupsAsync() => Task.Run(() =>
        {
            string id = _game?.Id ?? "";
            if (!_admin || id.Length == 0) return;
            string root = _app?.mainfolderofapp ?? lanneren.Core.AppPaths.Root;
            var session = GConfigBackupRestoreWindow.LoadSessions(root, "game", id).FirstOrDefault();
            if (session == null) return;
            // The session's own backup profile goes back into the config folders as a restore run maps it; only missing files are written.
            string dir = Path.Combine(GConfigBackupRestoreWindow.EntityBackupDir(root, "game", id), session.Profile.ToString());
            if (!Directory.Exists(dir)) return;
            foreach (var item in Services.GConfig.GConfigLib.Instance.InstallList(optimizeGames.OptimizeSettingsFile.GetLine(id).Resolved?.SteamGameId?.ToString()))
                foreach (var folder in (item.Cfgs ?? new List<optimizeGames.GConfigCfg>()).Select(c => lanneren.Core.KnownFolderPaths.Expand(c.Path)).Where(Directory.Exists))
                    foreach (var copy in Directory.GetFiles(dir, string.IsNullOrWhiteSpace(item.Filter) ? "*" : item.Filter, SearchOption.AllDirectories))
                        try { Services.GConfig.GConfigService.TryCopyFileIfChanged(copy, Path.Combine(folder, Path.GetRelativePath(dir, copy)), overwrite: false); } catch (IOException) { }
        });
    }

    /// <summary>After a run: the config folder button is on while the game's config files are on this PC.</summary>
    internal static class ConfigOptimizeButtonState
    {
        public static void Refresh(GameCardItem? game, string folder)
        {
            if (string.IsNullOrWhiteSpace(game?.Id)) return;
            if (LeftPanelC.Page?.FindName("ConfigOpenFolderBtn") is Microsoft.UI.Xaml.Controls.Button open)
                open.IsEnabled = optimizeGames.ListConfigFiles(game.Id).Count > 0;
        }
    }

    /// <summary>
    /// The inline moderator scan after a config run. No such scan is in the sources and no setting
    /// turns it on, so nothing is scheduled.
    /// </summary>
    internal static class ModeratorScanInlineHost
    {
        public static void ScheduleIfEnabled(GameCardItem? game, bool isPl, OptimizeGamesV host, Action<string, string> report)
        {
        }
    }

    internal static class Cs2RepoManifest
    {
        /// <summary>The catalog id of the game whose Functions list names "cs2" (its config editor's owner).</summary>
        public static string? GameDirectoryId => GameMgmt.ListGames()
            .FirstOrDefault(g => (g.Functions ?? "").Split(';', StringSplitOptions.TrimEntries).Contains("cs2", StringComparer.OrdinalIgnoreCase))?.Id;
    }
}
