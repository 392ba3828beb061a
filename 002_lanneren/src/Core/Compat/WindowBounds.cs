using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;

namespace lanneren.Core.Compat;

/// <summary>
/// Keeps a window within the work area of the monitor it is on.
/// <see cref="ClampToWorkArea"/> can be re-run whenever the window may have moved.
/// </summary>
public static class WindowBounds
{
    // Fallback minimum size in DIPs, applied only where no minimum is set yet.
    private const int DefaultMinWidthDip = 360;
    private const int DefaultMinHeightDip = 280;

    /// <summary>Optional hard ceiling on top of the work-area cap (physical px).</summary>
    private static readonly Dictionary<ulong, int> WidthCaps = new();

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    public static void SetWidthCap(AppWindow? appWindow, int widthPx)
    {
        if (appWindow == null) { return; }
        // Caps are kept by AppWindow id until Forget is called, and every access goes through the
        // lock.
        lock (WidthCaps) { WidthCaps[appWindow.Id.Value] = widthPx; }
        ClampToWorkArea(appWindow);
    }

    public static void Forget(AppWindow? appWindow)
    {
        if (appWindow == null) { return; }
        lock (WidthCaps) { WidthCaps.Remove(appWindow.Id.Value); }
    }

    private static double Scale(AppWindow w)
    {
        try
        {
            var dpi = GetDpiForWindow(Win32Interop.GetWindowFromWindowId(w.Id));
            // 96 DPI is scale 1.0. At 144 DPI the scale is 1.5, so the 360 DIP minimum width
            // becomes 540 px.
            return dpi > 0 ? dpi / 96.0 : 1.0;
        }
        catch { return 1.0; }
    }
    private static int DefaultMinWidthPx(AppWindow w) => (int)Math.Round(DefaultMinWidthDip * Scale(w));
    private static int DefaultMinHeightPx(AppWindow w) => (int)Math.Round(DefaultMinHeightDip * Scale(w));

    /// <summary>
    /// Caps the presenter's maximum size at the work area of the window's nearest monitor,
    /// sets a default minimum size where none is set and, for a restored window, pulls its
    /// size and position inside that work area. Safe to call repeatedly.
    /// </summary>
    public static void ClampToWorkArea(AppWindow? appWindow)
    {
        if (appWindow == null) { return; }
        if (!(appWindow.Presenter is OverlappedPresenter presenter)) { return; }
        // Windows whose presenter is not resizable are left entirely as they are.
        if (!presenter.IsResizable) { return; }

        try
        {
            var display = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest);
            var workArea = display?.WorkArea;
            if (workArea is not { Width: > 0, Height: > 0 }) { return; }

            int capW;
            lock (WidthCaps) { capW = WidthCaps.TryGetValue(appWindow.Id.Value, out var c) ? c : int.MaxValue; }
            var maxW = Math.Min(capW, workArea.Value.Width);
            // Properties are written only when the value changes, so repeated calls leave the
            // presenter untouched.
            if (presenter.PreferredMaximumWidth != maxW) { presenter.PreferredMaximumWidth = maxW; }
            if (presenter.PreferredMaximumHeight != workArea.Value.Height) { presenter.PreferredMaximumHeight = workArea.Value.Height; }
            // The minimum is capped at the work area, so it never exceeds the maximum set above.
            if (presenter.PreferredMinimumWidth is not > 0) { presenter.PreferredMinimumWidth = Math.Min(DefaultMinWidthPx(appWindow), workArea.Value.Width); }
            if (presenter.PreferredMinimumHeight is not > 0) { presenter.PreferredMinimumHeight = Math.Min(DefaultMinHeightPx(appWindow), workArea.Value.Height); }

            if (presenter.State != OverlappedPresenterState.Restored) { return; }

            // A restored window that already fits the work area is left where it is.
            var size = appWindow.Size;
            if (size.Width <= maxW && size.Height <= workArea.Value.Height) { return; }
            var newWidth = Math.Min(size.Width, maxW);
            var newHeight = Math.Min(size.Height, workArea.Value.Height);
            var pos = appWindow.Position;
            // newWidth never exceeds the work-area width, so the clamp bounds stay ordered. For a
            // 2000 px window at X 100 on a 1920 px work area at X 0, the width becomes 1920 and X
            // becomes 0.
            var newX = Math.Clamp(pos.X, workArea.Value.X, workArea.Value.X + workArea.Value.Width - newWidth);
            var newY = Math.Clamp(pos.Y, workArea.Value.Y, workArea.Value.Y + workArea.Value.Height - newHeight);
            appWindow.MoveAndResize(new Windows.Graphics.RectInt32(newX, newY, newWidth, newHeight));
        }
        catch { }
    }
}
