namespace lanneren.Engine;

internal static partial class NpiGithubInstaller
{
    private static readonly TimeSpan CacheFor = TimeSpan.FromHours(1);

    /// <summary>Every release of the catalog; kept for an hour. A failed fetch answers with the last list (empty when none).</summary>
    public static async Task<List<Release>> FetchAllReleasesAsync()
    {
        if (_cache != null && DateTime.UtcNow - _cacheAtUtc < CacheFor) return _cache;
        try
        {
            _cache = await GetCatalogAsync().ConfigureAwait(false);
            _cacheAtUtc = DateTime.UtcNow;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            lanneren.Core.CrashProbe.Fail("NpiGithubInstaller.FetchAllReleases", ex);
        }
        return _cache ?? new List<Release>();
    }

    /// <summary>The release of that version from the last fetched list; null when none.</summary>
    internal static Release? Cached(string version) =>
        _cache?.FirstOrDefault(r => string.Equals(r.Version, version, StringComparison.OrdinalIgnoreCase));
}
