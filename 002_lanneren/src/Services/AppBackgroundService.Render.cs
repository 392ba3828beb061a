/*
 * Turns encoded image bytes into oriented, downscaled, sRGB premultiplied BGRA8 pixels with the
 * Windows imaging decoder, softens them with three separable box-blur passes, and re-encodes them
 * as JPEG written through a temporary file. RenderBlurAsync chains these steps: it reads the sharp
 * file, decodes it to BlurSide, scales the radius, blurs in place, encodes at quality 0.82 and
 * writes atomically. Any exception there is logged and reported as false. The blur alternates
 * between the caller's array and one scratch buffer, so each pass ends with its result back in the
 * caller's array.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;

namespace lanneren.Services;

// Part of AppBackgroundService — see that file for orchestration and state.
// Pixel work (WIC decode/encode + box blur), file helpers and bitmap loading
// live here.
public static partial class AppBackgroundService
{
    /// <summary>
    /// Oriented, downscaled sRGB pixels (premultiplied BGRA8) — the single
    /// decode used by import AND by every blur repaint.
    /// </summary>
    private static async Task<(byte[] Pixels, uint Width, uint Height)?> DecodeAsync(byte[] raw, int maxSide)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(raw.AsBuffer());
        stream.Seek(0);

        var decoder = await BitmapDecoder.CreateAsync(stream);
        var width = decoder.OrientedPixelWidth;
        var height = decoder.OrientedPixelHeight;
        if (width == 0 || height == 0) { return null; }

        // The scale is never above 1, so small images are not upscaled. For example, a maxSide of
        // 960 on a 4000x3000 image gives a scale of 0.24.
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(width, height));
        // Fant downscale keeps the aspect exactly.
        var transform = new BitmapTransform
        {
            ScaledWidth = Math.Max(1, (uint)Math.Round(decoder.PixelWidth * scale)),
            ScaledHeight = Math.Max(1, (uint)Math.Round(decoder.PixelHeight * scale)),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        // The transform sizes the stored frame from PixelWidth and PixelHeight, and EXIF
        // orientation is applied on top, so the bytes can come back rotated relative to the
        // transform's width and height.
        var data = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
        var pixels = data.DetachPixelData();

        // These are the expected oriented dimensions. In the example above, 4000x3000 at 0.24
        // gives 960x720, and the Max keeps each side at least 1.
        var outWidth = Math.Max(1, (uint)Math.Round(width * scale));
        var outHeight = Math.Max(1, (uint)Math.Round(height * scale));
        // If the transform rounded differently than expected, trust the bytes.
        if ((long)outWidth * outHeight * 4 != pixels.Length)
        {
            var swapped = outHeight;
            outHeight = outWidth; outWidth = swapped;
            // Null is returned unless width*height*4 equals the byte count, so the returned
            // dimensions always describe the buffer exactly.
            if ((long)outWidth * outHeight * 4 != pixels.Length) { return null; }
        }
        return (pixels, outWidth, outHeight);
    }

    private static async Task<byte[]> EncodeJpegAsync(byte[] px, uint w, uint h, double quality)
    {
        using var stream = new InMemoryRandomAccessStream();
        var properties = new Windows.Graphics.Imaging.BitmapPropertySet
        {
            { "ImageQuality", new Windows.Graphics.Imaging.BitmapTypedValue(quality, Windows.Foundation.PropertyType.Single) }
        };
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, properties);
        // JPEG stores no alpha, so the premultiplied alpha channel is ignored.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, w, h, 96, 96, px);
        await encoder.FlushAsync();

        // The stream is rewound after FlushAsync so the read-back starts at the first encoded
        // byte.
        stream.Seek(0);
        var bytes = new byte[stream.Size];
        await stream.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
        return bytes;
    }

    private static async Task<bool> RenderBlurAsync(string sharpPath, string target, int blur)
    {
        try
        {
            var raw = await File.ReadAllBytesAsync(sharpPath).ConfigureAwait(false);
            var decoded = await DecodeAsync(raw, BlurSide).ConfigureAwait(false);
            if (decoded is null) { return false; }

            var (px, w, h) = decoded.Value;
            // Radius is scaled from full size to the blur render's size; three
            // box-blur passes approximate a Gaussian and stay O(1) per pixel
            // via running sums.
            var radius = Math.Max(1, (int)Math.Round(blur * BlurSide / (double)MaxSide * 1.6));
            // The radius comes from the full-size setting. For example, a blur of 10 gives
            // 10*960/2560*1.6 = 6. A blur of 1 gives 0.6, which rounds to 1.
            BoxBlur(px, (int)w, (int)h, radius);

            var jpeg = await EncodeJpegAsync(px, w, h, 0.82).ConfigureAwait(false);
            // Written via a temp file, so the cache file at target is only replaced once the whole
            // JPEG exists.
            WriteAtomic(target, jpeg);
            return true;
        }
        catch (Exception ex)
        {
            CrashProbe.Line("AppBackground.Blur: " + ex.Message);
            return false;
        }
    }

    /// <summary>Three passes of a separable box blur via running window sums
    /// (O(w*h) regardless of radius) over BGRA. Edge pixels are
    /// clamped.</summary>
    private static void BoxBlur(byte[] px, int w, int h, int radius)
    {
        // Rows go from px into scratch and columns go from scratch back into px, so after every
        // pass px holds the latest result.
        var scratch = new byte[px.Length];
        for (var pass = 0; pass < 3; pass++)
        {
            BlurRows(px, scratch, w, h, radius);
            BlurColumns(scratch, px, w, h, radius);
        }
    }

    private static void BlurRows(byte[] src, byte[] dst, int w, int h, int r)
    {
        // The divisor is fixed at 2r+1 samples, even at edges, because out-of-range positions
        // repeat the edge pixel. For example, r=2 gives a window of 5.
        var window = r * 2 + 1;
        for (var y = 0; y < h; y++)
        {
            var row = y * w * 4;
            for (var channel = 0; channel < 3; channel++)
            {
                var sum = 0;
                // Primes the sum for x=0 with samples -r..r, clamped to the row, so pixel 0 is
                // counted r+1 times.
                for (var x = -r; x <= r; x++)
                {
                    sum += src[row + Math.Clamp(x, 0, w - 1) * 4 + channel];
                }
                for (var x = 0; x < w; x++)
                {
                    // Integer division truncates, so each pass can lower a value by under one
                    // step.
                    dst[row + x * 4 + channel] = (byte)(sum / window);
                    // Slides the window by adding the sample at x+r+1 and dropping the one at x-r,
                    // each clamped to the row. For example, with w=10, r=2 and x=8, index 9 is
                    // added and index 6 dropped.
                    var add = Math.Min(x + r + 1, w - 1);
                    var drop = Math.Max(x - r, 0);
                    // The sum stays at most 255*window, so an int cannot overflow for any radius
                    // this code produces.
                    sum += src[row + add * 4 + channel] - src[row + drop * 4 + channel];
                }
            }
            // Alpha is constant in a photo, but keep it opaque explicitly.
            for (var x = 0; x < w; x++) { dst[row + x * 4 + 3] = 255; }
        }
    }

    private static void BlurColumns(byte[] src, byte[] dst, int w, int h, int r)
    {
        var window = r * 2 + 1;
        for (var x = 0; x < w; x++)
        {
            var column = x * 4;
            for (var channel = 0; channel < 3; channel++)
            {
                var sum = 0;
                for (var y = -r; y <= r; y++)
                {
                    sum += src[Math.Clamp(y, 0, h - 1) * w * 4 + column + channel];
                }
                for (var y = 0; y < h; y++)
                {
                    // Same sliding-sum scheme as BlurRows, stepping by a full row stride of w*4
                    // bytes.
                    dst[y * w * 4 + column + channel] = (byte)(sum / window);
                    var add = Math.Min(y + r + 1, h - 1);
                    var drop = Math.Max(y - r, 0);
                    sum += src[add * w * 4 + column + channel] - src[drop * w * 4 + column + channel];
                }
            }
            for (var y = 0; y < h; y++) { dst[y * w * 4 + column + 3] = 255; }
        }
    }

    // --- File helpers -------------------------------------------------------

    private static void WriteAtomic(string path, byte[] bytes)
    {
        // Both writes target the same folder, so the move replaces the file in place rather than
        // copying across volumes.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, overwrite: true);
    }

    private static void DeleteBlurCaches(string? keep)
    {
        try
        {
            if (!Directory.Exists(Folder)) { return; }
            // The pattern matches only blur renders, so the sharp background.jpg is never removed
            // here.
            foreach (var file in Directory.GetFiles(Folder, "background-blur-*.jpg"))
            {
                // A null keep clears every render. The match is case-insensitive, following
                // Windows path rules.
                if (keep is null || !string.Equals(file, keep, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(file);
                }
            }
        }
        catch
        {
            // Best effort — an orphan cache is harmless.
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) { File.Delete(path); } }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Decode cap for the sharp image: the primary screen's longer side,
    /// clamped to MinSide..MaxSide. Decoding never upscales.
    /// </summary>
    private static int TargetSide()
    {
        try
        {
            // Indices 0 and 1 are the primary screen's width and height. For example, 1920x1080
            // gives 1920, 1366x768 is raised to 1280, and 3840x2160 is capped at 2560.
            return Math.Clamp(Math.Max(GetSystemMetrics(0), GetSystemMetrics(1)), MinSide, MaxSide);
        }
        catch
        {
            return MaxSide;
        }
    }

    private static async Task<ImageSource?> LoadBitmapAsync(string path)
    {
        try
        {
            // Only the file read runs on the thread pool. The BitmapImage below is created after
            // the await, on the caller's context.
            var bytes = await Task.Run(() => File.ReadAllBytes(path));
            var stream = new InMemoryRandomAccessStream();
            using (stream)
            {
                await stream.WriteAsync(bytes.AsBuffer());
                stream.Seek(0);
                var image = new BitmapImage();
                await image.SetSourceAsync(stream);
                // A zero-width result counts as a failure, so RefreshAsync can try a regeneration
                // instead of showing an empty image.
                return image.PixelWidth > 0 ? image : null;
            }
        }
        catch (Exception ex)
        {
            CrashProbe.Line("AppBackground.Load: " + ex.Message);
            return null;
        }
    }
}
