using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;

namespace lanneren.Services;

/// The overlay's thermal chip: CPU and GPU temperatures, each with a rail filled against
/// its limit, plus an alert strip and a limit footer line when there is something to say.
internal static class OverlayThermalChip
{
    private const float W = 232f;
    private const float BaseH = 52f;   // the two temperature cells on their own
    private const float AlertH = 30f;  // the alert strip (its own height)
    private const float LimitH = 26f;  // the limit footer line (its own height)

    private static readonly Color Good = Color.FromArgb(255, 106, 218, 76);  // mint
    private static readonly Color Warm = Color.FromArgb(255, 240, 178, 67);   // lumina
    private static readonly Color Bad = Color.FromArgb(255, 229, 72, 77);     // error

    public static Size Measure(bool alert, bool limit, int scale)
    {
        // The strips ADD height below the base; the base is always 52px.
        float k = Math.Clamp(scale, 70, 150) / 100f;
        // The strips add to the base height, so both shown at scale 100 make 52+30+26 = 108px. At
        // scale 150 that gives ceil(232*1.5) = 348 by ceil(108*1.5) = 162.
        float extra = (alert ? AlertH : 0f) + (limit ? LimitH : 0f);
        return new Size((int)Math.Ceiling(W * k), (int)Math.Ceiling((BaseH + extra) * k));
    }

    /// Everything that decides the chip's rendered bytes, judged by the caller every tick.
    public static string Stamp(OverlayThermalView v, int scale) =>
        v.State + "|" + v.CpuLimit + "|" + v.GpuLimit + "|" + v.AlertText + "|" + v.LimitText + "|" +
        v.Edit + "|" + scale;

    /// <summary>The HUD's call: the chip fills the surface it paints (its clip) in the skin accent.</summary>
    public static void Paint(Graphics g, OverlayThermalView view, int scale) =>
        Draw(g, (int)g.VisibleClipBounds.Width, (int)g.VisibleClipBounds.Height, view, OverlayLayeredSurface.CurrentAccent(), scale);

    public static void Draw(Graphics g, int w, int h, OverlayThermalView view, Color accent, int scale)
    {
        // Clamping before EnsureFonts keeps the font cache keyed to the scale that is actually
        // drawn.
        scale = Math.Clamp(scale, 70, 150);
        lock (FontLock)
        {
        EnsureFonts(scale);
        float s = scale / 100f;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        bool alert = view.State.Alert;
        // The alert colour is worked out once, because the border and the strip must match.
        Color alertCol = AlertColor(view.State);

        using (GraphicsPath card = Round(0.5f, 0.5f, w - 1.5f, h - 1.5f, 14f * s))
        {
            using (var back = new SolidBrush(Color.FromArgb(237, 16, 18, 20)))
                g.FillPath(back, card);
            // The border carries the alert colour; edit mode draws a dashed accent border.
            using (var pen = view.Edit
                       ? new Pen(Color.FromArgb(210, accent.R, accent.G, accent.B), 1.4f) { DashPattern = new float[] { 4f, 3f } }
                       : alert
                           ? new Pen(Color.FromArgb(200, alertCol.R, alertCol.G, alertCol.B), 1.4f)
                           : new Pen(Color.FromArgb(36, 255, 255, 255), 1f))
                g.DrawPath(pen, card);
        }

        // The two temperature cells, side by side.
        float pad = 12f * s;
        float gap = 12f * s;
        float cellW = (w - pad * 2f - gap) / 2f;
        DrawPart(g, new RectangleF(pad, 7f * s, cellW, BaseH * s - 12f * s), "CPU", view.State.Cpu, view.CpuLimit, s);
        DrawPart(g, new RectangleF(pad + cellW + gap, 7f * s, cellW, BaseH * s - 12f * s), "GPU", view.State.Gpu, view.GpuLimit, s);

        // The stacked strips below, top to bottom: the alert strip, then the limit line.
        float strip = BaseH * s - 2f * s;
        if (alert)
        {
            // The alert strip: a tinted pill, a warning glyph in the alert colour and the text.
            var bandRect = new RectangleF(6f * s, strip, w - 12f * s, AlertH * s - 4f * s);
            using (GraphicsPath band = Round(bandRect.X, bandRect.Y, bandRect.Width, bandRect.Height, 8f * s))
            using (var bg = new SolidBrush(Color.FromArgb(60, alertCol.R, alertCol.G, alertCol.B)))
                g.FillPath(bg, band);
            using (var ic = new SolidBrush(alertCol))
            using (var tx = new SolidBrush(Color.FromArgb(255, 240, 242, 240)))
            {
                g.DrawString("\uE7BA", _glyph, ic,
                    new RectangleF(bandRect.X + 8f * s, bandRect.Y, 16f * s, bandRect.Height), Left);
                g.DrawString(view.AlertText, _alert, tx,
                    new RectangleF(bandRect.X + 28f * s, bandRect.Y, bandRect.Width - 34f * s, bandRect.Height), Left);
            }
            // The limit line goes below the alert strip only when the strip was drawn; otherwise
            // it takes the strip's slot.
            strip += AlertH * s;
        }

        // An empty LimitText hides the footer. Measure's limit flag has to follow the same test,
        // or the footer is clipped or leaves a gap.
        if (view.LimitText.Length > 0)
        {
            var limitRect = new RectangleF(6f * s, strip, w - 12f * s, LimitH * s - 4f * s);
            using (GraphicsPath band = Round(limitRect.X, limitRect.Y, limitRect.Width, limitRect.Height, 8f * s))
            using (var bg = new SolidBrush(Color.FromArgb(48, 240, 178, 67)))
            {
                g.FillPath(bg, band);
                using (var tx = new SolidBrush(Warm))
                    g.DrawString(view.LimitText, _alert, tx,
                        new RectangleF(limitRect.X + 8f * s, limitRect.Y, limitRect.Width - 16f * s, limitRect.Height), Left);
            }
        }

        if (view.Edit)
            OverlayChipResize.DrawGrip(g, w, h, accent);
        }
    }

    private static void DrawPart(Graphics g, RectangleF box, string name, ThermalPart part, int limit, float s)
    {
        using (var label = new SolidBrush(Color.FromArgb(255, 154, 160, 155)))
            g.DrawString(name, _label, label, new RectangleF(box.X, box.Y, box.Width, 14f * s), Left);

        Color state = LevelColor(part.Level);
        // A temperature of zero or less is treated as no reading and drawn as a grey dash.
        string num = part.Temp > 0 ? ((int)part.Temp) + "°" : "-";
        using (var b = new SolidBrush(part.Temp > 0 ? state : Color.FromArgb(255, 154, 160, 155)))
            g.DrawString(num, _big, b, new RectangleF(box.X, box.Y + 12f * s, box.Width, 22f * s), Left);

        // Right-aligned beside the number: the load when the part is maxed out,
        // otherwise a reduced clock.
        if (part.Maxed)
        {
            // A negative load is shown as 0%.
            string hit = ((int)Math.Max(0, part.Load)) + "%";
            float tw = g.MeasureString(hit, _label).Width;
            using (var t = new SolidBrush(Warm))
                g.DrawString(hit, _label, t, new RectangleF(box.Right - tw, box.Y + 16f * s, tw, 14f * s), Left);
        }
        else if (part.ClockPct > 0f && part.ClockPct < 0.95f)
        {
            string clk = ((int)Math.Round(part.ClockPct * 100f)) + "%";
            float tw = g.MeasureString(clk, _label).Width;
            using (var t = new SolidBrush(Color.FromArgb(255, 154, 160, 155)))
                g.DrawString(clk, _label, t, new RectangleF(box.Right - tw, box.Y + 16f * s, tw, 14f * s), Left);
        }

        // The temperature as a slim rail under each cell, filled against the limit
        // (no reading = empty track).
        float railY = box.Bottom - 3f * s;
        float railH = Math.Max(2f, 3f * s);
        using (GraphicsPath track = Round(box.X, railY, box.Width, railH, railH / 2))
        using (var tb = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
            g.FillPath(tb, track);
        // With no reading only the empty track is drawn.
        if (part.Temp <= 0f) return;
        // Fill is the temperature over the limit plus 5, so a reading at the limit stays just
        // short of full: 85° against 85 fills 85/90 ≈ 0.94. The 0.04 floor keeps a low reading
        // visible as a sliver, and readings past limit+5 stop at full.
        float fill = Math.Clamp(part.Temp / (limit + 5f), 0.04f, 1f);
        using (GraphicsPath arc = Round(box.X, railY, box.Width * fill, railH, railH / 2))
        using (var ab = new SolidBrush(state))
            g.FillPath(ab, arc);
    }

    private static Color LevelColor(ThermalLevel level)
    {
        return level switch
        {
            ThermalLevel.Warm => Warm,
            ThermalLevel.Throttle or ThermalLevel.Hot => Bad,
            _ => Good
        };
    }

    /// The border and alert strip colour: a throttling part is red; a part running hot
    /// or maxed out is warm.
    private static Color AlertColor(ThermalState state)
    {
        // Throttle outranks Hot, and Hot outranks Maxed. Warm alone leaves the border colour Good,
        // even though the cell's number turns warm.
        bool throttle = state.Cpu.Level == ThermalLevel.Throttle || state.Gpu.Level == ThermalLevel.Throttle;
        if (throttle) return Bad;
        bool warm = state.Cpu.Level == ThermalLevel.Hot || state.Gpu.Level == ThermalLevel.Hot;
        if (warm) return Warm;
        if (state.Cpu.Maxed || state.Gpu.Maxed) return Warm;
        return Good;
    }

    private static GraphicsPath Round(float x, float y, float w, float h, float r)
    {
        var p = new GraphicsPath();
        // The radius is capped at half the shorter side so the arcs never cross. The 0.5 floor
        // keeps the arc size above zero, for example on a fill rail of zero width.
        r = Math.Max(0.5f, Math.Min(r, Math.Min(w, h) / 2f));
        float d = r * 2f;
        p.AddArc(x, y, d, d, 180, 90);
        p.AddArc(x + w - d, y, d, d, 270, 90);
        p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        p.AddArc(x, y + h - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    private static readonly object FontLock = new();
    private static Font _big, _label, _alert, _glyph;
    private static int _fontScale;
    private static System.Drawing.Text.PrivateFontCollection _semi;

    private static void EnsureFonts(int scale)
    {
        lock (FontLock)
        {
            // Fonts are rebuilt only when the scale changes. The old fonts are disposed under the
            // lock because a draw on another thread could still hold them.
            if (_big != null && _fontScale == scale) return;
            _big?.Dispose();
            _label?.Dispose();
            _alert?.Dispose();
            _glyph?.Dispose();
            _fontScale = scale;
            if (_semi == null)
            {
                _semi = new PrivateFontCollection();
                string file = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "Inter-SemiBold.ttf");
                // A missing or unreadable font file leaves the collection empty, and the generic
                // sans serif is used instead.
                try { if (System.IO.File.Exists(file)) _semi.AddFontFile(file); } catch { }
            }
            var fam = _semi.Families.Length > 0 ? _semi.Families[0] : FontFamily.GenericSansSerif;
            // A font face that offers only bold, like a semibold-only family, is asked for in that
            // style so Font construction does not throw.
            var st = fam.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold;
            _big = new Font(fam, FP(19f, scale), st, GraphicsUnit.Pixel);
            _label = new Font(fam, FP(10.5f, scale), st, GraphicsUnit.Pixel);
            _alert = new Font(fam, FP(12f, scale), st, GraphicsUnit.Pixel);
            _glyph = new Font("Segoe Fluent Icons", FP(12f, scale), FontStyle.Regular, GraphicsUnit.Pixel);
        }
    }

    /// <summary>
    /// Sizes scale with the chip but never drop below 6px: at scale 70 the 10.5 label is 7.35px.
    /// </summary>
    private static float FP(float n, int scale) => Math.Max(6f, n * scale / 100f);

    // Vertically centred, one line, trimmed with an ellipsis.
    private static readonly StringFormat Left = new StringFormat(StringFormatFlags.NoWrap)
    { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
}
