using System.Drawing;
using System.Drawing.Drawing2D;

namespace lanneren.Services;

/// <summary>
/// The input overlay's key caps: the full keyboard in key units, the preset sets, the placement of
/// a picked set, and the drawing of the keys box, the mouse and the gamepad through System.Drawing.
/// Sizes are in pixels at <c>scale</c> percent.
/// </summary>
internal static class OverlayInputChip
{
    /// <summary>One key: id, label, virtual-key code, and its place and size in key units.</summary>
    internal sealed record Cap(string Id, string Label, int Vk, float Col, float Row, float Span = 1, float Tall = 1);

    private const int UnitPx = 30, GapPx = 3, PadPx = 6, MouseW = 58, MouseH = 86, CpsH = 16;
    private const int PadW = 220, PadH = 140;

    public static readonly IReadOnlyList<Cap> Keyboard100 = BuildKeyboard();

    private static List<Cap> BuildKeyboard()
    {
        var l = new List<Cap>
        {
            new("esc", "Esc", 0x1B, 0, 0),
            new("prtsc", "PrtSc", 0x2C, 15.25f, 0), new("scroll", "ScrLk", 0x91, 16.25f, 0), new("pause", "Pause", 0x13, 17.25f, 0),
            new("tilde", "~", 0xC0, 0, 1.25f),
            new("minus", "-", 0xBD, 11, 1.25f), new("equals", "=", 0xBB, 12, 1.25f), new("back", "Back", 0x08, 13, 1.25f, 2),
            new("tab", "Tab", 0x09, 0, 2.25f, 1.5f),
            new("lbracket", "[", 0xDB, 11.5f, 2.25f), new("rbracket", "]", 0xDD, 12.5f, 2.25f), new("backslash", "\\", 0xDC, 13.5f, 2.25f, 1.5f),
            new("caps", "Caps", 0x14, 0, 3.25f, 1.75f),
            new("semicolon", ";", 0xBA, 10.75f, 3.25f), new("quote", "'", 0xDE, 11.75f, 3.25f), new("enter", "Enter", 0x0D, 12.75f, 3.25f, 2.25f),
            new("shift", "Shift", 0xA0, 0, 4.25f, 2.25f),
            new("comma", ",", 0xBC, 9.25f, 4.25f), new("period", ".", 0xBE, 10.25f, 4.25f), new("slash", "/", 0xBF, 11.25f, 4.25f),
            new("rshift", "Shift", 0xA1, 12.25f, 4.25f, 2.75f),
            new("ctrl", "Ctrl", 0xA2, 0, 5.25f, 1.25f), new("win", "Win", 0x5B, 1.25f, 5.25f, 1.25f), new("alt", "Alt", 0xA4, 2.5f, 5.25f, 1.25f),
            new("space", "Space", 0x20, 3.75f, 5.25f, 6.25f),
            new("ralt", "Alt", 0xA5, 10, 5.25f, 1.25f), new("rwin", "Win", 0x5C, 11.25f, 5.25f, 1.25f), new("menu", "Menu", 0x5D, 12.5f, 5.25f, 1.25f),
            new("rctrl", "Ctrl", 0xA3, 13.75f, 5.25f, 1.25f),
            new("ins", "Ins", 0x2D, 15.25f, 1.25f), new("home", "Home", 0x24, 16.25f, 1.25f), new("pgup", "PgUp", 0x21, 17.25f, 1.25f),
            new("del", "Del", 0x2E, 15.25f, 2.25f), new("end", "End", 0x23, 16.25f, 2.25f), new("pgdn", "PgDn", 0x22, 17.25f, 2.25f),
            new("up", "↑", 0x26, 16.25f, 4.25f),
            new("left", "←", 0x25, 15.25f, 5.25f), new("down", "↓", 0x28, 16.25f, 5.25f), new("right", "→", 0x27, 17.25f, 5.25f),
            new("numlock", "Num", 0x90, 18.5f, 1.25f), new("numdiv", "/", 0x6F, 19.5f, 1.25f), new("nummul", "*", 0x6A, 20.5f, 1.25f), new("numsub", "-", 0x6D, 21.5f, 1.25f),
            new("num7", "7", 0x67, 18.5f, 2.25f), new("num8", "8", 0x68, 19.5f, 2.25f), new("num9", "9", 0x69, 20.5f, 2.25f), new("numadd", "+", 0x6B, 21.5f, 2.25f, 1, 2),
            new("num4", "4", 0x64, 18.5f, 3.25f), new("num5", "5", 0x65, 19.5f, 3.25f), new("num6", "6", 0x66, 20.5f, 3.25f),
            new("num1", "1", 0x61, 18.5f, 4.25f), new("num2", "2", 0x62, 19.5f, 4.25f), new("num3", "3", 0x63, 20.5f, 4.25f), new("numenter", "Ent", 0x0D, 21.5f, 4.25f, 1, 2),
            new("num0", "0", 0x60, 18.5f, 5.25f, 2), new("numdot", ".", 0x6E, 20.5f, 5.25f),
        };
        // F1-F12 in three groups of four; the digit row, the letter rows.
        for (int i = 0; i < 12; i++) l.Add(new("f" + (i + 1), "F" + (i + 1), 0x70 + i, 2 + i + i / 4 * 0.5f, 0));
        for (int i = 0; i < 10; i++) { int d = (i + 1) % 10; l.Add(new(d.ToString(), d.ToString(), 0x30 + d, 1 + i, 1.25f)); }
        Row(l, "qwertyuiop", 1.5f, 2.25f);
        Row(l, "asdfghjkl", 1.75f, 3.25f);
        Row(l, "zxcvbnm", 2.25f, 4.25f);
        return l;
    }

    private static void Row(List<Cap> l, string keys, float col, float row)
    {
        for (int i = 0; i < keys.Length; i++)
            l.Add(new(keys[i].ToString(), char.ToUpperInvariant(keys[i]).ToString(), char.ToUpperInvariant(keys[i]), col + i, row));
    }

    private static readonly string[] WasdIds = { "w", "a", "s", "d", "shift", "ctrl", "space" };
    private static readonly string[] FpsIds =
    {
        "esc", "tilde", "1", "2", "3", "4", "5", "tab", "q", "w", "e", "r", "t", "caps", "a", "s", "d", "f", "g",
        "shift", "z", "x", "c", "v", "ctrl", "alt", "space",
    };

    /// <summary>Key ids of a preset: 1 WASD, 2 FPS, 3 the main block (60%), 4 the user's own set.</summary>
    public static HashSet<string> PresetIds(int keys) => keys switch
    {
        1 => new HashSet<string>(WasdIds, StringComparer.Ordinal),
        2 => new HashSet<string>(FpsIds, StringComparer.Ordinal),
        3 => new HashSet<string>(Keyboard100.Where(c => c.Col < 15 && c.Row >= 1).Select(c => c.Id), StringComparer.Ordinal),
        4 => new HashSet<string>(OverlayInputPrefs.CustomKeySet, StringComparer.Ordinal),
        _ => new HashSet<string>(StringComparer.Ordinal),
    };

    /// <summary>
    /// Places picked caps: each moves by its shift (key units), then the set is moved so its top-left
    /// cap sits at 0,0. Caps keep their keyboard order.
    /// </summary>
    public static List<Cap> Arrange(IEnumerable<Cap> picked, IReadOnlyDictionary<string, (float dx, float dy)>? shift)
    {
        var moved = picked.Select(c => shift != null && shift.TryGetValue(c.Id, out var s)
            ? c with { Col = c.Col + s.dx, Row = c.Row + s.dy } : c).ToList();
        if (moved.Count == 0) return moved;
        float minCol = moved.Min(c => c.Col), minRow = moved.Min(c => c.Row);
        return moved.Select(c => c with { Col = c.Col - minCol, Row = c.Row - minRow }).ToList();
    }

    private static List<Cap> Layout(int keys, IReadOnlySet<string>? custom)
    {
        var ids = keys == 4 && custom != null ? new HashSet<string>(custom, StringComparer.Ordinal) : PresetIds(keys);
        var picked = Keyboard100.Where(c => ids.Contains(c.Id));
        var shifts = keys == 4 ? OverlayInputPrefs.CustomShifts.ToDictionary(kv => kv.Key, kv => (kv.Value.X, kv.Value.Y)) : null;
        return Arrange(picked, shifts);
    }

    private static int Px(float units, int scale) => (int)Math.Round(units * (UnitPx + GapPx) * scale / 100f);

    private static Size KeysSize(List<Cap> caps, int scale)
    {
        if (caps.Count == 0) return Size.Empty;
        float w = caps.Max(c => c.Col + c.Span), h = caps.Max(c => c.Row + c.Tall);
        return new Size(Px(w, scale) - GapPx * scale / 100, Px(h, scale) - GapPx * scale / 100);
    }

    private static Size MouseSize(bool showCps, int scale)
        => new(MouseW * scale / 100, (MouseH + (showCps ? CpsH : 0)) * scale / 100);

    /// <summary>The box size for a part: keys, mouse, or both side by side, with the box padding.</summary>
    public static Size Measure(OverlayInputPart part, int keys, bool showCps, int scale, IReadOnlySet<string>? custom = null)
    {
        int pad = PadPx * scale / 100;
        var k = part == OverlayInputPart.Mouse ? Size.Empty : KeysSize(Layout(keys, custom), scale);
        var m = part == OverlayInputPart.Keyboard ? Size.Empty : MouseSize(showCps, scale);
        int gap = k.Width > 0 && m.Width > 0 ? pad : 0;
        return new Size(Math.Max(1, k.Width + gap + m.Width + 2 * pad), Math.Max(1, Math.Max(k.Height, m.Height) + 2 * pad));
    }

    /// <summary>The virtual keys the listener has to follow for a preset, mouse buttons included.</summary>
    public static IEnumerable<int> WatchedFor(int keys, IReadOnlySet<string>? custom)
    {
        var vks = Layout(keys, custom).Select(c => c.Vk).ToList();
        vks.AddRange(new[] { OverlayInputListener.VkLButton, OverlayInputListener.VkRButton, OverlayInputListener.VkMButton });
        return vks.Distinct();
    }

    /// <summary>A string that changes whenever the drawn keys box would.</summary>
    public static string Stamp(OverlayInputView v, int scale)
    {
        var down = Layout(v.Keys, v.Custom).Where(c => v.IsDown(c.Vk)).Select(c => c.Id);
        return string.Join(",", down) + "|" + v.Part + v.Keys + v.Style + v.Plate + v.ShowCps + v.Edit + v.Cps + v.WheelUp + v.WheelDown
            + v.KeyFill + v.KeyFillOpacity + scale + (v.IsDown(1) ? "L" : "") + (v.IsDown(2) ? "R" : "") + (v.IsDown(4) ? "M" : "");
    }

    // Fill, edge and text colours per style: 0 3D, 1 neon, 2 flat, 3 light.
    private static (Color Fill, Color Edge, Color Text) Palette(int style, bool down, Color accent, bool keyFill, int fillOpacity)
    {
        int a = Math.Clamp(fillOpacity, 0, 100) * 255 / 100;
        if (down) return (keyFill ? Color.FromArgb(a, accent) : Color.FromArgb(40, accent), accent, style == 3 ? Color.Black : Color.White);
        return style switch
        {
            1 => (Color.FromArgb(a * 60 / 255, 10, 10, 20), Color.FromArgb(200, accent), Color.FromArgb(220, accent)),
            2 => (Color.FromArgb(a * 150 / 255, 40, 40, 48), Color.FromArgb(0, 0, 0, 0), Color.FromArgb(230, 235, 235, 240)),
            3 => (Color.FromArgb(a * 220 / 255, 235, 235, 240), Color.FromArgb(160, 120, 120, 130), Color.FromArgb(240, 20, 20, 28)),
            _ => (Color.FromArgb(a * 200 / 255, 30, 30, 36), Color.FromArgb(200, 70, 70, 80), Color.FromArgb(235, 240, 240, 245)),
        };
    }

    private static GraphicsPath Round(RectangleF r, float radius)
    {
        var p = new GraphicsPath();
        float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
        if (d <= 0) { p.AddRectangle(r); return p; }
        p.AddArc(r.X, r.Y, d, d, 180, 90);
        p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    private static void Key(Graphics g, RectangleF r, string label, bool down, int style, Color accent, bool keyFill, int fillOpacity, int scale)
    {
        var (fill, edge, text) = Palette(style, down, accent, keyFill, fillOpacity);
        using var path = Round(r, 5 * scale / 100f);
        using (var b = new SolidBrush(fill)) g.FillPath(b, path);
        if (edge.A > 0) using (var p = new Pen(edge, Math.Max(1, scale / 100f))) g.DrawPath(p, path);
        float size = (label.Length > 1 ? 8.5f : 11f) * scale / 100f;
        using var font = new Font("Segoe UI Semibold", Math.Max(4, size), FontStyle.Regular, GraphicsUnit.Pixel);
        using var tb = new SolidBrush(text);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(label, font, tb, r, sf);
    }

    /// <summary>Draws the keys box (keys, mouse or both) into a w x h area.</summary>
    /// <summary>The HUD's call: the keys/mouse chip in its pane's chip style.</summary>
    public static void Paint(Graphics g, OverlayInputView v, int w, int h, int scale, OverlayChipStyle style) =>
        Draw(g, w, h, v, style.Accent, scale);

    public static void Draw(Graphics g, int w, int h, OverlayInputView v, Color accent, int scale)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        int pad = PadPx * scale / 100;
        if (v.Plate || v.Edit)
            using (var plate = Round(new RectangleF(0.5f, 0.5f, w - 1, h - 1), 8 * scale / 100f))
            using (var b = new SolidBrush(Color.FromArgb(v.Edit ? 150 : 110, 12, 12, 16)))
            {
                g.FillPath(b, plate);
                if (v.Edit) using (var p = new Pen(Color.FromArgb(200, accent), 1) { DashStyle = DashStyle.Dash }) g.DrawPath(p, plate);
            }
        float x0 = pad;
        if (v.Part != OverlayInputPart.Mouse)
        {
            var caps = Layout(v.Keys, v.Custom);
            foreach (var c in caps)
            {
                var r = new RectangleF(pad + Px(c.Col, scale), pad + Px(c.Row, scale),
                    Px(c.Span, scale) - GapPx * scale / 100f, Px(c.Tall, scale) - GapPx * scale / 100f);
                Key(g, r, c.Label, v.IsDown(c.Vk), v.Style, accent, v.KeyFill, v.KeyFillOpacity, scale);
            }
            var ks = KeysSize(caps, scale);
            x0 = pad + ks.Width + (ks.Width > 0 ? pad : 0);
        }
        if (v.Part != OverlayInputPart.Keyboard) DrawMouse(g, x0, pad, v, accent, scale);
    }

    private static void DrawMouse(Graphics g, float x, float y, OverlayInputView v, Color accent, int scale)
    {
        float mw = MouseW * scale / 100f, mh = MouseH * scale / 100f, half = mw / 2, top = mh * 0.42f;
        var body = new RectangleF(x, y, mw, mh);
        using (var path = Round(body, mw / 2.2f))
        using (var b = new SolidBrush(Palette(v.Style, false, accent, v.KeyFill, v.KeyFillOpacity).Fill))
        using (var p = new Pen(Color.FromArgb(200, 90, 90, 100), Math.Max(1, scale / 100f)))
        {
            g.FillPath(b, path);
            void Button(RectangleF r, bool down)
            {
                if (!down) return;
                var clip = g.Clip;
                g.SetClip(path);
                using var lit = new SolidBrush(Color.FromArgb(v.KeyFill ? Math.Clamp(v.KeyFillOpacity, 0, 100) * 255 / 100 : 60, accent));
                g.FillRectangle(lit, r);
                g.Clip = clip;
            }
            Button(new RectangleF(x, y, half, top), v.IsDown(OverlayInputListener.VkLButton));
            Button(new RectangleF(x + half, y, half, top), v.IsDown(OverlayInputListener.VkRButton));
            g.DrawPath(p, path);
            g.DrawLine(p, x, y + top, x + mw, y + top);
            g.DrawLine(p, x + half, y, x + half, y + top);
        }
        // The wheel lights while it or the middle button is in use.
        var wheel = new RectangleF(x + half - 4 * scale / 100f, y + top * 0.25f, 8 * scale / 100f, top * 0.5f);
        bool lit2 = v.IsDown(OverlayInputListener.VkMButton) || v.WheelUp || v.WheelDown;
        using (var wb = new SolidBrush(lit2 ? accent : Color.FromArgb(200, 60, 60, 70))) g.FillRectangle(wb, wheel);
        if (v.ShowCps)
        {
            using var font = new Font("Segoe UI Semibold", Math.Max(4, 10f * scale / 100), FontStyle.Regular, GraphicsUnit.Pixel);
            using var tb = new SolidBrush(Palette(v.Style, false, accent, true, 100).Text);
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(v.Cps + " CPS", font, tb, new RectangleF(x, y + mh, mw, CpsH * scale / 100f), sf);
        }
    }

    /// <summary>The gamepad box size.</summary>
    public static Size MeasurePad(int scale) => new(PadW * scale / 100, PadH * scale / 100);

    /// <summary>A string that changes whenever the drawn gamepad would.</summary>
    public static string StampPad(OverlayPadView v, int scale)
    {
        var s = v.State;
        return string.Join(":", s.Connected, s.Slot, s.Buttons, s.LeftTrigger / 16, s.RightTrigger / 16, s.LeftX / 2048, s.LeftY / 2048,
            s.RightX / 2048, s.RightY / 2048, v.Style, v.Plate, v.Edit, v.KeyFill, v.KeyFillOpacity, v.NoPadText, v.SlotText, scale);
    }

    public static void DrawPad(Graphics g, int w, int h, OverlayPadView v, Color accent, int scale) => DrawPad(g, w, h, accent, v, scale);

    /// <summary>Draws the gamepad: sticks, triggers, bumpers, d-pad and face buttons, or the no-pad text.</summary>
    public static void DrawPad(Graphics g, int w, int h, Color accent, OverlayPadView v, int scale)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float k = scale / 100f;
        if (v.Plate || v.Edit)
            using (var plate = Round(new RectangleF(0.5f, 0.5f, w - 1, h - 1), 8 * k))
            using (var b = new SolidBrush(Color.FromArgb(v.Edit ? 150 : 110, 12, 12, 16)))
                g.FillPath(b, plate);
        var s = v.State;
        if (!s.Connected)
        {
            using var font = new Font("Segoe UI Semibold", Math.Max(4, 11 * k), FontStyle.Regular, GraphicsUnit.Pixel);
            using var tb = new SolidBrush(Palette(v.Style, false, accent, true, 100).Text);
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(v.NoPadText + "\n" + v.SlotText, font, tb, new RectangleF(0, 0, w, h), sf);
            return;
        }
        void Btn(float cx, float cy, float r, bool down, string label)
            => Key(g, new RectangleF((cx - r) * k, (cy - r) * k, 2 * r * k, 2 * r * k), label, down, v.Style, accent, v.KeyFill, v.KeyFillOpacity, scale);
        void Bar(float x, float y, float bw, float bh, byte value, string label)
        {
            Key(g, new RectangleF(x * k, y * k, bw * k, bh * k), label, value > 30, v.Style, accent, v.KeyFill, v.KeyFillOpacity, scale);
        }
        void Stick(float cx, float cy, short sx, short sy, bool down)
        {
            using (var ring = new Pen(Color.FromArgb(200, 90, 90, 100), Math.Max(1, k))) g.DrawEllipse(ring, (cx - 18) * k, (cy - 18) * k, 36 * k, 36 * k);
            float dx = sx / 32768f * 10, dy = -sy / 32768f * 10;
            Btn(cx + dx, cy + dy, 9, down, "");
        }
        Bar(14, 6, 40, 12, s.LeftTrigger, "LT");
        Bar(PadW - 54, 6, 40, 12, s.RightTrigger, "RT");
        Btn(34, 30, 9, s.Down(OverlayPadState.LeftShoulder), "LB");
        Btn(PadW - 34, 30, 9, s.Down(OverlayPadState.RightShoulder), "RB");
        Stick(52, 62, s.LeftX, s.LeftY, s.Down(OverlayPadState.LeftThumb));
        Stick(142, 104, s.RightX, s.RightY, s.Down(OverlayPadState.RightThumb));
        Btn(78, 96, 7, s.Down(OverlayPadState.DpadUp), "↑");
        Btn(78, 124, 7, s.Down(OverlayPadState.DpadDown), "↓");
        Btn(64, 110, 7, s.Down(OverlayPadState.DpadLeft), "←");
        Btn(92, 110, 7, s.Down(OverlayPadState.DpadRight), "→");
        Btn(96, 48, 6, s.Down(OverlayPadState.Back), "");
        Btn(124, 48, 6, s.Down(OverlayPadState.Start), "");
        Btn(172, 48, 9, s.Down(OverlayPadState.Y), "Y");
        Btn(156, 64, 9, s.Down(OverlayPadState.X), "X");
        Btn(188, 64, 9, s.Down(OverlayPadState.B), "B");
        Btn(172, 80, 9, s.Down(OverlayPadState.A), "A");
    }
}
