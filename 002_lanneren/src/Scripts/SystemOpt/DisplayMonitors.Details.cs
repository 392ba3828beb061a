using System.Runtime.InteropServices;

namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// The details half of the monitor list: Windows scaling (the DPI steps relative to the
/// recommended one), HDR state and colour depth from DisplayConfig, and from the EDID the
/// diagonal, the year, FreeSync and its range, and the highest rate at the native size.
/// </summary>
internal static partial class DisplayMonitors
{
    /// <summary>The scaling steps Windows offers, in order; the API counts steps from the recommended one.</summary>
    private static readonly int[] DpiSteps = { 100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500 };

    private const int GET_DPI_SCALE = -3, SET_DPI_SCALE = -4, GET_ADVANCED_COLOR_INFO = 9, SET_ADVANCED_COLOR_STATE = 10;
    public const int ErrNoTarget = -101;

    [StructLayout(LayoutKind.Sequential)]
    private struct HEADER { public int type; public uint size; public uint adapterLow; public int adapterHigh; public uint id; }

    [StructLayout(LayoutKind.Sequential)]
    private struct DPI_GET { public HEADER header; public int minRel; public int curRel; public int maxRel; }

    [StructLayout(LayoutKind.Sequential)]
    private struct DPI_SET { public HEADER header; public int scaleRel; }

    [StructLayout(LayoutKind.Sequential)]
    private struct COLOR_GET { public HEADER header; public uint value; public int colorEncoding; public uint bitsPerColorChannel; }

    [StructLayout(LayoutKind.Sequential)]
    private struct COLOR_SET { public HEADER header; public uint enable; }

    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref DPI_GET packet);
    [DllImport("user32.dll")] private static extern int DisplayConfigSetDeviceInfo(ref DPI_SET packet);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref COLOR_GET packet);
    [DllImport("user32.dll")] private static extern int DisplayConfigSetDeviceInfo(ref COLOR_SET packet);

    private static HEADER Header(int type, int size, uint low, int high, uint id) =>
        new HEADER { type = type, size = (uint)size, adapterLow = low, adapterHigh = high, id = id };

    /// <summary>The source (for scaling) and first target (for colour) the GDI device drives.</summary>
    private static bool Locate(DisplayTopology.Snapshot topo, string gdi, out DisplayTopology.PATH path)
    {
        path = default;
        var scr = topo == null ? null : DisplayTopology.Screens(topo).FirstOrDefault(x => x.Gdi.Equals(gdi, StringComparison.OrdinalIgnoreCase));
        if (scr == null || scr.Targets.Count == 0) return false;
        var t = scr.Targets[0];
        foreach (var p in topo.Paths)
        {
            if (p.targetInfo.id != t.Id || p.targetInfo.adapterId.LowPart != t.AdapterLow || p.targetInfo.adapterId.HighPart != t.AdapterHigh) continue;
            path = p;
            return true;
        }
        return false;
    }

    private static void FillDetails(MonitorInfo m, DisplayTopology.Snapshot topo)
    {
        try
        {
            if (Locate(topo, m.Device, out var p))
            {
                var dpi = new DPI_GET { header = Header(GET_DPI_SCALE, Marshal.SizeOf<DPI_GET>(), p.sourceInfo.adapterId.LowPart, p.sourceInfo.adapterId.HighPart, p.sourceInfo.id) };
                if (DisplayConfigGetDeviceInfo(ref dpi) == 0) ApplyScale(m, dpi.minRel, dpi.curRel, dpi.maxRel);
                var color = new COLOR_GET { header = Header(GET_ADVANCED_COLOR_INFO, Marshal.SizeOf<COLOR_GET>(), p.targetInfo.adapterId.LowPart, p.targetInfo.adapterId.HighPart, p.targetInfo.id) };
                if (DisplayConfigGetDeviceInfo(ref color) == 0)
                {
                    m.HdrSupported = (color.value & 1) != 0;
                    m.HdrOn = (color.value & 2) != 0;
                    m.BitsPerColor = (int)color.bitsPerColorChannel;
                }
            }
        }
        catch (Exception)
        {
        }
        try
        {
            var edid = EdidOf(m.Device);
            if (edid != null && edid.Length >= 128) ApplyEdid(m, edid);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Scaling from the API's steps relative to the recommended one (minRel is how far below it the smallest step is).</summary>
    internal static void ApplyScale(MonitorInfo m, int minRel, int curRel, int maxRel)
    {
        int recommended = Math.Clamp(-minRel, 0, DpiSteps.Length - 1);
        int current = recommended + curRel;
        if (current < 0 || current >= DpiSteps.Length) return;
        m.ScaleRecommended = DpiSteps[recommended];
        m.ScalePercent = DpiSteps[current];
        m.ScaleOptions = DpiSteps.Take(Math.Clamp(recommended + maxRel + 1, 1, DpiSteps.Length)).ToList();
    }

    /// <summary>Diagonal, year, FreeSync range, colour depth (when DisplayConfig gave none) and native top rate from the EDID.</summary>
    internal static void ApplyEdid(MonitorInfo m, byte[] edid)
    {
        if (edid[21] > 0 && edid[22] > 0) m.DiagonalInch = Math.Sqrt(edid[21] * edid[21] + edid[22] * edid[22]) / 2.54;
        var doc = EdidDocument.Parse(edid);
        if (doc == null) return;
        m.Year = doc.Year;
        if (m.BitsPerColor == 0 && (edid[20] & 0x80) != 0)
        {
            int depth = (edid[20] >> 4) & 7;
            if (depth is >= 1 and <= 6) m.BitsPerColor = 4 + 2 * depth;
        }
        if (HasFreeSync(edid) && doc.Range is { } range && range.MaxV > range.MinV)
        {
            m.HasVrr = true;
            m.VrrKind = "FreeSync";
            m.VrrMinHz = range.MinV;
            m.VrrMaxHz = range.MaxV;
        }
        int native = 0;
        foreach (var d in EdidBuilder.Dtds(edid))
            if (d.Width == m.NativeWidth && d.Height == m.NativeHeight) native = Math.Max(native, (int)Math.Round(d.Hz));
        m.NativeMaxHz = native > 0 ? native : m.MaxHz;
    }

    /// <summary>True when a CTA-861 block carries AMD's vendor-specific data block (OUI 00-00-1A).</summary>
    internal static bool HasFreeSync(byte[] edid)
    {
        for (int n = 1; n <= edid[126] && (n + 1) * 128 <= edid.Length; n++)
        {
            int b = n * 128;
            if (edid[b] != 2) continue;
            int end = b + Math.Min((int)edid[b + 2], 127);
            for (int at = b + 4; at < end; at += 1 + (edid[at] & 31))
            {
                int tag = edid[at] >> 5, len = edid[at] & 31;
                if (tag == 3 && len >= 3 && at + 3 < end && edid[at + 1] == 0x1A && edid[at + 2] == 0x00 && edid[at + 3] == 0x00) return true;
            }
        }
        return false;
    }

    /// <summary>Turns HDR on or off for the monitor; 0 = done, ErrNoTarget when it is not found, else the Win32 error.</summary>
    public static int SetHdr(MonitorInfo m, bool on)
    {
        if (!OperatingSystem.IsWindows() || !Locate(DisplayTopology.Capture(), m.Device, out var p)) return ErrNoTarget;
        var set = new COLOR_SET { header = Header(SET_ADVANCED_COLOR_STATE, Marshal.SizeOf<COLOR_SET>(), p.targetInfo.adapterId.LowPart, p.targetInfo.adapterId.HighPart, p.targetInfo.id), enable = on ? 1u : 0u };
        return DisplayConfigSetDeviceInfo(ref set);
    }

    /// <summary>Sets Windows scaling to one of the offered percentages; 0 = done, ErrNoMode for a step it does not offer.</summary>
    public static int SetScale(MonitorInfo m, int percent)
    {
        int step = Array.IndexOf(DpiSteps, percent);
        if (step < 0) return ErrNoMode;
        if (!OperatingSystem.IsWindows() || !Locate(DisplayTopology.Capture(), m.Device, out var p)) return ErrNoTarget;
        var get = new DPI_GET { header = Header(GET_DPI_SCALE, Marshal.SizeOf<DPI_GET>(), p.sourceInfo.adapterId.LowPart, p.sourceInfo.adapterId.HighPart, p.sourceInfo.id) };
        int r = DisplayConfigGetDeviceInfo(ref get);
        if (r != 0) return r;
        int rel = step - Math.Clamp(-get.minRel, 0, DpiSteps.Length - 1);
        if (rel < get.minRel || rel > get.maxRel) return ErrNoMode;
        var set = new DPI_SET { header = Header(SET_DPI_SCALE, Marshal.SizeOf<DPI_SET>(), p.sourceInfo.adapterId.LowPart, p.sourceInfo.adapterId.HighPart, p.sourceInfo.id), scaleRel = rel };
        return DisplayConfigSetDeviceInfo(ref set);
    }
}
