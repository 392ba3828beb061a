using System;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace lanneren.Engine.Scale;

/// <summary>
/// WinUI window scaling: the window's DPI scale, fitting a window of a design size into the
/// work area of its display, and keeping scroll content no wider than the viewport.
/// (Engine/Scale/WindowScalingHelper.cs is the WPF version of this class.)
/// </summary>
public static class WindowScalingHelper
{
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    /// <summary>Physical pixels per DIP of the window (1.0 at 96 DPI, 1.5 at 144 DPI).</summary>
    public static double GetWindowDpiScale(Window window)
    {
        if (window == null) return 1.0;
        try
        {
            uint dpi = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(window));
            if (dpi > 0) return dpi / 96.0;
        }
        catch (Exception) { }
        try
        {
            double s = window.Content?.XamlRoot?.RasterizationScale ?? 0;
            if (s > 0) return s;
        }
        catch (Exception) { }
        return 1.0;
    }

    /// <summary>
    /// Sizes the window to its design size (DIPs) at its DPI, but at most
    /// <paramref name="maxWorkAreaFraction"/> of the display's work area in each direction, and
    /// centres it there; <paramref name="root"/> keeps the design size when it fits and stretches
    /// to the window otherwise.
    /// </summary>
    public static void ApplyScaling(Window window, FrameworkElement root, double designW, double designH, double maxWorkAreaFraction = 0.9)
    {
        if (window == null || designW <= 0 || designH <= 0) return;
        var appWindow = window.AppWindow;
        if (appWindow == null) return;
        double scale = GetWindowDpiScale(window);
        var work = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        double fraction = maxWorkAreaFraction > 0 && maxWorkAreaFraction <= 1 ? maxWorkAreaFraction : 1;
        int w = (int)Math.Round(Math.Min(designW * scale, work.Width * fraction));
        int h = (int)Math.Round(Math.Min(designH * scale, work.Height * fraction));
        appWindow.Resize(new SizeInt32(Math.Max(1, w), Math.Max(1, h)));
        appWindow.Move(new PointInt32(work.X + (work.Width - w) / 2, work.Y + (work.Height - h) / 2));
        if (root != null && (designW * scale > w || designH * scale > h))
        {
            root.Width = double.NaN;
            root.Height = double.NaN;
        }
    }
}
