using System.Globalization;
using System.Runtime.InteropServices;
using lanneren.Core;

namespace lanneren.Engine;

/// <summary>
/// The system tweaks a PRO session holds while a game runs: the minimum processor state of the
/// active power plan at 100% and a purge of the standby memory list. The plan's own values are
/// kept in a marker file first, so Exit (or the next start after a crash) puts them back.
/// </summary>
internal static class ProSessionTweaks
{
    private static readonly object Sync = new();
    private static Guid ProcessorSubgroup = new("54533251-82be-4824-96c1-47b60b740d00");
    private static Guid MinProcessorState = new("893dee8e-2bef-41e0-89c6-b55d0929964c");
    /// <summary>Windows' own minimum processor state of the built-in plans.</summary>
    private const uint WindowsDefaultMin = 5;
    private const int SystemMemoryListInformation = 80, MemoryPurgeStandbyList = 4;

    private static string MarkerPath => Path.Combine(AppPaths.Data, "pro", "cpumin.flag");

    public static void Enter(bool cpuMin, bool purgeStandby)
    {
        if (cpuMin) SetMinCpu(true);
        if (purgeStandby) PurgeStandby();
    }

    public static void Exit() => SetMinCpu(false);

    /// <summary>A session the app did not close (crash, power loss) left its marker: undo it now.</summary>
    public static void RecoverAtStartup()
    {
        if (File.Exists(MarkerPath)) SetMinCpu(false);
    }

    /// <summary>
    /// Without a marker to restore from, a plan of the list still at 100% is put back to the
    /// Windows default. Returns how many plans were reset.
    /// </summary>
    public static int ResetLeftoverMinCpu(Guid[] plans)
    {
        if (plans == null || File.Exists(MarkerPath)) return 0;
        int reset = 0;
        foreach (var plan in plans)
        {
            var p = plan;
            if (Read(ref p, out uint ac, out uint dc) && (ac >= 100 || dc >= 100)
                && Write(ref p, ac >= 100 ? WindowsDefaultMin : ac, dc >= 100 ? WindowsDefaultMin : dc))
                reset++;
        }
        if (reset > 0 && TryActiveScheme(out var active)) PowerSetActiveScheme(IntPtr.Zero, ref active);
        return reset;
    }

    /// <summary>On: remembers the active plan's values, then sets 100%. Off: restores the remembered values.</summary>
    public static void SetMinCpu(bool on)
    {
        lock (Sync)
        {
            try
            {
                if (on)
                {
                    if (!TryActiveScheme(out var scheme) || !Read(ref scheme, out uint ac, out uint dc)) return;
                    // An older marker already holds the plan's own values; 100% must not overwrite them.
                    if (!File.Exists(MarkerPath))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
                        File.WriteAllText(MarkerPath, scheme.ToString("D") + "|" + ac.ToString(CultureInfo.InvariantCulture) + "|" + dc.ToString(CultureInfo.InvariantCulture));
                    }
                    if (Write(ref scheme, 100, 100)) PowerSetActiveScheme(IntPtr.Zero, ref scheme);
                    return;
                }
                if (!File.Exists(MarkerPath)) return;
                var parts = File.ReadAllText(MarkerPath).Trim().Split('|');
                if (parts.Length == 3 && Guid.TryParse(parts[0], out var saved)
                    && uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint oldAc)
                    && uint.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out uint oldDc))
                {
                    // A failed write keeps the marker, so the next Exit or start tries again.
                    if (!Write(ref saved, Math.Min(oldAc, 100u), Math.Min(oldDc, 100u))) return;
                    if (TryActiveScheme(out var current) && current == saved)
                        PowerSetActiveScheme(IntPtr.Zero, ref current);
                }
                File.Delete(MarkerPath);
            }
            catch (Exception ex)
            {
                LiveTraceLog.Log("pro", "min cpu " + (on ? "on" : "off") + " failed: " + ex.GetType().Name);
            }
        }
    }

    /// <summary>The active plan's minimum processor state on AC power; null when it cannot be read.</summary>
    public static int? ReadMinCpu()
    {
        if (!TryActiveScheme(out var scheme) || !Read(ref scheme, out uint ac, out _)) return null;
        return (int)ac;
    }

    public static bool CanMinCpu(out string why)
    {
        why = ReadMinCpu() is null ? "the active power plan's minimum processor state cannot be read" : "";
        return why.Length == 0;
    }

    /// <summary>Empties the standby list (needs the profile-single-process privilege, so admin).</summary>
    public static bool PurgeStandby()
    {
        try
        {
            if (!EnablePrivilege("SeProfileSingleProcessPrivilege")) return false;
            int command = MemoryPurgeStandbyList;
            return NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int)) == 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Standby and free memory in bytes, from the system's memory lists.</summary>
    public static bool ReadMemoryLists(out long standbyBytes, out long freeBytes)
    {
        standbyBytes = freeBytes = 0;
        try
        {
            var info = new SYSTEM_MEMORY_LIST_INFORMATION { PageCountByPriority = new UIntPtr[8], RepurposedPagesByPriority = new UIntPtr[8] };
            if (NtQuerySystemInformation(SystemMemoryListInformation, ref info, Marshal.SizeOf<SYSTEM_MEMORY_LIST_INFORMATION>(), out _) != 0)
                return false;
            long page = Environment.SystemPageSize;
            long standby = 0;
            for (int i = 0; i < 8; i++) standby += (long)info.PageCountByPriority[i];
            standbyBytes = standby * page;
            freeBytes = ((long)info.FreePageCount + (long)info.ZeroPageCount) * page;
            return true;
        }
        catch (Exception) { return false; }
    }

    private static bool TryActiveScheme(out Guid scheme)
    {
        scheme = Guid.Empty;
        try
        {
            if (PowerGetActiveScheme(IntPtr.Zero, out IntPtr ptr) != 0 || ptr == IntPtr.Zero) return false;
            scheme = Marshal.PtrToStructure<Guid>(ptr);
            LocalFree(ptr);
            return true;
        }
        catch (Exception) { return false; }
    }

    private static bool Read(ref Guid scheme, out uint ac, out uint dc)
    {
        dc = 0;
        try
        {
            return PowerReadACValueIndex(IntPtr.Zero, ref scheme, ref ProcessorSubgroup, ref MinProcessorState, out ac) == 0
                && PowerReadDCValueIndex(IntPtr.Zero, ref scheme, ref ProcessorSubgroup, ref MinProcessorState, out dc) == 0;
        }
        catch (Exception) { ac = 0; return false; }
    }

    private static bool Write(ref Guid scheme, uint ac, uint dc)
    {
        try
        {
            return PowerWriteACValueIndex(IntPtr.Zero, ref scheme, ref ProcessorSubgroup, ref MinProcessorState, ac) == 0
                && PowerWriteDCValueIndex(IntPtr.Zero, ref scheme, ref ProcessorSubgroup, ref MinProcessorState, dc) == 0;
        }
        catch (Exception) { return false; }
    }

    private static bool EnablePrivilege(string name)
    {
        if (!OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle, 0x28, out IntPtr token)) return false;
        try
        {
            if (!LookupPrivilegeValue(null, name, out long luid)) return false;
            var state = new TOKEN_PRIVILEGES { Count = 1, Luid = luid, Attributes = 2 };
            return AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero) && Marshal.GetLastWin32Error() == 0;
        }
        finally { CloseHandle(token); }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES { public int Count; public long Luid; public int Attributes; }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_MEMORY_LIST_INFORMATION
    {
        public UIntPtr ZeroPageCount, FreePageCount, ModifiedPageCount, ModifiedNoWritePageCount, BadPageCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public UIntPtr[] PageCountByPriority;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public UIntPtr[] RepurposedPagesByPriority;
        public UIntPtr ModifiedPageCountPageFile;
    }

    [DllImport("powrprof.dll")] private static extern uint PowerGetActiveScheme(IntPtr root, out IntPtr scheme);
    [DllImport("powrprof.dll")] private static extern uint PowerSetActiveScheme(IntPtr root, ref Guid scheme);
    [DllImport("powrprof.dll")] private static extern uint PowerReadACValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, out uint value);
    [DllImport("powrprof.dll")] private static extern uint PowerReadDCValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, out uint value);
    [DllImport("powrprof.dll")] private static extern uint PowerWriteACValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, uint value);
    [DllImport("powrprof.dll")] private static extern uint PowerWriteDCValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, uint value);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr mem);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool LookupPrivilegeValue(string system, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, int len, IntPtr prev, IntPtr retLen);
    [DllImport("ntdll.dll")] private static extern int NtSetSystemInformation(int infoClass, ref int info, int length);
    [DllImport("ntdll.dll")] private static extern int NtQuerySystemInformation(int infoClass, ref SYSTEM_MEMORY_LIST_INFORMATION info, int length, out int returned);
}
