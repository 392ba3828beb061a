namespace lanneren.Engine.Management;

/// <summary>
/// TryLoad: what the cache holds, whatever its age; never throws and never gives null (an
/// uninitialized or unreadable cache gives an empty result). Callers judge staleness themselves.
/// </summary>
public static partial class GameListCache
{
    public static GameListCacheLoadResult TryLoad()
    {
        try { return LoadGameTitles() ?? new GameListCacheLoadResult(); }
        catch (InvalidOperationException) { return new GameListCacheLoadResult(); }
    }
}

public static partial class AppListCache
{
    public static AppListCacheLoadResult TryLoad()
    {
        try { return TryLoadFresh(TimeSpan.MaxValue); }
        catch (InvalidOperationException) { return new AppListCacheLoadResult(); }
    }
}

public static partial class GameCatalogLiteCache
{
    public static GameCatalogLiteCacheLoadResult TryLoad()
    {
        try { return Load(); }
        catch (InvalidOperationException) { return new GameCatalogLiteCacheLoadResult(); }
    }
}

public static partial class AppCatalogLiteCache
{
    public static AppCatalogLiteCacheLoadResult TryLoad()
    {
        try { return TryLoadFresh(TimeSpan.MaxValue); }
        catch (InvalidOperationException) { return new AppCatalogLiteCacheLoadResult(); }
    }
}

public sealed partial class AppCatalogLiteCacheLoadResult
{
    /// <summary>An empty result is always stale, as in the game catalogue's result.</summary>
    public bool IsStale(TimeSpan maxAge) => !HasApps || DateTime.UtcNow - CachedAtUtc > maxAge;
}

/// <summary>The exe that marks the app installed and its art (the paywall's app match).</summary>
public sealed partial class AppCatalogLiteEntry
{
    public string Exe { get; set; }
    public string ImageUrl { get; set; }
    public string BannerUrl { get; set; }
}

public sealed partial class AppListCacheLoadResult
{
    /// <summary>The opposite of IsFresh: no apps, or older than <paramref name="maxAge"/>.</summary>
    public bool IsStale(TimeSpan maxAge) => !IsFresh(maxAge);
}
