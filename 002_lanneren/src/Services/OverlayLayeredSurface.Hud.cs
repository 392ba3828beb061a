using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using lanneren.Engine.Windows;

namespace lanneren.Services;

// What the layered surfaces draw: the HUD boxes for a snapshot (measured by a fixed advance per
// character so the layout is the same with or without a screen), the crosshair from the App
// settings, and the off-screen previews the overlay cards show.
internal sealed partial class OverlayLayeredSurface
{
    private const float Advance = 0.6f;      // character advance as a share of the font size
    private const float KeyPad = 8f, KeyLine = 18f, KeysIntroSeconds = 8f;
    private const float BoxH = 40f, BoxPad = 8f, LabelPx = 10f, ValuePx = 16f, GraphH = 30f;

    internal sealed record HudBox(string Key, string Label, string Value, Rectangle Box);
    internal sealed record HudLayout(List<HudBox> Boxes, Size Size, float Scale, float[] Frames);

    // The style's compact density halves the box's padding, at its sides and under its value.
    private static float Pad(OverlayHudStyle.Look look) => look.Compact ? BoxPad / 2 : BoxPad;

    private static List<HudBox> _hudBoxes = [];
    private static bool _lastAdvanced = true;

    /// <summary>
    /// The HUD's size for a snapshot: one box per shown item, in rows no wider than maxW. An
    /// empty size means nothing to show. The layout is kept for HudKeyAt and the next paint.
    /// </summary>
    public static Size MeasureHudSize(OverlayHudSnapshot snap, App? app, int maxW, bool advanced)
    {
        _lastAdvanced = advanced;
        var layout = LayoutHud(snap, app, maxW, advanced);
        _hudBoxes = layout.Boxes;
        return layout.Size;
    }

    /// <summary>The key of the HUD box under a HUD-local point ("fps", "cpu", "hint", ...), "" off the boxes.</summary>
    public static string HudKeyAt(int x, int y)
    {
        foreach (var b in _hudBoxes)
            if (b.Box.Contains(x, y)) return b.Key;
        return "";
    }

    /// <summary>
    /// The shown items: the FPS boxes (fps, the 1% / 0.1% lows by the HUD style's low switches, the
    /// average, frame time) only while frames are measured
    /// (not FpsIdle), the sensor boxes by their App switch, the key hint when asked for; the frame
    /// graph row only in the advanced (menu closed) view with two or more frame times.
    /// </summary>
    internal static HudLayout LayoutHud(OverlayHudSnapshot snap, App? app, int maxW, bool advanced)
    {
        float s = Math.Clamp(app?.OverlayHudScale ?? 100, 70, 150) / 100f;
        var items = new List<(string Key, string Label, string Value)>();
        var look = OverlayHudStyle.Current;
        if (app is not null)
        {
            bool frames = !snap.FpsIdle;
            if (frames && app.OverlayShowFps) items.Add(("fps", Or(snap.FpsLabel, "FPS"), snap.Fps));
            if (frames && look.ShowLow) items.Add(("low", Or(snap.OneLowLabel, "1% LOW"), snap.OneLow));
            if (frames && look.ShowLow01) items.Add(("low01", Or(snap.PointOneLowLabel, "0.1% LOW"), snap.PointOneLow));
            // The average and the frame time follow the FPS switch, as BuildSnapshot fills them only with it.
            if (frames && app.OverlayShowFps && app.OverlayShowAvg) items.Add(("avg", Or(snap.AvgLabel, "AVG"), snap.Avg));
            if (frames && app.OverlayShowFps && app.OverlayShowMs) items.Add(("ms", Or(snap.FrameMsLabel, "MS"), snap.FrameMs));
            if (app.OverlayShowCpu) items.Add(("cpu", "CPU", Join(snap.Cpu, snap.CpuTemp, advanced && app.OverlayShowClocks ? snap.CpuClock : "-")));
            if (app.OverlayShowGpu) items.Add(("gpu", "GPU", Join(snap.Gpu, snap.GpuTemp, advanced && app.OverlayShowClocks ? snap.GpuClock : "-")));
            if (app.OverlayShowRam) items.Add(("ram", "RAM", Join(snap.RamLoad, snap.RamDelta, "-")));
            if (app.OverlayShowHz) items.Add(("hz", "HZ", snap.Hz));
            if (app.OverlayShowKeyHints && snap.FpsShortcut.Length > 0) items.Add(("hint", "KEYS", snap.FpsShortcut));
        }

        var boxes = new List<HudBox>();
        float boxPad = Pad(look);
        int gap = (int)Math.Round(OverlayLookPrefs.Gap * s), h = (int)Math.Round((BoxH - BoxPad + boxPad) * s);
        int x = 0, y = 0, width = 0;
        foreach (var (key, label, value) in items)
        {
            int w = (int)Math.Ceiling((Math.Max(look.Labels ? label.Length * LabelPx : 0, value.Length * ValuePx) * Advance + boxPad * 2) * s);
            // A box that does not fit beside the last one starts a new row; in the style's column layout every box does.
            if (x > 0 && (x + w > maxW || look.Vertical)) { x = 0; y += h + gap; }
            if (w > maxW) return new HudLayout([], Size.Empty, s, []);
            boxes.Add(new HudBox(key, label, value, new Rectangle(x, y, w, h)));
            width = Math.Max(width, x + w);
            x += w + gap;
        }
        if (boxes.Count == 0) return new HudLayout(boxes, Size.Empty, s, []);
        // The HUD style's text alignment: a row narrower than the widest moves by its share of the room it leaves.
        float share = OverlayHudStyle.AlignShare(look.TextAlign);
        for (int i = 0; i < boxes.Count; i++)
        {
            var r = boxes[i].Box;
            int right = boxes.FindLast(o => o.Box.Y == r.Y)!.Box.Right;
            boxes[i] = boxes[i] with { Box = r with { X = r.X + (int)Math.Round((width - right) * share) } };
        }
        int height = y + h;
        float[] graph = advanced && app is { OverlayShowFrameGraph: true } && snap.FrameTimes.Length > 1 ? snap.FrameTimes : [];
        if (graph.Length > 0) height += gap + (int)Math.Round(GraphH * s);
        return new HudLayout(boxes, new Size(width, height), s, graph);
    }

    private static string Or(string text, string fallback) => string.IsNullOrEmpty(text) ? fallback : text;

    private static string Join(params string[] parts) =>
        string.Join("  ", Array.FindAll(parts, p => !string.IsNullOrEmpty(p) && p != "-")) is { Length: > 0 } t ? t : "-";

    private static void DrawHud(Graphics g, HudLayout layout, Color accent)
    {
        var style = OverlayHudStyle.Current;
        var inks = HudInks(style, Theme(), accent, layout.Scale);
        float s = layout.Scale, share = OverlayHudStyle.AlignShare(style.TileAlign);
        string family = OverlayHudStyle.FontFamily(style);
        using var plate = new SolidBrush(inks.Plate ?? Color.Transparent);
        void text(string t, Font font, Color ink, float x, float y)
        {
            foreach (var (dx, dy, tint) in inks.Passes)
            {
                using var brush = new SolidBrush(tint ?? ink);
                g.DrawString(t, font, brush, x + dx, y + dy);
            }
        }
        foreach (var b in layout.Boxes)
        {
            using var path = Round(new RectangleF(b.Box.X, b.Box.Y, b.Box.Width - 1, b.Box.Height - 1), OverlayLookPrefs.Radius * s);
            if (inks.Plate != null) g.FillPath(plate, path);
            if (inks.Edge is { } edge) using (var pen = new Pen(edge)) g.DrawPath(pen, path);
            // Tile alignment: each text takes the style's share of the room its box leaves it (same advance as the layout).
            float pad = Pad(style) * s * 0.75f, room = b.Box.Width - 2 * pad;
            if (style.Labels) text(b.Label, Font(LabelPx * s, false, family), inks.Label,
                b.Box.X + pad + Math.Max(0, room - b.Label.Length * LabelPx * s * Advance) * share, b.Box.Y + 2 * s);
            text(b.Value, Font(ValuePx * s, true, family), b.Key == "fps" ? inks.Accent : inks.Value,
                b.Box.X + pad + Math.Max(0, room - b.Value.Length * ValuePx * s * Advance) * share, b.Box.Y + 15 * s);
            // The chart switch's line along the box's foot: the box's own history (kept only while the switch is on).
            var chart = OverlayChartHistory.Copy(b.Key);
            if (chart.Length < 2) continue;
            float peak = Math.Max(1f, chart.Max()), foot = b.Box.Bottom - 2 * s;
            var dots = new PointF[chart.Length];
            for (int i = 0; i < dots.Length; i++)
                dots[i] = new PointF(b.Box.X + pad + room * i / (dots.Length - 1), foot - 7 * s * chart[i] / peak);
            using (var pen = new Pen(Color.FromArgb(160, inks.Accent), s)) g.DrawLines(pen, dots);
        }
        if (layout.Frames.Length < 2) return;
        // The frame-time line under the boxes, scaled to the slowest frame shown.
        float top = layout.Size.Height - GraphH * s, gh = GraphH * s, gw = layout.Size.Width;
        if (inks.Plate != null) using (var path = Round(new RectangleF(0, top, gw - 1, gh - 1), 6 * s)) g.FillPath(plate, path);
        float max = 1f;
        foreach (var f in layout.Frames) max = Math.Max(max, f);
        var pts = new PointF[layout.Frames.Length];
        for (int i = 0; i < pts.Length; i++)
            pts[i] = new PointF(4 + (gw - 8) * i / (pts.Length - 1), top + gh - 3 - (gh - 6) * layout.Frames[i] / max);
        using var line = new Pen(inks.Accent, 1.5f * s);
        g.DrawLines(line, pts);
    }

    /// <summary>What the saved HUD style makes of the skin's look: the plate at its opacity in its ink (null: none
    /// drawn), the edge (null: none; the accent ink's, when one is set), the value, label and accent inks ("" takes the
    /// skin's), and the passes each text is drawn in, first to last: EffectiveFx's black ring (outline) or shifted copy
    /// (shadow), then the text itself (no tint).</summary>
    internal static (Color? Plate, Color? Edge, Color Value, Color Label, Color Accent, List<(float Dx, float Dy, Color? Tint)> Passes)
        HudInks(OverlayHudStyle.Look look, OverlayHudTheme theme, Color accent, float s)
    {
        static Color ink(string hex, Color skin) => OverlayHudStyle.TryInk(hex, out var c) ? c : skin;
        Color hot = ink(look.AccentInk, accent), rim = Color.FromArgb(220, 8, 8, 10);
        var passes = new List<(float Dx, float Dy, Color? Tint)>();
        string fx = OverlayHudStyle.EffectiveFx(look);
        if (fx == "outline")
            foreach (var (dx, dy) in new[] { (-1, -1), (0, -1), (1, -1), (-1, 0), (1, 0), (-1, 1), (0, 1), (1, 1) })
                passes.Add((dx * s, dy * s, rim));
        else if (fx == "shadow")
            passes.Add((1.5f * s, 1.5f * s, rim));
        passes.Add((0, 0, null));
        return (look.Plate && look.PlateAlpha > 0
                ? Color.FromArgb((int)Math.Round(look.PlateAlpha * 2.55), ink(look.PlateInk, OverlayHudTheme.Plate(theme))) : null,
            look.Plate && look.Edge ? (look.AccentInk.Length > 0 ? Color.FromArgb(56, hot) : OverlayHudTheme.Edge(theme)) : null,
            ink(look.ValueInk, OverlayHudTheme.Ink(theme)), ink(look.LabelInk, OverlayHudTheme.Muted(theme)), hot, passes);
    }

    /// <summary>The HUD as the style card shows it: a sample frame laid out no wider than px.</summary>
    public static Bitmap RenderHudPreview(int px)
    {
        var sample = new OverlayHudSnapshot
        {
            SessionOn = true, Fps = "144", OneLow = "118", PointOneLow = "96", Avg = "139", FrameMs = "6.9",
            Cpu = "23%", CpuTemp = "61°", CpuClock = "4.6 GHz", Gpu = "87%", GpuTemp = "68°", GpuClock = "2.5 GHz",
            RamLoad = "41%", Hz = "144",
            FrameTimes = [6.8f, 7.1f, 6.9f, 7.4f, 6.6f, 9.2f, 6.9f, 7.0f, 6.8f, 7.2f],
        };
        var app = Microsoft.UI.Xaml.Application.Current as App;
        var layout = LayoutHud(sample, app, Math.Max(1, px), true);
        var bmp = new Bitmap(Math.Max(1, layout.Size.Width), Math.Max(1, layout.Size.Height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        DrawHud(g, layout, Accent());
        return bmp;
    }

    /// <summary>The crosshair in a box×box bitmap, at the game scale XhGameHeight gives; shape
    /// overrides the App's shape (the shape picker's tiles).</summary>
    public static Bitmap RenderCrosshairPreview(int box, string? shape)
    {
        box = Math.Max(1, box);
        var bmp = new Bitmap(box, box, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        DrawCrosshair(g, Microsoft.UI.Xaml.Application.Current as App, box, box, 1f, shape);
        return bmp;
    }

    private static Bitmap? _cardImage;
    private static string _cardImagePath = "";

    /// <summary>The crosshair from the App settings around the middle of a w×h box, times scale.</summary>
    private static void DrawCrosshair(Graphics g, App? app, int w, int h, float scale, string? shapeOverride)
    {
        string shape = OverlayPrefs.NormalizeShape(shapeOverride ?? app?.OverlayXhShape);
        double res = OverlayXhExtra.ResScale && XhGameHeight > 0 ? Math.Max(1, XhGameHeight / 1080.0) : 1.0;
        float k = scale * (float)res;
        float size = (float)(app?.OverlayXhSize ?? 10) * k, gap = (app?.OverlayXhGap ?? 3) * k, thick = Math.Max(1, app?.OverlayXhThick ?? 2) * k;
        int alpha = (int)Math.Round(Math.Clamp(app?.OverlayXhOpacity ?? 100, 0, 100) * 2.55);
        Color color = Color.FromArgb(alpha, Hex(app?.OverlayXhColor, Color.FromArgb(0x2F, 0xEA, 0x15)));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var saved = g.Save();
        g.TranslateTransform(w / 2f + (float)(app?.OverlayXhOffX ?? 0) * scale, h / 2f + (float)(app?.OverlayXhOffY ?? 0) * scale);
        g.RotateTransform(app?.OverlayXhRot ?? 0);
        g.ScaleTransform((float)OverlayXhExtra.StretchFactor, 1f);

        if (shape is "png" or "custom")
        {
            var img = XhImage(shape == "custom" ? app?.OverlayXhCustom : app?.OverlayXhPng);
            if (img != null)
            {
                float iw = shape == "custom" ? size : size * (float)((app?.OverlayXhPngScaleX ?? 100) / 100.0);
                float ih = shape == "custom" || app?.OverlayXhPngKeep != false ? iw * img.Height / Math.Max(1, img.Width)
                    : size * (float)((app?.OverlayXhPngScaleY ?? 100) / 100.0);
                // The image's shadow is the image itself, shifted and faded to the shadow's strength.
                foreach (var (dx, dy, tint, _) in XhPasses(app, k, alpha))
                {
                    using var fade = new System.Drawing.Imaging.ImageAttributes();
                    fade.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = (tint?.A ?? alpha) / 255f });
                    g.TranslateTransform(dx, dy, MatrixOrder.Append);
                    g.DrawImage(img, new[] { new PointF(-iw / 2, -ih / 2), new PointF(iw / 2, -ih / 2), new PointF(-iw / 2, ih / 2) },
                        new RectangleF(0, 0, img.Width, img.Height), GraphicsUnit.Pixel, fade);
                    g.TranslateTransform(-dx, -dy, MatrixOrder.Append);
                }
            }
            g.Restore(saved);
            return;
        }

        var path = new GraphicsPath();
        var fill = new GraphicsPath();
        // Each arm from its end nearer the middle to its outer end, for the two-tone colouring; a valo set's
        // arms go into that set's own path (its pen has the set's thickness and opacity) and carry the set.
        var arms = new List<(PointF In, PointF Out, OverlayXhLines? Set)>();
        var sets = new List<(OverlayXhLines Set, GraphicsPath Path)>();
        void arm(float x1, float y1, float x2, float y2, OverlayXhLines? set = null)
        {
            var to = set == null ? path : sets[^1].Path;
            to.StartFigure(); to.AddLine(x1, y1, x2, y2);
            arms.Add(Math.Abs(x1) + Math.Abs(y1) <= Math.Abs(x2) + Math.Abs(y2) ? (new(x1, y1), new(x2, y2), set) : (new(x2, y2), new(x1, y1), set));
        }
        switch (shape)
        {
            case "dot":
                fill.AddEllipse(-Math.Max(thick, size / 4), -Math.Max(thick, size / 4), Math.Max(thick, size / 4) * 2, Math.Max(thick, size / 4) * 2);
                break;
            case "circle" or "ring":
                path.AddEllipse(-size, -size, size * 2, size * 2);
                break;
            case "square":
                path.AddRectangle(new RectangleF(-size, -size, size * 2, size * 2));
                break;
            case "scope":
                path.AddEllipse(-size * 1.3f, -size * 1.3f, size * 2.6f, size * 2.6f);
                arm(-size * 1.3f, 0, -gap, 0); arm(gap, 0, size * 1.3f, 0); arm(0, -size * 1.3f, 0, -gap); arm(0, gap, 0, size * 1.3f);
                break;
            case "chevron":
                arm(-size, gap + size * 0.7f, 0, gap); arm(0, gap, size, gap + size * 0.7f);
                break;
            case "triangle":
                path.AddPolygon([new PointF(0, -size), new PointF(size * 0.87f, size * 0.5f), new PointF(-size * 0.87f, size * 0.5f)]);
                break;
            case "bracket":
                float r = gap + size * 0.8f, l = size * 0.6f;
                arm(-r, -r + l, -r, -r); arm(-r, -r, -r + l, -r); arm(r - l, -r, r, -r); arm(r, -r, r, -r + l);
                arm(r, r - l, r, r); arm(r, r, r - l, r); arm(-r + l, r, -r, r); arm(-r, r, -r, r - l);
                break;
            case "valo": // its inner and outer sets
                foreach (var set in new[] { OverlayXhExtra.Inner, OverlayXhExtra.Outer })
                {
                    if (!set.Show) continue;
                    sets.Add((set, new GraphicsPath()));
                    float o = set.Offset * k, len = set.Length * k, v = set.Vertical * k;
                    arm(-o - len, 0, -o, 0, set); arm(o, 0, o + len, 0, set); arm(0, o, 0, o + v, set);
                    if (set.Vertical > 0) arm(0, -o - v, 0, -o, set);
                }
                break;
            default: // cross, plus, quad, crossdot, t
                arm(-gap - size, 0, -gap, 0); arm(gap, 0, gap + size, 0); arm(0, gap, 0, gap + size);
                if (shape != "t") arm(0, -gap - size, 0, -gap);
                break;
        }
        LineCap cap = app?.OverlayXhRoundLines == true ? LineCap.Round : LineCap.Flat;
        // Two-tone (shapes that offer it): each arm fades into the second colour toward its outer end,
        // or (tips) its outer 40 % is in that colour.
        int tone = OverlayPrefs.UiForShape(shape).Tone ? OverlayXhExtra.TwoTone : OverlayXhExtra.TwoToneOff;
        Color color2 = Color.FromArgb(alpha, Hex(OverlayXhExtra.Color2, Color.White));
        foreach (var (dx, dy, tint, grow) in XhPasses(app, k, alpha))
        {
            g.TranslateTransform(dx, dy, MatrixOrder.Append);
            if (tint == null && app?.OverlayXhOutline == true)
            {
                var ol = Color.FromArgb((int)Math.Round(Math.Clamp(app.OverlayXhOutlineOpac, 0, 100) * 2.55), Hex(app.OverlayXhOutlineColor, Color.Black));
                using var olPen = new Pen(ol, thick + app.OverlayXhOutlineThick * 2 * k) { LineJoin = LineJoin.Round, StartCap = cap, EndCap = cap };
                g.DrawPath(olPen, path);
                foreach (var (set, sp) in sets)
                    using (var olSet = new Pen(ol, (set.Thick + app.OverlayXhOutlineThick * 2) * k) { LineJoin = LineJoin.Round, StartCap = cap, EndCap = cap }) g.DrawPath(olSet, sp);
                using var olFill = new Pen(ol, app.OverlayXhOutlineThick * 2 * k);
                g.DrawPath(olFill, fill);
            }
            using (var pen = new Pen(tint ?? color, thick + grow) { StartCap = cap, EndCap = cap }) g.DrawPath(pen, path);
            using (var brush = new SolidBrush(tint ?? color)) g.FillPath(brush, fill);
            foreach (var (set, sp) in sets)
                using (var p = new Pen(tint ?? Color.FromArgb(alpha * set.Opacity / 100, color), set.Thick * k + grow) { StartCap = cap, EndCap = cap }) g.DrawPath(p, sp);
            foreach (var (a, b, set) in tint == null && tone != OverlayXhExtra.TwoToneOff ? arms : [])
            {
                if (a == b) continue;
                bool tips = tone == OverlayXhExtra.TwoToneTips;
                Color c2 = set is { } l ? Color.FromArgb(alpha * l.Opacity / 100, color2) : color2;
                using Brush toned = tips ? new SolidBrush(c2) : new LinearGradientBrush(a, b, Color.FromArgb(0, c2), c2) { WrapMode = WrapMode.TileFlipX };
                using var tonePen = new Pen(toned, set?.Thick * k ?? thick) { EndCap = cap };
                g.DrawLine(tonePen, tips ? new PointF(a.X + (b.X - a.X) * 0.6f, a.Y + (b.Y - a.Y) * 0.6f) : a, b);
            }
            if (app?.OverlayXhDot == true && shape != "dot")
            {
                float d = Math.Max(1, app.OverlayXhDotSize) * k;
                using var dot = new SolidBrush(tint ?? Color.FromArgb(alpha, Hex(app.OverlayXhDotColor, color)));
                // Round dot below 45 % roundness: a square whose corners are rounded by that share of half its side
                // (FillRoundedRectangle takes the corner's ellipse size); else a circle.
                float corner = d * app.OverlayXhRoundPct / 100f;
                if (!app.OverlayXhRoundDot || app.OverlayXhRoundPct >= 45) g.FillEllipse(dot, -d / 2, -d / 2, d, d);
                else if (corner > 0) g.FillRoundedRectangle(dot, new RectangleF(-d / 2, -d / 2, d, d), new SizeF(corner, corner));
                else g.FillRectangle(dot, -d / 2, -d / 2, d, d);
            }
            g.TranslateTransform(-dx, -dy, MatrixOrder.Append);
        }
        path.Dispose();
        fill.Dispose();
        foreach (var (_, sp) in sets) sp.Dispose();
        g.Restore(saved);
    }

    /// <summary>The passes the crosshair is drawn in, first to last. With the shadow pref on: the
    /// shadow at ShadowShift's offset, black at its strength times the crosshair's alpha, spread
    /// over blur + 1 passes that each widen the strokes by 2 px per blur step; then the crosshair
    /// itself (no tint).</summary>
    internal static List<(float Dx, float Dy, Color? Tint, float Grow)> XhPasses(App? app, float k, int alpha)
    {
        var passes = new List<(float Dx, float Dy, Color? Tint, float Grow)>();
        if (app?.OverlayXhShadow == true)
        {
            OverlayPrefs.ShadowShift(app, out int ox, out int oy, out int blur, out int opac);
            for (int i = blur; i >= 0; i--)
                passes.Add((ox * k, oy * k, Color.FromArgb(alpha * opac / 100 / (blur + 1), Color.Black), i * 2 * k));
        }
        passes.Add((0, 0, null, 0));
        return passes;
    }

    private static Color Hex(string? hex, Color fallback)
    {
        try { return string.IsNullOrWhiteSpace(hex) ? fallback : ColorTranslator.FromHtml(hex.Trim()); }
        catch { return fallback; }
    }

    /// <summary>The crosshair image file, read once per path; a file that cannot be read draws nothing.</summary>
    private static Bitmap? XhImage(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (_cardImagePath == path && _cardImage != null) return _cardImage;
        try
        {
            using var fromFile = new Bitmap(path);
            _cardImage?.Dispose();
            _cardImage = new Bitmap(fromFile);
            _cardImagePath = path;
            return _cardImage;
        }
        catch { return null; }
    }
}
