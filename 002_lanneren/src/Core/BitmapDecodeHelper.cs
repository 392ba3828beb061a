/*
 * Loads images into WinUI BitmapImage objects decoded at a requested logical width, so large
 * sources are not decoded at full size. A file path is read fully into memory and handed to the
 * stream loader. That loader copies the stream into a MemoryStream, writes it into an in-memory
 * WinRT stream and sets that as the bitmap source. Both loaders return null on missing input or
 * any exception, printing the message to the console.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace lanneren.Core;

/// <summary>
/// Decodes bitmaps at a scaled width to limit GPU/CPU work.
/// </summary>
public static partial class BitmapDecodeHelper
{
    public const int ListIconPixels = 48;
    public const int DetailIconPixels = 96;
    public const int BannerPixels = 480;
    public const int TrayLogoPixels = 128;

    internal static void ApplyLogicalDecode(BitmapImage bitmap, int decodePixelWidth)
    {
        // Logical means the width is in device-independent pixels; it is set before the source so
        // decoding uses it.
        bitmap.DecodePixelType = DecodePixelType.Logical;
        bitmap.DecodePixelWidth = decodePixelWidth;
    }

    /// <summary>
    /// Reads the file into memory first, then decodes it; file path required.
    /// </summary>
    public static async Task<BitmapImage?> LoadFromFileCopiedAsync(string path, int decodePixelWidth)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        try
        {
            // ConfigureAwait(true) resumes on the caller's context, where the BitmapImage is later
            // created.
            var data = await File.ReadAllBytesAsync(path).ConfigureAwait(true);
            using var stream = new MemoryStream(data);
            return await LoadFromStreamAsync(stream, decodePixelWidth).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{nameof(BitmapDecodeHelper)}.{nameof(LoadFromFileCopiedAsync)}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Source stream must stay available until this returns; its content is copied first.
    /// </summary>
    public static async Task<BitmapImage?> LoadFromStreamAsync(Stream stream, int decodePixelWidth)
    {
        if (stream == null)
            return null;

        try
        {
            var ms = new MemoryStream();
            // Seekable streams are rewound so earlier reads don't truncate the copy; non-seekable
            // ones copy from their current position.
            if (stream.CanSeek)
                stream.Position = 0;
            await stream.CopyToAsync(ms).ConfigureAwait(true);
            ms.Position = 0;

            var bitmap = new BitmapImage();
            ApplyLogicalDecode(bitmap, decodePixelWidth);
            using IRandomAccessStream ras = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await ras.WriteAsync(ms.GetWindowsRuntimeBuffer()).AsTask().ConfigureAwait(true);
            // Writing leaves the position at the end, so without this rewind SetSourceAsync would
            // read no data.
            ras.Seek(0);
            await bitmap.SetSourceAsync(ras).AsTask().ConfigureAwait(true);
            return bitmap;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{nameof(BitmapDecodeHelper)}.{nameof(LoadFromStreamAsync)}: {ex.Message}");
            return null;
        }
    }
}
