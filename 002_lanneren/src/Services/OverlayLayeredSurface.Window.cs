using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using lanneren.Engine.Windows;

namespace lanneren.Services;

// The layered window itself: one borderless, topmost, per-pixel-alpha popup per overlay piece
// (HUD, keys card, crosshair, chips, pins). Frames are drawn with System.Drawing into a bitmap and
// handed to UpdateLayeredWindow. Click-through is WS_EX_TRANSPARENT. Off Windows nothing is shown:
// geometry is kept, no window is made.
internal sealed partial class OverlayLayeredSurface : IDisposable
{
    private readonly string _name;
    // The browser source module this surface feeds (OverlayBrowserPrefs.ModuleOf); null: none.
    private readonly string? _module;
    private bool _webOnly;
    private nint _hwnd;
    private Bitmap? _frame;
    private byte _opacity = 255;
    private double _glide = 1.0;
    private Action? _click;
    private bool _eating;
    private bool _pressed;

    public OverlayLayeredSurface(string name)
    {
        _name = name;
        _module = OverlayBrowserPrefs.ModuleOf(name);
    }

    public nint Hwnd => _hwnd;
    public int X { get; private set; }
    public int Y { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public int W => Width;
    public int H => Height;
    public bool IsShown { get; private set; }
    /// <summary>True while mouse clicks fall through to what is below (the start state).</summary>
    public bool PassesClicks { get; private set; } = true;
    /// <summary>The system cursor (IDC_*) shown over the surface while it takes the mouse.</summary>
    public int CursorId { get; set; } = 32512;
    /// <summary>Mouse events in screen coordinates: kind, x, y, wheel delta.</summary>
    public Action<OverlayMouse, int, int, int>? MouseInput { get; set; }
    /// <summary>A right click at a screen point (the dim layer's modules menu).</summary>
    public Action<int, int>? OnRightClick { get; set; }
    /// <summary>Wanted for the browser source only: the frames go there and the window stays hidden in game.</summary>
    public bool BrowserOnlyNow { get; set; }

    /// <summary>False while the followed game has the focus and no menu is open: the surfaces then
    /// leave the cursor to the game.</summary>
    public static bool ShowArrow { get; set; } = true;
    /// <summary>The followed game's height in px; the crosshair extras scale against 1080.</summary>
    public static int XhGameHeight { get; set; }

    /// <summary>Makes the window ahead of its first frame, so the first show does not stall.</summary>
    public void Warm() => EnsureWindow();

    /// <summary>Builds the shared fonts ahead of the first paint.</summary>
    public static void WarmChrome()
    {
        if (!OperatingSystem.IsWindows()) return;
        _ = Font(12, true);
        _ = Font(10, false);
    }

    public void Place(int x, int y, int w, int h)
    {
        bool resized = w != Width || h != Height;
        X = x; Y = y; Width = Math.Max(1, w); Height = Math.Max(1, h);
        if (resized) { _frame?.Dispose(); _frame = null; }
        if (IsShown && !resized && _hwnd != 0)
            SetWindowPos(_hwnd, 0, X, Y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        OverlayBrowserServer.Move(_name, X, Y);
    }

    public void MoveTo(int x, int y)
    {
        X = x; Y = y;
        if (_hwnd != 0) SetWindowPos(_hwnd, 0, X, Y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        OverlayBrowserServer.Move(_name, X, Y);
    }

    /// <summary>Books a move for a batched DeferWindowPos: the new spot is kept and the handle returned.</summary>
    public nint StageMove(int x, int y)
    {
        X = x; Y = y;
        OverlayBrowserServer.Move(_name, X, Y);
        return IsShown ? _hwnd : 0;
    }

    /// <summary>Shifts a shown surface by (dx, dy) for a batched move; false when there is nothing to move.</summary>
    public bool StageNudge(int dx, int dy, out nint hwnd, out int x, out int y)
    {
        hwnd = 0; x = X; y = Y;
        if (!IsShown || _hwnd == 0 || (dx == 0 && dy == 0)) return false;
        X += dx; Y += dy;
        hwnd = _hwnd; x = X; y = Y;
        OverlayBrowserServer.Move(_name, X, Y);
        return true;
    }

    public void Hide()
    {
        if (_hwnd != 0 && IsShown) ShowWindow(_hwnd, SW_HIDE);
        IsShown = false;
        OverlayBrowserServer.Hide(_name);
    }

    public void Dispose()
    {
        Hide();
        if (_hwnd != 0)
        {
            Surfaces.Remove(_hwnd);
            DestroyWindow(_hwnd);
            _hwnd = 0;
        }
        _frame?.Dispose();
        _frame = null;
        ForgetImage();
    }

    /// <summary>Click-through on or off; onClick runs on a left click while it takes clicks.</summary>
    public void SetClickThrough(bool through, Action? onClick = null)
    {
        PassesClicks = through;
        _click = through ? null : onClick;
        _eating = false;
        ApplyExStyle();
    }

    /// <summary>While it lets clicks through, a surface over one of this app's own windows takes the
    /// clicks itself, so they do not land in the app behind the overlay.</summary>
    public void EatClicksOverOurApp()
    {
        if (!OperatingSystem.IsWindows() || _hwnd == 0 || !IsShown || (!PassesClicks && !_eating)) return;
        bool over = false;
        if (GetCursorPos(out POINT p) && p.X >= X && p.X < X + Width && p.Y >= Y && p.Y < Y + Height)
        {
            nint below = WindowFromPoint(p);
            // While it takes the clicks, the point finds the surface itself: nothing changed.
            if (below == _hwnd) return;
            over = below != 0 && below != _hwnd && GetWindowThreadProcessId(below, out uint pid) != 0
                && pid == (uint)Environment.ProcessId;
        }
        if (over == _eating) return;
        _eating = over;
        PassesClicks = !over;
        ApplyExStyle();
    }

    public void ResetOpacity(byte alpha)
    {
        _opacity = alpha;
        Commit();
    }

    public void SetOpacity(byte alpha)
    {
        if (alpha == _opacity) return;
        _opacity = alpha;
        Commit();
    }

    /// <summary>The glide fade (0..1) over the surface's own opacity.</summary>
    public void FadeAlpha(double glide, byte opacity)
    {
        glide = Math.Clamp(glide, 0, 1);
        if (Math.Abs(glide - _glide) < 0.002 && opacity == _opacity) return;
        _glide = glide;
        _opacity = opacity;
        Commit();
    }

    /// <summary>True when the screen point is on the surface.</summary>
    public bool Hit(int sx, int sy) =>
        IsShown && sx >= X && sx < X + Width && sy >= Y && sy < Y + Height;

    /// <summary>Back on top of every window (after a full-screen game or the menu took the top).</summary>
    public void Float()
    {
        if (_hwnd != 0 && IsShown)
            SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>Owned by the game window: it follows the game's Z order and minimising.</summary>
    public void Own(nint owner)
    {
        EnsureWindow();
        if (_hwnd != 0) SetWindowLongPtr(_hwnd, GWLP_HWNDPARENT, owner);
    }

    /// <summary>Just below the given window in the Z order.</summary>
    public void InsertUnder(nint above)
    {
        if (_hwnd != 0 && above != 0)
            SetWindowPos(_hwnd, above, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>A desktop chip: no owner, topmost, kept out of the task switcher.</summary>
    public void KeepOnDesktop()
    {
        EnsureWindow();
        if (_hwnd == 0) return;
        SetWindowLongPtr(_hwnd, GWLP_HWNDPARENT, 0);
        SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>Draws a frame with the caller's painter; it gets the graphics and the skin accent.</summary>
    public void PaintCustom(Action<Graphics, Color> draw)
    {
        if (!OperatingSystem.IsWindows()) return;
        var bmp = NewFrame();
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            draw(g, Accent());
        }
        Show(bmp);
    }

    /// <summary>
    /// The HUD, the notice card or the crosshair. A null snapshot or strokesOnly draws the
    /// crosshair from the App settings; notice draws the notice card with body; otherwise the HUD
    /// boxes for the snapshot.
    /// </summary>
    public void Paint(OverlayHudSnapshot? snap, bool notice, string? body, bool prepaintOnly = false, bool strokesOnly = false)
    {
        if (!OperatingSystem.IsWindows()) return;
        var app = Microsoft.UI.Xaml.Application.Current as App;
        if (snap == null || strokesOnly)
        {
            PaintCustom((g, _) => DrawCrosshair(g, app, Width, Height, 1f, null));
            return;
        }
        if (notice)
        {
            PaintCustom((g, accent) => DrawNotice(g, Width, Height, body ?? "", accent));
            return;
        }
        var layout = LayoutHud(snap, app, Width, _lastAdvanced);
        _hudBoxes = layout.Boxes;
        PaintCustom((g, accent) => DrawHud(g, layout, accent));
    }

    /// <summary>The shortcuts card: one line per key, a countdown bar while secondsLeft is above zero.</summary>
    public void PaintKeyList(string[] lines, int scale, float secondsLeft)
    {
        PaintCustom((g, accent) =>
        {
            float s = scale / 100f;
            var theme = Theme();
            using var plate = new SolidBrush(OverlayHudTheme.Plate(theme));
            using var path = Round(new RectangleF(0, 0, Width - 1, Height - 1), 8 * s);
            g.FillPath(plate, path);
            using var edge = new Pen(OverlayHudTheme.Edge(theme));
            g.DrawPath(edge, path);
            using var ink = new SolidBrush(OverlayHudTheme.Ink(theme));
            var font = Font(11 * s, false);
            float y = KeyPad * s;
            foreach (var line in lines)
            {
                g.DrawString(line, font, ink, KeyPad * s, y);
                y += KeyLine * s;
            }
            if (secondsLeft > 0)
            {
                float share = Math.Clamp(secondsLeft / KeysIntroSeconds, 0f, 1f);
                using var bar = new SolidBrush(accent);
                g.FillRectangle(bar, 0, Height - 3 * s, Width * share, 3 * s);
            }
        });
    }

    /// <summary>The keys card size: the longest line by a fixed advance, one row per line.</summary>
    public static Size MeasureKeyList(string[] lines, int scale)
    {
        float s = scale / 100f;
        int longest = 0;
        foreach (var l in lines) longest = Math.Max(longest, l.Length);
        return new Size((int)Math.Ceiling((longest * 11 * Advance + KeyPad * 2) * s),
            (int)Math.Ceiling((lines.Length * KeyLine + KeyPad * 2) * s));
    }

    /// <summary>The Studio card: a plate with the crosshair drawn at scale in its middle.</summary>
    public void PaintCrosshairCard(float scale)
    {
        var app = Microsoft.UI.Xaml.Application.Current as App;
        PaintCustom((g, accent) =>
        {
            using var plate = new SolidBrush(OverlayHudTheme.Plate(Theme()));
            using var path = Round(new RectangleF(6, 6, Width - 13, Height - 13), 14);
            g.FillPath(plate, path);
            using var edge = new Pen(Color.FromArgb(120, accent), 1.5f);
            g.DrawPath(edge, path);
            DrawCrosshair(g, app, Width, Height, scale, null);
        });
    }

    /// <summary>The dim layer over the game area: black at the given alpha.</summary>
    public void PlaceTint(int x, int y, int w, int h, byte alpha)
    {
        Place(x, y, w, h);
        _tint = alpha;
        PaintTint();
    }

    /// <summary>A clear square of the given side in the middle of the dim (the crosshair Studio); 0 closes it.</summary>
    public void SetCenterHole(int side)
    {
        if (side == _hole) return;
        _hole = side;
        if (IsShown) PaintTint();
    }

    /// <summary>Drops the cached crosshair image so the next paint reads the file again.</summary>
    public void ForgetImage() => ForgetCardImage();

    /// <summary>The cache is shared with the page previews, which draw with no surface up.</summary>
    public static void ForgetCardImage()
    {
        _cardImage?.Dispose();
        _cardImage = null;
        _cardImagePath = "";
    }

    private byte _tint = 100;
    private int _hole;

    private void PaintTint() => PaintCustom((g, _) =>
    {
        using var dim = new SolidBrush(Color.FromArgb(_tint, 0, 0, 0));
        if (_hole <= 0) { g.FillRectangle(dim, 0, 0, Width, Height); return; }
        using var region = new Region(new Rectangle(0, 0, Width, Height));
        region.Exclude(new Rectangle((Width - _hole) / 2, (Height - _hole) / 2, _hole, _hole));
        g.FillRegion(dim, region);
    });

    private Bitmap NewFrame()
    {
        if (_frame == null || _frame.Width != Width || _frame.Height != Height)
        {
            _frame?.Dispose();
            _frame = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }
        using var g = Graphics.FromImage(_frame);
        g.Clear(Color.Transparent);
        return _frame;
    }

    private void Show(Bitmap bmp)
    {
        EnsureWindow();
        if (_hwnd == 0) return;
        Commit();
        // A module the browser source serves gets the frame there; one kept out of the game
        // (browser only) leaves its window hidden.
        bool webOnly = BrowserOnlyNow || OverlayBrowserPrefs.HidesInGame(_module);
        if (!IsShown || webOnly != _webOnly)
        {
            SetWindowPos(_hwnd, HWND_TOPMOST, X, Y, Width, Height, SWP_NOACTIVATE | (webOnly ? SWP_HIDEWINDOW : SWP_SHOWWINDOW));
            IsShown = true;
            _webOnly = webOnly;
        }
        if (OverlayBrowserServer.IsRunning && OverlayBrowserPrefs.Serves(_module))
        {
            using var png = new System.IO.MemoryStream();
            bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            OverlayBrowserServer.Frame(_name, _module!, X, Y, Width, Height, Alpha(), png.ToArray());
        }
    }

    private byte Alpha() => (byte)Math.Round(_opacity * _glide);

    /// <summary>Hands the current frame to the layered window at the current spot and alpha.</summary>
    private void Commit()
    {
        if (!OperatingSystem.IsWindows() || _hwnd == 0 || _frame == null) return;
        nint screen = GetDC(0);
        nint mem = CreateCompatibleDC(screen);
        nint bits = _frame.GetHbitmap(Color.FromArgb(0));
        nint old = SelectObject(mem, bits);
        try
        {
            var dst = new POINT { X = X, Y = Y };
            var size = new SIZE { Cx = _frame.Width, Cy = _frame.Height };
            var src = new POINT();
            var blend = new BLENDFUNCTION
            {
                BlendOp = 0, BlendFlags = 0, AlphaFormat = 1, // AC_SRC_OVER, AC_SRC_ALPHA
                SourceConstantAlpha = Alpha(),
            };
            UpdateLayeredWindow(_hwnd, screen, ref dst, ref size, mem, ref src, 0, ref blend, ULW_ALPHA);
            OverlayBrowserServer.Alpha(_name, Alpha());
        }
        finally
        {
            SelectObject(mem, old);
            DeleteObject(bits);
            DeleteDC(mem);
            ReleaseDC(0, screen);
        }
    }

    private void EnsureWindow()
    {
        if (_hwnd != 0 || !OperatingSystem.IsWindows()) return;
        RegisterClassOnce();
        _hwnd = CreateWindowEx(ExStyle(), ClassName, "lanneren." + _name, WS_POPUP,
            X, Y, Math.Max(1, Width), Math.Max(1, Height), 0, 0, GetModuleHandle(null), 0);
        if (_hwnd != 0) Surfaces[_hwnd] = this;
    }

    private uint ExStyle() => WS_EX_LAYERED | WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
        | (PassesClicks ? WS_EX_TRANSPARENT : 0);

    private void ApplyExStyle()
    {
        if (_hwnd != 0) SetWindowLongPtr(_hwnd, GWL_EXSTYLE, (nint)ExStyle());
    }

    /// <summary>The accent of the App's overlay skin.</summary>
    internal static Color CurrentAccent() => Accent();

    private static Color Accent() =>
        SkinAccent(OverlayPrefs.NormalizeSkin((Microsoft.UI.Xaml.Application.Current as App)?.OverlaySkin ?? ""));

    private static OverlayHudTheme Theme() =>
        OverlayHudTheme.Find(OverlayPrefs.NormalizeSkin((Microsoft.UI.Xaml.Application.Current as App)?.OverlaySkin ?? ""));

    private static readonly Dictionary<(float, bool, string), Font> Fonts = [];

    /// <summary>A cached font; family "" is the surface's own Segoe UI (the HUD style's "no family override").</summary>
    private static Font Font(float px, bool bold, string family = "")
    {
        var key = (MathF.Round(px, 1), bold, family);
        if (!Fonts.TryGetValue(key, out var f))
            Fonts[key] = f = new Font(family.Length > 0 ? family : "Segoe UI", Math.Max(6f, key.Item1), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        return f;
    }

    private static GraphicsPath Round(RectangleF r, float radius)
    {
        var p = new GraphicsPath();
        float d = Math.Max(1f, Math.Min(radius * 2, Math.Min(r.Width, r.Height)));
        p.AddArc(r.X, r.Y, d, d, 180, 90);
        p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    private static void DrawNotice(Graphics g, int w, int h, string body, Color accent)
    {
        using var plate = new SolidBrush(OverlayHudTheme.Plate(Theme()));
        using var path = Round(new RectangleF(0, 0, w - 1, h - 1), 12);
        g.FillPath(plate, path);
        using var edge = new Pen(Color.FromArgb(160, accent), 1.5f);
        g.DrawPath(edge, path);
        using var ink = new SolidBrush(OverlayHudTheme.Ink(Theme()));
        using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(body, Font(13, false), ink, new RectangleF(12, 8, w - 24, h - 16), fmt);
    }

    // ---- window class and mouse ----

    private const string ClassName = "lanneren.OverlayLayeredSurface";
    private static readonly Dictionary<nint, OverlayLayeredSurface> Surfaces = [];
    private static WndProcDelegate? _proc;

    private static void RegisterClassOnce()
    {
        if (_proc != null) return;
        _proc = WndProc;
        var wc = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = GetModuleHandle(null),
            lpszClassName = ClassName,
        };
        RegisterClassEx(ref wc);
    }

    private static nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (!Surfaces.TryGetValue(hwnd, out var s)) return DefWindowProc(hwnd, msg, wParam, lParam);
        GetCursorPos(out POINT p);
        switch (msg)
        {
            case WM_MOUSEACTIVATE:
                return MA_NOACTIVATE;
            case WM_SETCURSOR:
                if (!ShowArrow) break;
                SetCursor(LoadCursor(0, s.CursorId));
                return 1;
            case WM_LBUTTONDOWN:
                s._pressed = true;
                SetCapture(hwnd);
                s._click?.Invoke();
                s.MouseInput?.Invoke(OverlayMouse.Down, p.X, p.Y, 0);
                return 0;
            case WM_MOUSEMOVE:
                s.MouseInput?.Invoke(OverlayMouse.Move, p.X, p.Y, 0);
                return 0;
            case WM_LBUTTONUP:
                s._pressed = false;
                ReleaseCapture();
                s.MouseInput?.Invoke(OverlayMouse.Up, p.X, p.Y, 0);
                return 0;
            case WM_CAPTURECHANGED:
                // Lost only when the capture is taken during a press, not on our own release.
                if (s._pressed && lParam != hwnd) { s._pressed = false; s.MouseInput?.Invoke(OverlayMouse.Lost, p.X, p.Y, 0); }
                return 0;
            case WM_RBUTTONUP:
                s.MouseInput?.Invoke(OverlayMouse.Right, p.X, p.Y, 0);
                s.OnRightClick?.Invoke(p.X, p.Y);
                return 0;
            case WM_MOUSEWHEEL:
                s.MouseInput?.Invoke(OverlayMouse.Wheel, p.X, p.Y, (short)((wParam.ToInt64() >> 16) & 0xFFFF));
                return 0;
        }
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct SIZE { public int Cx, Cy; }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName, lpszClassName;
        public nint hIconSm;
    }

    private const uint WS_POPUP = 0x80000000;
    private const uint WS_EX_LAYERED = 0x00080000, WS_EX_TRANSPARENT = 0x00000020, WS_EX_TOPMOST = 0x00000008,
        WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000;
    private const int GWL_EXSTYLE = -20, GWLP_HWNDPARENT = -8, SW_HIDE = 0, ULW_ALPHA = 2, MA_NOACTIVATE = 3;
    private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40, SWP_HIDEWINDOW = 0x80;
    private static readonly nint HWND_TOPMOST = -1;
    private const uint WM_MOUSEACTIVATE = 0x21, WM_SETCURSOR = 0x20, WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201,
        WM_LBUTTONUP = 0x202, WM_RBUTTONUP = 0x205, WM_MOUSEWHEEL = 0x20A, WM_CAPTURECHANGED = 0x215;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string cls, string name, uint style, int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
    [DllImport("user32.dll")] private static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int w, int h, uint flags);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(nint hwnd, nint dst, ref POINT pos, ref SIZE size, nint src, ref POINT srcPos, uint key, ref BLENDFUNCTION blend, uint flags);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(POINT p);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern nint SetCursor(nint cursor);
    [DllImport("user32.dll")] private static extern nint LoadCursor(nint inst, int id);
    [DllImport("user32.dll")] private static extern nint SetCapture(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);
}
