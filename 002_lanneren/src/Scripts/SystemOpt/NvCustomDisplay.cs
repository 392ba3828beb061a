/*
 * Wraps the NVIDIA driver library's custom display-mode functions. It picks the 64- or 32-bit
 * library to match the process and turns each function pointer it looks up by id into a typed
 * delegate. Marshalled structs are declared to match the native layouts, and NewCustom and ModeOf
 * build and read the custom-display record. A Win32 call that restores a device's registry display
 * mode sits next to them, and the result codes are negative numbers with names.
 */
using System;
using System.Runtime.InteropServices;

namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// P/Invoke wrapper around nvapi NV_CUSTOM_DISPLAY (custom display modes). Function
/// pointers are resolved via nvapi_QueryInterface; try/save two-phase (apply then persist).
/// </summary>
internal static partial class NvCustomDisplay {
    public const int Ok = 0;
    public const int ErrNoLibrary = -2;
    public const int ErrNoDevice = -6;
    public const int ErrEnd = -7;
    public const int ErrStructVersion = -9;
    public const int ErrNotSupported = -104;
    public const int ErrPrivilege = -137;
    public const int ErrModeChange = -150;
    public const int ErrConfig = -180;
    public const int ErrDisplayId = -187;
    public const int ErrTiming = -204;

    /// <summary>
    /// _init starts at int.MinValue, which none of the status constants above use.
    /// </summary>
    private static readonly object Gate = new();
    private static int _init = int.MinValue;

    // nvapi_QueryInterface ids and signatures:
    // STATUS NvAPI_Initialize()                                              0x0150E828
    // STATUS NvAPI_DISP_GetDisplayIdByDisplayName(name, uint* displayId)    0xAE457190
    // STATUS NvAPI_DISP_GetTiming(displayId, *timingIn, *timingOut)         0x175167E9
    // STATUS NvAPI_EnumCustomDisplay(id, index, *customDisplay)             0xA2072D59
    // STATUS NvAPI_TryCustomDisplay(id[], count, *customDisplay)            0x1F7DB630
    // STATUS NvAPI_DeleteCustomDisplay(id[], count, *customDisplay)         0x552E5B9B
    // STATUS NvAPI_SaveCustomDisplay(id[], count, tonly, mtonly)            0x49882876
    // STATUS NvAPI_RevertCustomDisplayTrial(id[], count)                    0xCBBD40F0
    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr QueryInterface64(uint id);
    /// <summary>
    /// This is the 32-bit counterpart to QueryInterface64. Fn chooses between the two with
    /// Environment.Is64BitProcess, because a process can only load a library built for its own
    /// bitness.
    /// </summary>
    [DllImport("nvapi.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr QueryInterface32(uint id);
    private const uint IdInitialize = 0x0150E828;
    private const uint IdGetDisplayIdByDisplayName = 0xAE457190;
    private const uint IdGetTiming = 0x175167E9;
    private const uint IdEnumCustomDisplay = 0xA2072D59;
    private const uint IdTryCustomDisplay = 0x1F7DB630;
    private const uint IdDeleteCustomDisplay = 0x552E5B9B;
    private const uint IdSaveCustomDisplay = 0x49882876;
    private const uint IdRevertCustomDisplayTrial = 0xCBBD40F0;
    private const int TimingCvtRb = 6;

    [DllImport("user32.dll", EntryPoint = "ChangeDisplaySettingsEx", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string deviceName, IntPtr devMode, IntPtr hwnd, uint flags, IntPtr lParam);

    /// <summary>
    /// Passing a null DEVMODE with flags 0 to ChangeDisplaySettingsEx returns the device to the
    /// mode stored in the registry. The call returns a DISP_CHANGE code, where 0 means success.
    /// </summary>
    public static int RestoreRegistryMode(string device) => ChangeDisplaySettingsEx(device, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);

    /// <summary>
    /// Each delegate mirrors one signature in the id list above. The ref uint parameters pass
    /// either a single display id or the first element of an id array by reference, and count says
    /// how many ids follow.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int InitFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int IdByNameFn([MarshalAs(UnmanagedType.LPStr)] string displayName, out uint displayId);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetTimingFn(uint displayId, ref NV_TIMING_INPUT input, out NV_TIMING timing);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int EnumFn(uint displayId, uint index, ref NV_CUSTOM_DISPLAY custom);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int TryFn(ref uint displayIds, uint count, ref NV_CUSTOM_DISPLAY custom);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DeleteFn(ref uint displayIds, uint count, ref NV_CUSTOM_DISPLAY custom);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SaveFn(ref uint displayIds, uint count, uint isThisOutputIdOnly, uint isThisMonitorIdOnly);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int RevertFn(ref uint displayIds, uint count);

    /// <summary>
    /// Each field stays null until it is assigned, and Fn also yields null when the driver has no
    /// pointer for an id, so callers must check before invoking.
    /// </summary>
    private static InitFn? _initialize;
    private static IdByNameFn? _idByName;
    private static GetTimingFn? _getTiming;
    private static EnumFn? _enum;
    private static TryFn? _try;
    private static DeleteFn? _delete;
    private static SaveFn? _save;
    private static RevertFn? _revert;

  /// <summary>
  /// Sequential layout makes field order and widths define the native layout. Reordering or
  /// resizing a field breaks marshalling and also changes the size that Version packs into the
  /// version field.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
    internal struct NV_TIMINGEXT {
        public uint flag; public ushort rr; public uint rrx1k; public uint aspect; public ushort rep; public uint status;
        public uint name0, name1, name2, name3, name4, name5, name6, name7, name8, name9;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct NV_TIMING {
        public ushort HVisible, HBorder, HFrontPorch, HSyncWidth, HTotal;
        public byte HSyncPol;
        public ushort VVisible, VBorder, VFrontPorch, VSyncWidth, VTotal;
            public byte VSyncPol;
        public ushort interlaced;
        public uint pclk;
        public NV_TIMINGEXT etc;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct NV_TIMING_INPUT {
        public uint version; public uint width, height;
            public float rr;
        public uint flag0, flag1, flag2;
        public int type;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct NV_CUSTOM_DISPLAY {
            public uint version;
        public uint width, height, depth;
        public int colorFormat;
        public float srcX, srcY, srcW, srcH, xRatio, yRatio;
            public NV_TIMING timing;
        public uint hwModeSetOnly;
    }

    /// <summary>
    /// Everything not set here is zero. The source width, source height and both ratios are set to
    /// 1, and the version is stamped from this struct's marshalled size.
    /// </summary>
    private static NV_CUSTOM_DISPLAY NewCustom() => new() {
        version = Version<NV_CUSTOM_DISPLAY>(1), srcW = 1, srcH = 1, xRatio = 1, yRatio = 1
    };
    /// <summary>
    /// The low 16 bits hold the marshalled size and the upper bits hold the version. For example,
    /// an 80-byte struct with ver 1 gives 80 | 0x10000 = 0x10050. The driver can reject a mismatch
    /// with ErrStructVersion.
    /// </summary>
    private static uint Version<T>(int ver) where T : struct => (uint)(Marshal.SizeOf<T>() | (ver << 16));

    /// <summary>
    /// Fn resolves the id through the library that matches the bitness. A zero pointer becomes null
    /// rather than an exception, so an unsupported function can be detected.
    /// </summary>
    private static T? Fn<T>(uint id) where T : Delegate {
        var p = Environment.Is64BitProcess ? QueryInterface64(id) : QueryInterface32(id);
        return p == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    /// <summary>
    /// Hz is the integer refresh rate, and ExactHz keeps any fractional rate.
    /// </summary>
    internal readonly record struct Mode(int Width, int Height, int Hz, double ExactHz);

    private static Mode ModeOf(in NV_CUSTOM_DISPLAY cd) {
        // Prefer rrx1k (the exact refresh); fall back to the integer rr.
        double exactHz = cd.timing.etc.rrx1k > 0 ? cd.timing.etc.rrx1k / 1000.0 : cd.timing.etc.rr;
        // A nonzero rr always wins; otherwise the rounded exact rate is used. For example, rr 0
        // and rrx1k 59940 give exactHz 59.94 and hz 60, while rr 144 and rrx1k 0 give 144 for
        // both. If both are zero, both are 0.
        int hz = cd.timing.etc.rr > 0 ? cd.timing.etc.rr : (int)Math.Round(exactHz);
        // The width and height are cast from uint to int.
        return new Mode((int)cd.width, (int)cd.height, hz, exactHz);
    }
}
