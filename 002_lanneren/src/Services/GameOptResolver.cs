/*
 * Maps a game's last-optimization record to a GameOptKind, by game id or by an executable name
 * looked up in the cached game list. Resolve compares the run time from LastOptimizedLog with the
 * catalog update time, and Apply and ApplyAll set its result on game cards.
 */
using lanneren.Engine.Management;

namespace lanneren.Services;

public static class GameOptResolver
{
    /// <summary>
    /// The catalog time must be more than a minute after the run to count as Stale, so a run at
    /// 12:00:00 and an update at 12:00:50 stay Current.
    /// </summary>
    private static readonly TimeSpan StaleSlack = TimeSpan.FromMinutes(1);

    public static GameOptKind Resolve(string gameId)
    {
        if (!LastOptimizedLog.TryGet(gameId, out var ranAt) || ranAt is null)
            return GameOptKind.Never;
        if (ranAt.Value == DateTimeOffset.UnixEpoch)
            return GameOptKind.DoneUnknown;
        if (GameCatalogFreshness.TryGet(gameId, out var catUpdated) && catUpdated > ranAt.Value + StaleSlack)
            return GameOptKind.Stale;
        return GameOptKind.Current;
    }

    public static bool TryForExe(string exe, out GameOptKind kind)
    {
        kind = GameOptKind.Never;
        if (string.IsNullOrWhiteSpace(exe))
            return false;

        var target = exe.Trim();
        // The extension is stripped ignoring case, so "Game.EXE" becomes "Game", while a bare
        // ".exe" is kept as it is.
        if (target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && target.Length > 4)
            target = target[..^4];

        GameListCacheLoadResult cache;
        try
        {
            cache = GameListCache.TryLoad();
        }
        catch
        {
            return false;
        }

        if (!cache.HasGames)
            return false;

        foreach (var raw in cache.Games)
        {
            // Each cached entry is pipe-separated, with the game id in field 0 and the executable
            // in field 3. Shorter entries are skipped, and the first match wins.
            var parts = raw.Split('|');
            if (parts.Length < 4)
                continue;
            var exeInCache = parts[3].Trim().Trim('"');
            if (exeInCache.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && exeInCache.Length > 4)
                exeInCache = exeInCache[..^4];
            if (!exeInCache.Equals(target, StringComparison.OrdinalIgnoreCase))
                continue;

            kind = Resolve(parts[0].Trim().Trim('"'));
            return true;
        }
        return false;
    }

    public static void Apply(GameCardItem item)
    {
        if (item == null) return;
        item.SetOptKind(Resolve(item.Id));
    }

    public static void ApplyAll(IEnumerable<GameCardItem> items)
    {
        foreach (var i in items) Apply(i);
    }
}
