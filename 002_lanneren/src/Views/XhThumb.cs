/*
 * Draws a 48 px crosshair preview from an OverlayXhPreset, as a WinUI Canvas that rebuilds its
 * children on each Draw call. Procedural shapes become Line and Ellipse elements around the centre
 * (24,24), with their sizes clamped so they fit the canvas. For "custom" and "png" shapes, the
 * image file is loaded and its mark detached by OverlayXhImage, optionally framed in an outline,
 * then shown through XhPreviewImage. XhPreviewImage copies a GDI+ Bitmap into a WriteableBitmap
 * and premultiplies colour by alpha.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Services;

namespace lanneren.Views;

/// <summary>
/// Small shared XHair thumbnail for the profile cards and the preset chooser.
/// </summary>
internal sealed class XhThumb : Canvas
{
    public XhThumb()
    {
        Width = 48;
        Height = 48;
    }

    public void Draw(OverlayXhPreset preset)
    {
        // Clearing first makes repeated Draw calls replace the previous crosshair instead of
        // stacking on top of it.
        Children.Clear();
        SolidColorBrush brush = new(Parse(preset.Color));
        double cx = 24, cy = 24;
        // The clamps keep every shape inside the canvas: size 16 plus gap 8 puts an arm end at 24
        // px from the centre, which is exactly the edge.
        double size = Math.Clamp(preset.Size, 2, 16);
        double thick = Math.Clamp(preset.Thick, 1, 4);
        double gap = Math.Clamp(preset.Gap, 0, 8);
        // A null shape, or any name not matched below, falls through to the final branch and draws
        // a four-arm cross.
        string shape = preset.Shape ?? "cross";

        if (shape is "custom" or "png")
        {
            ShowImage(shape == "custom" ? preset.Custom : preset.Png, preset);
            return;
        }

        if (shape == "dot")
        {
            // The dot diameter is at least 4, so a small size still gives a visible mark.
            Dot(cx, cy, Math.Max(4, size), brush);
            return;
        }

        if (shape == "circle")
        {
            // Size acts as the radius: size 10 gives a 20 px circle placed at (14,14).
            double dia = size * 2;
            Ellipse el = new() { Width = dia, Height = dia, Stroke = brush, StrokeThickness = thick };
            Canvas.SetLeft(el, cx - dia / 2);
            Canvas.SetTop(el, cy - dia / 2);
            Children.Add(el);
        }
        else if (shape == "plus")
        {
            Line(cx - size, cy, cx + size, cy, thick, brush);
            Line(cx, cy - size, cx, cy + size, thick, brush);
        }
        else if (shape is "square" or "quad")
        {
            // Here the gap widens the square instead of splitting lines: size 16 and gap 8 give h
            // = 24, which puts the edges on the canvas border.
            double h = size + gap;
            Line(cx - h, cy - h, cx + h, cy - h, thick, brush);
            Line(cx - h, cy + h, cx + h, cy + h, thick, brush);
            Line(cx - h, cy - h, cx - h, cy + h, thick, brush);
            Line(cx + h, cy - h, cx + h, cy + h, thick, brush);
        }
        else
        {
            // Each arm starts gap pixels from the centre. A "t" shape leaves out only the upper
            // arm.
            Line(cx - size - gap, cy, cx - gap, cy, thick, brush);
            Line(cx + gap, cy, cx + size + gap, cy, thick, brush);
            if (shape != "t") Line(cx, cy - size - gap, cx, cy - gap, thick, brush);
            Line(cx, cy + gap, cx, cy + size + gap, thick, brush);
        }

        // The centre dot is added last, so it sits on top of the shape. It is at least 3 px wide,
        // and DotSize has no upper clamp.
        if (preset.Dot) Dot(cx, cy, Math.Max(3, preset.DotSize), new SolidColorBrush(Parse(preset.DotColor)));
    }

    /// <summary>
    /// Custom PNG and imported shapes swap the whole image instead of drawing the procedural
    /// crosshair. When an outline mode is set, the mark is framed in the outline colour.
    /// </summary>
    private void ShowImage(string path, OverlayXhPreset preset)
    {
        // When the path is missing, the canvas stays empty because Children was already cleared.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        // Declared outside the try so finally can dispose it. By that point the pixels have
        // already been copied into the WriteableBitmap.
        Bitmap? frame = null;
        try
        {
            using Bitmap raw = new Bitmap(path);
            using Bitmap? mark = OverlayXhImage.Detach(raw, 256);
            if (mark == null) return;

            Bitmap shown = mark;
            if (preset.OutlineMode != 0)
            {
                // Automatic is drawn at half width so it does not swamp a 48 px thumb.
                int thick = preset.OutlineMode == 2
                    ? Math.Max(1, (Math.Clamp(preset.OutlineThick, 1, 4) + 1) / 2)
                    : Math.Clamp(preset.OutlineThick, 1, 4);
                // Turns a percentage into an alpha value: 50 gives 255 × 0.5 = 127.5, which
                // Math.Round takes to 128.
                int alpha = (int)Math.Round(255 * (Math.Clamp(preset.OutlineOpac, 0, 100) / 100.0));
                // The outline is framed at the mark's own size, kept between 32 and 128 px.
                int workingSide = Math.Max(32, Math.Min(128, Math.Max(mark.Width, mark.Height)));
                // Only the RGB of OutlineColor is used, because its alpha is replaced by the
                // opacity computed above.
                frame = OverlayXhImage.Frame(mark, workingSide, thick, System.Drawing.Color.FromArgb(alpha,
                    Parse(preset.OutlineColor).R, Parse(preset.OutlineColor).G, Parse(preset.OutlineColor).B));
                if (frame != null) shown = frame;
            }

            WriteableBitmap? wb = XhPreviewImage.FromBitmap(shown);
            if (wb == null) return;
            Microsoft.UI.Xaml.Controls.Image img = new()
            {
                Width = 44, Height = 44,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                Source = wb
            };
            // A 44 px image at offset 2 is centred in the 48 px canvas.
            Canvas.SetLeft(img, 2);
            Canvas.SetTop(img, 2);
            Children.Add(img);
        }
        catch { }
        finally { frame?.Dispose(); }
    }

    private void Line(double x1, double y1, double x2, double y2, double thick, Microsoft.UI.Xaml.Media.Brush brush)
    {
        Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = thick });
    }

    private void Dot(double cx, double cy, double d, Microsoft.UI.Xaml.Media.Brush brush)
    {
        Ellipse el = new Ellipse { Width = d, Height = d, Fill = brush };
        Canvas.SetLeft(el, cx - d / 2);
        Canvas.SetTop(el, cy - d / 2);
        Children.Add(el);
    }

    private static Windows.UI.Color Parse(string? hex)
    {
        try
        {
            // An empty value uses the default hex. The value must be "#RRGGBB", because the
            // substrings skip the first character. Short or non-hex input throws and falls back to
            // the same colour, and alpha is always 255.
            string h = string.IsNullOrWhiteSpace(hex) ? "#2FEA15" : hex!;
            return Windows.UI.Color.FromArgb(255,
                Convert.ToByte(h.Substring(1, 2), 16),
                Convert.ToByte(h.Substring(3, 2), 16),
                Convert.ToByte(h.Substring(5, 2), 16));
        }
        catch { return Windows.UI.Color.FromArgb(255, 47, 234, 21); }
    }
}

/// <summary>
/// A <see cref="Bitmap"/> as a WinUI <see cref="WriteableBitmap"/>, keeping the alpha channel so
/// the card behind a transparent mark shows through.
/// </summary>
internal static class XhPreviewImage
{
    /// <summary>Loads the file, detaches the mark at up to <paramref name="maxSide"/> pixels and
    /// returns it with its alpha channel intact.</summary>
    public static WriteableBitmap? FromFile(string path, int maxSide)
    {
        using Bitmap raw = new Bitmap(path);
        using Bitmap? mark = lanneren.Services.OverlayXhImage.Detach(raw, maxSide);
        // Returns null when Detach finds no mark.
        return mark == null ? null : FromBitmap(mark);
    }

    public static WriteableBitmap? FromBitmap(Bitmap shown)
    {
        // A zero-sized bitmap yields null, because a WriteableBitmap cannot be created with no
        // pixels.
        if (shown.Width < 1 || shown.Height < 1) return null;

        // Pixels are copied as premultiplied BGRA so transparent areas stay transparent.
        WriteableBitmap wb = new WriteableBitmap(shown.Width, shown.Height);
        var rect = new System.Drawing.Rectangle(0, 0, shown.Width, shown.Height);
        var data = shown.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Source rows are copied with absStride bytes, which can include padding. Output rows
            // are packed at exactly Width × 4 bytes.
            int stride = data.Stride;
            int row = shown.Width * 4;
            int absStride = Math.Abs(stride);
            byte[] pixels = new byte[row * shown.Height];
            byte[] srcRow = new byte[absStride];
            for (int y = 0; y < shown.Height; y++)
            {
                int srcY = stride < 0 ? shown.Height - 1 - y : y;
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + srcY * stride, srcRow, 0, absStride);
                for (int x = 0; x < shown.Width; x++)
                {
                    int p = x * 4, o = y * row + p;
                    byte a = srcRow[p + 3];
                    // Premultiplies each channel by alpha: 200 at alpha 128 becomes 200 × 128 /
                    // 255 = 100. Format32bppArgb stores bytes in B, G, R, A order, matching BGRA.
                    pixels[o] = (byte)(srcRow[p] * a / 255);
                    pixels[o + 1] = (byte)(srcRow[p + 1] * a / 255);
                    pixels[o + 2] = (byte)(srcRow[p + 2] * a / 255);
                    pixels[o + 3] = a;
                }
            }
            using System.IO.Stream s = wb.PixelBuffer.AsStream();
            // PixelBuffer holds Width × Height × 4 bytes, the same length as pixels.
            s.Write(pixels, 0, pixels.Length);
        }
        finally { shown.UnlockBits(data); }
        // Invalidate makes the written buffer appear on screen.
        wb.Invalidate();
        return wb;
    }
}
