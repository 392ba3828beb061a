using System.Drawing;
using System.Drawing.Drawing2D;
using Microsoft.UI.Xaml;

namespace lanneren.Services;

/// The overlay's PRO status chip: the PRO badge as a text path, the status line under it,
/// on a dark plate or bare with shadow and outline (OverlayProStatusStyle).
internal static class OverlayProStatusChip
{
    private const float Pad = 10f, ProEm = 24f, LineEm = 12f, LineW = 190f, LineH = 18f;

    private static readonly Color Gold = Color.FromArgb(255, 240, 190, 70);
    private static readonly Color Idle = Color.FromArgb(255, 154, 160, 155);

    /// <summary>Pixel size at a scale of 70-150%.</summary>
    public static (int w, int h) Size(OverlayProStatusStyle style, int scale)
    {
        float k = Math.Clamp(scale, 70, 150) / 100f;
        var pro = OverlayProStatusText.ProSize(ProEm * k);
        float w = Math.Max(pro.Width, style.ShowLine ? LineW * k : 0f) + Pad * 2f * k;
        float h = pro.Height + (style.ShowLine ? LineH * k : 0f) + Pad * 2f * k;
        return ((int)Math.Ceiling(w), (int)Math.Ceiling(h));
    }

    /// <summary>Draws at the current skin's accent, sized for the scale.</summary>
    public static void Paint(Graphics g, OverlayProStatusView view, int scale)
    {
        var (w, h) = Size(view.Style, scale);
        var accent = OverlayLayeredSurface.SkinAccent(OverlayPrefs.NormalizeSkin((Application.Current as App)?.OverlaySkin));
        Draw(g, w, h, accent, view);
    }

    public static void Draw(Graphics g, int w, int h, Color accent, OverlayProStatusView view)
    {
        var style = view.Style;
        // The scale follows from the height the caller sized the chip with.
        float k = h / (float)Size(style, 100).h;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        if (style.Background)
            using (var plate = Round(0.5f, 0.5f, w - 1.5f, h - 1.5f, 12f * k))
            using (var back = new SolidBrush(Color.FromArgb(230, 16, 18, 20)))
                g.FillPath(back, plate);
        if (view.Edit)
            using (var edge = Round(0.5f, 0.5f, w - 1.5f, h - 1.5f, 12f * k))
            using (var pen = new Pen(Color.FromArgb(210, accent.R, accent.G, accent.B), 1.4f) { DashPattern = new[] { 4f, 3f } })
                g.DrawPath(pen, edge);

        // A session that is not active draws grey.
        Color pro = !view.Active ? Idle : style.ProColor switch
        {
            "white" => Color.White,
            "gold" => Gold,
            _ => accent,
        };
        float pad = Pad * k;
        using (var path = OverlayProStatusText.Pro(ProEm * k, new PointF(pad, pad)))
            OverlayProStatusText.Paint(g, path, pro, style);
        if (view.Line.Length > 0)
        {
            float top = pad + OverlayProStatusText.ProSize(ProEm * k).Height + 4f * k;
            using var line = OverlayProStatusText.Line(view.Line, LineEm * k, new RectangleF(pad, top, w - pad * 2f, LineH * k));
            OverlayProStatusText.Paint(g, line, Color.FromArgb(255, 232, 234, 232), style);
        }
        if (view.Edit)
            OverlayChipResize.DrawGrip(g, w, h, accent);
    }

    private static GraphicsPath Round(float x, float y, float w, float h, float r)
    {
        var p = new GraphicsPath();
        r = Math.Max(0.5f, Math.Min(r, Math.Min(w, h) / 2f));
        float d = r * 2f;
        p.AddArc(x, y, d, d, 180, 90);
        p.AddArc(x + w - d, y, d, d, 270, 90);
        p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        p.AddArc(x, y + h - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }
}
