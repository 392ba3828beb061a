/*
 * Resolves image paths, given relative to Assets/Images/ or as ms-appx URIs, to manifest resource
 * names in this assembly. It serves them as streams, as cached BitmapImage objects or as files
 * extracted to disk. Every entry point normalizes the path first. ResolveResourceName then probes
 * the expected dotted name, falls back to scanning all resource names, and remembers what it
 * finds. Bitmaps are cached per path and decode width, and their backing streams are kept in a bag
 * so cached images keep their source. Disk extraction and creation of the extraction folder share
 * one lock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace lanneren.Core;

/// <summary>
/// PNG/SVG from embedded assembly resources (same names as resources.pri paths).
/// Logical resource keys match ms-appx path after Assets/Images/: e.g. Icons/myicon.png
/// (nested paths use dots in the resource name, e.g. lanneren.Assets.Images.Icons.myicon.png).
/// </summary>
public static class EmbeddedAssets
{
    private static readonly Assembly Asm = typeof(EmbeddedAssets).Assembly;
    /// <summary>
    /// Maps a normalized relative path to the resource name found for it; misses are not stored, so
    /// an unresolved path is searched again on every call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> NameByRelative = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the trimmed path plus '|' and the effective decode width, so one image at two
    /// widths gets two entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapImage> BitmapCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Keeps BitmapImage sources alive for cached entries.</summary>
    private static readonly ConcurrentBag<InMemoryRandomAccessStream> LiveStreams = new();

    private static string? _tempDir;
    /// <summary>
    /// Filled on the first fallback search and reused after that.
    /// </summary>
    private static string[]? _resourceNames;
    private static readonly object TempLock = new();

    public static Stream? OpenStream(string relativeOrMsAppx)
    {
        var name = ResolveResourceName(relativeOrMsAppx);
        if (name == null)
            return null;
        return Asm.GetManifestResourceStream(name);
    }

    public static BitmapImage? GetBitmap(string relativeOrMsAppx, int decodePixelWidth = 0)
    {
        // A width of 0 asks BitmapDecodeHelper for one based on the path, and negative widths
        // become 0; e.g. -5 yields the key 'Icons/x.png|0'.
        var decode = decodePixelWidth;
        if (decode == 0)
            decode = BitmapDecodeHelper.ResolveUiDecodeWidth(relativeOrMsAppx);
        else if (decode < 0)
            decode = 0;

        var cacheKey = $"{(relativeOrMsAppx ?? "").Trim()}|{decode}";
        if (BitmapCache.TryGetValue(cacheKey, out var cached))
            return cached;

        using var stream = OpenStream(relativeOrMsAppx);
        if (stream is null)
            return null;

        try
        {
            // SetSource takes a random access stream, so the resource bytes are copied into one in
            // memory and rewound before decoding.
            var ras = new InMemoryRandomAccessStream();
            CopyToRandomAccessStream(stream, ras);
            ras.Seek(0);
            var img = new BitmapImage();
            BitmapDecodeHelper.ApplyLogicalDecode(img, decode);
            img.CreateOptions = BitmapCreateOptions.None;
            img.SetSource(ras);
            // Only after SetSource succeeds is the stream kept and the image cached; any exception
            // returns null and caches nothing.
            LiveStreams.Add(ras);
            BitmapCache[cacheKey] = img;
            return img;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Writes resource to %LOCALAPPDATA%\LanneRen\embedded-assets and returns path.</summary>
    public static string? GetTempFile(string relativeOrMsAppx)
    {
        var rel = NormalizeRelative(relativeOrMsAppx);
        if (rel is null)
            return null;

        // Slashes become platform separators, so nested folders are recreated under the extraction
        // folder.
        var dst = Path.Combine(GetTempDir(), rel.Replace('/', Path.DirectorySeparatorChar));
        if (File.Exists(dst))
            return dst;

        lock (TempLock)
        {
            // Checked again under the lock because another thread may have written the same file
            // between the first check and taking the lock.
            if (File.Exists(dst))
                return dst;

            using var stream = OpenStream(rel);
            if (stream is null)
                return null;

            var dir = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // The resource is written to a side file and moved into place only once complete.
            var tmp = dst + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew on a unique name keeps partial writes apart; on failure the side file
                // is deleted and the exception rethrown.
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    stream.CopyTo(fs);
                File.Move(tmp, dst, true);
            }
            catch
            {
                File.Delete(tmp);
                throw;
            }
            return dst;
        }
    }

    public static bool IsAppAssetPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var p = path.Trim();
        return p.StartsWith("ms-appx:///Assets/Images/", StringComparison.OrdinalIgnoreCase)
               || p.StartsWith("ms-appx:/Assets/Images/", StringComparison.OrdinalIgnoreCase)
               || p.StartsWith("Assets/Images/", StringComparison.OrdinalIgnoreCase)
               || p.StartsWith("Assets\\Images\\", StringComparison.OrdinalIgnoreCase);
    }

    private static string GetTempDir()
    {
        // Created once; the second check under TempLock stops concurrent callers from racing on
        // the assignment.
        if (_tempDir != null)
            return _tempDir;
        lock (TempLock)
        {
            if (_tempDir != null)
                return _tempDir;
            _tempDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LanneRen",
                "embedded-assets");
            Directory.CreateDirectory(_tempDir);
            return _tempDir;
        }
    }

    private static string? ResolveResourceName(string relativeOrMsAppx)
    {
        var rel = NormalizeRelative(relativeOrMsAppx);
        if (rel is null)
            return null;

        if (NameByRelative.TryGetValue(rel, out var cached))
            return cached;

        // E.g. 'my-set/Icons/a-b.png' becomes 'my_set.Icons.a-b.png', giving
        // 'lanneren.Assets.Images.my_set.Icons.a-b.png'; dashes change only in folder parts.
        var dotted = ToManifestDotted(rel);
        var expected = $"lanneren.Assets.Images.{dotted}";

        try
        {
            // The stream only tests that the name exists and is disposed at once.
            using var probe = Asm.GetManifestResourceStream(expected);
            if (probe != null)
            {
                NameByRelative[rel] = expected;
                return expected;
            }
        }
        catch
        {
            // probe failed — fall through to name listing
        }

        _resourceNames ??= Asm.GetManifestResourceNames();
        // Any resource ending in '.Assets.Images.' plus the dotted suffix matches,
        // case-insensitively, so a different root namespace still resolves; the first match in
        // listing order wins.
        var match = _resourceNames.FirstOrDefault(n =>
            n.EndsWith($".Assets.Images.{dotted}", StringComparison.OrdinalIgnoreCase)
            || n.Equals(expected, StringComparison.OrdinalIgnoreCase));
        if (match != null)
            NameByRelative[rel] = match;
        return match;
    }

    /// <summary>Path relative to Assets/Images/ as manifest resource suffix (folders dotted, '-' as '_').</summary>
    private static string ToManifestDotted(string relativeUnderImages)
    {
        var path = relativeUnderImages.Replace('\\', '/');
        var lastSlash = path.LastIndexOf('/');
        // A file directly under Assets/Images/ needs no folder prefix and is returned unchanged.
        if (lastSlash < 0)
            return path;
        var folder = path[..lastSlash].Replace('-', '_').Replace('/', '.');
        var file = path[(lastSlash + 1)..];
        return $"{folder}.{file}";
    }

    private static string? NormalizeRelative(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        var p = path.Trim().Trim('"').Replace('\\', '/');
        if (p.StartsWith("ms-appx:///", StringComparison.OrdinalIgnoreCase))
            p = p["ms-appx:///".Length..];
        else if (p.StartsWith("ms-appx:/", StringComparison.OrdinalIgnoreCase))
            p = p["ms-appx:/".Length..];
        while (p.StartsWith('/'))
            p = p[1..];
        if (p.StartsWith("Assets/Images/", StringComparison.OrdinalIgnoreCase))
            p = p["Assets/Images/".Length..];
        // A path that was only a prefix, such as 'Assets/Images/', ends empty and yields null.
        return string.IsNullOrWhiteSpace(p) ? null : p;
    }

    private static void CopyToRandomAccessStream(Stream input, InMemoryRandomAccessStream output)
    {
        if (input.CanSeek)
            input.Position = 0;

        // A seekable stream's length sizes the buffer, and the array is trimmed if the stream ends
        // early; otherwise, or at length 0, the data is buffered through a MemoryStream.
        var len = input.CanSeek ? (int)input.Length : 0;
        byte[] bytes;
        if (len > 0)
        {
            bytes = new byte[len];
            var read = 0;
            while (read < len)
            {
                var r = input.Read(bytes, read, len - read);
                if (r <= 0)
                    break;
                read += r;
            }

            if (read < len)
                Array.Resize(ref bytes, read);
        }
        else
        {
            using var ms = new MemoryStream();
            input.CopyTo(ms);
            bytes = ms.ToArray();
        }

        using var writer = new DataWriter(output.GetOutputStreamAt(0));
        writer.WriteBytes(bytes);
        // Store and flush are awaited synchronously so the stream holds every byte before
        // GetBitmap seeks and decodes it.
        writer.StoreAsync().AsTask().GetAwaiter().GetResult();
        writer.FlushAsync().AsTask().GetAwaiter().GetResult();
    }
}
