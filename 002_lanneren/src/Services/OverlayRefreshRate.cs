using System.Runtime.InteropServices;

namespace lanneren.Services;

/// <summary>The refresh rate (Hz) of the monitor a window sits on; 0 when it cannot be read.</summary>
internal static class OverlayRefreshRate
{
    public static int Of(nint hwnd)
    {
        if (hwnd == 0) return 0;
        try
        {
            nint mon = MonitorFromWindow(hwnd, 2);
            var mi = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
            if (mon == 0 || !GetMonitorInfo(mon, ref mi)) return 0;
            var dm = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
            // ENUM_CURRENT_SETTINGS
            return EnumDisplaySettings(mi.Device, -1, ref dm) && dm.DisplayFrequency > 1 ? dm.DisplayFrequency : 0;
        }
        catch { return 0; }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public int ML, MT, MR, MB, WL, WT, WR, WB;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(nint mon, ref MonitorInfoEx mi);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplaySettings(string device, int mode, ref DevMode dm);
}
