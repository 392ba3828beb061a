using lanneren.Engine.Management;

namespace lanneren.Engine;

/// <summary>The per-game optimizer optimizeGames holds (its steps are optimizeGames' own).</summary>
public sealed class GameOptimizer
{
}

/// <summary>What an optimize run lets its steps call back into.</summary>
internal interface IOptimizeExecution
{
    /// <summary>Copies an addon file into a game folder; true when it is there.</summary>
    bool InstallAddonFileToGamePath(string file, string gamePath);
}

public partial class optimizeGames : IOptimizeExecution
{
    bool IOptimizeExecution.InstallAddonFileToGamePath(string file, string gamePath)
    {
        if (!File.Exists(file) || string.IsNullOrWhiteSpace(gamePath)) return false;
        Directory.CreateDirectory(gamePath);
        var target = Path.Combine(gamePath, Path.GetFileName(file));
        File.Copy(file, target, true);
        return File.Exists(target);
    }
}

/// <summary>What the last game config run leaves for the result page.</summary>
public static class OptimizeResultStore
{
    public static bool HasRestoreButtons { get; set; }
    public static string CurrentProfileTitle { get; set; } = "";
    public static bool HasCurrentProfile { get; set; }
}

/// <summary>The server's list of when each game's optimization last changed ("id|name|date" lines).</summary>
internal static class GPUIndirectAccessOptimization
{
    public static string[] LastUpdatedGamesOptimizations()
    {
        var f = new Functions();
        var reply = f.PostRequest(f.mysqlapiurl(), new Dictionary<string, string>
        {
            { "action", "last_updated_games_optimizations" },
            { "api_user", f.mysqlapilogin() },
            { "api_password", f.mysqlapipass() },
            { "secret_code", f.mysqlapihash() },
        });
        if (string.IsNullOrWhiteSpace(reply) || reply.Trim() == "OFFLINE") return Array.Empty<string>();
        return reply.Split(new[] { "<br>", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}

/// <summary>Catalogue art lookups (the lite caches).</summary>
internal static class LibraryHelpers
{
    /// <summary>The banner (else the image) of the catalogue entry with this id or name; "" when none.</summary>
    public static string GetBannerUrl(string idOrName, string gameOrApp)
    {
        var key = (idOrName ?? "").Trim();
        if (key.Length == 0) return "";
        if (string.Equals(gameOrApp, "app", StringComparison.OrdinalIgnoreCase))
        {
            var app = AppCatalogLiteCache.TryLoad().Apps.FirstOrDefault(a => a != null &&
                (string.Equals(a.Id, key, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Name, key, StringComparison.OrdinalIgnoreCase)));
            return app == null ? "" : !string.IsNullOrWhiteSpace(app.BannerUrl) ? app.BannerUrl : app.ImageUrl ?? "";
        }
        var game = GameCatalogLiteCache.TryLoad().Games.FirstOrDefault(g => g != null &&
            (string.Equals(g.Id, key, StringComparison.OrdinalIgnoreCase) || string.Equals(g.Name, key, StringComparison.OrdinalIgnoreCase)));
        return game == null ? "" : !string.IsNullOrWhiteSpace(game.BannerUrl) ? game.BannerUrl : game.ImageUrl ?? "";
    }
}
