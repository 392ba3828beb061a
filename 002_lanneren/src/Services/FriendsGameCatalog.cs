using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>Name and logo of the game a friend plays, looked up in the cached game catalog
/// (GameCatalogLiteCache); a game the catalog lacks is shown by the name the friend sent.</summary>
internal static class FriendsGameCatalog
{
    internal sealed record GameInfo(string Name, string? IconUrl, string? IconPath);

    private static Dictionary<string, GameCatalogLiteEntry> _byKey = new(StringComparer.Ordinal);
    private static int _loading;

    /// <summary>Raised (on a worker thread) once the catalog has been read.</summary>
    public static event Action? Loaded;

    /// <summary>The lookup key of a game name or slug: lower case, letters and digits only.</summary>
    public static string Key(string game) =>
        new string((game ?? "").Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    public static void EnsureLoaded()
    {
        if (Interlocked.Exchange(ref _loading, 1) == 1) return;
        _ = Task.Run(() =>
        {
            try
            {
                var map = new Dictionary<string, GameCatalogLiteEntry>(StringComparer.Ordinal);
                foreach (var g in GameCatalogLiteCache.Load().Games)
                {
                    map.TryAdd(Key(g.Name), g);
                    if (g.Slug.Length > 0) map.TryAdd(Key(g.Slug), g);
                }
                _byKey = map;
                Loaded?.Invoke();
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[FriendsGameCatalog] {ex.Message}"); _loading = 0; }
        });
    }

    public static GameInfo Find(string game) =>
        _byKey.TryGetValue(Key(game), out var g)
            ? new GameInfo(g.Name, g.Logo.Length > 0 ? g.Logo : null, null)
            : new GameInfo(game ?? "", null, null);
}
