using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.UI.Windowing;

namespace lanneren.Core;

/// <summary>Desktop snapshot for the phone: one monitor as a JPEG.</summary>
internal static class MobileDeskCapture
{
    /// <summary>Monitor <paramref name="index"/> (0 = primary, then the others) as JPEG; null when there is none.</summary>
    public static byte[]? TryGetJpeg(int index)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var areas = DisplayArea.FindAll().ToList();
            var primary = DisplayArea.Primary;
            var ordered = areas.OrderBy(a => a.DisplayId.Value == primary.DisplayId.Value ? 0 : 1).ToList();
            if (index < 0 || index >= ordered.Count) return null;
            var r = ordered[index].OuterBounds;
            using var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(r.X, r.Y, 0, 0, new Size(r.Width, r.Height));
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Jpeg);
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("MobileDeskCapture", ex);
            return null;
        }
    }
}
