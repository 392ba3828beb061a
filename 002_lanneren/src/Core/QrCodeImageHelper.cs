using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;

using Microsoft.UI.Xaml.Media.Imaging;

using QRCoder;

using Windows.Storage.Streams;

namespace lanneren.Core;

/// <summary>
/// Renders a QR code to a WinUI BitmapImage. Uses QRCoder and
/// encodes to PNG in memory.
/// </summary>
public static class QrCodeImageHelper
{
    /// <summary>
    /// Returns null for blank text or when rendering fails.
    /// </summary>
    public static async Task<BitmapImage?> TryCreateAsync(string text, int pixelsPerModule = 6)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        try
        {
            // Generation and PNG encoding run on the thread pool. ConfigureAwait(true) resumes on
            // the calling context, which is where the BitmapImage is created.
            byte[] png = await Task.Run(() =>
            {
                using var gen = new QRCodeGenerator();
                using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
                var qr = new PngByteQRCode(data);
                return qr.GetGraphic(pixelsPerModule);
            }).ConfigureAwait(true);

            var bmp = new BitmapImage();
            using var ms = new InMemoryRandomAccessStream();
            await ms.WriteAsync(png.AsBuffer());
            // Rewinds the stream so SetSourceAsync reads the PNG from the first byte.
            ms.Seek(0);
            await bmp.SetSourceAsync(ms);
            return bmp;
        }
        catch
        {
            return null;
        }
    }
}
