using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace lanneren.Core;

/// <summary>
/// Decode width chosen from an asset's path, decoding from a file by URI, and a small shared
/// cache of decoded images keyed by the caller.
/// </summary>
public static partial class BitmapDecodeHelper
{
    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Icons decode at list size, logos at tray-logo size, banners and backgrounds at banner size;
    /// 0 (no limit) for anything else.
    /// </summary>
    public static int ResolveUiDecodeWidth(string path)
    {
        var p = (path ?? string.Empty).Replace('\\', '/').ToLowerInvariant();
        if (p.Contains("/icons/") || p.Contains("menu-icons/") || p.Contains("/trayicons/")) return ListIconPixels;
        if (p.Contains("logo")) return TrayLogoPixels;
        if (p.Contains("banner") || p.Contains("background") || p.Contains("/hero")) return BannerPixels;
        return 0;
    }

    /// <summary>A bitmap that decodes the file lazily at the given width; null when the file is missing.</summary>
    public static BitmapImage? LoadFromFile(string path, int decodePixelSize)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        try
        {
            var bitmap = new BitmapImage();
            ApplyLogicalDecode(bitmap, decodePixelSize);
            bitmap.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
            return bitmap;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{nameof(BitmapDecodeHelper)}.{nameof(LoadFromFile)}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Like LoadFromFileCopiedAsync, but gives up (null) once the token is cancelled.</summary>
    public static async Task<BitmapImage?> LoadFromFileAsyncChecked(string path, int decodePixelWidth, CancellationToken token)
    {
        if (token.IsCancellationRequested) return null;
        var bitmap = await LoadFromFileCopiedAsync(path, decodePixelWidth).ConfigureAwait(true);
        return token.IsCancellationRequested ? null : bitmap;
    }

    public static bool TryGetCached(string key, out ImageSource? image)
    {
        image = null;
        return !string.IsNullOrEmpty(key) && Cache.TryGetValue(key, out image);
    }

    public static void Set(string key, ImageSource? image)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (image is null) Cache.TryRemove(key, out _);
        else Cache[key] = image;
    }
}
