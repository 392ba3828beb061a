/*
 * Holds cached game names and their UTC cache time; the result is stale when the list is empty or
 * older than the given age.
 */
namespace lanneren.Engine.Management;

public sealed class GameListCacheLoadResult
{
    private string[] _games = Array.Empty<string>();

    public string[] Games
    {
        get => _games;
        set => _games = value;
    }

    public DateTime CachedAtUtc { get; set; }

    public bool HasGames =>
        Games.Length > 0;

    public bool IsStale(TimeSpan maxAge) =>
        !HasGames || DateTime.UtcNow - CachedAtUtc > maxAge;
}
