using lanneren.Core;
using lanneren.Services.GConfig;

namespace lanneren.Engine;

/// <summary>The install-folder, launch and CS2 members the Optimize Games / Apps pages call.</summary>
public partial class optimizeGames
{
    private static string CustomFolderFile(string gameOrApp, string id) =>
        Path.Combine(AppPaths.Data, "custom_folders", $"{(gameOrApp == "app" ? "app" : "game")}_{Path.GetFileName(id ?? "")}.txt");

    /// <summary>
    /// The user's install folder of a game or app: "set" keeps the folder found on this PC,
    /// "reset" forgets the kept one, "getcustom" reads it. Gives the folder, or "no" when there is none.
    /// </summary>
    public string GetInstallFolder(string id, string mode, string gameOrApp, string name)
    {
        var file = CustomFolderFile(gameOrApp, id);
        switch (mode)
        {
            case "set":
                var found = FindPathIfGameIsInstalled(name ?? "");
                if (string.IsNullOrWhiteSpace(found)) return "no";
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, found);
                return found;
            case "reset":
                if (File.Exists(file)) File.Delete(file);
                return "no";
            default:
                var kept = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
                return kept.Length == 0 ? "no" : kept;
        }
    }

    /// <summary>The app's kept install folder ("no" when none).</summary>
    public string FuncP(string id) => GetInstallFolder(id, "getcustom", "app", "");

    /// <summary>The game's kept install folder ("no" when none).</summary>
    public string GetCustomInstallFolder(string id, string name) => GetInstallFolder(id, "getcustom", "game", name);

    public bool BackupExists(string id, string name) => BackupEgzist(id, "app");

    /// <summary>GOG Galaxy's command that starts the game ("" without Galaxy or a GOG install).</summary>
    public string FindGogGalaxylaunchCommand(string gameName)
    {
        FindPathIfGameIsInstalled(gameName, out _, out _, out var gogId, true);
        var galaxy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "GOG Galaxy", "GalaxyClient.exe");
        if (string.IsNullOrWhiteSpace(gogId) || !File.Exists(galaxy)) return "";
        return $"\"{galaxy}\" /command=runGame /gameId={gogId}";
    }

    /// <summary>The installed name, folder and Epic flag of the game, as the install lookup gives them.</summary>
    public (string installedName, string path, bool isEpic) EnrichRegistryFromEpicWhenAvailable(string name, string installedName, string path, bool isEpic)
    {
        var found = FindIfGameIsInstalled(name, "");
        if (found == "no") return (installedName, path, isEpic);
        var folder = FindPathIfGameIsInstalled(found, out var epic, out _, out _, true);
        return (found, string.IsNullOrWhiteSpace(folder) ? path : folder, epic || isEpic);
    }

    /// <summary>The game's folder under its installed name, else under its catalogue name; "no" when none.</summary>
    public string FindGamePath(string installedName, string name, bool allowGuess)
    {
        var path = FindPathIfGameIsInstalled(installedName ?? "", out _, out _, out _, allowGuess);
        if (string.IsNullOrWhiteSpace(path)) path = FindPathIfGameIsInstalled(name ?? "", out _, out _, out _, allowGuess);
        return string.IsNullOrWhiteSpace(path) ? "no" : path;
    }

    // ---- CS2 autoexec ----

    internal const string Cs2GameName = "Counter-Strike 2";

    /// <summary>The copy of the user's CS2 autoexec the app keeps (put back by Cs2ConfigHealService).</summary>
    internal static string Cs2AutoexecBaseline => Path.Combine(AppPaths.Data, "cs2", "autoexec.cfg");

    /// <summary>CS2's autoexec.cfg (game\csgo\cfg under the install folder); "" when CS2 is not found.</summary>
    internal string Cs2AutoexecPath()
    {
        var root = FindPathIfGameIsInstalled(Cs2GameName);
        return string.IsNullOrWhiteSpace(root) || !Directory.Exists(root) ? "" : Path.Combine(root, "game", "csgo", "cfg", "autoexec.cfg");
    }

    /// <summary>The config files of the game on this PC (the page lists them again after a FiveM file install).</summary>
    public Task<List<string>> ListCfgFilesBorders(Services.GameCardItem game) => Task.Run(() => ListConfigFiles(game?.Id ?? ""));

    /// <summary>The files the game's config items name that are on this PC.</summary>
    internal static List<string> ListConfigFiles(string gameId)
    {
        var files = new List<string>();
        var row = OptimizeSettingsFile.GetLine(gameId).Resolved;
        foreach (var item in GConfigLib.Instance.InstallList(row?.SteamGameId?.ToString()))
            foreach (var cfg in item.Cfgs ?? new List<GConfigCfg>())
            {
                var folder = KnownFolderPaths.Expand(cfg.Path);
                if (Directory.Exists(folder))
                    files.AddRange(Directory.GetFiles(folder, string.IsNullOrWhiteSpace(item.Filter) ? "*" : item.Filter, SearchOption.AllDirectories));
                else if (File.Exists(folder))
                    files.Add(folder);
            }
        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// "inspect": the game's config files, "InspectDone" then one "path|1" line a file
    /// ("InspectError" when there are none). "removefiles" (and the page's "reset-files"): deletes the listed files that are among
    /// them (other paths are left alone); "ConfigOptimized" when every one asked for is gone.
    /// </summary>
    private static string InspectOrRemoveConfigFiles(string gameId, string action, IReadOnlyList<string> removeOnlyPaths)
    {
        var targets = ListConfigFiles(gameId);
        if (action == "inspect")
            return targets.Count == 0 ? "InspectError" : "InspectDone\n" + string.Join("\n", targets.Select(t => t + "|1"));
        var allowed = new HashSet<string>(targets, StringComparer.OrdinalIgnoreCase);
        bool ok = true;
        foreach (var path in removeOnlyPaths ?? Array.Empty<string>())
        {
            if (!allowed.Contains(path ?? "")) continue;
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ok = false; }
        }
        return ok ? "ConfigOptimized" : "ConfigFailed";
    }
}
