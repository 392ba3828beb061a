/*
 * Draws and hit-tests a fixed-layout music chip for an overlay, scaled between 70% and 150%. There
 * is an info band with cover art, title, artist, time and a progress line, plus a control band
 * with previous/play/next buttons and a volume slider that appears only in edit mode. Drawing and
 * hit-testing read the same geometry helpers (Timeline, Button, Slider), so what is painted and
 * what is clickable line up. Fonts are cached in shared static fields behind a lock and rebuilt
 * only when the scale changes. Stamp gives a text key that a caller can compare to decide when to
 * repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;

namespace lanneren.Services;

internal readonly record struct OverlayMusicView(
    OverlayMusicTrack? Track,
    bool Edit,
    float? Volume,
    string Hot,
    string NoneText,
    float? Seek = null);

/// <summary>
/// Stateless apart from the shared font cache. Every public entry point clamps scale to 70–150
/// before turning it into a factor.
/// </summary>
internal static class OverlayMusicChip
{
    /// <summary>
    /// These initial values match the literals that HitTest returns and that Draw compares against
    /// view.Hot.
    /// </summary>
    public static string HitPrev = "prev";
    public static string HitPlay = "play";
    public static string HitNext = "next";
    public static string HitVolume = "vol";
    public static string HitSeek = "seek";

    private const float BaseW = 288;
    private const float InfoH = 60;
    private const float ControlsH = 44;

    /// <summary>
    /// Guards the font fields below, which EnsureFonts disposes and replaces as a group.
    /// </summary>
    private static readonly object FontLock = new();
    private static PrivateFontCollection? _regular;
    private static PrivateFontCollection? _semi;
    private static Font? _title;
    private static Font? _artist;
    private static Font? _glyph;
    private static Font? _button;
    /// <summary>
    /// Scale at which the cached fonts were built. It is compared in EnsureFonts to skip
    /// rebuilding.
    /// </summary>
    private static int _fontScale;
    private static readonly StringFormat OneLine = new(StringFormatFlags.NoWrap)
    {
        Trimming = StringTrimming.EllipsisCharacter,
        LineAlignment = StringAlignment.Center,
    };
    private static readonly StringFormat Centered = new(StringFormatFlags.NoWrap)
    {
        Alignment = StringAlignment.Center,
        LineAlignment = StringAlignment.Center,
    };
    private static readonly StringFormat RightLine = new(StringFormatFlags.NoWrap)
    {
        Alignment = StringAlignment.Far,
        LineAlignment = StringAlignment.Center,
    };

    /// <summary>Natural size at 100%. The render node is deliberately non-wrapping, so this stays stable while overflowing
    /// lines are ellipsized instead of changing the chip width.</summary>
    public static Size Measure(int scale, bool edit)
    {
        // Example: scale 120 with edit gives s = 1.2, so 288×1.2 = 345.6 → 346 wide and 104×1.2 =
        // 124.8 → 125 tall. Without edit the height is 60×1.2 = 72.
        var s = Math.Clamp(scale, 70, 150) / 100f;
        var h = edit ? InfoH + ControlsH : InfoH;
        return new Size((int)Math.Round(BaseW * s), (int)Math.Round(h * s));
    }

    /// <summary>Playback data changes once per second. Position is derived from that stamp, not stored as a timer.</summary>
    public static string Stamp(OverlayMusicView view, int scale)
        => (view.Track is { } t
            ? t.Title + "|" + t.Artist + "|" + t.Playing + "|" + (int)t.LivePosition().TotalSeconds + "|" +
              (t.Cover?.GetHashCode() ?? 0)
            : "-")
         + "|" + scale + "|" + view.Edit + "|" + (view.Volume is { } v ? (int)Math.Round(v * 100) : -1) + "|" + view.Hot
         + "|" + (view.Seek is { } k ? (int)Math.Round(k * 1000) : -1);

    /// <summary>Manual editor hit-testing only. Chip-body dragging and resizing are handled by OverlayChipDrag/Resize.</summary>
    public static string HitTest(int w, int h, int scale, int x, int y)
    {
        // The seek test runs first and does not depend on edit mode, so a point on the timeline
        // wins over the empty-info rule below.
        var s = Math.Clamp(scale, 70, 150) / 100f;
        var p = new PointF(x, y);
        var seek = Timeline(w, s);
        // At s = 1 the 3px line at y 48 becomes a target from y 41 to 58, which ends right where
        // the y < 58 cutoff on the next check stops.
        seek.Inflate(3 * s, 7 * s);
        if (seek.Contains(p)) return "seek";
        // Anything else in the info band is not a control target.
        if (y < (InfoH * s) - (2 * s)) return "";
        if (Button("prev", s).Contains(p)) return "prev";
        if (Button("play", s).Contains(p)) return "play";
        if (Button("next", s).Contains(p)) return "next";

        var slider = Slider(w, s);
        // At s = 1 and w = 288 the slider spans x 157–272 and y 80–84. After inflating, it accepts
        // x 153–276 and y 70–94.
        slider.Inflate(4 * s, 10 * s);
        return slider.Contains(p) ? "vol" : "";
    }

    /// <summary>Maps a drag x position to the system-volume range. Callers quantize only when writing the wire stamp.</summary>
    public static float VolumeAt(int w, int scale, int x)
    {
        var s = Math.Clamp(scale, 70, 150) / 100f;
        var r = Slider(w, s);
        // Example: w = 288, scale 100, x = 214.5 gives (214.5 − 157) / 115 = 0.5. Points outside
        // the rail clamp to 0 or 1, and Max(1, …) keeps the divisor from being zero.
        return Math.Clamp((x - r.X) / Math.Max(1, r.Width), 0, 1);
    }

    public static float SeekAt(int w, int scale, int x)
    {
        var s = Math.Clamp(scale, 70, 150) / 100f;
        var r = Timeline(w, s);
        return Math.Clamp((x - r.X) / Math.Max(1, r.Width), 0, 1);
    }

    /// <summary>
    /// Same left and right edges as the text column in DrawInfo: pad + cover size + 10s up to w −
    /// 12s. That is why the timeline sits under the title and artist.
    /// </summary>
    private static RectangleF Timeline(int w, float s)
    {
        var cover = 9 * s;
        var contentH = InfoH * s - (cover * 2);
        var left = cover + contentH + 10 * s;
        var right = w - 12 * s;
        var thickness = Math.Max(2, 3 * s);
        // The width never drops below 10, so a very narrow chip still has a usable line.
        return new RectangleF(left, (InfoH * s) - cover - (3 * s), Math.Max(10, right - left), thickness);
    }

    /// <summary>The HUD's call: w wide, as tall as the surface it paints, in the skin accent.</summary>
    public static void Paint(Graphics g, OverlayMusicView view, int w, int scale) =>
        Draw(g, w, (int)g.VisibleClipBounds.Height, view, OverlayLayeredSurface.CurrentAccent(), scale);

    public static void Draw(Graphics g, int w, int h, OverlayMusicView view, Color accent, int scale)
    {
        // Fonts must exist before any DrawString below, and they are sized for this clamped scale.
        scale = Math.Clamp(scale, 70, 150);
        EnsureFonts(scale);
        var s = scale / 100f;
        float R(float px) => px * s;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;

        // Inset by half a pixel and shrunk by 1.5 so the 1px stroke falls inside the bitmap and is
        // not cut off at the right and bottom edges.
        using (var b = Round(0.5f, 0.5f, w - 1.5f, h - 1.5f, R(14)))
        {
            using var fill = new SolidBrush(Color.FromArgb(237, 16, 18, 20));
            g.FillPath(fill, b);

            // Edit mode swaps the faint white outline for a dashed accent border. It also adds the
            // control band and the resize grip.
            if (view.Edit)
            {
                using var edit = new Pen(Color.FromArgb(200, accent.R, accent.G, accent.B), 1.4f) { DashPattern = [4, 3] };
                g.DrawPath(edit, b);
            }
            else
            {
                using var stroke = new Pen(Color.FromArgb(36, 255, 255, 255), 1);
                g.DrawPath(stroke, b);
            }
        }

        DrawInfo(g, w, view, accent, s);
        if (view.Edit)
        {
            DrawControls(g, w, view, accent, s);
            OverlayChipResize.DrawGrip(g, w, h, accent);
        }
    }

    private static void DrawInfo(Graphics g, int w, OverlayMusicView view, Color accent, float s)
    {
        var track = view.Track;
        var pad = 9 * s;
        var content = InfoH * s - (pad * 2);
        // A square as tall as the info band minus padding. At s = 1 that is 60 − 18 = 42px.
        var cover = new RectangleF(pad, pad, content, content);
        using (var clip = Round(cover.X, cover.Y, cover.Width, cover.Height, 8 * s))
        {
            if (track?.Cover is { } art)
            {
                // The brush transform stretches the whole image into the square whatever its pixel
                // size. A 300px cover is scaled by 42/300 = 0.14 at s = 1.
                using var tb = new TextureBrush(art, WrapMode.Clamp);
                tb.TranslateTransform(cover.X, cover.Y);
                tb.ScaleTransform(cover.Width / art.Width, cover.Height / art.Height);
                g.FillPath(tb, clip);
            }
            else
            {
                // With no cover, a tinted tile with an accent glyph stands in.
                using var tile = new SolidBrush(Color.FromArgb(46, accent.R, accent.G, accent.B));
                using var note = new SolidBrush(accent);
                g.FillPath(tile, clip);
                g.DrawString("\uE8D6", _glyph!, note, cover, Centered);
            }
        }

        var textX = cover.Right + 10 * s;
        var right = w - 12 * s;
        var textW = Math.Max(10, right - textX);
        using var titleBrush = new SolidBrush(Color.FromArgb(255, 230, 232, 230));
        using var muted = new SolidBrush(Color.FromArgb(255, 154, 160, 155));

        var titleY = pad - (1 * s);
        var titleH = 18 * s;
        if (track is null)
        {
            // With no track, only the placeholder text is drawn, pushed 8s lower so it sits near
            // the middle. No timeline is painted.
            g.DrawString(view.NoneText, _title!, muted, new RectangleF(textX, titleY + (8 * s), textW, titleH), OneLine);
            return;
        }

        // When paused, 14s is taken off the title width to make room for the two pause bars drawn
        // at right − 8s.
        var playIcon = track.Playing ? 0 : 14 * s;
        g.DrawString(track.Title, _title!, titleBrush, new RectangleF(textX, titleY, textW - playIcon, titleH), OneLine);
        if (!track.Playing)
        {
            var pauseX = right - (8 * s);
            var pauseY = titleY + (4 * s);
            using var pause = new SolidBrush(Color.FromArgb(200, 154, 160, 155));
            g.FillRectangle(pause, pauseX, pauseY, 2.6f * s, 10 * s);
            g.FillRectangle(pause, pauseX + (5 * s), pauseY, 2.6f * s, 10 * s);
        }

        // While the user is dragging, the seek fraction times the duration replaces the live
        // position. A fraction of 0.25 on a 4:00 track shows 1:00.
        var position = view.Seek is { } sought
            ? TimeSpan.FromMilliseconds(track.Duration.TotalMilliseconds * sought)
            : track.LivePosition();
        // Durations of one second or less count as unknown. Then the time text, the progress fill
        // and the seek thumb are all left out, and the artist gets the full width.
        var knownDuration = track.Duration > TimeSpan.FromSeconds(1);
        var timing = knownDuration ? Clock(position) + " / " + Clock(track.Duration) : "";
        // The measured width plus 4s of spacing is taken off the artist rectangle so the two
        // strings do not overlap.
        var timingW = knownDuration ? g.MeasureString(timing, _artist!).Width + (4 * s) : 0;
        var artistY = titleY + titleH;
        g.DrawString(track.Artist, _artist!, muted, new RectangleF(textX, artistY, textW - timingW, 16 * s), OneLine);
        if (knownDuration)
            g.DrawString(timing, _artist!, muted, new RectangleF(right - timingW, artistY, timingW, 16 * s), RightLine);

        var timeline = Timeline(w, s);
        var y = timeline.Y;
        var thickness = timeline.Height;
        using (var bg = Round(textX, y, textW, thickness, thickness / 2))
        {
            using var bgb = new SolidBrush(Color.FromArgb(40, 255, 255, 255));
            g.FillPath(bgb, bg);
        }

        if (knownDuration)
        {
            var progress = (float)Math.Clamp(position.TotalMilliseconds / track.Duration.TotalMilliseconds, 0, 1);
            // The fill is never narrower than the line is thick, so at zero progress a round dot
            // still shows.
            var fillW = Math.Max(thickness, textW * progress);
            using var fg = Round(textX, y, fillW, thickness, thickness / 2);
            using var accentFill = new SolidBrush(track.Playing
                ? accent
                : Color.FromArgb(160, accent.R, accent.G, accent.B));
            g.FillPath(accentFill, fg);

            if (view.Edit && track.CanSeek)
            {
                // The thumb grows from 4.5 to 6 (times s) while it is hovered or being dragged.
                var tr = view.Hot == "seek" || view.Seek.HasValue ? 6 : 4.5f;
                tr *= s;
                var cx = textX + (textW * progress);
                var cy = y + (thickness / 2);
                using var thumb = new SolidBrush(Color.FromArgb(255, 240, 242, 240));
                g.FillEllipse(thumb, cx - tr, cy - tr, tr * 2, tr * 2);
            }
        }
    }

    private static void DrawControls(Graphics g, int w, OverlayMusicView view, Color accent, float s)
    {
        var playing = view.Track?.Playing ?? false;
        using var divider = new Pen(Color.FromArgb(26, 255, 255, 255), 1);
        // The divider sits exactly on the border between the info band and the control band.
        g.DrawLine(divider, 10 * s, InfoH * s, w - (10 * s), InfoH * s);

        DrawButton(g, Button("prev", s), "\uE892", view.Hot == "prev", false, accent, s);
        DrawButton(g, Button("play", s), playing ? "\uE769" : "\uE768", view.Hot == "play", true, accent, s);
        DrawButton(g, Button("next", s), "\uE893", view.Hot == "next", false, accent, s);

        var slider = Slider(w, s);
        // A volume at or below 0.001 shows the muted icon. A null volume shows the icon dimmed
        // and, further down, only the empty rail.
        var muted = view.Volume is <= 0.001f;
        var volume = view.Volume ?? 0.5f;
        // A box 24s to the left of the rail, sized so the icon is centered on the rail vertically.
        var speakerBox = new RectangleF(slider.X - (24 * s), slider.Y - (9 * s), 18 * s, 18 * s + slider.Height);
        using (var icon = new SolidBrush(view.Volume is null ? Color.FromArgb(120, 154, 160, 155) : Color.FromArgb(255, 200, 204, 200)))
            g.DrawString(muted ? "\uE74F" : "\uE767", _button!, icon, speakerBox, Centered);

        using var track = Round(slider.X, slider.Y, slider.Width, slider.Height, slider.Height / 2);
        using var rail = new SolidBrush(Color.FromArgb(40, 255, 255, 255));
        g.FillPath(rail, track);
        if (view.Volume is null) return;

        var fillW = Math.Max(slider.Height, slider.Width * volume);
        using var fg = Round(slider.X, slider.Y, fillW, slider.Height, slider.Height / 2);
        using var fill = new SolidBrush(accent);
        g.FillPath(fill, fg);

        // The thumb radius is 6s, growing to 7s while the slider is hovered.
        var tr = (view.Hot == "vol" ? 7f : 6f) * s;
        var cxV = slider.X + (slider.Width * volume);
        var cyV = slider.Y + (slider.Height / 2);
        using var vt = new SolidBrush(Color.FromArgb(255, 240, 242, 240));
        g.FillEllipse(vt, cxV - tr, cyV - tr, tr * 2, tr * 2);
    }

    private static void DrawButton(Graphics g, RectangleF box, string glyph, bool hot, bool primary, Color accent, float s)
    {
        using var path = Round(box.X, box.Y, box.Width, box.Height, s * 8);
        // The primary (play) button is filled with the accent and drawn with dark ink. The others
        // use a faint white that is stronger when hot.
        using (var fill = new SolidBrush(primary
            ? Color.FromArgb(hot ? 255 : 225, accent.R, accent.G, accent.B)
            : Color.FromArgb(hot ? 46 : 22, 255, 255, 255)))
            g.FillPath(fill, path);
        using var ink = new SolidBrush(primary ? Color.FromArgb(255, 8, 14, 6) : Color.FromArgb(255, 230, 232, 230));
        g.DrawString(glyph, _button!, ink, box, Centered);
    }

    /// <summary>Button hit-testing and drawing intentionally share this geometry so they cannot diverge.</summary>
    private static RectangleF Button(string id, float s)
    {
        var size = 32 * s;
        var y = 66 * s;
        // At s = 1 the 32px buttons start at x 9, 47 and 85 and cover y 66–98. Any id other than
        // play or next falls back to the first slot.
        var left = (9 + id switch { "play" => 38, "next" => 76, _ => 0 }) * s;
        return new RectangleF(left, y, size, size);
    }

    private static RectangleF Slider(int w, float s)
    {
        // The left edge is fixed at 157s, just past the speaker icon box. Only the right edge
        // follows the chip width.
        var left = 157 * s;
        var right = w - (16 * s);
        var h = Math.Max(3, 4 * s);
        // The rail is centered on y 82s, which is the middle of the button row (66 + 16).
        var y = (82 * s) - (h / 2);
        return new RectangleF(left, y, Math.Max(10, right - left), h);
    }

    /// <summary>
    /// Hours show only from one hour up. 3725 s gives "1:02:05" and 185 s gives "3:05".
    /// </summary>
    private static string Clock(TimeSpan span) => (int)span.TotalHours >= 1
        ? ((int)span.TotalHours) + ":" + span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00")
        : ((int)span.TotalMinutes) + ":" + span.Seconds.ToString("00");

    /// <summary>Radius is clamped at half the short side so tiny controls still take the exact same geometric route.</summary>
    private static GraphicsPath Round(float x, float y, float w, float h, float r)
    {
        var p = new GraphicsPath();
        // The radius is at most half the short side, so opposite arcs meet but never cross. The
        // 0.5 floor keeps AddArc from getting a zero-sized box.
        r = Math.Max(0.5f, Math.Min(r, Math.Min(w, h) / 2));
        var d = r * 2;
        // Four quarter arcs, clockwise from the top-left corner. CloseFigure adds the straight
        // edges between them.
        p.AddArc(x, y, d, d, 180, 90);
        p.AddArc(x + w - d, y, d, d, 270, 90);
        p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        p.AddArc(x, y + h - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    private static void EnsureFonts(int scale)
    {
        // Sizes are pixel heights scaled from the 100% design, never below 6.
        float Pt(float n) => Math.Max(6, (n * scale) / 100);

        lock (FontLock)
        {
            // Fonts are rebuilt only on the first call or when the scale changes. Repeated draws
            // at one scale reuse them.
            if (_title is not null && _fontScale == scale) return;
            _title?.Dispose();
            _artist?.Dispose();
            _glyph?.Dispose();
            _button?.Dispose();
            _fontScale = scale;
            var assets = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
            // Each font file is loaded once and kept for the life of the process. Only the Font
            // objects are recreated per scale.
            _regular ??= Load(Path.Combine(assets, "Inter-Regular.ttf"));
            _semi ??= Load(Path.Combine(assets, "Inter-SemiBold.ttf"));
            // If a file was missing or failed to load, the collection is empty. The regular face
            // then falls back to the generic sans serif, and the semibold face falls back to the
            // regular one.
            var family = _regular.Families.Length > 0 ? _regular.Families[0] : FontFamily.GenericSansSerif;
            var semi = _semi.Families.Length > 0 ? _semi.Families[0] : family;
            // The semibold family is used in its Regular style when it has one. Otherwise Bold is
            // used so the Font constructor gets a style the family supports.
            var semiStyle = semi.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold;
            _title = new Font(semi, Pt(13.5f), semiStyle, GraphicsUnit.Pixel);
            _artist = new Font(family, Pt(11.5f), FontStyle.Regular, GraphicsUnit.Pixel);
            _glyph = new Font("Segoe Fluent Icons", Pt(18), FontStyle.Regular, GraphicsUnit.Pixel);
            _button = new Font("Segoe Fluent Icons", Pt(13), FontStyle.Regular, GraphicsUnit.Pixel);
        }
    }

    private static PrivateFontCollection Load(string path)
    {
        var c = new PrivateFontCollection();
        // Any load failure is swallowed, so the caller always gets a collection, possibly an empty
        // one.
        try { if (File.Exists(path)) c.AddFontFile(path); } catch { }
        return c;
    }
}
