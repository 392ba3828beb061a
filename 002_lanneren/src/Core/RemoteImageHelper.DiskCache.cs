using System.Security.Cryptography;
using System.Text;

namespace lanneren.Core;

/// <summary>
/// URL tests, the on-disk image cache (%LOCALAPPDATA%\LanneRen\image-cache, one file a URL named
/// by its SHA-256) and the usable-raster check.
/// </summary>
public static partial class RemoteImageHelper
{
    private static readonly string[] CachedExtensions = { ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp", ".ico" };

    private static bool IsHttpUrl(string? url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    public static bool IsRemoteHttpUrl(string? url) => IsHttpUrl(url);

    /// <summary>Same address, ignoring case, surrounding blanks and a trailing slash.</summary>
    public static bool IsSameHttpUrl(string? a, string? b)
    {
        if (!IsHttpUrl(a) || !IsHttpUrl(b)) return false;
        return string.Equals(a!.Trim().TrimEnd('/'), b!.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Trims a catalog image address; "//host/x" gets https, anything not http(s) gives "".</summary>
    public static string NormalizeCatalogImageUrl(string? url)
    {
        var u = (url ?? string.Empty).Trim();
        if (u.StartsWith("//", StringComparison.Ordinal)) u = "https:" + u;
        return IsHttpUrl(u) ? u : string.Empty;
    }

    private static string GetCacheFolder()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanneRen", "image-cache");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Hash of the URL plus the extension its path names (".img" when it names none).</summary>
    private static string BuildCacheName(string url)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url.Trim()))).ToLowerInvariant();
        string ext = ".img";
        if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u))
        {
            var e = Path.GetExtension(u.AbsolutePath).ToLowerInvariant();
            if (Array.IndexOf(CachedExtensions, e) >= 0) ext = e;
        }
        return hash + ext;
    }

    /// <summary>The cached file of this URL (also its .png transcode), or null when none is usable.</summary>
    public static string? TryGetCachedPath(string url)
    {
        if (!IsHttpUrl(url)) return null;
        try
        {
            var path = Path.Combine(GetCacheFolder(), BuildCacheName(url));
            foreach (var candidate in new[] { path, Path.ChangeExtension(path, ".png") })
            {
                if (File.Exists(candidate) && !IsWebPFile(candidate) && new FileInfo(candidate).Length >= 32)
                    return candidate;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>A file the decoder reads with a size above zero.</summary>
    private static bool IsUsableRaster(string path) => TryGetPixelSize(path, out _, out _);
}
