namespace lanneren.Core;

/// <summary>Local copies of catalogue art for the paywall tiles (the image cache of this class).</summary>
public static partial class RemoteImageHelper
{
    /// <summary>
    /// The cached file of the app's icon address, downloading it once when it is not cached; "" when
    /// there is none. Blocks: callers run it off the UI thread. One cache serves every provider, so
    /// <paramref name="preferFastProviders"/> and <paramref name="socialImageFirst"/> choose nothing here.
    /// </summary>
    public static string EnsureLocalAppIcon(string mainFolder, string id, string url, bool preferFastProviders = false, bool socialImageFirst = false)
    {
        var address = NormalizeCatalogImageUrl(url);
        if (address.Length == 0) return "";
        return TryGetCachedPath(address)
            ?? DownloadToCacheAsync(address).ConfigureAwait(false).GetAwaiter().GetResult()
            ?? "";
    }

    /// <summary>
    /// A local file for a game tile: the preferred address, else the current one, else the
    /// fallback lookup's address, from the cache (downloaded when missing); "" when none gives a file.
    /// </summary>
    public static string ResolveLocalBanner(string name, string current, bool appendChrome, string preferred,
        Func<string> getFallback, string mainFolder, string gameName)
    {
        if (!string.IsNullOrWhiteSpace(current) && !IsHttpUrl(current) && File.Exists(current))
            return current;
        foreach (var candidate in new[] { preferred, current })
        {
            var path = EnsureLocalAppIcon(mainFolder, gameName ?? name, candidate);
            if (path.Length > 0) return path;
        }
        string fallback = "";
        try { fallback = getFallback?.Invoke() ?? ""; } catch { }
        return EnsureLocalAppIcon(mainFolder, gameName ?? name, fallback);
    }
}
