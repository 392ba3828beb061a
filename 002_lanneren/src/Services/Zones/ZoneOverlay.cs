using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;

namespace lanneren.Services.Zones;

/// Draws the zone overlay of one monitor: every zone framed, the zone under the window filled,
/// the layout name and a hint at the top. ZoneTheme hands in the app's colours.
internal static class ZoneOverlay
{
    internal sealed record Palette(Color Accent, Color AccentHi, Color Panel, Color Card, Color Fg, Color Line);

    /// <summary>The look the user picks (ZoneSettings.Data): opacities in percent, colours as
    /// "#RRGGBB" or "" for the app theme.</summary>
    internal sealed record Style(int HighlightOpacity, int ZoneOpacity, string HighlightColor, string BorderColor,
        string ZoneColor, bool ShowNumbers)
    {
        public static Style Of(ZoneSettings.Data d) => new(d.HighlightOpacity, d.ZoneOpacity,
            ZoneSettings.Hex(d.HighlightColor), ZoneSettings.Hex(d.BorderColor), ZoneSettings.Hex(d.ZoneColor), d.ShowNumbers);
    }

    private static Palette _palette = new(Color.FromArgb(91, 214, 79), Color.FromArgb(120, 230, 105),
        Color.FromArgb(14, 16, 22), Color.FromArgb(24, 28, 36), Color.FromArgb(240, 242, 245), Color.FromArgb(70, 76, 88));

    public static void SetPalette(Palette p) { if (p != null) _palette = p; }

    /// <summary>A bitmap the size of the monitor; zones are in the monitor's coordinates.</summary>
    public static Bitmap Render(ZoneRect monitor, IReadOnlyList<ZoneRect> zones, int highlight, string layoutName,
        string hint, Style style)
    {
        var p = _palette;
        var bmp = new Bitmap(Math.Max(1, monitor.W), Math.Max(1, monitor.H), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.Clear(Color.Transparent);
        Color hiColor = ColorOr(style.HighlightColor, p.Accent);
        Color zoneColor = ColorOr(style.ZoneColor, p.Card);
        Color border = ColorOr(style.BorderColor, p.Line);
        float scale = Math.Max(0.5f, monitor.H / 1080f);
        using var numFont = new Font(FontFamily.GenericSansSerif, 40f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
        using var textFont = new Font(FontFamily.GenericSansSerif, 16f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        for (int i = 0; i < zones.Count; i++)
        {
            var z = zones[i];
            var r = new Rectangle(z.X - monitor.X, z.Y - monitor.Y, z.W, z.H);
            bool hi = i == highlight;
            int alpha = Pct(hi ? style.HighlightOpacity : style.ZoneOpacity);
            using (var fill = new SolidBrush(Color.FromArgb(alpha, hi ? hiColor : zoneColor))) g.FillRectangle(fill, r);
            using (var pen = new Pen(hi ? ColorOr(style.HighlightColor, p.AccentHi) : border, Math.Max(1f, 2f * scale)))
                g.DrawRectangle(pen, r);
            if (style.ShowNumbers)
            {
                string n = (i + 1).ToString(CultureInfo.InvariantCulture);
                using var fg = new SolidBrush(Color.FromArgb(hi ? 255 : 200, p.Fg));
                var sz = g.MeasureString(n, numFont);
                g.DrawString(n, numFont, fg, r.X + (r.Width - sz.Width) / 2f, r.Y + (r.Height - sz.Height) / 2f);
            }
        }
        string head = string.IsNullOrEmpty(hint) ? layoutName ?? "" : (layoutName ?? "") + "  ·  " + hint;
        if (head.Length > 0)
        {
            var sz = g.MeasureString(head, textFont);
            var box = new RectangleF((monitor.W - sz.Width) / 2f - 12 * scale, 16 * scale, sz.Width + 24 * scale, sz.Height + 12 * scale);
            using var bg = new SolidBrush(Color.FromArgb(220, p.Panel));
            using var fg = new SolidBrush(p.Fg);
            g.FillRectangle(bg, box);
            g.DrawString(head, textFont, fg, box.X + 12 * scale, box.Y + 6 * scale);
        }
        return bmp;
    }

    private static int Pct(int percent) => (int)Math.Round(Math.Clamp(percent, 0, 100) * 2.55);

    private static Color ColorOr(string hex, Color fallback)
    {
        hex = ZoneSettings.Hex(hex);
        return hex.Length == 7 ? Color.FromArgb(255, Convert.ToByte(hex[1..3], 16), Convert.ToByte(hex[3..5], 16), Convert.ToByte(hex[5..7], 16)) : fallback;
    }
}
