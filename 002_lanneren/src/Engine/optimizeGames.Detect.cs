using System.Diagnostics;
using System.Text.Json.Serialization;
using lanneren.Core;
using lanneren.Models;
using lanneren.Services;
using Microsoft.UI.Xaml;

namespace lanneren.Engine;

/// <summary>
/// The install lookup, priority and "last optimized" members the pages and services call
/// (optimize_games_view, OptimizeGamesV, Home, the paywall match, MCP, GameOptimizeSession, tray idle).
/// </summary>
public partial class optimizeGames
{
    /// <summary>
    /// One row of the game list the code reads by game: the API's addon-names list
    /// ("game_name" → addon name) together with the catalogue fields of the game list line.
    /// </summary>
    internal partial class GameAliasEntry
    {
        [JsonPropertyName("game_name")]
        public string Name { get; set; }
        public string AddonName { get; set; }
        public string GameId { get; set; }
    }

    /// <summary>
    /// The installed-program name that matches <paramref name="gameName"/> (or, failing that, the
    /// program whose folder holds <paramref name="exe"/>); "no" when this PC has neither.
    /// </summary>
    public string FindIfGameIsInstalled(string gameName, string exe)
    {
        var app = FindInstalledApp(gameName, exe);
        if (app != null) return string.IsNullOrWhiteSpace(app.DisplayName) ? gameName : app.DisplayName;
        if (!string.IsNullOrWhiteSpace(gameName) && Application.Current is App a && a.InstalledProgramsDataList != null)
        {
            var key = NameKey(gameName);
            var hit = a.InstalledProgramsDataList.FirstOrDefault(p => key.Length > 0 && NameKey(p) == key);
            if (hit != null) return hit;
        }
        return "no";
    }

    public string FindPathIfGameIsInstalled(string gameName) => FindPathIfGameIsInstalled(gameName, out _, out _, out _, true);

    /// <summary>
    /// The install folder of the installed program named <paramref name="gamaename"/> ("" when none).
    /// An Epic install (its launcher link, or its folder under "Epic Games") sets <paramref name="isEpicGame"/> and gives
    /// the link's app slug or the folder name as <paramref name="epicAppId"/>; a GOG one gives its registry key as
    /// <paramref name="gogGameId"/>. Without <paramref name="allowLocalAppDataGuess"/>, a folder
    /// under the user's local AppData is not taken.
    /// </summary>
    public string FindPathIfGameIsInstalled(string gamaename, out bool isEpicGame, out string epicAppId, out string gogGameId, bool allowLocalAppDataGuess)
    {
        isEpicGame = false;
        epicAppId = "";
        gogGameId = "";
        var app = FindInstalledApp(gamaename, "");
        var folder = app?.InstallLocation?.Trim().Trim('"') ?? "";
        if (folder.Length == 0) return "";
        if (!allowLocalAppDataGuess &&
            folder.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringComparison.OrdinalIgnoreCase))
            return "";
        // The scan keeps an Epic title's launcher link in place of its folder; its app id is the link's slug.
        if (EpicGamesHelper.TryParseAppSlug(folder, out var slug))
        {
            isEpicGame = true;
            epicAppId = slug;
        }
        else if (folder.Contains("Epic Games", StringComparison.OrdinalIgnoreCase))
        {
            isEpicGame = true;
            epicAppId = Path.GetFileName(folder.TrimEnd('\\', '/'));
        }
        else if (folder.Contains("GOG", StringComparison.OrdinalIgnoreCase))
            gogGameId = app.RegistryKeyName ?? "";
        return folder;
    }

    private const string IfeoKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";

    /// <summary>CpuPriorityClass values of Windows' per-exe PerfOptions, with the labels the pages show.</summary>
    private static readonly (string Level, int Value, string Label, ProcessPriorityClass Class)[] PriorityLevels =
    {
        ("idle", 1, "Idle", ProcessPriorityClass.Idle),
        ("normal", 2, "Normal", ProcessPriorityClass.Normal),
        ("high", 3, "High", ProcessPriorityClass.High),
        ("belownormal", 5, "Below normal", ProcessPriorityClass.BelowNormal),
        ("abovenormal", 6, "Above normal", ProcessPriorityClass.AboveNormal),
    };

    /// <summary>
    /// Makes Windows start <paramref name="exe"/> with CPU priority <paramref name="level"/>
    /// ("abovenormal", "high", ...; "normal" removes the setting) through its Image File Execution
    /// Options, and gives its running processes that priority now. True when the setting was written.
    /// </summary>
    public bool Priority(string level, string exe)
    {
        var name = Path.GetFileName((exe ?? "").Trim().Trim('"'));
        var wanted = PriorityLevels.FirstOrDefault(p => p.Level == (level ?? "").Trim().ToLowerInvariant());
        if (name.Length == 0 || wanted.Level == null || !OperatingSystem.IsWindows()) return false;
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name += ".exe";
        try
        {
            if (wanted.Level == "normal")
            {
                using var exeKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(IfeoKey + name, true);
                if (exeKey?.OpenSubKey("PerfOptions") != null) exeKey.DeleteSubKeyTree("PerfOptions");
            }
            else
            {
                using var perf = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(IfeoKey + name + @"\PerfOptions");
                perf.SetValue("CpuPriorityClass", wanted.Value, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return false;
        }
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name)))
        {
            using (p)
            {
                try { p.PriorityClass = wanted.Class; }
                catch (Exception) { }
            }
        }
        return true;
    }

    /// <summary>The start priority Windows keeps for <paramref name="exe"/> (label "Normal" when none).</summary>
    public Task<PriorityApp> GetPriorityApp(string exe) => Task.Run(() =>
    {
        var name = Path.GetFileName((exe ?? "").Trim().Trim('"'));
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name += ".exe";
        var label = "Normal";
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var perf = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(IfeoKey + name + @"\PerfOptions");
                if (perf?.GetValue("CpuPriorityClass") is int value)
                    label = PriorityLevels.FirstOrDefault(p => p.Value == value).Label ?? "Normal";
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
        }
        return new PriorityApp { Exe = name, Priority = label };
    });

    /// <summary>Notes that <paramref name="gameId"/> was optimized now (the "last optimized" list).</summary>
    public void LastOptimieUpdate(string gameId)
    {
        if (!string.IsNullOrWhiteSpace(gameId)) LastOptimizedLog.Touch(gameId);
    }

    /// <summary>The ids of the games optimized last, oldest first.</summary>
    public string[] GetLastOptimizedGamesIDs() => LastOptimizedLog.RecentIdsOldestFirst();

    /// <summary>True when the game's (or app's) backup folder holds at least one file.</summary>
    public bool BackupEgzist(string gameId, string gameOrApp)
    {
        if (string.IsNullOrWhiteSpace(gameId)) return false;
        var folder = Services.GConfig.GConfigAppPaths.ResolveBackupFolder(gameId, null, gameOrApp);
        try { return Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any(); }
        catch (Exception) { return false; }
    }

    /// <summary>The date the server last changed this game's optimization (the raw answer).</summary>
    public string GetOptimizeUpdateDate(string gameId) => new Functions().CheckOptimizeUpdateDate(gameId);

    /// <summary>Sets each card's Date to the installed name it was found under; "" when not installed.</summary>
    public void DetectInstalled(IList<GameCardItem> catalog)
    {
        if (catalog == null) return;
        foreach (var item in catalog)
        {
            if (item == null) continue;
            var found = FindIfGameIsInstalled(item.Name ?? "", item.Exe ?? "");
            item.Date = found == "no" ? "" : found;
        }
    }

    /// <summary>The folder FiveM mods go in ("" when FiveM is not found).</summary>
    public static string GetModPath()
    {
        var root = Services.GConfig.Games.GTAV.FiveMRoot;
        return string.IsNullOrEmpty(root) ? "" : Path.Combine(root, "mods");
    }

    /// <summary>Forgets the installed-program scan while the app sits in the tray (it is made again on use).</summary>
    public static void ReleaseTrayCaches()
    {
        InstalledAppScanner.ClearCache();
        lock (AliasSync) { _gameNameAliasesCache = null; }
    }

    private static readonly object AliasSync = new();

    /// <summary>
    /// The game's names to look for: its own, then the addon names the API's list gives it
    /// (App.addon_gamenames_list, a JSON array of {"game_name", "AddonName"} rows).
    /// </summary>
    private static List<string> NamesToLookFor(string gameName)
    {
        var names = new List<string> { gameName };
        if (LoadAliasesIfNeeded().TryGetValue(gameName, out var aliases)) names.AddRange(aliases);
        return names;
    }

    /// <summary>The addon-names cache (game name → its addon names), read from the API's list once; the config run reads it too.</summary>
    private static Dictionary<string, List<string>> LoadAliasesIfNeeded()
    {
        lock (AliasSync)
        {
            if (_gameNameAliasesCache == null)
            {
                var cache = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                var json = (Application.Current as App)?.addon_gamenames_list;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        var rows = System.Text.Json.JsonSerializer.Deserialize<List<GameAliasEntry>>(json,
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        foreach (var row in rows ?? new List<GameAliasEntry>())
                        {
                            if (row == null || string.IsNullOrWhiteSpace(row.Name) || string.IsNullOrWhiteSpace(row.AddonName)) continue;
                            if (!cache.TryGetValue(row.Name, out var list)) cache[row.Name] = list = new List<string>();
                            list.Add(row.AddonName);
                        }
                    }
                    catch (System.Text.Json.JsonException) { }
                }
                _gameNameAliasesCache = cache;
            }
            return _gameNameAliasesCache;
        }
    }

    /// <summary>Lower-case letters and digits only, so "Counter-Strike 2" and "counter strike 2" match.</summary>
    private static string NameKey(string name) =>
        new string((name ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static InstalledAppInfo FindInstalledApp(string gameName, string exe)
    {
        if (string.IsNullOrWhiteSpace(gameName) && string.IsNullOrWhiteSpace(exe)) return null;
        List<InstalledAppInfo> apps;
        try { apps = InstalledAppScanner.GetInstalledApplications(); }
        catch (Exception) { return null; }
        if (apps == null || apps.Count == 0) return null;

        if (!string.IsNullOrWhiteSpace(gameName))
        {
            foreach (var name in NamesToLookFor(gameName))
            {
                var key = NameKey(name);
                if (key.Length == 0) continue;
                var hit = apps.FirstOrDefault(a => a != null && NameKey(a.DisplayName) == key);
                if (hit != null) return hit;
            }
        }

        var exeName = Path.GetFileName((exe ?? "").Trim().Trim('"'));
        if (exeName.Length == 0 || exeName.Equals("None", StringComparison.OrdinalIgnoreCase)) return null;
        foreach (var app in apps)
        {
            if (app == null) continue;
            if (!string.IsNullOrWhiteSpace(app.ExecutablePath) &&
                Path.GetFileName(app.ExecutablePath.Trim().Trim('"')).Equals(exeName, StringComparison.OrdinalIgnoreCase))
                return app;
            var folder = app.InstallLocation?.Trim().Trim('"');
            if (string.IsNullOrEmpty(folder)) continue;
            try { if (File.Exists(Path.Combine(folder, exeName))) return app; }
            catch (Exception) { }
        }
        return null;
    }
}
