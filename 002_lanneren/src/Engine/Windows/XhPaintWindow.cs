using lanneren.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Engine.Windows;

// <summary>
// The crosshair paint window: the paint pad (Views.XhPaintPad) in its own window, for the pages
// that have no pad of their own. Also holds the grid rule the pads share: a custom image up to
// 32x32 is the 32 grid, anything larger the 64 grid.
// </summary>
internal sealed class XhPaintWindow : Window
{
    private const int Small = 32, Large = 64;

    private static XhPaintWindow? _open;

    private readonly lanneren.Views.XhPaintPad _pad = new();

    private XhPaintWindow(App app, Action after)
    {
        Title = lanneren.Core.LangExtension.Get("overlay_xh_paint_title", "Crosshair paint");
        _pad.Saved += path =>
        {
            OverlayPrefs.SaveString(app, "OverlayXhCustom", path);
            OverlayPrefs.SaveString(app, "OverlayXhShape", "custom");
            // A size under 8 is raised to 32 so the painted image stays visible.
            if (app.OverlayXhSize < 8) OverlayPrefs.SaveDouble(app, "OverlayXhSize", 32.0);
            OverlayHudService.ForgetCrosshairImage();
            after?.Invoke();
        };
        Content = new ScrollViewer { Padding = new Thickness(16), Content = _pad };
        try { AppWindow.Resize(new global::Windows.Graphics.SizeInt32(460, 560)); } catch { }
        _pad.Load(app.OverlayXhCustom, GridFor(app.OverlayXhCustom));
        // Strokes not yet saved are written when the window closes.
        Closed += (_, _) => { _pad.Commit(); _open = null; };
    }

    /// <summary>Opens the paint window (or brings the open one forward); after runs on every save.</summary>
    public static void Open(App app, Action after)
    {
        if (_open != null) { try { _open.Activate(); } catch { } return; }
        _open = new XhPaintWindow(app, after);
        _open.Activate();
    }

    /// <summary>Grid side of a custom image: 64 when the file is larger than 32x32, else 32.</summary>
    public static int GridFor(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return Small;
        try
        {
            using var bmp = new System.Drawing.Bitmap(path);
            return bmp.Width > Small || bmp.Height > Small ? Large : Small;
        }
        catch { return Small; }
    }

    /// <summary>Moves the saved custom image onto the chosen grid (32 or 64), nearest-sampled, so
    /// the pads load it at that size.</summary>
    public static void UseGrid(App app, int dim)
    {
        dim = dim > Small ? Large : Small;
        var path = app.OverlayXhCustom;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || GridFor(path) == dim) return;
        try
        {
            using var scaled = new System.Drawing.Bitmap(dim, dim, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var src = new System.Drawing.Bitmap(path))
            {
                for (int y = 0; y < dim; y++)
                    for (int x = 0; x < dim; x++)
                        scaled.SetPixel(x, y, src.GetPixel(x * src.Width / dim, y * src.Height / dim));
            }
            var target = Path.Combine(lanneren.Core.AppPaths.Data, "crosshair", "center.png");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            scaled.Save(target, System.Drawing.Imaging.ImageFormat.Png);
            OverlayPrefs.SaveString(app, "OverlayXhCustom", target);
            OverlayHudService.ForgetCrosshairImage();
        }
        catch { }
    }
}
