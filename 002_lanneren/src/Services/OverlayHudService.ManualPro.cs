using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Microsoft.UI.Xaml;

namespace lanneren.Services
{
    public static partial class OverlayHudService
    {
        // The FPS hint line the HUD lays out; cleared when the user hides the hint.
        private static string? _fpsHudHint;

        /// <summary>
        /// The manual PRO light: a dark pill with a dot (skin accent while the hold is on, grey when
        /// not) and the status line beside it; revealed for placing, it gets a dashed edge. Sizes
        /// follow the height (44 px at 100%).
        /// </summary>
        private static void Draw(Graphics g, OverlayManualProView view, int w, int h)
        {
            float k = h / 44f;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            var accent = OverlayLayeredSurface.SkinAccent(OverlayPrefs.NormalizeSkin((Application.Current as App)?.OverlaySkin ?? ""));
            float r = Math.Min(h / 2f, 14f * k);
            using (var plate = Pill(0.5f, 0.5f, w - 1.5f, h - 1.5f, r))
            {
                using (var back = new SolidBrush(Color.FromArgb(220, 16, 18, 20)))
                    g.FillPath(back, plate);
                if (view.Reveal)
                    using (var pen = new Pen(Color.FromArgb(210, accent.R, accent.G, accent.B), 1.4f) { DashPattern = new[] { 4f, 3f } })
                        g.DrawPath(pen, plate);
            }
            float d = 10f * k, pad = 12f * k;
            var dot = view.Held ? accent : Color.FromArgb(255, 120, 124, 122);
            using (var b = new SolidBrush(dot))
                g.FillEllipse(b, pad, (h - d) / 2f, d, d);
            if (string.IsNullOrEmpty(view.Line)) return;
            float x = pad + d + 8f * k;
            using var font = new Font("Segoe UI Semibold", Math.Max(7f, 12f * k), GraphicsUnit.Pixel);
            using var ink = new SolidBrush(Color.FromArgb(view.Held ? 255 : 190, 240, 242, 240));
            using var fmt = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            g.DrawString(view.Line, font, ink, new RectangleF(x, 0, Math.Max(0, w - x - pad), h), fmt);
        }

        private static GraphicsPath Pill(float x, float y, float w, float h, float r)
        {
            var p = new GraphicsPath();
            float dd = r * 2;
            p.AddArc(x, y, dd, dd, 180, 90);
            p.AddArc(x + w - dd, y, dd, dd, 270, 90);
            p.AddArc(x + w - dd, y + h - dd, dd, dd, 0, 90);
            p.AddArc(x, y + h - dd, dd, dd, 90, 90);
            p.CloseFigure();
            return p;
        }
    }
}
