using Microsoft.UI.Xaml;

namespace lanneren;

/// <summary>The game/PRO pages' calls into the app (navigation by the old page names).</summary>
public partial class App
{
    /// <summary>Opens a shell page by its old name ("expertMode" = the PRO page).</summary>
    public void SelectPageByName(string name)
    {
        if (name == "expertMode") ResolveMainWindow()?.AppShell?.NavigateToOptimizePro();
    }

    /// <summary>The PRO page's old tab bar ("ProExtras", ...) is one page now: opening it is the selection.</summary>
    public void selecttabBarPages(string tab)
    {
        if (tab.StartsWith("Pro", StringComparison.Ordinal)) SelectPageByName("expertMode");
    }

    /// <summary>The games as the older install-path code reads them (catalog games with their kept folder and backup state).</summary>
    public GamesSettingsView AppSettings { get; } = new();

    /// <summary>The per-game choices the older LOD code reads (the LodBiasGame_&lt;id&gt; settings).</summary>
    public GameChooseSettingsView Setting { get; } = new();

    /// <summary>Keeps the user's install folder of a game (the file optimizeGames.GetCustomInstallFolder reads).</summary>
    public void AddOrUpdateGamePath(string gameId, string path)
    {
        if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(path)) return;
        var file = System.IO.Path.Combine(lanneren.Core.AppPaths.Data, "custom_folders", "game_" + System.IO.Path.GetFileName(gameId) + ".txt");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        System.IO.File.WriteAllText(file, path.Trim());
    }
}

public sealed class GamesSettingsView
{
    public IEnumerable<GameSettingEntry> games => lanneren.Services.GameMgmt.ListGames().Select(g => new GameSettingEntry(g));
}

public sealed class GameSettingEntry
{
    private readonly lanneren.Services.GameCardItem _game;

    internal GameSettingEntry(lanneren.Services.GameCardItem game) => _game = game;

    public string name => _game.Name;
    public string gameid => _game.Id;

    /// <summary>The kept install folder, or null when the user kept none.</summary>
    public string? pathinstall
    {
        get
        {
            var kept = new lanneren.Engine.optimizeGames().GetCustomInstallFolder(_game.Id, _game.Name);
            return kept == "no" ? null : kept;
        }
    }

    /// <summary>The launcher the game came from; the catalog does not say, so empty.</summary>
    public string provider => "";

    public bool? isgamebackup => new lanneren.Engine.Functions().GetLastBackup(_game.Id, "config").Any();
}

public sealed class GameChooseSettingsView
{
    public IEnumerable<GameChooseSetting?> GameChooseSetting =>
        lanneren.Services.GameMgmt.ListGames().Select(g => GameChooseSettingFor(g.Id));

    /// <summary>The stored "on|mode|npi" of a game, or null when nothing is stored for it.</summary>
    private static GameChooseSetting? GameChooseSettingFor(string gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId) || Application.Current is not App app) return null;
        string saved = app.SettingStringRead("LodBiasGame_" + gameId.Trim(), "");
        if (string.IsNullOrWhiteSpace(saved)) return null;
        var parts = saved.Split('|');
        return new GameChooseSetting
        {
            GameID = gameId,
            LodBiasEnabled = parts[0].Trim().Equals("on", StringComparison.OrdinalIgnoreCase),
            LodBiasMode = parts.Length > 1 && int.TryParse(parts[1], out var mode) ? mode : null,
            LodBiasNpiIndex = parts.Length > 2 && int.TryParse(parts[2], out var npi) ? npi : null,
        };
    }
}

public sealed class GameChooseSetting
{
    public string GameID { get; init; } = "";
    public bool LodBiasEnabled { get; init; }
    public int? LodBiasMode { get; init; }
    public int? LodBiasNpiIndex { get; init; }
}

public partial class App
{
    /// <summary>The CS2 network rate the games page read last ("" before it read one).</summary>
    internal static string CachedCs2Hz { get; set; } = "";

    public static string GetCachedHz() => CachedCs2Hz;

    /// <summary>While on, the paywall shows the Minecraft loader status (the games page's Minecraft install).</summary>
    public bool PaywallMinecraftLoaderStatusPreview { get; private set; }

    public void SetPaywallMinecraftLoaderStatusPreview(bool on) => PaywallMinecraftLoaderStatusPreview = on;

    /// <summary>
    /// The add-on optimize steps installed (OptimizeStepId, Revision): kept as "id|revision" lines
    /// in the setting "InstalledOptimizeSteps". The cache flag is the caller's; the setting is read each time.
    /// </summary>
    public List<InstalledOptimizeStep> GetInstalledOptimizeSteps(bool useCache)
        => SettingStringRead("InstalledOptimizeSteps", "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.Split('|'))
            .Select(p => new InstalledOptimizeStep(p[0], p.Length > 1 ? p[1] : ""))
            .ToList();
}

public sealed record InstalledOptimizeStep(string OptimizeStepId, string Revision);
