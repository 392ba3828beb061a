using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace lanneren.Core.Compat;

/// <summary>
/// Win32 and DWM window styling for the app's WinUI windows: caption colour, rounded corners,
/// cloaking, owner, topmost and no-activate placement, click-through, layered alpha and island
/// clipping. Every call is best effort: a window without a handle is left alone.
/// </summary>
public static partial class WindowDwmHelper
{
    /// <summary>A rounded rectangle (physical pixels, window-relative) that stays visible when
    /// ClipIslands cuts the window down.</summary>
    public readonly record struct Island(int X, int Y, int Width, int Height, int Radius);

    private const int GWL_STYLE = -16;
    private const int GWL_EXSTYLE = -20;
    private const long WS_CAPTION = 0x00C00000L;
    private const long WS_THICKFRAME = 0x00040000L;
    private const long WS_SYSMENU = 0x00080000L;
    private const long WS_EX_TOOLWINDOW = 0x00000080L;
    private const long WS_EX_APPWINDOW = 0x00040000L;
    private const long WS_EX_TOPMOST = 0x00000008L;
    private const long WS_EX_NOACTIVATE = 0x08000000L;
    private const long WS_EX_LAYERED = 0x00080000L;
    private const long WS_EX_TRANSPARENT = 0x00000020L;

    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010,
        SWP_FRAMECHANGED = 0x0020, SWP_SHOWWINDOW = 0x0040, SWP_NOOWNERZORDER = 0x0200;
    private static readonly nint HWND_TOPMOST = -1, HWND_NOTOPMOST = -2;
    private const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4;
    private const uint LWA_ALPHA = 0x2;

    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_CLOAK = 13;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWCP_DONOTROUND = 1, DWMWCP_ROUND = 2;
    private const uint DWMWA_COLOR_NONE = 0xFFFFFFFE;

    [StructLayout(LayoutKind.Sequential)]
    private struct MARGINS { public int Left, Right, Top, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool EnableWindow(nint hwnd, bool enable);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint SetFocus(nint hwnd);
    [DllImport("user32.dll")] private static extern nint SetCapture(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern int SetWindowRgn(nint hwnd, nint rgn, bool redraw);
    [DllImport("gdi32.dll")] private static extern nint CreateRectRgn(int l, int t, int r, int b);
    [DllImport("gdi32.dll")] private static extern nint CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
    [DllImport("gdi32.dll")] private static extern int CombineRgn(nint dest, nint src1, nint src2, int mode);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref MARGINS margins);

    private const int RGN_OR = 2;

    private static nint Hwnd(Window window)
    {
        if (window is null) return 0;
        try { return WindowNative.GetWindowHandle(window); } catch { return 0; }
    }

    private static void ChangeExStyle(nint hwnd, long add, long remove)
    {
        if (hwnd == 0) return;
        long ex = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
        long next = (ex | add) & ~remove;
        if (next != ex) SetWindowLongPtr(hwnd, GWL_EXSTYLE, (nint)next);
    }

    private static void ChangeStyle(nint hwnd, long add, long remove)
    {
        if (hwnd == 0) return;
        long st = GetWindowLongPtr(hwnd, GWL_STYLE);
        long next = (st | add) & ~remove;
        if (next != st)
        {
            SetWindowLongPtr(hwnd, GWL_STYLE, (nint)next);
            SetWindowPos(hwnd, 0, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
        }
    }

    private static void Dwm(nint hwnd, int attr, int value)
    {
        if (hwnd == 0) return;
        try { DwmSetWindowAttribute(hwnd, attr, ref value, sizeof(int)); } catch { }
    }

    /// <summary>Dark caption and border of the given colour, rounded corners.</summary>
    private static void ApplyCaption(nint hwnd, byte r, byte g, byte b)
    {
        int colorRef = r | (g << 8) | (b << 16);
        Dwm(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, 1);
        Dwm(hwnd, DWMWA_CAPTION_COLOR, colorRef);
        Dwm(hwnd, DWMWA_BORDER_COLOR, colorRef);
        Dwm(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, DWMWCP_ROUND);
    }

    public static void ApplyDialogChrome(Window window, byte r, byte g, byte b) => ApplyCaption(Hwnd(window), r, g, b);

    /// <summary>Main and viewer windows: caption colour, listed in the taskbar and Alt+Tab.</summary>
    public static void ApplyAppChrome(Window window, byte r, byte g, byte b)
    {
        var hwnd = Hwnd(window);
        ApplyCaption(hwnd, r, g, b);
        ChangeExStyle(hwnd, WS_EX_APPWINDOW, WS_EX_TOOLWINDOW);
    }

    /// <summary>Borderless popup: no caption, rounded corners, kept off the taskbar; topmost
    /// unless it is meant to stay below other windows.</summary>
    public static void ApplyPopupChrome(Window window, int cornerRadius, int knobSize, int iconSize, bool accentable)
    {
        var hwnd = Hwnd(window);
        if (hwnd == 0) return;
        ChangeStyle(hwnd, 0, WS_CAPTION | WS_THICKFRAME | WS_SYSMENU);
        ChangeExStyle(hwnd, WS_EX_TOOLWINDOW, WS_EX_APPWINDOW);
        Dwm(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, cornerRadius > 0 ? DWMWCP_ROUND : DWMWCP_DONOTROUND);
        Dwm(hwnd, DWMWA_BORDER_COLOR, unchecked((int)DWMWA_COLOR_NONE));
        SetWindowPos(hwnd, accentable ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>Toast: topmost, never takes focus, not in the switchers.</summary>
    public static void ApplyNoActivateTopMost(Window window)
    {
        var hwnd = Hwnd(window);
        if (hwnd == 0) return;
        ChangeStyle(hwnd, 0, WS_CAPTION | WS_THICKFRAME | WS_SYSMENU);
        ChangeExStyle(hwnd, WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST, WS_EX_APPWINDOW);
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>A no-activate topmost toast that mouse clicks pass through.</summary>
    public static void ApplyClickThroughToast(Window window)
    {
        ApplyNoActivateTopMost(window);
        ChangeExStyle(Hwnd(window), WS_EX_LAYERED | WS_EX_TRANSPARENT, 0);
        SetLayeredWindowAttributes(Hwnd(window), 0, 255, LWA_ALPHA);
    }

    /// <summary>Game overlay: borderless, topmost, no-activate, off the switchers, square corners.</summary>
    public static void ApplyOverlayChrome(Window window)
    {
        var hwnd = Hwnd(window);
        if (hwnd == 0) return;
        SetNoFrame(window);
        ChangeExStyle(hwnd, WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST, WS_EX_APPWINDOW);
        Dwm(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, DWMWCP_DONOTROUND);
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>Full-desktop mask: borderless, square corners, in Alt+Tab only when asked.</summary>
    public static void ApplyDesktopMaskChrome(Window window, bool showInAltTab, byte r, byte g, byte b)
    {
        var hwnd = Hwnd(window);
        if (hwnd == 0) return;
        ApplyCaption(hwnd, r, g, b);
        ChangeStyle(hwnd, 0, WS_CAPTION | WS_THICKFRAME | WS_SYSMENU);
        ChangeExStyle(hwnd, showInAltTab ? WS_EX_APPWINDOW : WS_EX_TOOLWINDOW, showInAltTab ? WS_EX_TOOLWINDOW : WS_EX_APPWINDOW);
        Dwm(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, DWMWCP_DONOTROUND);
    }

    /// <summary>Drops the system caption and sizing frame so the client area fills the window.</summary>
    public static void AbsorbSystemCaption(Window window) => ChangeStyle(Hwnd(window), 0, WS_CAPTION);

    public static void SetNoFrame(Window window) => ChangeStyle(Hwnd(window), 0, WS_CAPTION | WS_THICKFRAME | WS_SYSMENU);

    /// <summary>Extends the DWM frame over the whole client area (for per-pixel transparency).</summary>
    public static void ExtendFrame(Window window)
    {
        var hwnd = Hwnd(window);
        if (hwnd == 0) return;
        var m = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        try { DwmExtendFrameIntoClientArea(hwnd, ref m); } catch { }
    }

    public static void SetWindowedCorners(Window window, bool enabled)
        => Dwm(Hwnd(window), DWMWA_WINDOW_CORNER_PREFERENCE, enabled ? DWMWCP_ROUND : DWMWCP_DONOTROUND);

    public static void SetCloak(Window window, bool cloaked) => Dwm(Hwnd(window), DWMWA_CLOAK, cloaked ? 1 : 0);

    public static void SetTopmost(Window window, bool topmost)
    {
        var hwnd = Hwnd(window);
        if (hwnd == 0) return;
        SetWindowPos(hwnd, topmost ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    public static void HideWindow(Window window)
    {
        var hwnd = Hwnd(window);
        if (hwnd != 0) ShowWindow(hwnd, SW_HIDE);
    }

    /// <summary>Shows the window without taking focus from the foreground window.</summary>
    public static void ShowNoActivate(Window window)
    {
        var hwnd = Hwnd(window);
        if (hwnd == 0) return;
        ShowWindow(hwnd, SW_SHOWNOACTIVATE);
    }

    /// <summary>Shows an overlay topmost without activating it, so the game keeps focus.</summary>
    public static void PinOverlayNoActivate(Window window)
    {
        var hwnd = Hwnd(window);
        if (hwnd == 0) return;
        ChangeExStyle(hwnd, WS_EX_NOACTIVATE | WS_EX_TOPMOST, 0);
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
    }

    /// <summary>Lets an overlay menu take keyboard focus (clears no-activate, brings it forward).</summary>
    public static void FocusOverlayMenu(Window window)
    {
        var hwnd = Hwnd(window);
        if (hwnd == 0) return;
        ChangeExStyle(hwnd, 0, WS_EX_NOACTIVATE);
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
        SetForegroundWindow(hwnd);
        SetFocus(hwnd);
    }

    /// <summary>Gives the window mouse and keyboard input (foreground, focus, capture released).</summary>
    public static void TakePointer(Window window)
    {
        var hwnd = Hwnd(window);
        if (hwnd == 0) return;
        SetForegroundWindow(hwnd);
        SetFocus(hwnd);
        ReleaseCapture();
    }

    /// <summary>Top-left corner of the window on screen in physical pixels.</summary>
    public static bool ReadOrigin(Window window, out int x, out int y)
    {
        x = y = 0;
        var hwnd = Hwnd(window);
        if (hwnd == 0 || !GetWindowRect(hwnd, out var r)) return false;
        x = r.Left;
        y = r.Top;
        return true;
    }

    /// <summary>Moves the window by the given offset without resizing or activating it.</summary>
    public static void Shift(Window window, int dx, int dy)
    {
        if (!ReadOrigin(window, out int x, out int y)) return;
        SetWindowPos(Hwnd(window), 0, x + dx, y + dy, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    /// <summary>Cuts the window down to the given rounded rectangles; an empty list clears the cut.</summary>
    public static void ClipIslands(Window window, IReadOnlyList<Island> islands)
    {
        var hwnd = Hwnd(window);
        if (hwnd == 0) return;
        if (islands is null || islands.Count == 0) { SetWindowRgn(hwnd, 0, true); return; }
        nint region = CreateRectRgn(0, 0, 0, 0);
        foreach (var i in islands)
        {
            nint part = CreateRoundRectRgn(i.X, i.Y, i.X + i.Width + 1, i.Y + i.Height + 1, i.Radius * 2, i.Radius * 2);
            CombineRgn(region, region, part, RGN_OR);
            DeleteObject(part);
        }
        // The system owns the region after SetWindowRgn succeeds.
        if (SetWindowRgn(hwnd, region, true) == 0) DeleteObject(region);
    }

    /// <summary>Mouse clicks pass through the window (layered + transparent) or reach it again.</summary>
    public static void SetClickThrough(nint hwnd, bool through)
    {
        if (hwnd == 0) return;
        if (through) ChangeExStyle(hwnd, WS_EX_LAYERED | WS_EX_TRANSPARENT, 0);
        else ChangeExStyle(hwnd, 0, WS_EX_TRANSPARENT);
    }

    /// <summary>Lets clicks through a foreign window (a tooltip island under the cursor).</summary>
    public static void LetClicksThrough(nint hwnd) => SetClickThrough(hwnd, true);

    /// <summary>Whole-window alpha while it is moved or faded.</summary>
    public static void SetMoveAlpha(nint hwnd, byte alpha)
    {
        if (hwnd == 0) return;
        ChangeExStyle(hwnd, WS_EX_LAYERED, 0);
        SetLayeredWindowAttributes(hwnd, 0, alpha, LWA_ALPHA);
    }

    public static void ClearMoveAlpha(nint hwnd)
    {
        if (hwnd == 0) return;
        SetLayeredWindowAttributes(hwnd, 0, 255, LWA_ALPHA);
        ChangeExStyle(hwnd, 0, WS_EX_LAYERED);
    }

    /// <summary>Places a window just under (or just above) the game window in the z-order.</summary>
    public static void SeatUnder(nint hwnd, nint gameHwnd, bool above)
    {
        if (hwnd == 0 || gameHwnd == 0) return;
        if (above)
            SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
        else
            SetWindowPos(hwnd, gameHwnd, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
    }

    public static void SetWindowEnabled(Window window, bool enabled)
    {
        var hwnd = Hwnd(window);
        if (hwnd != 0) EnableWindow(hwnd, enabled);
    }

    /// <summary>Makes owner the Win32 owner of window, so it stays above it and minimizes with it.</summary>
    public static void SetOwnerWindow(Window window, Window owner)
    {
        var hwnd = Hwnd(window);
        if (hwnd == 0) return;
        const int GWLP_HWNDPARENT = -8;
        SetWindowLongPtr(hwnd, GWLP_HWNDPARENT, owner is null ? 0 : Hwnd(owner));
    }

    /// <summary>Shows or hides the window in the taskbar and Alt+Tab; false when that failed.</summary>
    public static bool TrySetShownInSwitchers(AppWindow appWindow, bool shown)
    {
        if (appWindow is null) return false;
        try
        {
            appWindow.IsShownInSwitchers = shown;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
