using QRCoder;

namespace lanneren.Core;

/// <summary>Images the Mobile page draws itself: the pairing QR code in the app's colours.</summary>
internal static class MobileIconsCore
{
    /// <summary>PNG of the text as a QR code: pixels per module, quiet-zone modules, dark and light colours as 0xRRGGBB.</summary>
    public static byte[] GetQrPng(string text, int pixelsPerModule, int quietModules, int dark, int light)
    {
        var data = new QRCodeGenerator().CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M);
        byte[] Rgb(int c) => new[] { (byte)(c >> 16), (byte)(c >> 8), (byte)c };
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule, Rgb(dark), Rgb(light), quietModules > 0);
    }
}
