using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace lanneren.Services;

// One row of the friends chip - a tracked player, with whether they're in a match
// and the game they're playing.
internal readonly record struct OverlayFriendRow(string Nick, bool InGame, string Game);

// What the chip paints.
internal readonly record struct OverlayFriendsView(
    IReadOnlyList<OverlayFriendRow> Rows,
    int More,            // friends beyond the row cap ("+N" line); 0 hides it
    string Title,        // header line
    string Invite,       // invite line; empty = none shown
    string Empty,        // text when there are no friends to show
    bool Edit);          // layout edit mode: dashed accent border + size grip

// The friends chip bitmap. A small dark rounded card: a muted header line, the invite link on
// an accent pill, then one row per friend (coloured dot for in game / online, nick, game).
internal static class OverlayFriendsChip
{
    private const float W = 220f, HeadH = 26f, RowH = 22f, InviteH = 26f, PadB = 8f;

    private static readonly Color InGame = Color.FromArgb(255, 106, 218, 76);
    private static readonly Color Online = Color.FromArgb(255, 74, 190, 140);   // tracked friend, not detected in-game
    private static readonly Color Muted = Color.FromArgb(255, 154, 160, 155);
    private static readonly Color Ink = Color.FromArgb(255, 240, 242, 240);

    private static PrivateFontCollection? _semi;
    private static Font? _title, _nick, _game;
    private static readonly object FontLock = new();
    private static int _fontScale;

    private static readonly StringFormat Left = new(StringFormatFlags.NoWrap)
    {
        LineAlignment = StringAlignment.Center,
        Trimming = StringTrimming.EllipsisCharacter,
    };

    public static Size Measure(OverlayFriendsView v, int scale)
    {
        // Same 70-150 clamp as Draw, so the measured size matches what is painted; e.g. 200
        // becomes 1.5.
        float s = Math.Clamp(scale, 70, 150) / 100f;
        // At least one row is reserved so the empty-state text fits, plus one for the "+N" line.
        int rows = Math.Max(1, v.Rows.Count) + (v.More > 0 ? 1 : 0);
        // Unscaled example: 3 rows, no invite: 26 + 3*22 + 8 = 100, at scale 120 this is 264x120.
        float h = HeadH + rows * RowH + PadB + (v.Invite.Length > 0 ? InviteH : 0f);
        return new Size((int)Math.Ceiling(W * s), (int)Math.Ceiling(h * s));
    }

    // What can change the painted pixels.
    public static string Stamp(OverlayFriendsView v, int scale)
    {
        var sb = new System.Text.StringBuilder();
        // Edit and scale are included because they alter the border, grip and sizes, not just the
        // text.
        sb.Append(v.Title).Append('|').Append(v.Invite).Append('|').Append(v.More).Append('|').Append(v.Edit).Append('|').Append(scale);
        foreach (var r in v.Rows) sb.Append('|').Append(r.Nick).Append(':').Append(r.InGame).Append(':').Append(r.Game);
        return sb.ToString();
    }

    /// <summary>The HUD's call. The chip's opacity (alpha) is already the surface's own
    /// (ResetOpacity), so the chip is drawn opaque here in the skin accent.</summary>
    public static void Draw(Graphics g, OverlayFriendsView v, int w, int h, byte alpha, int scale) =>
        Draw(g, w, h, v, OverlayLayeredSurface.CurrentAccent(), scale);

    public static void Draw(Graphics g, int w, int h, OverlayFriendsView v, Color accent, int scale)
    {
        scale = Math.Clamp(scale, 70, 150);
        // Fonts are rebuilt only when the clamped scale changes, so a stable scale reuses them
        // across frames.
        EnsureFonts(scale);
        float s = scale / 100f;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        // The half-pixel inset keeps the 1px border on whole pixels so it isn't clipped at the
        // bitmap edge.
        using (var card = Round(0.5f, 0.5f, w - 1.5f, h - 1.5f, 14f * s))
        {
            using var fill = new SolidBrush(Color.FromArgb(237, 16, 18, 20));
            g.FillPath(fill, card);
            using var ring = v.Edit
                ? new Pen(Color.FromArgb(210, accent.R, accent.G, accent.B), 1.4f) { DashPattern = [4, 3] }
                : new Pen(Color.FromArgb(36, 255, 255, 255), 1f);
            g.DrawPath(ring, card);
        }

        float pad = 12f * s, cy = 4f * s;
        using var muted = new SolidBrush(Muted);
        using var ink = new SolidBrush(Ink);

        g.DrawString(v.Title, _title, muted, new RectangleF(pad, cy, w - pad * 2, HeadH * s - 4f * s), Left);
        // The header slot is 4px (scaled) shorter than HeadH, giving the gap Measure assumes.
        cy += HeadH * s - 4f * s;

        if (v.Invite.Length > 0)
        {
            // Pill behind the invite link.
            var pill = new RectangleF(6f * s, cy, w - 12f * s, InviteH * s - 4f * s);
            using (var path = Round(pill.X, pill.Y, pill.Width, pill.Height, 8f * s))
            using (var brush = new SolidBrush(Color.FromArgb(56, accent.R, accent.G, accent.B))) g.FillPath(brush, path);
            g.DrawString(v.Invite, _game, ink, new RectangleF(pill.X + 8f * s, pill.Y, pill.Width - 16f * s, pill.Height), Left);
            cy += InviteH * s;
        }

        if (v.Rows.Count == 0)
        {
            g.DrawString(v.Empty, _game, muted, new RectangleF(pad, cy, w - pad * 2, RowH * s), Left);
        }
        else
        {
            float dot = 7f * s;
            foreach (var r in v.Rows)
            {
                using (var dotBrush = new SolidBrush(r.InGame ? InGame : Online))
                    g.FillEllipse(dotBrush, pad, cy + (RowH * s - dot) / 2f, dot, dot);
                float x0 = pad + dot + 8f * s, rw = w - x0 - pad;
                // With a game shown, the nick takes its measured width but at most 55% of the row
                // so the game still gets room.
                float nickW = r.Game.Length > 0 ? Math.Min(g.MeasureString(r.Nick, _nick).Width + 2f, rw * 0.55f) : rw;
                g.DrawString(r.Nick, _nick, ink, new RectangleF(x0, cy, nickW, RowH * s), Left);
                if (r.Game.Length > 0)
                    g.DrawString(r.Game, _game, muted, new RectangleF(x0 + nickW + 6f * s, cy, rw - nickW - 6f * s, RowH * s), Left);
                cy += RowH * s;
            }
            // The "+N" line is painted only when rows exist, though Measure reserves space for it
            // either way.
            if (v.More > 0)
                g.DrawString("+" + v.More, _game, muted, new RectangleF(pad, cy, w - pad * 2, RowH * s), Left);
        }

        // The grip is drawn last so it sits over the card contents.
        if (v.Edit) OverlayChipResize.DrawGrip(g, w, h, accent);
    }

    private static GraphicsPath Round(float x, float y, float w, float h, float r)
    {
        var p = new GraphicsPath();
        // The radius is capped at half the shorter side so opposite arcs never overlap, and
        // floored at 0.5 so tiny rects still form a path.
        r = Math.Max(0.5f, Math.Min(r, Math.Min(w, h) / 2f));
        float d = r * 2f;
        p.AddArc(x, y, d, d, 180f, 90f);
        p.AddArc(x + w - d, y, d, d, 270f, 90f);
        p.AddArc(x + w - d, y + h - d, d, d, 0f, 90f);
        p.AddArc(x, y + h - d, d, d, 90f, 90f);
        p.CloseFigure();
        return p;
    }

    private static void EnsureFonts(int scale)
    {
        lock (FontLock)
        {
            // Called from the draw path, possibly off the UI thread; the lock keeps disposal and
            // rebuild from racing another draw.
            if (_title is not null && _fontScale == scale) return;
            _title?.Dispose();
            _nick?.Dispose();
            _game?.Dispose();
            _fontScale = scale;

            // The private collection is loaded once and kept for the process because the Font
            // objects depend on its families.
            _semi ??= LoadInterSemiBold();
            var family = _semi.Families.Length > 0 ? _semi.Families[0] : FontFamily.GenericSansSerif;
            // Prefers Regular of the loaded family, since a SemiBold file may expose only Bold.
            FontStyle style = family.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold;
            // Sizes never drop below 6px, e.g. 10.5 at scale 70 gives 7.35px.
            float Px(float n) => Math.Max(6f, n * scale / 100f);
            _title = new Font(family, Px(10.5f), style, GraphicsUnit.Pixel);
            _nick = new Font(family, Px(13f), style, GraphicsUnit.Pixel);
            _game = new Font(family, Px(11.5f), style, GraphicsUnit.Pixel);
        }
    }

    // The bundled Inter SemiBold font.
    private static PrivateFontCollection LoadInterSemiBold()
    {
        var pfc = new PrivateFontCollection();
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "Inter-SemiBold.ttf");
        try { if (File.Exists(path)) pfc.AddFontFile(path); } catch { /* GDI falls back to a system sans */ }
        return pfc;
    }
}
