using System.Diagnostics;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Services;
using lanneren.Services.GConfig;
using lanneren.Services.GConfig.Games;
using Microsoft.UI.Xaml;

namespace lanneren.Engine;

/// <summary>
/// The half of optimizeGames that GConfigAsync and the page members stand on: the constructor,
/// the game row and config item it reads, settings, FiveM folders, mods, start commands and the
/// NVIDIA profile steps.
/// </summary>
public partial class optimizeGames
{
    public optimizeGames()
    {
        _gconfigUi = new OptimizeMessageGconfigUi();
        mainfolderofapp = AppPaths.Root;
        optimizepc = new OptimizePC();
        functions = new Functions();
        gameOpti = new GameOptimizer();
        jsondatagamenames = string.Empty;
        fivemFolder = string.Empty;
    }

    /// <summary>
    /// The game row of the optimize settings: the catalogue line's fields plus the per-platform
    /// settings rows and local paths the server keeps for it.
    /// </summary>
    internal partial class GameAliasEntry
    {
        public string GameNameReadable { get; set; } = "";
        public int? SteamGameId { get; set; }
        public string SteamPath_Data { get; set; } = "";
        public string ExeName { get; set; } = "";
        public OptimizeSetting Steam { get; set; }
        public OptimizeSetting Epic { get; set; }
        public OptimizeSetting Xbox { get; set; }
        public OptimizeSetting GOG { get; set; }
        public string SteamDynamicLocalPath { get; set; } = "";
        public string GogDynamicLocalPath { get; set; } = "";
        public string NativeSupport { get; set; } = "";
        public string Patch { get; set; } = "";
    }

    /// <summary>One platform's local settings of a game: the filter and the local paths the run picked.</summary>
    internal sealed class OptimizeSetting
    {
        public string Filter { get; set; } = "";
        public string LocalPaths { get; set; } = "";
    }

    /// <summary>One config target of a game: the file filter and the folders it may sit in.</summary>
    internal sealed class GConfigResolvedItem
    {
        public string Filter { get; set; }
        public List<GConfigCfg> Cfgs { get; set; } = new();
    }

    internal sealed class GConfigCfg
    {
        public string Path { get; set; } = "";
    }

    /// <summary>What the folder step decided for one config item.</summary>
    internal sealed class GConfigFolderPrepResult
    {
        public GConfigFolderPrepAction Action { get; set; }
        public List<GConfigFolderChoice> Folders { get; set; } = new();
        public bool SkipDirectFiles { get; set; }
    }

    internal enum GConfigFolderPrepAction
    {
        Ready,
        SkipItem
    }

    /// <summary>
    /// The games' settings rows, read from the catalogue game list (App.gamelist, else its cache):
    /// one "id|name|…|image|…|exe|banner" line a game; the row's GameId is "G" + id.
    /// </summary>
    internal static class OptimizeSettingsFile
    {
        public static List<GameAliasEntry> AllRows(string gameOrApp = "game")
        {
            if (gameOrApp == "app") return AppRows();
            var lines = (Application.Current as App)?.gamelist;
            if (lines == null || lines.Length == 0) lines = lanneren.Engine.Management.GameListCache.TryLoad().Games;
            var rows = new List<GameAliasEntry>();
            foreach (var line in lines ?? Array.Empty<string>())
            {
                var parts = (line ?? "").Split('|');
                if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1])) continue;
                rows.Add(new GameAliasEntry
                {
                    GameId = "G" + parts[0].Trim(),
                    Name = parts[1].Trim(),
                    GameNameReadable = parts[1].Trim(),
                    ExeName = parts.Length > 5 ? parts[5].Trim().Trim('"') : "",
                });
            }
            return rows;
        }

        /// <summary>
        /// The apps' rows, read from the apps catalogue the Apps page lists (App.appslist, as FindGame reads it):
        /// one "id|name|image|exe|function|pathneed" line an app; the row's GameId is the app's id.
        /// </summary>
        private static List<GameAliasEntry> AppRows() =>
            ((Application.Current as App)?.appslist ?? Array.Empty<string>())
                .Select(line => (line ?? "").Split('|').Select(p => p.Trim().Trim('"')).ToArray())
                .Where(p => p.Length > 1 && p[0].Length > 0 && p[1].Length > 0)
                .Select(p => new GameAliasEntry { GameId = p[0], Name = p[1], GameNameReadable = p[1], ExeName = p.Length > 3 ? p[3] : "" })
                .ToList();

        /// <summary>The row of a game by id ("68" or "G68") or by name, or of an app (its catalogue id or name) for an app's run; (null, null) when there is none.</summary>
        public static (GameAliasEntry MatchedRow, GameAliasEntry Resolved) GetLine(string idOrName, InstalledGameFolders games = null, string gameOrApp = "game")
        {
            var key = (idOrName ?? "").Trim();
            var row = AllRows(gameOrApp).FirstOrDefault(r =>
                string.Equals(r.GameId, key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(r.GameId, "G" + key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(r.GameNameReadable, key.Replace("_", " "), StringComparison.OrdinalIgnoreCase));
            if (row != null) FillSteamApp(row);
            return (row, row);
        }

        /// <summary>
        /// The Steam app id and folder of the row's game when Steam has it installed (its app
        /// manifests), else the app id the known-titles list gives; the config items are keyed by it.
        /// </summary>
        private static void FillSteamApp(GameAliasEntry row)
        {
            var key = NameKey(row.GameNameReadable);
            var steam = SteamAppFinder.GetSteamInstalledGames().FirstOrDefault(g => NameKey(g.DisplayName) == key);
            if (steam != null && int.TryParse(steam.RegistryKeyName?.Replace("steam:", ""), out var installedId))
            {
                row.SteamGameId = installedId;
                row.SteamPath_Data = steam.InstallLocation ?? "";
            }
            else if (SteamAppIdInstallProbe.TryResolveAppIds(row.GameNameReadable, out var ids) && ids.Count > 0 && int.TryParse(ids[0], out var knownId))
                row.SteamGameId = knownId;
        }

        public static (GameAliasEntry MatchedRow, GameAliasEntry Resolved) GetLineWithLine(string idOrName, string gameOrApp = "game") => GetLine(idOrName, null, gameOrApp);

        /// <summary>The row as it applies on this platform (the rows hold one platform's fields already).</summary>
        public static GameAliasEntry FilterByPlatform(GameAliasEntry row, string gameId, string appName) => row;

        /// <summary>The local paths of a settings line: the known ones plus the install folder, each once.</summary>
        public static string ResolveDynamicLocalPath(string gameId, GameAliasEntry row, string installFolder, string filter, string dynamicPath)
        {
            var paths = (dynamicPath ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (!string.IsNullOrWhiteSpace(installFolder) && !paths.Contains(installFolder, StringComparer.OrdinalIgnoreCase))
                paths.Add(installFolder);
            return string.Join(";", paths);
        }
    }

    /// <summary>Raised when a modded game's run asks the game-optimize log window to reload.</summary>
    public static event Action GameOptiLogWindowRefreshRequested;

    private static void RequestGameOptiLogWindowRefresh() => GameOptiLogWindowRefreshRequested?.Invoke();

    /// <summary>The settings folder name of the app (settings live under AppPaths.Data).</summary>
    private static string get_app_name() => "LanneRen";

    private static string app_settings_path => AppPaths.Data;

    private static string _actualVersion => typeof(optimizeGames).Assembly.GetName().Version?.ToString() ?? "";

    private readonly InstalledGameFolders _games = new();

    /// <summary>The installed games of the catalogue: (id, name, install folder).</summary>
    internal sealed class InstalledGameFolders
    {
        public List<(string GameId, string Name, string Folder)> GetAllInstalledGameFolders()
        {
            var found = new List<(string, string, string)>();
            var og = new optimizeGames();
            foreach (var row in OptimizeSettingsFile.AllRows())
            {
                var folder = og.FindPathIfGameIsInstalled(row.GameNameReadable, out _, out _, out _, true);
                if (!string.IsNullOrWhiteSpace(folder)) found.Add((row.GameId, row.GameNameReadable, folder));
            }
            return found;
        }
    }

    /// <summary>Small text settings: one file a setting under the settings folder.</summary>
    private static class Shared
    {
        private static string FileOf(string name, string folder) =>
            Path.Combine(Path.IsPathRooted(folder ?? "") ? folder : app_settings_path, name);

        public static string get_setting(string name, string folder, string fallback)
        {
            try
            {
                var file = FileOf(name, folder);
                return File.Exists(file) ? File.ReadAllText(file).Trim() : fallback;
            }
            catch (IOException) { return fallback; }
        }

        public static void set_setting(string name, string folder, string value)
        {
            var file = FileOf(name, folder);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, value ?? "");
        }

        /// <summary>Deletes the files of <paramref name="folder"/> whose names hold <paramref name="part"/> ("*" wildcards allowed).</summary>
        public static void DeleteFilesFromDirectory(string folder, string part)
        {
            if (!Directory.Exists(folder)) return;
            var pattern = part.Contains('*') ? part : "*" + part + "*";
            foreach (var file in Directory.GetFiles(folder, pattern))
            {
                try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>Sends a file to the recycle bin (deleted for good where there is none).</summary>
        public static void DeleteFileToTrash(string file)
        {
            if (!File.Exists(file)) return;
            if (OperatingSystem.IsWindows())
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(file,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            else
                File.Delete(file);
        }
    }

    // ---- FiveM ----

    public async Task<string> InstallFivemModGetPath() => await InstallFivemModIfExists();

    public async Task<string> InstallFivemDataGetPath() => await InstallFivemDataIfExists();

    public async Task<bool> RemoveFivemMod(string fileName) => await RemoveFivemModIfExists(fileName);

    public async Task<bool> CheckFolderFivemBool() => await CheckFiveMAsync();

    /// <summary>The FiveM mods folder, made when FiveM is there ("" without FiveM).</summary>
    private Task<string> InstallFivemModIfExists() => Task.Run(() =>
    {
        var mods = GetModPath();
        if (mods.Length == 0) return "";
        Directory.CreateDirectory(mods);
        return mods;
    });

    /// <summary>The FiveM data folder (FiveM.app\data; "" without FiveM).</summary>
    private Task<string> InstallFivemDataIfExists() => Task.Run(() =>
    {
        var root = GTAV.FiveMRoot;
        return string.IsNullOrEmpty(root) ? "" : Path.Combine(root, "data");
    });

    /// <summary>Deletes one mod file of the FiveM mods folder; true when it is gone.</summary>
    private Task<bool> RemoveFivemModIfExists(string fileName) => Task.Run(() =>
    {
        var mods = GetModPath();
        if (mods.Length == 0 || string.IsNullOrWhiteSpace(fileName)) return false;
        var file = Path.Combine(mods, Path.GetFileName(fileName));
        if (File.Exists(file)) File.Delete(file);
        return !File.Exists(file);
    });

    private Task<bool> CheckFiveMAsync() => Task.Run(() => !string.IsNullOrEmpty(GTAV.FiveMRoot) && Directory.Exists(GTAV.FiveMRoot));

    /// <summary>
    /// The mods the user agrees to move: when more than <see cref="LotsOfTransfer"/> files go in at
    /// once the move waits for a yes (a no cancels it). Only files that exist are kept.
    /// </summary>
    private (bool Cancel, List<string> FilteredMods, bool DeleteFirst, bool SkipDelete) GuardIfLotsOfTransfer(IReadOnlyList<string> mods, string modsFolder)
    {
        var existing = (mods ?? Array.Empty<string>()).Where(File.Exists).ToList();
        if (existing.Count > LotsOfTransfer)
        {
            var answer = Microsoft.UI.Xaml.Controls.ContentDialogResult.None;
            ThreadHelper.Run(async () => answer = await CenteredMessageBox.Show("FiveM",
                $"{existing.Count} files will be copied to {modsFolder}.", "OK", "Cancel")).Wait();
            if (answer == Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary)
                return (true, new List<string>(), false, false);
        }
        return (false, existing, false, false);
    }

    private const int LotsOfTransfer = 200;

    /// <summary>Copies the mod files into <paramref name="modsFolder"/> (emptied first when asked).</summary>
    private Task InstallOptimizationMods(string[] mods, string modsFolder, bool overwrite, bool deleteFirst, bool skipDelete) => Task.Run(() =>
    {
        Directory.CreateDirectory(modsFolder);
        if (deleteFirst && !skipDelete)
            foreach (var old in Directory.GetFiles(modsFolder)) File.Delete(old);
        foreach (var mod in mods ?? Array.Empty<string>())
            File.Copy(mod, Path.Combine(modsFolder, Path.GetFileName(mod)), overwrite);
    });

    /// <summary>The addon file of a game under its install folder ("" when it is not there).</summary>
    private string ResolveAddonFile(string gameid, string gameorapp, string installpath, string path, string filename,
        string api_url, string api_login, string api_hash, OptimizeWindowProgress WINDOW)
    {
        var file = Path.Combine(installpath ?? "", path ?? "", filename ?? "");
        if (File.Exists(file)) return file;
        WINDOW?.progress.Log($"{Strings.Text_BackupDoesNotContain} {file}");
        return "";
    }

    // ---- mods (server list: one "modid|name|download url|..." line a mod) ----

    private string[] GetModList(string gameid, string gamenameForFindInstall)
    {
        var reply = functions.PostRequest(functions.mysqlapiurl(), ApiFields("get_mods_list", ("gameid", gameid)));
        if (string.IsNullOrWhiteSpace(reply) || reply.Trim() == "OFFLINE") return Array.Empty<string>();
        return reply.Split(new[] { "<br>", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
    }

    private string SingleModInfo(string gameid, string modid, string GameNameToFindFolder) =>
        GetModList(gameid, GameNameToFindFolder).FirstOrDefault(l => l.Split('|')[0] == modid) ?? "";

    /// <summary>Downloads the mod's file (third field of its line) into the game's mods folder.</summary>
    private bool InstallModToGame(string gameid, string modid, string gameNameToFindFolder, Action<int, string> reportProgress)
    {
        var line = SingleModInfo(gameid, modid, gameNameToFindFolder);
        var parts = line.Split('|');
        var mods = GetModPath();
        if (parts.Length < 3 || mods.Length == 0 || !Uri.TryCreate(parts[2].Trim(), UriKind.Absolute, out var url)) return false;
        reportProgress?.Invoke(10, parts.Length > 1 ? parts[1] : modid);
        using var http = new HttpClient();
        var bytes = http.GetByteArrayAsync(url).ConfigureAwait(false).GetAwaiter().GetResult();
        Directory.CreateDirectory(mods);
        File.WriteAllBytes(Path.Combine(mods, Path.GetFileName(url.LocalPath)), bytes);
        reportProgress?.Invoke(100, parts.Length > 1 ? parts[1] : modid);
        return true;
    }

    /// <summary>"installmod" installs the mod; "backupfolder" opens the game's backup folder.</summary>
    private void ModToGame_ModService(string gameid, string action, string modid, string GameNameToFindFolder)
    {
        if (action == "installmod") InstallModToGame(gameid, modid, GameNameToFindFolder, null);
        else if (action == "backupfolder")
        {
            var folder = GConfigAppPaths.ResolveBackupFolder(gameid, OptimizeSettingsFile.GetLine(gameid).Resolved?.GameId);
            Directory.CreateDirectory(folder);
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
        }
    }

    // ---- start commands (server answer: the game's launch options, "" when none) ----

    private bool GetStartupCommands(string gameid) => GetStartupCommandsString(gameid).Length > 0;

    private bool GetStartupCommands_OLD(string gameid) => GetStartupCommands(gameid);

    private string GetStartupCommandsString(string gameid)
    {
        var reply = functions.PostRequest(functions.mysqlapiurl(), ApiFields("get_startup_commands", ("gameid", gameid)));
        return string.IsNullOrWhiteSpace(reply) || reply.Trim() == "OFFLINE" || reply.Trim() == "error" ? "" : reply.Trim();
    }

    private Dictionary<string, string> ApiFields(string action, params (string Key, string Value)[] fields)
    {
        var values = new Dictionary<string, string>
        {
            { "action", action },
            { "api_user", functions.mysqlapilogin() },
            { "api_password", functions.mysqlapipass() },
            { "secret_code", functions.mysqlapihash() },
        };
        foreach (var (k, v) in fields) values[k] = v ?? "";
        return values;
    }

    // ---- NVIDIA Profile Inspector (LOD bias profiles) ----

    private static string NpiFolder => Path.Combine(AppPaths.Root, "NPI");

    /// <summary>
    /// Imports the game's LOD bias profile (NPI\&lt;gameid&gt;_&lt;LOD&gt;.nip, saved by the profile update)
    /// into the NVIDIA driver; false for another GPU or without the profile.
    /// </summary>
    private bool ChangeLODBIAS_NPI(string GPU, string LOD, string exe, string gameid, int QualityIndex, OptimizeWindowProgress progressWindow, int NPI_version, string npiVersionStr)
    {
        if (!string.Equals(GPU, "nVidia", StringComparison.OrdinalIgnoreCase)) return false;
        var profile = Path.Combine(NpiFolder, $"{gameid}_{LOD}.nip");
        if (!File.Exists(profile)) return false;
        progressWindow?.UpdateProgress(50, exe);
        return NvidiaNpi.RunSilent($"-silentImport \"{profile}\"", 30000);
    }

    /// <summary>True when the saved profile set is of version <paramref name="npiVersion"/>.</summary>
    private bool CheckIfNvidiaProfileIsUpdate(string npiVersion) =>
        !string.IsNullOrWhiteSpace(npiVersion) && Shared.get_setting("npi_version.txt", NpiFolder, "") == npiVersion.Trim();

    /// <summary>Downloads the profile file at <paramref name="url"/> into the NPI folder and notes its version.</summary>
    private bool CheckIfNvidiaProfileUpdate(string versionToSave, string url, string requestedversion)
    {
        if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var address)) return false;
        using var http = new HttpClient();
        var bytes = http.GetByteArrayAsync(address).ConfigureAwait(false).GetAwaiter().GetResult();
        Directory.CreateDirectory(NpiFolder);
        File.WriteAllBytes(Path.Combine(NpiFolder, Path.GetFileName(address.LocalPath)), bytes);
        Shared.set_setting("npi_version.txt", NpiFolder, versionToSave ?? requestedversion ?? "");
        return true;
    }

    /// <summary>The last-updated lines of the games' optimizations ("id|name|date").</summary>
    public string[] LastUpdatedGamesOptimizations() => GPUIndirectAccessOptimization.LastUpdatedGamesOptimizations();

    /// <summary>The banner address of a catalogue game or app ("" when the catalogue has none).</summary>
    public string GetBannerUrl(string gameid, string apporgame) => LibraryHelpers.GetBannerUrl(gameid, apporgame);
}
