using System;
using System.Runtime.InteropServices;

namespace lanneren.Services.Config;

/// <summary>The monitor the app window is on: the arena starts there and the run window sits on it.</summary>
internal static class ConfigMonitor
{
    private const uint MONITOR_DEFAULTTOPRIMARY = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public int rcLeft, rcTop, rcRight, rcBottom;
        public int wLeft, wTop, wRight, wBottom;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFOEX info);

    /// <summary>The app window's monitor (the primary one when there is no window).</summary>
    public static IntPtr AppMonitor()
    {
        try
        {
            var main = App.ResolveMainWindow();
            IntPtr hwnd = main != null ? WinRT.Interop.WindowNative.GetWindowHandle(main) : IntPtr.Zero;
            return MonitorFromWindow(hwnd, MONITOR_DEFAULTTOPRIMARY);
        }
        catch { return IntPtr.Zero; }
    }

    /// <summary>The app monitor's device name (\\.\DISPLAYn) for the Bench's --monitor; null when unknown.</summary>
    public static string? AppMonitorId()
    {
        try
        {
            IntPtr mon = AppMonitor();
            if (mon == IntPtr.Zero) return null;
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            return GetMonitorInfo(mon, ref info) && !string.IsNullOrEmpty(info.szDevice) ? info.szDevice : null;
        }
        catch { return null; }
    }
}
