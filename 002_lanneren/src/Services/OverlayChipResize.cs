namespace lanneren.Services;

// Resize bookkeeping for a detached overlay chip, beside OverlayChipDrag. One scale
// drives both axes, so the chip keeps its proportions. The width baseline is the
// measured width at the starting scale, and every Track re-derives from the frozen
// start, so nothing compounds.
internal sealed class OverlayChipResize
{
    public const int Cursor = 32642; // IDC_SIZENWSE, Win32's diagonal double-arrow

    public bool Active { get; private set; }
    public int PinX { get; private set; }
    public int PinY { get; private set; }
    private int _startX, _startScale, _baseW;

    // Bottom-right grip band.
    public static bool Hit(int w, int h, int x, int y)
    {
        // Chips smaller than 28 px on either side get no grip.
        if (w < 28 || h < 28 || x < 0 || y < 0) return false;
        var grip = Grip(w, h);
        return x >= w - grip && y >= h - grip;
    }

    /// <summary>
    /// A fifth of the shorter side, kept between 16 and 32: a 100x60 chip gives 12, raised to 16.
    /// </summary>
    public static int Grip(int w, int h) => Math.Clamp(Math.Min(w, h) / 5, 16, 32);

    public void Begin(int screenX, int scale, int widthNow, int pinX, int pinY)
    {
        Active = true;
        _startX = screenX;
        _startScale = Math.Clamp(scale, 70, 150);
        // Width at 100%: 180 px at scale 120 gives 150.
        _baseW = Math.Max(1, (int)Math.Round(widthNow * 100d / _startScale));
        PinX = pinX;
        PinY = pinY;
    }

    public int Track(int screenX)
    {
        // Rebuilt from the frozen baseline on every call: 150 * 120 / 100 = 180.
        var startW = Math.Max(1, _baseW * _startScale / 100);
        // Only horizontal movement counts, and the width never goes below 48 px.
        var w = Math.Max(48, startW + (screenX - _startX));
        // Dragging +45 px gives 225 * 100 / 150 = 150; the result stays within 70–150, like
        // Begin's start scale.
        return Math.Clamp((int)Math.Round(w * 100d / _baseW), 70, 150);
    }

    public void End() => Active = false;

    public static void DrawGrip(System.Drawing.Graphics g, int w, int h, System.Drawing.Color accent)
    {
        var len = Grip(w, h);
        // Inset 6 px from the right and bottom edges.
        var r = w - 6f;
        var b = h - 6f;
        using var pen = new System.Drawing.Pen(
            System.Drawing.Color.FromArgb(230, accent.R, accent.G, accent.B), 1.7f)
        { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        // Two strokes form the corner along the bottom and right edges; the third is a shorter
        // diagonal inside it.
        g.DrawLine(pen, r - len * 0.62f, b, r, b);
        g.DrawLine(pen, r, b - len * 0.62f, r, b);
        g.DrawLine(pen, r - len * 0.34f, b, r, b - len * 0.34f);
    }
}
