using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace lanneren.Services
{
    // Status row: the PRO badge and the game name as vector text paths, each painted with its own brush.
    internal readonly record struct OverlayProStatusView(
        bool Active,
        string Line,
        bool Edit,
        OverlayProStatusStyle Style);

    internal static class OverlayProStatusText
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<float, SizeF> ProSizes = new Dictionary<float, SizeF>();
        private static FontFamily? _heavy;
        private static FontFamily? _body;
        private static FontStyle _heavyStyle = FontStyle.Bold;

        // PRO outline, moved so the top-left of its ink box sits at topLeft.
        public static GraphicsPath Pro(float em, PointF topLeft)
        {
            EnsureFonts();
            var path = new GraphicsPath();
            // Laid out at the origin and then moved by its ink bounds, so the glyph side bearings
            // do not offset the badge.
            path.AddString("PRO", _heavy!, (int)_heavyStyle, em, PointF.Empty, StringFormat.GenericTypographic);
            var bounds = path.GetBounds();
            using var move = new Matrix();
            move.Translate(topLeft.X - bounds.Left, topLeft.Y - bounds.Top);
            path.Transform(move);
            return path;
        }
        public static SizeF ProSize(float em)
        {
            lock (Gate)
            {
                // The cache is keyed by the exact em value. The lock is not held while building,
                // so two threads may compute the same size, with the same result.
                if (ProSizes.TryGetValue(em, out var cached)) return cached;
            }
            using var path = Pro(em, PointF.Empty);
            var size = path.GetBounds().Size;
            lock (Gate) ProSizes[em] = size;
            return size;
        }

        // The game name at the given em, laid out in `box` on one line, trimmed with an ellipsis past its right edge.
        public static GraphicsPath Line(string text, float em, RectangleF box)
        {
            EnsureFonts();
            var path = new GraphicsPath();
            // Empty text yields an empty path, not null, so callers can paint and dispose it
            // unconditionally.
            if (text.Length == 0) return path;
            using var format = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter };
            path.AddString(text, _body!, (int)FontStyle.Bold, em, box, format);
            return path;
        }

        // Shadow passes → outline (if enabled) → fill.
        public static void Paint(Graphics g, GraphicsPath path, Color fill, OverlayProStatusStyle style)
        {
            // Shadows are drawn first so the outline and fill sit on top of them.
            if (style.Shadowed)
                foreach (var pass in OverlayProStatusEffects.Shadow(style.Shadow))
                {
                    using var shadow = new SolidBrush(Color.FromArgb(pass.Alpha, 0, 0, 0));
                    // Save/Restore undoes each pass's offset, so passes do not add up and the
                    // later drawing is not shifted.
                    var saved = g.Save();
                    g.TranslateTransform(pass.Dx, pass.Dy);
                    g.FillPath(shadow, path);
                    g.Restore(saved);
                }
            if (style.Outlined)
                using (var outline = new Pen(Color.FromArgb(235, 8, 8, 10), 2.4f) { LineJoin = LineJoin.Round })
                    g.DrawPath(outline, path);
            using var brush = new SolidBrush(fill);
            g.FillPath(brush, path);
        }

        private static void EnsureFonts()
        {
            lock (Gate)
            {
                // Both families are resolved once per process under the lock. After that, every
                // call returns here.
                if (_heavy != null && _body != null) return;
                _body ??= new FontFamily("Segoe UI");
                // Segoe UI Black at regular weight; if that family is missing, Segoe UI in bold.
                try
                {
                    // The FontFamily constructor throws ArgumentException when the family is not
                    // installed. That is the fallback trigger below.
                    _heavy = new FontFamily("Segoe UI Black");
                    _heavyStyle = FontStyle.Regular;
                }
                catch (ArgumentException)
                {
                    _heavy = _body;
                    _heavyStyle = FontStyle.Bold;
                }
            }
        }
    }
}
