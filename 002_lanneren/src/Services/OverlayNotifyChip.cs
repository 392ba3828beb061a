/*
 * Draws a rounded notification card onto a Graphics surface: a filled and outlined background, a
 * left accent bar, a one-line title and a wrapped body. Every size, offset and font size is
 * multiplied by a scale percentage clamped to 70–150. Fonts are cached in static fields and
 * rebuilt under a lock only when the scale changes. The private font collection is created once;
 * if the font file is absent or fails to load, the generic sans-serif family is used. Measure
 * gives the pixel size callers should allocate for a given scale.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;

namespace lanneren.Services;

/// <summary>A transient pill drawn onto the FPS overlay: a title line and up to two lines of text, with an accent bar
/// on the left (amber for "warn"). Base size is 280×62 px at 100%; it follows the chip scale (70–150%).</summary>
internal static class OverlayNotifyChip
{
    // Semibold face from the app's own fonts, falling back to the generic sans-serif.
    private static PrivateFontCollection _semi;
    /// <summary>
    /// Owned by this class; EnsureFonts disposes and replaces them.
    /// </summary>
    private static Font _title, _body;
    /// <summary>
    /// The scale the cached fonts were built for.
    /// </summary>
    private static int _fontScale;
    private const float W = 280, H = 62;
    private static readonly Color Warn = Color.FromArgb(0xFF, 0xF0, 0xAA, 0x3C);
    private static readonly Color Muted = Color.FromArgb(0xFF, 0xAA, 0xB0, 0xAB);
    private static readonly Color Ink = Color.FromArgb(0xFF, 0xF0, 0xF2, 0xF0);
    private static readonly object FontLock = new();
    /// <summary>
    /// The title never wraps and ends in an ellipsis character when it is too long.
    /// </summary>
    private static readonly StringFormat OneLine = new(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Near, Trimming = StringTrimming.EllipsisCharacter };
    private static readonly StringFormat TwoLines = new() { LineAlignment = StringAlignment.Near, Trimming = StringTrimming.EllipsisWord };

    public static Size Measure(int scale)
    {
        // For example, scale 125 gives f = 1.25 and 350×77.5, which rounds up to 350×78.
        var f = Math.Clamp(scale, 70, 150) / 100f;
        return new((int)Math.Ceiling(W * f), (int)Math.Ceiling(H * f));
    }

    /// <summary>The notice card as the HUD names it.</summary>
    public static void DrawNotify(Graphics g, int w, int h, string title, string text, string tone, Color accent, int scale) =>
        Draw(g, w, h, title, text, tone, accent, scale);

    public static void Draw(Graphics g, int w, int h, string title, string text, string tone, Color accent, int scale)
    {
        // Clamped the same way as in Measure, so the drawing matches the measured size.
        scale = Math.Clamp(scale, 70, 150);
        // This must run before DrawString, which reads _title and _body.
        EnsureFonts(scale);
        var k = scale / 100f;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        // The half-pixel inset and the 1.5 trimmed from each size keep the 1 px outline inside the
        // w×h area.
        using (var bg = Round(0.5f, 0.5f, w - 1.5f, h - 1.5f, 12 * k))
        {
            using var fill = new SolidBrush(Color.FromArgb(0xF0, 0x10, 0x12, 0x14));
            using var edge = new Pen(Color.FromArgb(36, 255, 255, 255), 1);
            g.FillPath(fill, bg);
            g.DrawPath(edge, bg);
        }
        // The "warn" tone replaces the caller's accent with amber.
        var bar = tone == "warn" ? Warn : accent;
        // The bar is 3.5 px wide at 100% and leaves a 10 px margin above and below.
        using (var b = Round(6 * k, 10 * k, 3.5f * k, h - 20 * k, 1.75f * k))
        using (var sb = new SolidBrush(bar)) g.FillPath(sb, b);
        var x = 18 * k;
        // The text area ends 12 px (scaled) before the right edge.
        var rw = w - 12 * k;
        using var ink = new SolidBrush(Ink);
        using var sub = new SolidBrush(Muted);
        g.DrawString(title, _title, ink, new RectangleF(x, 9 * k, rw - x, 18 * k), OneLine);
        // Two lines for the body; the height is fixed, so longer text ends in "…".
        g.DrawString(text, _body, sub, new RectangleF(x, 27 * k, rw - x, h - 31 * k), TwoLines);
    }

    private static GraphicsPath Round(float x, float y, float w, float h, float r)
    {
        var p = new GraphicsPath();
        // The radius is kept between 0.5 and half the shorter side so that corner arcs cannot
        // overlap.
        r = Math.Max(0.5f, Math.Min(r, Math.Min(w, h) / 2));
        var d = r * 2;
        p.AddArc(x, y, d, d, 180, 90);
        p.AddArc(x + w - d, y, d, d, 270, 90);
        p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        p.AddArc(x, y + h - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    private static void EnsureFonts(int scale)
    {
        lock (FontLock)
        {
            // Fonts already built for this scale are reused.
            if (_title != null && _fontScale == scale) return;
            _title?.Dispose();
            _body?.Dispose();
            _fontScale = scale;
            if (_semi == null)
            {
                _semi = new PrivateFontCollection();
                var semiPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "Inter-SemiBold.ttf");
                // A failed load leaves the collection empty, and the next step then falls back to
                // the generic family.
                try { if (File.Exists(semiPath)) _semi.AddFontFile(semiPath); } catch { }
            }
            var family = _semi.Families.Length > 0 ? _semi.Families[0] : FontFamily.GenericSansSerif;
            // Regular is used when the family has it, otherwise Bold.
            var style = family.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold;
            // Sizes are in pixels with a 6 px floor; at 70% the title is 8.75 px and the body is
            // 8.05 px.
            _title = new Font(family, Math.Max(6f, 12.5f * scale / 100f), style, GraphicsUnit.Pixel);
            _body = new Font(family, Math.Max(6f, 11.5f * scale / 100f), style, GraphicsUnit.Pixel);
        }
    }
}
