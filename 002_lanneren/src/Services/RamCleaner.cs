using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using lanneren.Core;

namespace lanneren.Services;

/// <summary>What one RAM clean freed: bytes of physical memory that became available and how many
/// processes had their working set trimmed.</summary>
public sealed class RamCleanResult
{
    public long FreedBytes { get; init; }
    public int Trimmed { get; init; }
}

/// <summary>Live state during a clean: physical memory in use and in total, and what is freed so far.</summary>
public sealed class RamCleanProgress
{
    public long UsedBytes { get; init; }
    public long TotalBytes { get; init; }
    public long FreedBytes { get; init; }
    /// <summary>The process being trimmed, or empty.</summary>
    public string ProcessName { get; init; } = "";
}

/// <summary>Frees physical memory: trims the working set of every process it may open (except the
/// names to skip, e.g. a running game, and the user's RAM-clean skip list) and then, with Home's standby box ticked, purges the standby list. Off Windows, or without
/// the rights, it frees nothing and says so with a zero result.</summary>
public static class RamCleaner
{
    /// <summary>One clean with nothing reported on the way.</summary>
    public static Task<RamCleanResult> Clean(IEnumerable<string> skipNames = null) => Task.Run(() => Run(skipNames, null));

    public static Task<RamCleanResult> CleanWithProgress(IEnumerable<string> skipNames = null, IProgress<RamCleanProgress> progress = null)
        => Task.Run(() => Run(skipNames, progress));

    /// <summary>"512 KB", "1.4 MB", "2.1 GB" (invariant, one decimal from MB up).</summary>
    public static string FormatBytes(long bytes)
    {
        double b = Math.Max(0, bytes);
        if (b >= 1L << 30) return (b / (1L << 30)).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        if (b >= 1L << 20) return (b / (1L << 20)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        return Math.Round(b / 1024).ToString("0", CultureInfo.InvariantCulture) + " KB";
    }

    /// <summary>Gigabytes with one decimal, without the unit ("7.8").</summary>
    public static string FormatGb(long bytes) => (Math.Max(0, bytes) / (double)(1L << 30)).ToString("0.0", CultureInfo.InvariantCulture);

    private static RamCleanResult Run(IEnumerable<string> skipNames, IProgress<RamCleanProgress> progress)
    {
        if (!OperatingSystem.IsWindows() || !TryMemory(out long total, out long availBefore))
            return new RamCleanResult();
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The user's skip list (Tools/Home "Skip list" editor) is left alone by every clean.
        foreach (var n in (skipNames ?? Array.Empty<string>()).Concat(ProProcessListUi.ParseNames(lanneren.Engine.Management.ProDataVault.GetList(lanneren.Engine.Management.ProDataVault.ListKeys.RamCleanSkipList))))
            if (!string.IsNullOrWhiteSpace(n)) skip.Add(System.IO.Path.GetFileNameWithoutExtension(n.Trim()));
        int self = Environment.ProcessId, trimmed = 0, i = 0;
        var procs = Process.GetProcesses();
        foreach (var p in procs)
        {
            string name = "";
            try
            {
                name = p.ProcessName;
                if (p.Id <= 4 || p.Id == self || skip.Contains(name)) continue;
                IntPtr h = OpenProcess(ProcessSetQuota | ProcessQueryLimited, false, p.Id);
                if (h == IntPtr.Zero) continue;
                try { if (EmptyWorkingSet(h)) trimmed++; }
                finally { CloseHandle(h); }
            }
            catch { }
            finally { p.Dispose(); }
            if (progress != null && ++i % 16 == 0) Report(progress, total, availBefore, name);
        }
        if (Microsoft.UI.Xaml.Application.Current is App { RamCleanStandby: true })
            PurgeStandby();
        TryMemory(out _, out long availAfter);
        Report(progress, total, availBefore);
        CrashProbe.Line("RAM clean trimmed=" + trimmed + " freed=" + Math.Max(0, availAfter - availBefore));
        return new RamCleanResult { FreedBytes = Math.Max(0, availAfter - availBefore), Trimmed = trimmed };
    }

    private static void Report(IProgress<RamCleanProgress> progress, long total, long availBefore, string name = "")
    {
        if (progress == null || !TryMemory(out _, out long avail)) return;
        progress.Report(new RamCleanProgress { TotalBytes = total, UsedBytes = total - avail, FreedBytes = Math.Max(0, avail - availBefore), ProcessName = name });
    }

    /// <summary>Standby list purge (needs the profile privilege an elevated process has); best effort.</summary>
    private static void PurgeStandby()
    {
        try
        {
            if (!EnablePrivilege("SeProfileSingleProcessPrivilege")) return;
            int command = MemoryPurgeStandbyList;
            NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
        }
        catch { }
    }

    private static bool EnablePrivilege(string name)
    {
        if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TokenAdjustPrivileges | TokenQuery, out IntPtr token)) return false;
        try
        {
            if (!LookupPrivilegeValue(null, name, out long luid)) return false;
            var tp = new TOKEN_PRIVILEGES { Count = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            return AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero) && Marshal.GetLastWin32Error() == 0;
        }
        finally { CloseHandle(token); }
    }

    private static bool TryMemory(out long total, out long available)
    {
        total = available = 0;
        try
        {
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (!GlobalMemoryStatusEx(ref m)) return false;
            total = (long)m.ullTotalPhys;
            available = (long)m.ullAvailPhys;
            return total > 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    private const uint ProcessSetQuota = 0x0100, ProcessQueryLimited = 0x1000, TokenAdjustPrivileges = 0x20, TokenQuery = 0x8, SePrivilegeEnabled = 0x2;
    private const int SystemMemoryListInformation = 80, MemoryPurgeStandbyList = 4;

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES { public uint Count; public long Luid; public uint Attributes; }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("psapi.dll")] private static extern bool EmptyWorkingSet(IntPtr process);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool LookupPrivilegeValue(string system, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, int len, IntPtr prev, IntPtr retLen);
    [DllImport("ntdll.dll")] private static extern int NtSetSystemInformation(int infoClass, ref int info, int length);
}
