using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using GameRow = lanneren.Engine.optimizeGames.GameAliasEntry;
using ConfigItem = lanneren.Engine.optimizeGames.GConfigResolvedItem;

namespace lanneren.Services.GConfig;

// The steps of one game config run (optimizeGames.GConfigAsync): where backups live, which config
// items a game has, which folders they go to, and the backup / restore copies.

/// <summary>The backup root: &lt;app&gt;\Backup, one folder a game under Games (an app under Apps).</summary>
internal static class Directoryhandler
{
    public static string Get_MainBackup_Folder => Path.Combine(AppPaths.Root, "Backup");

    public static void CreateBackupfolder(string folder)
    {
        if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
    }
}

internal static class GConfigAppPaths
{
    /// <summary>
    /// The backup folder of a game (Backup\Games\&lt;id&gt;) or app (Backup\Apps\&lt;id&gt;), named by the id the
    /// pages and the backup catalog use (not the settings row's "G"-prefixed id): the catalog's own folder rule.
    /// </summary>
    public static string ResolveBackupFolder(string gameId, string trueGameId, string gameOrApp = "game") =>
        GConfigBackupRestoreWindow.EntityBackupDir(AppPaths.Root, gameOrApp, gameId);
}

internal static class GConfigKeyHelpers
{
    /// <summary>One backup profile a run: "&lt;id&gt;_yyyy-MM-dd_HH-mm-ss.fffffff".</summary>
    public static string ResolveBackupSlotLabel(string gameId) => $"{gameId}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss.fffffff}";
}

/// <summary>
/// The config items of each game: a JSON array of {"filter": "...", "cfgs": [{"path": "..."}]},
/// asked from the API once (action get_game_config with the Steam app id) and kept as
/// &lt;data&gt;\gconfig\&lt;key&gt;.json; no answer and no file give no items.
/// </summary>
internal sealed class GConfigLib
{
    public static GConfigLib Instance { get; } = new();

    public static string Folder => Path.Combine(AppPaths.Data, "gconfig");

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public List<ConfigItem> InstallList(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return new List<ConfigItem>();
        var file = Path.Combine(Folder, Path.GetFileName(key) + ".json");
        if (!File.Exists(file))
        {
            var items = Parse(Fetch(key));
            if (items.Count == 0) return items;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(file, JsonSerializer.Serialize(items));
            return items;
        }
        return Parse(File.ReadAllText(file));
    }

    private static List<ConfigItem> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith("[", StringComparison.Ordinal)) return new List<ConfigItem>();
        try { return JsonSerializer.Deserialize<List<ConfigItem>>(json, Options)?.Where(i => i != null).ToList() ?? new List<ConfigItem>(); }
        catch (JsonException) { return new List<ConfigItem>(); }
    }

    private static string Fetch(string key)
    {
        var f = new Functions();
        return f.PostRequest(f.mysqlapiurl(), new Dictionary<string, string>
        {
            { "action", "get_game_config" },
            { "api_user", f.mysqlapilogin() },
            { "api_password", f.mysqlapipass() },
            { "secret_code", f.mysqlapihash() },
            { "steamid", key },
        });
    }
}

internal delegate Task<List<GConfigFolderChoice>> GConfigMultiPick(List<GConfigFolderChoice> folders, string gameId, string gameName,
    string filter, string action, string gameOrApp, bool? writeMissing, string version, OptimizeWindowProgress window,
    GConfigRunSummary runLog, string backupFolder);

internal sealed class GConfigFolderPrepOutcome
{
    public optimizeGames.GConfigFolderPrepResult Prep { get; set; }
    public HashSet<string> CachedProfileKeys { get; set; }
    public bool? CachedWriteMissing { get; set; }
}

internal static class GConfigFolderPrepResolver
{
    /// <summary>
    /// The folders one config item goes to: its own folders that exist (else the launch folders of
    /// the Steam install); a backup takes the one the save picker names, other runs let the user
    /// pick among several. A running game is named to the user first. No folder skips the item.
    /// </summary>
    public static async Task<GConfigFolderPrepOutcome> ResolveAsync(ConfigItem item, OptimizeWindowProgress window, string lang,
        string gameName, string gameId, string gameOrApp, string steamPath, HashSet<string> cachedProfileKeys, bool? cachedWriteMissing,
        GConfigMultiPick pickMulti, GConfigRunSummary runLog, Func<string, Task> confirmRunning,
        Func<string, string, List<string>> getRunSteamGameCheckFolders, Func<List<GConfigFolderChoice>, GConfigFolderChoice> pickSaveSettingsFolder)
    {
        var outcome = new GConfigFolderPrepOutcome
        {
            Prep = new optimizeGames.GConfigFolderPrepResult { Action = optimizeGames.GConfigFolderPrepAction.SkipItem },
            CachedProfileKeys = cachedProfileKeys ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            CachedWriteMissing = cachedWriteMissing,
        };
        if (item == null) return outcome;

        var folders = (item.Cfgs ?? new List<optimizeGames.GConfigCfg>())
            .Select(c => KnownFolderPaths.Expand(c?.Path ?? ""))
            .Where(p => p.Length > 0 && (Directory.Exists(p) || File.Exists(p)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p => new GConfigFolderChoice(p, item.Filter ?? "") { FileExists = true, IsSelected = true })
            .ToList();
        if (folders.Count == 0 && getRunSteamGameCheckFolders != null)
            folders = getRunSteamGameCheckFolders(gameId, steamPath)
                .Select(p => new GConfigFolderChoice(p, item.Filter ?? "") { IsSelected = true })
                .ToList();
        if (folders.Count == 0) return outcome;

        var running = (gameName ?? "").Replace("_", " ").Trim();
        if (confirmRunning != null && running.Length > 0 && Process.GetProcessesByName(running).Length > 0)
            await confirmRunning(running).ConfigureAwait(false);

        if (folders.Count > 1)
        {
            if (action(runLog) == "backup" && pickSaveSettingsFolder != null)
                folders = new List<GConfigFolderChoice> { pickSaveSettingsFolder(folders) };
            else if (pickMulti != null)
                folders = await pickMulti(folders, gameId, gameName, item.Filter, action(runLog), gameOrApp,
                    cachedWriteMissing, "", window, runLog, "").ConfigureAwait(false) ?? new List<GConfigFolderChoice>();
        }
        foreach (var f in folders) outcome.CachedProfileKeys.Add(f.Path ?? "");
        outcome.Prep.Folders = folders.Where(f => f != null).ToList();
        outcome.Prep.Action = outcome.Prep.Folders.Count > 0 ? optimizeGames.GConfigFolderPrepAction.Ready : optimizeGames.GConfigFolderPrepAction.SkipItem;
        return outcome;

        static string action(GConfigRunSummary log) => log?.Action ?? "";
    }
}

internal static class GConfigRunSteamFolders
{
    /// <summary>The Steam install's data folder of the game, when it exists.</summary>
    public static List<string> GetLaunchRunFolders(string gameId, string steamPath)
    {
        var path = KnownFolderPaths.Expand(steamPath ?? "");
        return path.Length > 0 && Directory.Exists(path) ? new List<string> { path } : new List<string>();
    }
}

internal static class GConfigSaveSettingsFolderPicker
{
    /// <summary>The folder written last (the one the game saves its settings in now).</summary>
    public static GConfigFolderChoice ResolveFolderForSave(List<GConfigFolderChoice> folders) =>
        folders.OrderByDescending(f => Directory.Exists(f.Path) ? Directory.GetLastWriteTimeUtc(f.Path) : File.GetLastWriteTimeUtc(f.Path ?? "")).First();
}

internal static class GConfigMultiFolderTargetPicker
{
    /// <summary>Asks which of several folders to use (the folder pick window); all of them when no one answers.</summary>
    public static async Task<List<GConfigFolderChoice>> PickAsync(List<GConfigFolderChoice> folders, string gameId, string gameName,
        string filter, string action, string gameOrApp, bool? writeMissing, string version, OptimizeWindowProgress window,
        GConfigRunSummary runLog, string backupFolder)
    {
        if (folders == null || folders.Count <= 1) return folders ?? new List<GConfigFolderChoice>();
        var picked = await new OptimizeMessageGconfigUi().PickFoldersAsync(gameName?.Replace("_", " ") ?? "", filter ?? "", folders, window).ConfigureAwait(false);
        if (picked == null || picked.Cancelled)
        {
            if (runLog != null) runLog.Canceled = true;
            return new List<GConfigFolderChoice>();
        }
        var chosen = new HashSet<string>(picked.SelectedFilePaths ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        return folders.Where(f => f.IsSelected || chosen.Contains(f.FilePath ?? "") || chosen.Contains(f.Path ?? "")).ToList();
    }

    /// <summary>
    /// The filter and local paths of a settings line: a platform with no row yet is asked first
    /// ("*A*"), one with a row keeps its folders ("MultipleChoice"); the paths are the row's, the
    /// Steam and the GOG ones together, each once.
    /// </summary>
    public static (string Filter, string DynamicPath) MergeBackupAndDynamicPathsIntoLocalPaths(string steamDynamic, string gogDynamic, optimizeGames.OptimizeSetting entry)
    {
        var paths = new[] { entry?.LocalPaths, steamDynamic, gogDynamic }
            .SelectMany(p => (p ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return (entry == null ? "*A*" : "MultipleChoice", string.Join(";", paths));
    }
}

internal static class GConfigTargetResolver
{
    /// <summary>The backup copy to compare with: the restore session's folder, else the backup folder, else the target.</summary>
    public static string ResolveComparePath(string restoreSessionId, string backupFolder, string gameId, string exeNameOverride = null, string targetFallback = null)
    {
        if (!string.IsNullOrWhiteSpace(restoreSessionId) && !string.IsNullOrWhiteSpace(backupFolder))
        {
            var session = Path.Combine(backupFolder, restoreSessionId);
            if (Directory.Exists(session)) return session;
        }
        if (!string.IsNullOrWhiteSpace(backupFolder) && Directory.Exists(backupFolder)) return backupFolder;
        return targetFallback ?? "";
    }
}

internal static class ApplicationRestore
{
    public static string GetApplicationExeName(GameRow row) => row?.ExeName ?? "";
}

internal static class GConfigConnectivity
{
    public static bool ConnectionAvailable()
    {
        try { return NetworkInterface.GetIsNetworkAvailable(); }
        catch (NetworkInformationException) { return false; }
    }
}

internal static class GConfigService
{
    /// <summary>A config kept in Steam's cloud folder (userdata) gets a second copy in slot 2.</summary>
    public static bool ShouldMirrorCloudProfileBackup(ConfigItem item) =>
        item?.Cfgs?.Any(c => (c?.Path ?? "").Contains("userdata", StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>Copies when the target is missing or differs; true when it copied.</summary>
    public static bool TryCopyFileIfChanged(string source, string target, bool overwrite)
    {
        if (!File.Exists(source)) return false;
        if (File.Exists(target))
        {
            if (!overwrite) return false;
            if (new FileInfo(source).Length == new FileInfo(target).Length && File.ReadAllBytes(source).AsSpan().SequenceEqual(File.ReadAllBytes(target))) return false;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, true);
        return true;
    }

    /// <summary>
    /// Copies the files under <paramref name="from"/> that match <paramref name="filter"/> into
    /// <paramref name="to"/>, keeping sub-folders; a target file it replaces is first kept in
    /// <paramref name="destBackup"/> when one is given. Gives the files it wrote.
    /// </summary>
    public static List<string> CopyFilesRecursively(string from, string to, string filter, string destBackup, IProgress<string> progress = null)
    {
        var written = new List<string>();
        from = (from ?? "").TrimEnd('\\', '/');
        if (!Directory.Exists(from)) return written;
        foreach (var file in Directory.GetFiles(from, string.IsNullOrWhiteSpace(filter) ? "*" : filter, SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(from, file);
            var target = Path.Combine(to ?? "", rel);
            if (destBackup != null && File.Exists(target))
                TryCopyFileIfChanged(target, Path.Combine(destBackup, rel), true);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
            written.Add(target);
            progress?.Report(target);
        }
        return written;
    }

    public static void CopyFilesRecursively(string from, string to, string filter) => CopyFilesRecursively(from, to, filter, null);
}

internal sealed class TryRestoreApplicationProfileRequest
{
    public string InstallDir { get; set; }
    public string GameId { get; set; }
    public string BackupFolder { get; set; }
    public int BackupConfigIndex { get; set; } = 1;
    public OptimizeProgressLog Progress { get; set; }
    public string TargetFile { get; set; }
    public string GameName { get; set; }
    public string GameOrApp { get; set; }
    public string Language { get; set; }
    public GameRow App { get; set; }
    public bool IsModfolder { get; set; }
    public bool Use2ndSlotMissingBackup { get; set; }
    public string RestoreSessionId { get; set; }
    public bool Write400Only { get; set; }
    public string ExeNameOverride { get; set; }
}

internal static class ApplicationProfileRestoreService
{
    /// <summary>
    /// Puts the backed-up copy of the target file back: "&lt;slot&gt;&lt;file name&gt;" beside it
    /// (slot 2 when slot 1 is missing and that is allowed). True when it copied.
    /// </summary>
    public static Task<bool> RestoreApplicationProfileAsync(TryRestoreApplicationProfileRequest request) => Task.Run(() =>
    {
        if (request == null || string.IsNullOrWhiteSpace(request.TargetFile)) return false;
        var name = Path.GetFileName(request.TargetFile);
        var source = Path.Combine(request.InstallDir ?? "", request.BackupConfigIndex + name);
        if (!File.Exists(source) && request.Use2ndSlotMissingBackup)
            source = Path.Combine(request.InstallDir ?? "", "2" + name);
        if (!File.Exists(source)) return false;
        File.Copy(source, request.TargetFile, true);
        request.Progress?.Log($"{Strings.Text_Restoring} {request.TargetFile}");
        return true;
    });
}

internal static class GConfigProfileChecks
{
    /// <summary>0 = go on to the copy, 2 = the target path does not exist, 3 = it holds no file the item names.</summary>
    public static int Evaluate(ConfigItem item, string path)
    {
        if (string.IsNullOrWhiteSpace(path) || (!Directory.Exists(path) && !File.Exists(path))) return 2;
        if (item?.Filter != null && Directory.Exists(path) && Directory.GetFiles(path, item.Filter, SearchOption.AllDirectories).Length == 0) return 3;
        return 0;
    }
}

internal static class GConfigApplicationProfile
{
    private static readonly string[] WriteActions = { "optimize", "restore", "backup", "set", "reset" };

    /// <summary>Runs that write files (the others only look).</summary>
    public static bool IsWriteRestoreAction(string action) => WriteActions.Contains((action ?? "").ToLowerInvariant());

    /// <summary>A backup run of the game's config into backup slot <paramref name="cfg_nr"/>'s profile.</summary>
    public static string GConfig_BACKUP(string gameid, string action, string gameorapp, int cfg_nr, string gamename, bool pathneed, bool pathneed_steam, OptimizeWindowProgress window) =>
        new optimizeGames().GConfigAsync(gameid, action, gameorapp, gamename, pathneed, pathneed_steam, window).ConfigureAwait(false).GetAwaiter().GetResult();
}

internal static class GConfigCopyPathResolver
{
    /// <summary>The path itself when it exists, else its nearest existing parent folder ("" when none).</summary>
    public static string ResolveExistingSourcePath(string path)
    {
        var p = (path ?? "").TrimEnd('\\', '/');
        while (p.Length > 0 && !Directory.Exists(p) && !File.Exists(p)) p = Path.GetDirectoryName(p) ?? "";
        return p;
    }

    /// <summary>
    /// (to, from, keep-current folder) of one copy: a backup (a slot given) copies the game's folder
    /// into the slot's folder; a restore copies the backup (the restore slot's folder when one is
    /// given) into the game's folder and keeps the files it replaces under "_current". An empty
    /// "to" means the source is missing.
    /// </summary>
    public static (string To, string From, string DestBackup) ComposePair(string fullpath, string exeName, string backupFolder,
        Func<string, bool> sourceExists, int? backupSlot, int? restoreSlot = null)
    {
        var (to, from, keep) = backupSlot.HasValue
            ? (Path.Combine(backupFolder ?? "", backupSlot.Value.ToString()), fullpath, (string)null)
            : (fullpath, restoreSlot.HasValue ? Path.Combine(backupFolder ?? "", restoreSlot.Value.ToString()) : backupFolder, Path.Combine(backupFolder ?? "", "_current"));
        return sourceExists != null && sourceExists(from ?? "") ? (to, from, keep) : ("", from ?? "", null);
    }

    /// <summary>Another chosen folder that exists stands in for a missing source (the user is told).</summary>
    public static async Task<bool> TryRepairSourceFromActiveFolderAsync(List<GConfigFolderChoice> folders, GConfigFolderChoice chosen,
        GameRow game, OptimizeProgressLog progress, Func<string, string, string, Task> info)
    {
        var other = folders?.FirstOrDefault(f => f != null && f != chosen && Directory.Exists(f.Path));
        if (other == null) return false;
        progress?.Log(other.Path);
        if (info != null) await info(game?.GameNameReadable ?? "", other.Path, "OK").ConfigureAwait(false);
        return true;
    }
}

internal static class GConfigBackupCopyIntegrity
{
    /// <summary>A backup of a path that holds nothing to copy is skipped.</summary>
    public static bool WillSkipCopyScan(string action, ConfigItem item, string fullpath) =>
        action == "backup" && (string.IsNullOrWhiteSpace(fullpath) || (!Directory.Exists(fullpath) && !File.Exists(fullpath)));
}

internal static class GConfigDetectionLogText
{
    public static string BuildCurrentProfileTitle(GConfigRunSummary runLog) => runLog?.ProfileName ?? "";
}

internal static class GConfigRestorePopupHelper
{
    /// <summary>The work-done marks, with a line naming where the backup went when it was redirected.</summary>
    public static string AppendRedirectNoticeToWorkDone(string workdone, string redirectedFromFolder, int redirectedFromSlot) =>
        string.IsNullOrWhiteSpace(redirectedFromFolder)
            ? workdone
            : workdone + Environment.NewLine + $"Backup profile {redirectedFromSlot} of {redirectedFromFolder} was kept; the backup went to a new profile.";
}

internal static class GConfigGameDetection
{
    /// <summary>An AppData target counts when that folder exists on this PC.</summary>
    public static Task<bool> IsFsTelemetryGameAppDataPathAsync(string gameId, string path) =>
        Task.FromResult(Directory.Exists(KnownFolderPaths.Expand(path ?? "")));
}

internal static class GConfigNativePlatformGameId
{
    /// <summary>The store the install folder belongs to: 1 Steam, 2 Epic, 3 Xbox, 4 GOG, 0 none.</summary>
    public static int Resolve(GameRow row, string folder, Func<string, bool> isStoreBasedDir, Func<string, GameRow> lookup)
    {
        var f = folder ?? "";
        if (f.Contains("steamapps", StringComparison.OrdinalIgnoreCase)) return 1;
        if (f.Contains("Epic Games", StringComparison.OrdinalIgnoreCase)) return 2;
        if (isStoreBasedDir != null && isStoreBasedDir(f)) return 3;
        if (f.Contains("GOG", StringComparison.OrdinalIgnoreCase)) return 4;
        return 0;
    }
}

internal static class ServersoftwareImplementation
{
    /// <summary>Sends the settings lines (one a game) to the server; the server's reply, "OFFLINE" when it fails.</summary>
    public static string SetAllOptimizeSettings(string mode, List<string> lines)
    {
        var f = new Functions();
        return f.PostRequest(f.mysqlapiurl(), new Dictionary<string, string>
        {
            { "action", "set_all_optimize_settings" },
            { "api_user", f.mysqlapilogin() },
            { "api_password", f.mysqlapipass() },
            { "secret_code", f.mysqlapihash() },
            { "mode", mode ?? "" },
            { "lines", string.Join("\n", lines ?? new List<string>()) },
        });
    }
}

internal static class GConfigAddonInstaller
{
    /// <summary>Puts each missing addon file into the item's folders through <paramref name="install"/>; true when one went in.</summary>
    public static Task<bool> TryAlternateInstallAsync(ConfigItem item, List<string> missing, string gameId, string gameOrApp, string gameName,
        bool pl, OptimizeWindowProgress window, Func<string, string, bool> install) => Task.Run(() =>
    {
        bool any = false;
        foreach (var file in missing ?? new List<string>())
            foreach (var cfg in item?.Cfgs ?? new List<optimizeGames.GConfigCfg>())
                any |= install(file, KnownFolderPaths.Expand(cfg.Path));
        return any;
    });
}

internal static class GConfigApplicationPathResolver
{
    /// <summary>The folder offer of a direct path: the folder itself when it exists.</summary>
    public static Task<List<GConfigFolderChoice>> BuildCopyOffersAsync(string path, string filename, string cid, string apiUrl,
        string apiLogin, string apiHash, Func<string, string, string, Task> info)
    {
        var folder = KnownFolderPaths.Expand(path ?? "");
        var offers = Directory.Exists(folder) ? new List<GConfigFolderChoice> { new(folder, filename ?? "") } : new List<GConfigFolderChoice>();
        return Task.FromResult(offers);
    }

    /// <summary>The files of a direct path that match the file name (each as its own local copy).</summary>
    public static Task<List<KeyValuePair<string, string>>> FetchSourceFilesAsync(string path, string filename, string cid, string apiUrl,
        string apiLogin, string apiHash, Func<string, string, string, Task> info)
    {
        var folder = KnownFolderPaths.Expand(path ?? "");
        var files = Directory.Exists(folder)
            ? Directory.GetFiles(folder, string.IsNullOrWhiteSpace(filename) ? "*" : filename).Select(f => new KeyValuePair<string, string>(f, f)).ToList()
            : new List<KeyValuePair<string, string>>();
        return Task.FromResult(files);
    }
}

internal static class GConfigLaunchFolderScan
{
    public static bool LooksLikeSteamLayout(string path) =>
        (path ?? "").Contains(@"steamapps\common", StringComparison.OrdinalIgnoreCase);

    public static bool HasKnownLaunchSubfolder(string path) =>
        new[] { "bin", "Binaries", "x64" }.Any(s => Directory.Exists(Path.Combine(path ?? "", s)));

    /// <summary>Folders down to <paramref name="depth"/> levels that hold an .exe, at most <paramref name="max"/> folders looked at.</summary>
    public static List<string> ScanLaunchFolders(string path, int depth, int max)
    {
        var hits = new List<string>();
        var queue = new Queue<(string Dir, int Level)>();
        if (Directory.Exists(path)) queue.Enqueue((path, 0));
        int seen = 0;
        while (queue.Count > 0 && seen++ < max)
        {
            var (dir, level) = queue.Dequeue();
            try
            {
                if (Directory.EnumerateFiles(dir, "*.exe").Any()) hits.Add(dir);
                if (level < depth)
                    foreach (var sub in Directory.EnumerateDirectories(dir)) queue.Enqueue((sub, level + 1));
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
        return hits;
    }
}

internal static class GConfigMultiPathsResolver
{
    /// <summary>The extra paths the server lists for a config id (";"-separated reply).</summary>
    public static string[] GetMultiPaths(string cid, string apiUrl, string apiLogin, string apiHash)
    {
        var f = new Functions();
        var reply = f.PostRequest(string.IsNullOrWhiteSpace(apiUrl) ? f.mysqlapiurl() : apiUrl, new Dictionary<string, string>
        {
            { "action", "get_multi_paths" }, { "cid", cid ?? "" },
            { "api_user", string.IsNullOrWhiteSpace(apiLogin) ? f.mysqlapilogin() : apiLogin },
            { "api_password", f.mysqlapipass() },
            { "secret_code", string.IsNullOrWhiteSpace(apiHash) ? f.mysqlapihash() : apiHash },
        });
        if (string.IsNullOrWhiteSpace(reply) || reply.Trim() == "OFFLINE") return Array.Empty<string>();
        return reply.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}

/// <summary>
/// The answer the pages and GameOptimizeSession read from a run: "FolderPickCancelled" when the
/// user cancelled the folder pick, "BackupDone"/"BackupFailed" for a backup, else
/// "ConfigOptimized"/"ConfigFailed"; a run counts as done when a target was handled ("1" in the
/// work-done marks). This run writes nothing for other actions (inspect and removefiles have their
/// own step, optimizeGames.InspectOrRemoveConfigFiles), so they answer "InspectError"/"ConfigFailed". A notice after the marks (first line) follows the answer.
/// </summary>
internal static class GConfigRunStatus
{
    public static string From(string action, GConfigRunSummary runLog, string workdone)
    {
        var text = workdone ?? "";
        var cut = text.IndexOf(Environment.NewLine, StringComparison.Ordinal);
        var marks = cut < 0 ? text : text[..cut];
        var notice = cut < 0 ? "" : text[cut..];
        bool done = marks.Contains('1');
        string answer = runLog?.Canceled == true ? "FolderPickCancelled"
            : !GConfigApplicationProfile.IsWriteRestoreAction(action) ? (string.Equals(action, "inspect", StringComparison.OrdinalIgnoreCase) ? "InspectError" : "ConfigFailed")
            : string.Equals(action, "backup", StringComparison.OrdinalIgnoreCase) ? (done ? "BackupDone" : "BackupFailed")
            : done ? "ConfigOptimized" : "ConfigFailed";
        return answer + notice;
    }
}
