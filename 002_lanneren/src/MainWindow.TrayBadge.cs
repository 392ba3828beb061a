using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace lanneren;

// The tray icon with a notification badge, as PNG (tray preview and the settings preview).
public sealed partial class MainWindow
{
    /// <summary>
    /// The app icon at size×size px with a badge: mode 0 none, 1 the count (9+ above nine),
    /// 2 a dot. Null when nothing can be drawn.
    /// </summary>
    public static byte[] RenderTrayBadgePng(int mode, int count, int size)
    {
        if (size <= 0) return null;
        try
        {
            using var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (var icon = AppIconOrDefault(size))
                    g.DrawIcon(icon, new Rectangle(0, 0, size, size));
                if (mode == 1 || mode == 2)
                {
                    float d = mode == 1 ? size * 0.56f : size * 0.36f;
                    var badge = new RectangleF(size - d, 0, d, d);
                    using (var fill = new SolidBrush(Color.FromArgb(0xE5, 0x48, 0x4D)))
                        g.FillEllipse(fill, badge);
                    if (mode == 1)
                    {
                        string text = count > 9 ? "9+" : Math.Max(0, count).ToString();
                        using var font = new Font("Segoe UI", d * 0.5f, FontStyle.Bold, GraphicsUnit.Pixel);
                        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                        g.DrawString(text, font, Brushes.White, badge, format);
                    }
                }
            }
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or ArgumentException or PlatformNotSupportedException or TypeInitializationException)
        {
            return null;
        }
    }

    private static Icon AppIconOrDefault(int size)
    {
        try
        {
            var exeIcon = Icon.ExtractAssociatedIcon(TaskSchedulerHelper.GetNativeExecutablePath());
            if (exeIcon != null) return new Icon(exeIcon, size, size);
        }
        catch (Exception) { }
        return new Icon(SystemIcons.Application, size, size);
    }
}
