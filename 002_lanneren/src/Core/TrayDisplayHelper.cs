using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Graphics;

namespace lanneren.Core
{
    /// <summary>
    /// The monitors in physical pixels, numbered 1, 2, ... from left to right (then top to bottom),
    /// with their work areas, the primary flag and the GDI device name (\\.\DISPLAYn).
    /// </summary>
    public static class TrayDisplayHelper
    {
        public readonly record struct MonitorInfo(int Index1Based, RectInt32 Bounds, RectInt32 WorkArea, bool IsPrimary, string DeviceName = "");

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
        }

        private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);

        [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfoW(IntPtr monitor, ref MONITORINFOEX info);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

        private const uint MONITORINFOF_PRIMARY = 1, MONITOR_DEFAULTTONULL = 0;

        public static IReadOnlyList<MonitorInfo> GetMonitors()
        {
            var raw = new List<(RectInt32 Bounds, RectInt32 Work, bool Primary, string Device)>();
            try
            {
                EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (h, _, _, _) =>
                {
                    if (Read(h) is { } m) raw.Add(m);
                    return true;
                }, IntPtr.Zero);
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                return Array.Empty<MonitorInfo>();
            }
            return raw.OrderBy(m => m.Bounds.X).ThenBy(m => m.Bounds.Y)
                .Select((m, i) => new MonitorInfo(i + 1, m.Bounds, m.Work, m.Primary, m.Device))
                .ToList();
        }

        /// <summary>The monitor with this 1-based number, or null.</summary>
        public static MonitorInfo? GetMonitor(int index1Based)
        {
            var all = GetMonitors();
            return index1Based >= 1 && index1Based <= all.Count ? all[index1Based - 1] : null;
        }

        /// <summary>The monitor that holds most of the window, or null.</summary>
        public static MonitorInfo? FromWindow(nint hwnd)
        {
            if (hwnd == 0) return null;
            IntPtr h;
            try { h = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONULL); }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
            if (h == IntPtr.Zero || Read(h) is not { } m) return null;
            foreach (var info in GetMonitors())
                if (string.Equals(info.DeviceName, m.Device, StringComparison.OrdinalIgnoreCase)) return info;
            return null;
        }

        /// <summary>
        /// The strip of the monitor the taskbar covers: the side where the work area stops short of
        /// the bounds (empty when the taskbar is on another monitor or hidden).
        /// </summary>
        public static RectInt32 GetTaskbarOcclusion(MonitorInfo m)
        {
            RectInt32 b = m.Bounds, w = m.WorkArea;
            if (w.Y + w.Height < b.Y + b.Height) return new RectInt32(b.X, w.Y + w.Height, b.Width, b.Y + b.Height - (w.Y + w.Height));
            if (w.Y > b.Y) return new RectInt32(b.X, b.Y, b.Width, w.Y - b.Y);
            if (w.X > b.X) return new RectInt32(b.X, b.Y, w.X - b.X, b.Height);
            if (w.X + w.Width < b.X + b.Width) return new RectInt32(w.X + w.Width, b.Y, b.X + b.Width - (w.X + w.Width), b.Height);
            return new RectInt32(0, 0, 0, 0);
        }

        /// <summary>
        /// The GDI name of a monitor chosen by number ("2") or given by name ("\\.\DISPLAY2");
        /// "" when no monitor matches.
        /// </summary>
        public static string DisplayNameFromDeviceOrSelection(string value)
        {
            var v = (value ?? "").Trim();
            if (v.Length == 0) return "";
            var all = GetMonitors();
            if (int.TryParse(v, out int n))
                return n >= 1 && n <= all.Count ? all[n - 1].DeviceName : "";
            var byName = all.FirstOrDefault(m => string.Equals(m.DeviceName, v, StringComparison.OrdinalIgnoreCase)
                                                 || m.DeviceName.EndsWith("\\" + v, StringComparison.OrdinalIgnoreCase));
            return byName.DeviceName ?? "";
        }

        private static (RectInt32 Bounds, RectInt32 Work, bool Primary, string Device)? Read(IntPtr monitor)
        {
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (!GetMonitorInfoW(monitor, ref info)) return null;
            return (ToRect(info.rcMonitor), ToRect(info.rcWork), (info.dwFlags & MONITORINFOF_PRIMARY) != 0, info.szDevice ?? "");
        }

        private static RectInt32 ToRect(RECT r) => new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }
}
