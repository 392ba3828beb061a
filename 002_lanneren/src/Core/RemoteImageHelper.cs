/*
 * Downloads remote images into a local cache folder and reads, transcodes and resizes them with
 * the Windows imaging decoder and encoder. DownloadToCacheAsync checks the cache first, then
 * shares a single in-flight task per URL, and that task runs DownloadToCacheOnceAsync under a
 * four-slot semaphore with up to three attempts. WebP responses are re-encoded to PNG before
 * saving when decoding succeeds. The size, header and resize helpers each load the whole file into
 * memory, and most of them turn any exception into false or null.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace lanneren.Core;

public static partial class RemoteImageHelper
{
    private static string TemplateBannerUrl = "https://banner-cdn.example/header.webp";

    /// <summary>
    /// A single shared client for every download. When the 20-second timeout fires, it surfaces as
    /// a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Keys are compared ordinally and ignore case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> BannerUrlSessionCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Limits DownloadToCacheOnceAsync to four concurrent runs across all URLs.
    /// </summary>
    private static readonly SemaphoreSlim DownloadGate = new(4);

    /// <summary>
    /// Holds the shared task for each URL that is being downloaded. Because the key comparison
    /// ignores case, URLs that differ only in case share one task.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<string?>> InFlightDownloads =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Treats two files as the same when both exist, their lengths are equal and at least 32 bytes,
    /// and their first 64 bytes match. For example, two 1000-byte files compare only bytes 0 to 63.
    /// A file of 40 bytes is compared in full. Any I/O error yields false.
    /// </summary>
    private static bool IsSameRaster(string pathA, string pathB)
    {
        try
        {
            if (!File.Exists(pathA) || !File.Exists(pathB)) return false;
            var infoA = new FileInfo(pathA);
            var infoB = new FileInfo(pathB);
            if (infoA.Length != infoB.Length) return false;
            if (infoA.Length < 32) return false;

            Span<byte> headA = stackalloc byte[64];
            Span<byte> headB = stackalloc byte[64];

            using var fsA = File.OpenRead(pathA);
            using var fsB = File.OpenRead(pathB);
            int readA = fsA.Read(headA);
            int readB = fsB.Read(headB);
            if (readA != readB) return false;
            return headA[..readA].SequenceEqual(headB[..readB]);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Blocks on GetPixelSizeAsync. A decode failure, a null result or a zero width or height all
    /// yield false, with both out values left at 0 in the first two cases.
    /// </summary>
    private static bool TryGetPixelSize(string path, out uint width, out uint height)
    {
        width = 0;
        height = 0;

        try
        {
            var result = GetPixelSizeAsync(path)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();

            if (result is null) return false;

            width = result.Value.Width;
            height = result.Value.Height;
            return width > 0 && height > 0;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsWebPFile(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            // FileShare.ReadWrite lets the check open a file that another stream still has open
            // for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Span<byte> header = stackalloc byte[12];
            int n = fs.Read(header);
            // If the read returns fewer than 12 bytes, the slice is too short and the header check
            // fails.
            return IsWebPHeader(header[..n]);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Matches "RIFF" at bytes 0 to 3 and "WEBP" at bytes 8 to 11. The chunk size in bytes 4 to 7
    /// is not checked.
    /// </summary>
    private static bool IsWebPHeader(ReadOnlySpan<byte> header)
    {
        return header.Length >= 12
            && header[0] == (byte)'R' && header[1] == (byte)'I' && header[2] == (byte)'F' && header[3] == (byte)'F'
            && header[8] == (byte)'W' && header[9] == (byte)'E' && header[10] == (byte)'B' && header[11] == (byte)'P';
    }

    /// <summary>
    /// Downloads the image at <paramref name="url"/> into the cache folder.
    /// Returns the full path of the saved file, or null if it couldn't be fetched/saved.
    /// </summary>
    public static async Task<string?> DownloadToCacheAsync(string url, CancellationToken ct = default)
    {
        if (!IsHttpUrl(url)) return null;

        var cached = TryGetCachedPath(url);
        if (cached is not null) return cached;

        // The shared task gets CancellationToken.None, so one caller cancelling cannot abort a
        // download that other callers are awaiting. The caller's token only ends its own wait,
        // through WaitAsync.
        var work = InFlightDownloads.GetOrAdd(url, u => DownloadToCacheOnceAsync(u, CancellationToken.None));
        try
        {
            return await work.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return TryGetCachedPath(url);
        }
        finally
        {
            // An entry whose task is still running stays in the dictionary. The next caller to
            // await it, after it completes, removes it.
            if (work.IsCompleted)
                InFlightDownloads.TryRemove(url, out _);
        }
    }

    private static async Task<string?> DownloadToCacheOnceAsync(string url, CancellationToken ct)
    {
        await DownloadGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checks the cache again after taking the gate, because another download may have
            // finished while this one was waiting.
            var cached = TryGetCachedPath(url);
            if (cached is not null) return cached;

            var path = Path.Combine(GetCacheFolder(), BuildCacheName(url));

            // Makes up to three attempts. A failed status, a short body or an exception waits 400
            // ms after the first attempt and 800 ms after the second. The third failure ends the
            // loop without a delay.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        if (attempt < 2)
                        {
                            await Task.Delay(400 * (attempt + 1), ct).ConfigureAwait(false);
                            // Skips the delay at the bottom of the loop, since this branch has
                            // already waited.
                            continue;
                        }

                        // On the final failed status, this keeps an earlier cached file at the
                        // same path unless that file holds raw WebP data.
                        return File.Exists(path) && !IsWebPFile(path) ? path : null;
                    }

                    var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                    if (bytes.Length < 32)
                    {
                        if (attempt < 2)
                        {
                            await Task.Delay(400 * (attempt + 1), ct).ConfigureAwait(false);
                            continue;
                        }

                        return null;
                    }

                    if (IsWebPHeader(bytes))
                    {
                        var transcoded = await TryTranscodeWebPToPngAsync(bytes, ct).ConfigureAwait(false);
                        // If transcoding fails, the original WebP bytes are saved under the
                        // unchanged name. IsWebPFile later rejects such a file as a fallback.
                        if (transcoded is { Length: > 32 })
                        {
                            path = Path.ChangeExtension(path, ".png");
                            bytes = transcoded;
                        }
                    }

                    // Writes to a ".part" file first, so an interrupted write leaves a truncated
                    // file there rather than at the final path. Failure to delete the temporary
                    // file is ignored.
                    var tmp = path + ".part";
                    await File.WriteAllBytesAsync(tmp, bytes, ct).ConfigureAwait(false);
                    File.Copy(tmp, path, overwrite: true);
                    try { File.Delete(tmp); } catch { }

                    return path;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // retry
                }

                if (attempt < 2)
                    await Task.Delay(400 * (attempt + 1), ct).ConfigureAwait(false);
            }

            return File.Exists(path) && !IsWebPFile(path) ? path : null;
        }
        finally
        {
            DownloadGate.Release();
        }
    }

    /// <summary>
    /// Only the decoder's header dimensions are used. A null result is never returned, and failures
    /// surface as exceptions.
    /// </summary>
    private static async Task<(uint Width, uint Height)?> GetPixelSizeAsync(string path)
    {
        var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer()).AsTask().ConfigureAwait(false);
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream).AsTask().ConfigureAwait(false);
        return (decoder.PixelWidth, decoder.PixelHeight);
    }

    public static Task<bool> ResizeJpegAsync(string sourcePath, string destinationPath, int maxWidth)
        => ResizeRasterAsync(sourcePath, destinationPath, maxWidth, jpeg: true);

    /// <summary>
    /// Only shrinks images, keeping the aspect ratio. For example, 4000×3000 with a maxWidth of
    /// 1000 gives a scale of 0.25 and an output of 1000×750. An image at or below maxWidth is
    /// re-encoded at its own size.
    /// </summary>
    private static async Task<bool> ResizeRasterAsync(
        string sourcePath, string destinationPath, int maxWidth, bool jpeg)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(sourcePath).ConfigureAwait(false);
            using var source = new InMemoryRandomAccessStream();
            await source.WriteAsync(bytes.AsBuffer()).AsTask().ConfigureAwait(false);
            source.Seek(0);

            var decoder = await BitmapDecoder.CreateAsync(source).AsTask().ConfigureAwait(false);
            uint width = decoder.PixelWidth;
            uint height = decoder.PixelHeight;
            if (width == 0 || height == 0) return false;

            var transform = new BitmapTransform();
            if (width > (uint)maxWidth)
            {
                double scale = maxWidth / (double)width;
                transform.ScaledWidth = (uint)maxWidth;
                // The Math.Max guards against a zero height. For example, 4000×2 scaled to 1000
                // gives 0.5, which Math.Round turns into 0, so the height is raised to 1.
                transform.ScaledHeight = (uint)Math.Max(1, Math.Round(height * scale));
                transform.InterpolationMode = BitmapInterpolationMode.Fant;
            }

            var pixelData = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                transform,
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage).AsTask().ConfigureAwait(false);

            using var output = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(
                jpeg ? BitmapEncoder.JpegEncoderId : BitmapEncoder.PngEncoderId,
                output).AsTask().ConfigureAwait(false);

            encoder.SetSoftwareBitmap(pixelData);
            await encoder.FlushAsync().AsTask().ConfigureAwait(false);

            output.Seek(0);
            var reader = new DataReader(output.GetInputStreamAt(0));
            await reader.LoadAsync((uint)output.Size).AsTask().ConfigureAwait(false);
            var encoded = new byte[output.Size];
            reader.ReadBytes(encoded);

            if (encoded.Length < 32) return false;

            var outDir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(outDir))
                Directory.CreateDirectory(outDir);

            await File.WriteAllBytesAsync(destinationPath, encoded).ConfigureAwait(false);
            // Success is decided by checking the written file with IsUsableRaster, not by the fact
            // that encoding finished.
            return IsUsableRaster(destinationPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Decodes with the default pixel format and re-encodes as PNG. Any failure, including
    /// cancellation through the token, returns null rather than throwing. An output of 32 bytes or
    /// fewer is also treated as a failure.
    /// </summary>
    private static async Task<byte[]?> TryTranscodeWebPToPngAsync(byte[] bytes, CancellationToken ct)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer()).AsTask(ct).ConfigureAwait(false);
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream).AsTask(ct).ConfigureAwait(false);
            var software = await decoder.GetSoftwareBitmapAsync().AsTask(ct).ConfigureAwait(false);
            using var output = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output).AsTask(ct).ConfigureAwait(false);
            encoder.SetSoftwareBitmap(software);
            await encoder.FlushAsync().AsTask(ct).ConfigureAwait(false);
            output.Seek(0);
            var reader = new DataReader(output.GetInputStreamAt(0));
            await reader.LoadAsync((uint)output.Size).AsTask(ct).ConfigureAwait(false);
            var encoded = new byte[output.Size];
            reader.ReadBytes(encoded);
            return encoded.Length > 32 ? encoded : null;
        }
        catch
        {
            return null;
        }
    }
}
