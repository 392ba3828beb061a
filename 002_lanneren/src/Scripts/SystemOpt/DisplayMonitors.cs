using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// The attached displays as Windows reports them (EnumDisplayDevices / EnumDisplaySettings),
/// and the mode and orientation changes made on them. Off Windows nothing is read.
/// </summary>
internal static partial class DisplayMonitors
{
    /// <summary>One display target (adapter LUID + target id) as DisplayConfig names it.</summary>
    internal readonly record struct TargetRef(uint AdapterLow, int AdapterHigh, uint Id);

    /// <summary>One attached monitor.</summary>
    internal sealed class MonitorInfo
    {
        public string Device { get; set; } = "";      // GDI name, \\.\DISPLAY1
        public string Name { get; set; } = "";        // monitor description
        public string Gpu { get; set; } = "";         // adapter description
        public string Key { get; set; } = "";         // stable key: device + monitor id
        public string Connector { get; set; } = "";   // HDMI, DisplayPort, DVI, VGA, Internal, Other; "" = unread
        public string GdiName => Device;
        public bool Primary { get; set; }
        public bool IsClone { get; set; }              // a further monitor on a source that shows another's desktop
        public string CloneOf { get; set; } = "";      // name of the monitor it duplicates
        public List<string> ClonedTo { get; set; } = new List<string>();   // names of monitors duplicating this one
        public int Width { get; set; }
        public int Height { get; set; }
        public int CurrentHz { get; set; }
        public int MaxHz { get; set; }
        public int Orientation { get; set; }           // DMDO_DEFAULT .. DMDO_270
        public int NativeWidth { get; set; }           // largest mode the display lists; 0 = unknown
        public int NativeHeight { get; set; }
        public List<int> HzOptions { get; set; } = new List<int>();
        public List<(int W, int H)> ResOptions { get; set; } = new List<(int W, int H)>();
        public string CurrentHzText => CurrentHz.ToString();
        public string MaxHzText => MaxHz.ToString();
        public bool BelowMax => MaxHz > 0 && CurrentHz < MaxHz;
        public int ScalePercent { get; set; }          // 0 = unread
        public List<int> ScaleOptions { get; set; } = new List<int>();
        public int ScaleRecommended { get; set; }
        public bool HdrSupported { get; set; }
        public bool HdrOn { get; set; }
        public int BitsPerColor { get; set; }          // 0 = unknown
        public bool HasVrr { get; set; }
        public string VrrKind { get; set; } = "";
        public int VrrMinHz { get; set; }
        public int VrrMaxHz { get; set; }
        public double DiagonalInch { get; set; }       // 0 = unknown
        public int Year { get; set; }                  // 0 = unknown
        public int NativeMaxHz { get; set; }           // highest rate the EDID offers at the native size
        public bool BelowNative => NativeWidth > 0 && (long)Width * Height < (long)NativeWidth * NativeHeight;
        public TargetRef? Target { get; set; }         // its display path target; null = unread
        public double RefreshHz { get; set; }          // exact current rate of that path (59.94); 0 = unread
    }

    private const int ENUM_CURRENT_SETTINGS = -1;
    private const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1;
    private const int DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4;
    private const int DISPLAY_DEVICE_MIRRORING_DRIVER = 0x8;
    private const uint EDD_GET_DEVICE_INTERFACE_NAME = 0x1;
    private const int DM_PELSWIDTH = 0x80000;
    private const int DM_PELSHEIGHT = 0x100000;
    private const int DM_DISPLAYFREQUENCY = 0x400000;
    private const int DM_DISPLAYORIENTATION = 0x80;
    private const int CDS_UPDATEREGISTRY = 0x1;
    public const int ErrNoMode = -100;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string deviceName, ref DEVMODE devMode, IntPtr hwnd, int flags, IntPtr lParam);

    private static DISPLAY_DEVICE NewDevice() => new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
    private static DEVMODE NewMode() => new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    /// <summary>Every monitor attached to the desktop; empty off Windows.</summary>
    public static List<MonitorInfo> Read()
    {
        var list = new List<MonitorInfo>();
        if (!OperatingSystem.IsWindows()) return list;
        var topo = DisplayTopology.Capture();
        var adapter = NewDevice();
        for (uint i = 0; EnumDisplayDevices(null, i, ref adapter, 0); i++, adapter = NewDevice())
        {
            if ((adapter.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0) continue;
            if ((adapter.StateFlags & DISPLAY_DEVICE_MIRRORING_DRIVER) != 0) continue;
            var mon = NewDevice();
            string name = EnumDisplayDevices(adapter.DeviceName, 0, ref mon, 0) ? mon.DeviceString : "";
            var m = new MonitorInfo
            {
                Device = adapter.DeviceName,
                Name = name,
                Gpu = adapter.DeviceString,
                Key = adapter.DeviceName + "|" + mon.DeviceID,
                Primary = (adapter.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0,
                Connector = ConnectorOf(topo, adapter.DeviceName),
            };
            (m.Target, m.RefreshHz) = TargetOf(topo, adapter.DeviceName, 0);
            var cur = NewMode();
            if (EnumDisplaySettings(adapter.DeviceName, ENUM_CURRENT_SETTINGS, ref cur))
            {
                m.Width = cur.dmPelsWidth;
                m.Height = cur.dmPelsHeight;
                m.CurrentHz = cur.dmDisplayFrequency;
                m.Orientation = cur.dmDisplayOrientation;
            }
            var mode = NewMode();
            for (int n = 0; EnumDisplaySettings(adapter.DeviceName, n, ref mode); n++, mode = NewMode())
            {
                if (!m.ResOptions.Contains((mode.dmPelsWidth, mode.dmPelsHeight)))
                    m.ResOptions.Add((mode.dmPelsWidth, mode.dmPelsHeight));
                if (mode.dmPelsWidth == m.Width && mode.dmPelsHeight == m.Height && !m.HzOptions.Contains(mode.dmDisplayFrequency))
                    m.HzOptions.Add(mode.dmDisplayFrequency);
            }
            m.HzOptions.Sort();
            if (m.ResOptions.Count > 0)
                (m.NativeWidth, m.NativeHeight) = m.ResOptions.OrderByDescending(r => (long)r.Item1 * r.Item2).First();
            m.MaxHz = m.HzOptions.Count > 0 ? m.HzOptions.Max() : m.CurrentHz;
            FillDetails(m, topo);
            list.Add(m);
            // Further monitors on the same source (duplicate/clone mode) show the same desktop.
            var more = NewDevice();
            for (uint j = 1; EnumDisplayDevices(adapter.DeviceName, j, ref more, 0); j++, more = NewDevice())
            {
                if ((more.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0) continue;
                list.Add(new MonitorInfo
                {
                    Device = m.Device, Name = more.DeviceString, Gpu = m.Gpu, Key = m.Device + "|" + more.DeviceID,
                    IsClone = true, CloneOf = m.Name, Width = m.Width, Height = m.Height, CurrentHz = m.CurrentHz,
                    MaxHz = m.MaxHz, Orientation = m.Orientation, NativeWidth = m.NativeWidth, NativeHeight = m.NativeHeight,
                    HzOptions = m.HzOptions, ResOptions = m.ResOptions,
                });
                (list[^1].Target, list[^1].RefreshHz) = TargetOf(topo, adapter.DeviceName, (int)j);
                m.ClonedTo.Add(more.DeviceString);
            }
        }
        return list;
    }

    /// <summary>The output technology of the first target the GDI source drives (DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY).</summary>
    private static string ConnectorOf(DisplayTopology.Snapshot s, string gdi)
    {
        var scr = s == null ? null : DisplayTopology.Screens(s).FirstOrDefault(x => x.Gdi.Equals(gdi, StringComparison.OrdinalIgnoreCase));
        if (scr == null || scr.Targets.Count == 0) return "";
        var t = scr.Targets[0];
        var p = s.Paths.FirstOrDefault(x => x.targetInfo.id == t.Id && x.targetInfo.adapterId.LowPart == t.AdapterLow && x.targetInfo.adapterId.HighPart == t.AdapterHigh);
        return p.targetInfo.outputTechnology switch
        {
            0 => "VGA",
            4 => "DVI",
            5 => "HDMI",
            10 or 18 => "DisplayPort",
            6 or 11 or 13 or 0x80000000 => "Internal",
            _ => "Other",
        };
    }

    /// <summary>The n-th target the GDI source drives and the exact refresh rate of its path; (null, 0) when unread.</summary>
    private static (TargetRef?, double) TargetOf(DisplayTopology.Snapshot s, string gdi, int n)
    {
        var scr = s == null ? null : DisplayTopology.Screens(s).FirstOrDefault(x => x.Gdi.Equals(gdi, StringComparison.OrdinalIgnoreCase));
        if (scr == null || scr.Targets.Count <= n) return (null, 0);
        var t = scr.Targets[n];
        var p = s.Paths.FirstOrDefault(x => x.targetInfo.id == t.Id && x.targetInfo.adapterId.LowPart == t.AdapterLow && x.targetInfo.adapterId.HighPart == t.AdapterHigh);
        return (t, p.targetInfo.refreshDenominator == 0 ? 0 : (double)p.targetInfo.refreshNumerator / p.targetInfo.refreshDenominator);
    }

    /// <summary>The same list as Read.</summary>
    public static List<MonitorInfo> GetMonitors() => Read();

    /// <summary>Width, height and refresh rate now on screen for a GDI device; zeros when unread.</summary>
    public static (int, int, int) CurrentMode(string device)
    {
        if (!OperatingSystem.IsWindows()) return (0, 0, 0);
        var cur = NewMode();
        if (!EnumDisplaySettings(device, ENUM_CURRENT_SETTINGS, ref cur)) return (0, 0, 0);
        return (cur.dmPelsWidth, cur.dmPelsHeight, cur.dmDisplayFrequency);
    }

    /// <summary>
    /// Switches a device to width x height at hz (0 for width/height keeps the current size, 0 for hz the current rate).
    /// Returns the DISP_CHANGE code (0 = done) or ErrNoMode.
    /// </summary>
    public static int ApplyMode(string device, int width, int height, int hz, bool persist)
    {
        if (!OperatingSystem.IsWindows()) return ErrNoMode;
        var dm = NewMode();
        if (!EnumDisplaySettings(device, ENUM_CURRENT_SETTINGS, ref dm)) return ErrNoMode;
        if (width > 0 && height > 0)
        {
            dm.dmPelsWidth = width;
            dm.dmPelsHeight = height;
        }
        if (hz > 0) dm.dmDisplayFrequency = hz;
        dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
        return ChangeDisplaySettingsEx(device, ref dm, IntPtr.Zero, persist ? CDS_UPDATEREGISTRY : 0, IntPtr.Zero);
    }

    /// <summary>
    /// Rotates a device (0..3 = DMDO_DEFAULT/90/180/270); a quarter turn swaps width and height.
    /// Returns the DISP_CHANGE code (0 = done) or ErrNoMode.
    /// </summary>
    public static int ApplyOrientation(string device, int orientation, bool persist)
    {
        if (!OperatingSystem.IsWindows()) return ErrNoMode;
        var dm = NewMode();
        if (!EnumDisplaySettings(device, ENUM_CURRENT_SETTINGS, ref dm)) return ErrNoMode;
        if ((dm.dmDisplayOrientation % 2) != (orientation % 2))
            (dm.dmPelsWidth, dm.dmPelsHeight) = (dm.dmPelsHeight, dm.dmPelsWidth);
        dm.dmDisplayOrientation = orientation;
        dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYORIENTATION;
        return ChangeDisplaySettingsEx(device, ref dm, IntPtr.Zero, persist ? CDS_UPDATEREGISTRY : 0, IntPtr.Zero);
    }

    /// <summary>
    /// PnP instance id (DISPLAY\XXX\...) of the monitor on a GDI device; null when it can't be resolved.
    /// </summary>
    public static string? MonitorInstanceOf(string device)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(device)) return null;
        var mon = NewDevice();
        if (!EnumDisplayDevices(device, 0, ref mon, EDD_GET_DEVICE_INTERFACE_NAME)) return null;
        // Interface name: \\?\DISPLAY#GSM5B7F#5&1a2b3c&0&UID4352#{guid}
        string id = mon.DeviceID ?? "";
        if (!id.StartsWith(@"\\?\", StringComparison.Ordinal)) return null;
        var parts = id.Substring(4).Split('#');
        if (parts.Length < 3) return null;
        return parts[0] + "\\" + parts[1] + "\\" + parts[2];
    }

    /// <summary>The monitor's own EDID as Windows stored it (Device Parameters\EDID); empty when not found.</summary>
    public static byte[] EdidOf(string device)
    {
        string? instance = MonitorInstanceOf(device);
        if (instance == null || !OperatingSystem.IsWindows()) return Array.Empty<byte>();
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instance + @"\Device Parameters", false);
            return k?.GetValue("EDID") as byte[] ?? Array.Empty<byte>();
        }
        catch { return Array.Empty<byte>(); }
    }
}
