using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using WinRT.Interop;

namespace lanneren.Core
{
    /// <summary>
    /// Places toast windows at the tray corner (bottom right of the primary monitor's work area),
    /// stacked upward, and sizes them from DIPs at the monitor's scale.
    /// </summary>
    public static class TrayIconAnchorHelper
    {
        private const int DefaultToastDipWidth = 380;
        private const int DefaultToastDipHeight = 140;
        private const int MarginPx = 12;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern uint GetDpiForSystem();

        public static PointInt32 GetCursorScreenPoint()
        {
            try { return GetCursorPos(out var p) ? new PointInt32(p.X, p.Y) : new PointInt32(0, 0); }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return new PointInt32(0, 0); }
        }

        /// <summary>The toast size in physical pixels at the window's (else the system's) scale.</summary>
        public static SizeInt32 GetToastPixelSize(int dipWidth = DefaultToastDipWidth, int dipHeight = DefaultToastDipHeight, Window? window = null)
        {
            double scale = Scale(window);
            return new SizeInt32((int)Math.Round(dipWidth * scale), (int)Math.Round(dipHeight * scale));
        }

        /// <summary>
        /// Sizes the window and puts it in the tray corner; stack counts the toasts already shown,
        /// each pushing this one up by its height plus a margin.
        /// </summary>
        public static void MoveToastWindow(Window window, SizeInt32 pixelSize, int stack)
        {
            var appWindow = window?.AppWindow;
            if (appWindow is null) return;
            var monitors = TrayDisplayHelper.GetMonitors();
            RectInt32 work = new(0, 0, 1920, 1040);
            foreach (var m in monitors) if (m.IsPrimary) { work = m.WorkArea; break; }
            var at = Place(work, pixelSize, 0, Math.Max(0, stack));
            appWindow.MoveAndResize(new RectInt32(Math.Max(work.X, at.X), Math.Max(work.Y, at.Y), pixelSize.Width, pixelSize.Height));
        }

        /// <summary>
        /// Where a toast of the given size goes in a work area: margin px in from the corner (0 by the
        /// tray = bottom right, 1 top right, 2 bottom left, 3 top left), each toast already in the
        /// stack pushing it one height plus a margin further from the corner.
        /// </summary>
        public static RectInt32 Place(RectInt32 work, SizeInt32 size, int corner, int stack, int margin = MarginPx)
        {
            int step = stack * (size.Height + margin);
            int x = corner >= 2 ? work.X + margin : work.X + work.Width - margin - size.Width;
            int y = corner == 1 || corner == 3 ? work.Y + margin + step : work.Y + work.Height - margin - size.Height - step;
            return new RectInt32(x, y, size.Width, size.Height);
        }

        private static double Scale(Window? window)
        {
            try
            {
                uint dpi = window != null ? GetDpiForWindow(WindowNative.GetWindowHandle(window)) : GetDpiForSystem();
                return dpi > 0 ? dpi / 96.0 : 1.0;
            }
            catch
            {
                return 1.0;
            }
        }
    }
}
