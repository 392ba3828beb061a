/*
 * Samples CPU, working-set memory and, where available, GPU use of other processes while a game
 * runs, and reduces them to a short list of heavy background processes. Sample is called
 * repeatedly with the game's pid. It enumerates processes outside the lock. Then, under Sync, it
 * diffs each pid's CPU time against the previous sample, folds the result into per-name
 * accumulators and records the current top process. TryHot and Trace read that state during the
 * session, while Take ranks the accumulators, returns up to eight entries and resets everything.
 * Begin, Stop and Take all reset the shared state, so the next Sample starts a fresh session.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;

namespace lanneren.Services;

internal static class FpsBackgroundWatch
{
    /// <summary>
    /// Guards every static field below; process enumeration in Sample runs outside it, so only the
    /// bookkeeping is serialized.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Last seen total CPU time per pid, in 100-ns units, kept as the baseline for the next delta.
    /// </summary>
    private static readonly Dictionary<int, long> _last = new();
    /// <summary>
    /// Per-executable accumulators: processes sharing a name (case-insensitive) pool their CPU
    /// time, while the peaks come from a single process in a single sample.
    /// </summary>
    private static readonly Dictionary<string, Acc> _acc =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Executable names that are never sampled, matched against the snapshot's file name.
    /// </summary>
    private static readonly HashSet<string> _skip = new(StringComparer.OrdinalIgnoreCase)
    {
        "Idle", "System", "Registry", "Memory Compression", "Secure System",
        "smss.exe", "csrss.exe", "wininit.exe", "services.exe", "lsass.exe", "fontdrvhost.exe"
    };
    /// <summary>
    /// Tick of the previous Sample; the gap to the current tick is the wall interval that CPU
    /// deltas are divided by.
    /// </summary>
    private static long _mark;
    /// <summary>
    /// Tick of the first Sample of the session; Take measures its average over the time since then.
    /// </summary>
    private static long _origin;
    private static float _hotCpu;
    private static long _hotRam;
    private static bool _running;
    private static string _hotName = "";
    private static readonly List<string> _trace = new();
    public static void Begin(int gamePid)
    {
        lock (Sync) Reset(true);
    }

    public static void Stop()
    {
        lock (Sync) Reset(false);
    }

    private static void Reset(bool running)
    {
        _last.Clear(); _acc.Clear();
        _hotName = ""; _hotCpu = 0f; _hotRam = 0; _mark = 0; _origin = 0;
        _running = running;
        _trace.Clear();
    }

    /// <summary>
    /// Reports the process that led CPU in the latest sample; false when stopped, when nothing
    /// reached 8%, or when the name is blank.
    /// </summary>
    public static bool TryHot(out string name, out float cpu)
    {
        lock (Sync)
        {
            name = _hotName; cpu = _hotCpu;
            return _running && cpu >= 8f && !string.IsNullOrWhiteSpace(name);
        }
    }

    public static void Sample(int gamePid)
    {
        if (!Enabled())
        {
            Stop();
            return;
        }
        long now = Environment.TickCount64;
        var procs = new Dictionary<int, (string Name, long CpuTicks, long Ram)>(64);
        // A failed snapshot returns before any state changes, so _mark is not moved and the next
        // interval is measured from the previous sample.
        IntPtr snap = CreateToolhelp32Snapshot(SnapProcess, 0);
        if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return;
        try
        {
            // dwSize must hold the struct size before Process32First is called, as the Toolhelp
            // API requires.
            var entry = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf<ProcessEntry32>() };
            if (!Process32First(snap, ref entry)) return;
            int self = Environment.ProcessId;
            // A continue inside this do-while jumps to the while condition, so skipped entries
            // still advance with Process32Next; the walk ends after 240 sampled processes.
            do
            {
                int pid = (int)entry.th32ProcessID;
                if (pid <= 4 || pid == gamePid || pid == self) continue;
                string name = entry.szExeFile ?? "";
                if (name.Length == 0 || _skip.Contains(name)) continue;
                IntPtr h = OpenProcess(QueryLimited, false, pid);
                if (h == IntPtr.Zero) continue;
                try
                {
                    // Kernel plus user time, both in 100-ns units; a continue here still runs the
                    // finally that closes the handle.
                    if (!GetProcessTimes(h, out _, out _, out var k, out var u)) continue;
                    long ct = k + u;
                    if (ct <= 0) continue;
                    long ram = 0;
                    var mc = new ProcessMemoryCounters { cb = (uint)Marshal.SizeOf<ProcessMemoryCounters>() };
                    // If the memory query fails, RAM stays 0 but the CPU time is still recorded.
                    if (GetProcessMemoryInfo(h, ref mc, mc.cb)) ram = (long)mc.WorkingSetSize;
                    procs[pid] = (name, ct, ram);
                }
                finally { CloseHandle(h); }
            } while (Process32Next(snap, ref entry) && procs.Count < 240);
        }
        finally { CloseHandle(snap); }
        lock (Sync)
        {
            // A Sample after Stop or Take restarts the session from empty state.
            if (!_running) Reset(true);
            if (_origin == 0) _origin = now;
            // The first sample of a session yields 0, which the 250 ms test below turns into a
            // seeding pass.
            long wallMs = _mark == 0 ? 0 : now - _mark;
            _mark = now;
            string hotName = ""; double hotPct = 0; long hotRam = 0;
            int procCount = Math.Max(1, Environment.ProcessorCount);
            var live = new HashSet<int>(procs.Keys);
            foreach (var kv in procs)
            {
                // Seeds or reseeds the baseline without measuring when the pid is new, the
                // interval is under 250 ms, or the counter went backwards, for example because a
                // pid was reused by a younger process.
                if (!_last.TryGetValue(kv.Key, out long prev) || wallMs < 250 || kv.Value.CpuTicks < prev)
                {
                    _last[kv.Key] = kv.Value.CpuTicks; continue;
                }
                // Converts 100-ns units to milliseconds: a delta of 5,000,000 gives 500 ms.
                double dMs = (kv.Value.CpuTicks - prev) / 10000d;
                _last[kv.Key] = kv.Value.CpuTicks;
                if (dMs <= 0) continue;
                if (!_acc.TryGetValue(kv.Value.Name, out var a)) { a = new Acc(); _acc[kv.Value.Name] = a; }
                a.CpuMs += dMs;
                // Share of the whole machine: 500 ms of CPU over 1000 ms of wall time on 8 logical
                // processors gives 500/1000/8*100 = 6.25%.
                double pct = dMs / wallMs / procCount * 100d;
                if (pct > a.PeakCpu) a.PeakCpu = (float)pct;
                if (kv.Value.Ram > a.PeakRam) a.PeakRam = kv.Value.Ram;
                if (pct > hotPct) { hotPct = pct; hotName = kv.Value.Name; hotRam = kv.Value.Ram; }
            }
            // Pruning only runs once _last exceeds the current snapshot by more than 8 entries; it
            // then drops every pid absent from this snapshot.
            if (_last.Count > procs.Count + 8)
            {
                var gone = new List<int>();
                foreach (int pid in _last.Keys) if (!live.Contains(pid)) gone.Add(pid);
                foreach (int pid in gone) _last.Remove(pid);
            }
            // Below 8% the hot fields are cleared, so TryHot returns false until a process crosses
            // the threshold again.
            if (hotPct >= 8) { _hotName = hotName; _hotCpu = (float)hotPct; _hotRam = hotRam; }
            else { _hotName = ""; _hotCpu = 0; _hotRam = 0; }

            // NVIDIA per-process GPU usage; failures are ignored.
            string hotGpu = ""; float hotGpuPct = 0f;
            try
            {
                // Maps pid to a GPU percentage. Only pids that passed the CPU sampling filters are
                // looked up, and a process seen only here still gets an accumulator for its GPU
                // and RAM peaks.
                var gpuPids = new Dictionary<int, int>();
                NvmlGpu.FillProcessGpu(gpuPids);
                foreach (var kv in procs)
                {
                    if (!gpuPids.TryGetValue(kv.Key, out int gp)) continue;
                    if (!_acc.TryGetValue(kv.Value.Name, out var ga)) { ga = new Acc(); _acc[kv.Value.Name] = ga; }
                    if (gp > ga.PeakGpu) ga.PeakGpu = gp;
                    if (kv.Value.Ram > ga.PeakRam) ga.PeakRam = kv.Value.Ram;
                    if (gp > hotGpuPct) { hotGpuPct = gp; hotGpu = kv.Value.Name; }
                }
            }
            catch { }

            // Adds one line per Sample, which is empty when nothing crosses the thresholds; the
            // list stops growing at MaxTrace until the next reset.
            if (_trace.Count < MaxTrace) _trace.Add(SpikeLine(hotName, hotPct, hotRam, hotGpu, hotGpuPct));
        }
    }

    public static string[] Trace()
    {
        // Returns a copy, so callers iterate outside the lock.
        lock (Sync) return _trace.ToArray();
    }

    public static FpsSessionVault.FpsBgUse[] Take()
    {
        lock (Sync)
        {
            double elapsedSec = _origin == 0 ? 0 : (Environment.TickCount64 - _origin) / 1000.0;
            var list = new List<FpsSessionVault.FpsBgUse>();
            // With under 2 s of data or no accumulators the result is empty, but the reset below
            // still runs.
            if (elapsedSec >= 2 && _acc.Count > 0)
            {
                int procCount = Math.Max(1, Environment.ProcessorCount);
                foreach (var kv in _acc.OrderByDescending(kv => Score(kv.Value)))
                {
                    // Average over the session: 12,000 ms of CPU over 60 s on 4 processors gives
                    // 12000/60000/4*100 = 5%.
                    float cpuAvg = (float)(kv.Value.CpuMs / (elapsedSec * 1000d) / procCount * 100d);
                    float cpuPeak = kv.Value.PeakCpu;
                    float ramMb = kv.Value.PeakRam <= 0 ? 0 : (float)(kv.Value.PeakRam / (1024d * 1024d));
                    bool busy = cpuPeak >= 8 || kv.Value.PeakGpu >= 5;
                    bool heavyRam = ramMb >= 250;
                    // An entry is kept when peak CPU is at least 8%, peak GPU at least 5%, peak
                    // RAM at least 250 MB, or average or peak CPU at least 2%.
                    if (!busy && !heavyRam && cpuAvg < 2 && cpuPeak < 2) continue;
                    list.Add(new FpsSessionVault.FpsBgUse
                    {
                        Name = kv.Key,
                        CpuPercent = cpuPeak,
                        CpuAvg = cpuAvg,
                        RamMb = ramMb,
                        GpuPercent = kv.Value.PeakGpu,
                    });
                    // Entries arrive in descending Score order, so this cap keeps the eight
                    // highest-scoring qualifying processes.
                    if (list.Count >= 8) break;
                }
            }
            // Take consumes the session: all state is cleared and marked stopped until the next
            // Sample restarts it.
            Reset(false);
            return list.ToArray();
        }
    }

    private static double Score(Acc acc)
    {
        // Example: 20% peak CPU, no GPU and a 512 MB peak give 20 + 0 + 2 = 22.
        return acc.PeakCpu + acc.PeakGpu + (acc.PeakRam / 268435456d); // +1 per 256MB
    }

    /// <summary>
    /// Produces text such as "foo CPU 12% RAM 340M | bar GPU 30%", or an empty string when neither
    /// the CPU nor the GPU threshold is met.
    /// </summary>
    private static string SpikeLine(string cpuName, double cpuPct, long cpuRam, string gpuName, float gpuPct)
    {
        var c = System.Globalization.CultureInfo.InvariantCulture;
        string cpu = "";
        if (cpuPct >= 8 && cpuName.Length > 0)
        {
            cpu = $"{TrimExe(cpuName)} CPU {cpuPct.ToString("0", c)}%";
            string r = RamText(cpuRam);
            if (r.Length > 0) cpu += " RAM " + r;
        }
        // When the same process leads both CPU and GPU and has a CPU entry, the GPU figure is
        // appended to it instead of naming the process twice.
        if (cpu.Length > 0 && gpuName.Length > 0 && string.Equals(cpuName, gpuName, StringComparison.OrdinalIgnoreCase) && gpuPct >= 5f)
            return (cpu + $" GPU {gpuPct.ToString("0", c)}%").Trim();
        string gpu = gpuPct >= 5f && gpuName.Length > 0
            ? $"{TrimExe(gpuName)} GPU {gpuPct.ToString("0", c)}%"
            : "";
        return cpu.Length == 0 ? gpu : gpu.Length == 0 ? cpu : $"{cpu} | {gpu}";
    }

    private static string TrimExe(string name)
    {
        // "game.exe" becomes "game", while a bare ".exe" is returned unchanged.
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && name.Length > 4
            ? name[..^4]
            : name;
    }

    private static string RamText(long bytes)
    {
        // Under 1 MiB gives no text; 1.5 GiB gives "1.5G" and 340 MiB gives "340M".
        if (bytes < 1024L * 1024) return "";
        var c = System.Globalization.CultureInfo.InvariantCulture;
        return bytes >= 1024L * 1024 * 1024
            ? (bytes / (1024d * 1024 * 1024)).ToString("0.0", c) + "G"
            : (bytes / (1024d * 1024)).ToString("0", c) + "M";
    }
    private static bool Enabled()
    {
        // False when there is no App or its setting is off; Sample then calls Stop on every tick.
        return Application.Current is App a && a.FpsTrackBackground;
    }

    /// <summary>
    /// CpuMs is CPU milliseconds summed across samples; PeakCpu and PeakGpu are percentages and
    /// PeakRam is in bytes.
    /// </summary>
    private sealed class Acc
    {
        public double CpuMs;
        public float PeakCpu;
        public long PeakRam;
        public float PeakGpu;
    }

    /// <summary>
    /// Field order and the 260-character name buffer must match the Win32 PROCESSENTRY32W layout
    /// for marshaling to work.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    /// <summary>
    /// Mirrors the Win32 PROCESS_MEMORY_COUNTERS layout; the UIntPtr fields follow the pointer size
    /// of the process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessMemoryCounters
    {
        public uint cb;
        public uint PageFaultCount;
        public UIntPtr PeakWorkingSetSize;
        public UIntPtr WorkingSetSize;
        public UIntPtr QuotaPeakPagedPoolUsage;
        public UIntPtr QuotaPagedPoolUsage;
        public UIntPtr QuotaPeakNonPagedPoolUsage;
        public UIntPtr QuotaNonPagedPoolUsage;
        public UIntPtr PagefileUsage;
        public UIntPtr PeakPagefileUsage;
    }

    private const uint SnapProcess = 0x00000002;
    private const uint QueryLimited = 0x1000;
    /// <summary>
    /// Upper bound on trace lines per session, one per Sample.
    /// </summary>
    private const int MaxTrace = 3600;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);

    [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode)]
    private static extern bool Process32First(IntPtr snap, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(IntPtr snap, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool GetProcessMemoryInfo(IntPtr process, ref ProcessMemoryCounters counters, uint size);
}
