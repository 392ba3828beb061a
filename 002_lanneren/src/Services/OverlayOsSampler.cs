/*
 * Samples total and per-core CPU load, RAM load, GPU load, temperatures, clocks and VRAM for an
 * on-screen overlay, using Windows performance counters and LibreHardwareMonitor snapshots from
 * HardwareDataCollector. PeekHud records which sensor groups the caller wants and returns the
 * cached HudSensors at once. It also starts at most one background pass per 1.1 s; that pass,
 * FillHud, reads the sources, merges live values into the cache, and queues a look refresh on the
 * UI dispatcher when a group first becomes known. Counters are created lazily under Sync and need
 * one priming read, so the first call after creation or release yields no value. Clock peaks
 * persist across TryReadPace calls until ResetPace or Dispose.
 */
namespace lanneren.Services;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using lanneren.Core;
using lanneren.Core.Compat;

/// <summary>
/// On-demand OS/hardware samples for the RTSS OSD.
/// </summary>
internal static class OverlayOsSampler
{
    /// <summary>
    /// Total-CPU counter, created on the first TryReadCpuPercent call. Once _cpuFailed is set, no
    /// further creation is attempted until Dispose clears it.
    /// </summary>
    private static PerformanceCounter? _cpu;
    private static bool _cpuFailed;
    /// <summary>
    /// Stays false until the counter has had a second NextValue call, because a rate counter's
    /// first sample has nothing earlier to compare with.
    /// </summary>
    private static bool _primed;
    /// <summary>
    /// Tick of the last NotifyRequest on the collector. TryReadGpuAndTemps and TryReadPace share
    /// it, so together they nudge the collector at most once per 1.5 s.
    /// </summary>
    private static long _hwAt;
    /// <summary>
    /// Per-logical-core counters for TryReadHotCore, with the same failed and primed flags as the
    /// total counter.
    /// </summary>
    private static PerformanceCounter[]? _cores;
    private static bool _coresFailed;
    private static bool _coresPrimed;
    /// <summary>
    /// Highest clock in MHz seen by TryReadPace with clocks on. ResetPace and Dispose set it back
    /// to 0.
    /// </summary>
    private static float _cpuClockPeak;
    private static float _gpuClockPeak;
    /// <summary>
    /// Sync guards the performance counters. CacheLock guards only _hud, so PeekHud never waits on
    /// counter reads.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly object CacheLock = new();
    private static HudSensors _hud;
    /// <summary>
    /// A 0/1 flag taken by CompareExchange, so only one background pass runs at a time.
    /// </summary>
    private static int _hudBusy;
    /// <summary>
    /// Written by PeekHud on the caller's thread and read by FillHud on a pool thread, hence the
    /// Volatile access.
    /// </summary>
    private static int _wantCpu, _wantGpu, _wantTemp, _wantClocks;
    /// <summary>
    /// Count of every pass. FillHud uses it to declare the GPU or clock group known from the third
    /// pass on, even with no reading.
    /// </summary>
    private static int _hudPasses;
    private static long _hudAt;

    /// <summary>
    /// The Known flags only go from false to true in FillHud. Text fields hold preformatted display
    /// strings and stay null until their first live value arrives.
    /// </summary>
    public readonly struct HudSensors
    {
        public bool CpuKnown { get; init; }
        public float Cpu { get; init; }
        public bool RamKnown { get; init; }
        public int Ram { get; init; }
        public string Gpu { get; init; }
        public string CpuTemp { get; init; }
        public string GpuTemp { get; init; }
        public string CpuClock { get; init; }
        public string GpuClock { get; init; }
        public bool GpuKnown { get; init; }
        public bool ClockKnown { get; init; }
    }

    /// <summary>
    /// Each field is -1 when unavailable. Clocks are in MHz and VRAM in MB.
    /// </summary>
    public readonly struct PaceRead
    {
        public float CpuMhz { get; init; }
        public float CpuPeak { get; init; }
        public float GpuMhz { get; init; }
        public float GpuPeak { get; init; }
        public float GpuLoad { get; init; }
        public float CpuTemp { get; init; }
        public float GpuTemp { get; init; }
        public float VramUsedMb { get; init; }
        public float VramTotalMb { get; init; }
    }

    /// <summary>
    /// Each call overwrites the previous wanted flags. With all four false, no pass is scheduled
    /// and the last cache is returned unchanged; the struct is copied out under CacheLock.
    /// </summary>
    public static HudSensors PeekHud(bool cpu, bool gpu, bool temp, bool clocks)
    {
        Volatile.Write(ref _wantCpu, cpu ? 1 : 0);
        Volatile.Write(ref _wantGpu, gpu ? 1 : 0);
        Volatile.Write(ref _wantTemp, temp ? 1 : 0);
        Volatile.Write(ref _wantClocks, clocks ? 1 : 0);
        if (cpu || gpu || temp || clocks)
            ScheduleHud();
        lock (CacheLock)
            return _hud;
    }

    // One ~1s background pass fills every HUD sensor. Each source is sampled only when
    // its CPU/GPU/Temp/Clocks flag is wanted, and results merge into _hud, so the RTSS
    // loop only reads the cache.
    private static void ScheduleHud()
    {
        var now = Environment.TickCount64;
        // Throttle window: a call at tick 5000 after a pass started at 4200 sees 800 < 1100 and
        // returns without scheduling.
        if (now - Volatile.Read(ref _hudAt) < 1100)
            return;
        // _hudAt moves only after this call wins the busy flag, so a call that loses the race
        // leaves the window untouched.
        if (Interlocked.CompareExchange(ref _hudBusy, 1, 0) != 0)
            return;
        Volatile.Write(ref _hudAt, now);
        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            bool changed = false;
            try
            {
                // Exceptions are swallowed, and the finally block clears the busy flag so a failed
                // pass cannot block later passes.
                changed = FillHud();
            }
            catch { }
            finally { Volatile.Write(ref _hudBusy, 0); }
            // A refresh is queued only when a Known flag flips, not on every value change.
            if (changed)
            {
                try { UiDispatcher.Enqueue(OverlayHudService.RefreshLook); }
                catch { }
            }
        }, null);
    }

    /// <summary>
    /// Reads each wanted source, then merges the results into _hud under CacheLock. Returns true
    /// only when some group became known during this pass.
    /// </summary>
    private static bool FillHud()
    {
        bool wantCpu = Volatile.Read(ref _wantCpu) != 0;
        bool wantGpu = Volatile.Read(ref _wantGpu) != 0;
        bool wantTemp = Volatile.Read(ref _wantTemp) != 0;
        bool wantClocks = Volatile.Read(ref _wantClocks) != 0;

        float cpuPct = -1f;
        int ram = -1;
        bool cpuKnown = false, ramKnown = false;
        if (wantCpu)
        {
            var r = TryReadCpuPercent();
            if (r is null && !_cpuFailed && _cpu is not null)
            {
                Thread.Sleep(120);
                r = TryReadCpuPercent();
            }
            // Known also when the counter failed for good or is already primed but gave an invalid
            // value. In those cases cpuPct stays -1, and the cache stores -1.
            cpuKnown = r is not null || _cpuFailed || _primed;
            if (r is float cv) cpuPct = cv;

            // RAM is read only under the CPU flag; TotalBytes of 0 counts as no reading.
            var phys = lanneren.Engine.ProSessionTestMetrics.ReadPhysical();
            if (phys.TotalBytes > 0)
            {
                ram = phys.LoadPercent;
                ramKnown = true;
            }
        }

        string gpu = "", cpuT = "", gpuT = "";
        if (wantGpu || wantTemp)
            TryReadGpuAndTemps(out gpu, out cpuT, out gpuT);

        string cpuClk = "", gpuClk = "";
        if (wantClocks)
        {
            var pace = TryReadPace(clocks: true, vram: false);
            // Converts MHz to GHz with one decimal, so 4350 becomes "4.4". Values under 200,
            // including the -1 sentinel, are left blank.
            if (pace.CpuMhz >= 200) cpuClk = (pace.CpuMhz / 1000f).ToString("0.0", CultureInfo.InvariantCulture);
            if (pace.GpuMhz >= 200) gpuClk = (pace.GpuMhz / 1000f).ToString("0.0", CultureInfo.InvariantCulture);
        }

        int n = Interlocked.Increment(ref _hudPasses);
        bool gpuNow = Live(gpu) || Live(cpuT) || Live(gpuT);
        bool clockNow = Live(cpuClk) || Live(gpuClk);
        // Give sensors a few passes before marking them known without a value.
        bool gpuKnownNow = gpuNow || ((wantGpu || wantTemp) && n >= 3);
        // For example, on a machine with no clock sensors the third pass sets ClockKnown to true
        // while CpuClock and GpuClock stay null.
        bool clockKnownNow = clockNow || (wantClocks && n >= 3);

        lock (CacheLock)
        {
            // True only when a group's Known flag is newly set. Later value updates return false
            // and trigger no refresh.
            bool changed =
                (wantCpu && cpuKnown && !_hud.CpuKnown)
                || (wantCpu && ramKnown && !_hud.RamKnown)
                || ((wantGpu || wantTemp) && gpuKnownNow && !_hud.GpuKnown)
                || (wantClocks && clockKnownNow && !_hud.ClockKnown);
            // Stored values are kept whenever this pass has no live value, and the Known flags
            // latch. Cpu is overwritten whenever cpuKnown is true, even with -1.
            _hud = new HudSensors
            {
                CpuKnown = _hud.CpuKnown || cpuKnown,
                Cpu = cpuKnown ? cpuPct : _hud.Cpu,
                RamKnown = _hud.RamKnown || ramKnown,
                Ram = ramKnown ? ram : _hud.Ram,
                Gpu = Live(gpu) ? gpu : _hud.Gpu,
                CpuTemp = Live(cpuT) ? cpuT : _hud.CpuTemp,
                GpuTemp = Live(gpuT) ? gpuT : _hud.GpuTemp,
                CpuClock = Live(cpuClk) ? cpuClk : _hud.CpuClock,
                GpuClock = Live(gpuClk) ? gpuClk : _hud.GpuClock,
                GpuKnown = _hud.GpuKnown || gpuKnownNow,
                ClockKnown = _hud.ClockKnown || clockKnownNow,
            };
            return changed;
        }
    }

    /// <summary>
    /// Rejects null, blank and the "-" placeholder.
    /// </summary>
    private static bool Live(string? text) =>
        !string.IsNullOrWhiteSpace(text) && text != "-";

    /// <summary>
    /// Returns null on the call that creates the counter, on the priming read, and for NaN,
    /// infinite or negative readings. Any exception sets _cpuFailed, and every later call returns
    /// null until Dispose.
    /// </summary>
    public static float? TryReadCpuPercent()
    {
        lock (Sync)
        {
            if (_cpuFailed) return null;
            try
            {
                if (_cpu is null)
                {
                    _cpu = TryCreateCpuCounter();
                    if (_cpu is null) { _cpuFailed = true; return null; }
                    // This read starts the first sample interval; it has no usable value yet.
                    _cpu.NextValue();
                    _primed = false;
                    return null;
                }

                var value = _cpu.NextValue();
                if (!_primed) { _primed = true; return null; }
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0) return null;
                // Capped at 100, so a reading of 112.5 becomes 100.
                return Math.Min(100f, value);
            }
            catch { _cpuFailed = true; return null; }
        }
    }

    /// <summary>
    /// Releases everything Dispose does: the total counter, the core counters and both clock peaks.
    /// </summary>
    public static void ReleaseCpu() => Dispose();

    /// <summary>
    /// Outputs start as "-" and stay that way for any value not found, or when any exception
    /// occurs.
    /// </summary>
    public static void TryReadGpuAndTemps(out string gpuLoad, out string cpuTemp, out string gpuTemp)
    {
        gpuLoad = "-";
        cpuTemp = "-";
        gpuTemp = "-";
        try
        {
            HardwareDataCollector hwCollector = HardwareDataCollector.Instance;
            var now = Environment.TickCount64;
            if (now - Volatile.Read(ref _hwAt) >= 1500)
            {
                hwCollector.NotifyRequest();
                Volatile.Write(ref _hwAt, now);
            }

            var snap = hwCollector.GetHardwareSnapshot();
            float gpuPct = -1f, gpuC = -1f, cpuC = -1f;
            // Starting at int.MinValue lets the first adapter with a non-negative score win.
            int gpuScore = int.MinValue;
            HardwareSnapshot.Walk(snap, hw =>
            {
                if (hw.Type is LibreHardwareMonitor.Hardware.HardwareType.GpuNvidia or LibreHardwareMonitor.Hardware.HardwareType.GpuAmd or LibreHardwareMonitor.Hardware.HardwareType.GpuIntel)
                {
                    // A negative score drops the adapter entirely.
                    var score = lanneren.Engine.GpuDisplayPicker.Score(hw.Name, 0);
                    if (score < 0) return;
                    var pct = PickGpuLoad(hw);
                    var t = PickTemp(hw, gpu: true);
                    // Higher score wins; on equal scores the higher load wins. For example, two
                    // adapters both scoring 5 with loads 30 and 70 leave 70. The temperature
                    // follows the chosen adapter.
                    if (!PreferGpu(score, pct, gpuScore, gpuPct)) return;
                    gpuScore = score;
                    gpuPct = pct;
                    gpuC = t;
                }
                else if (hw.Type == LibreHardwareMonitor.Hardware.HardwareType.Cpu)
                {
                    var t = PickTemp(hw, gpu: false);
                    // CPU temperature is the maximum across all CPU hardware entries.
                    if (t > cpuC) cpuC = t;
                }
            });
            // Rounded without decimals, so 57.6 becomes "58%".
            if (gpuPct >= 0) gpuLoad = Math.Min(100f, gpuPct).ToString("0", CultureInfo.InvariantCulture) + "%";
            if (cpuC >= 0) cpuTemp = cpuC.ToString("0", CultureInfo.InvariantCulture) + "°";
            if (gpuC >= 0) gpuTemp = gpuC.ToString("0", CultureInfo.InvariantCulture) + "°";
        }
        catch { }
    }

    // Clocks, temps, GPU load and VRAM from the LHM collector snapshot.
    public static PaceRead TryReadPace(bool clocks, bool vram)
    {
        // Returned when neither clocks nor vram is requested, and on any exception.
        var none = new PaceRead
        {
            CpuMhz = -1, CpuPeak = -1, GpuMhz = -1, GpuPeak = -1,
            GpuLoad = -1, CpuTemp = -1, GpuTemp = -1, VramUsedMb = -1, VramTotalMb = -1,
        };
        if (!clocks && !vram) return none;
        try
        {
            HardwareDataCollector collector = HardwareDataCollector.Instance;
            var now = Environment.TickCount64;
            if (now - Volatile.Read(ref _hwAt) >= 1500)
            {
                collector.NotifyRequest();
                Volatile.Write(ref _hwAt, now);
            }

            var snap = collector.GetHardwareSnapshot();
            float cpuMhz = -1, gpuMhz = -1, gpuLoad = -1, cpuC = -1, gpuC = -1;
            float vramUsed = -1, vramTotal = -1;
            int gpuScore = int.MinValue, vramScore = int.MinValue;
            HardwareSnapshot.Walk(snap, hw =>
            {
                if (hw.Type is LibreHardwareMonitor.Hardware.HardwareType.GpuNvidia or LibreHardwareMonitor.Hardware.HardwareType.GpuAmd or LibreHardwareMonitor.Hardware.HardwareType.GpuIntel)
                {
                    var score = lanneren.Engine.GpuDisplayPicker.Score(hw.Name, 0);
                    if (score < 0) return;
                    var load = PickGpuLoad(hw);
                    if (!PreferGpu(score, load, gpuScore, gpuLoad)) return;
                    gpuScore = score;
                    gpuLoad = load;
                    gpuC = PickTemp(hw, gpu: true);
                    // With clocks off, gpuMhz stays -1.
                    gpuMhz = clocks ? PickClock(hw, gpu: true) : gpuMhz;
                    // The chosen adapter's VRAM replaces earlier values even when its read fails,
                    // so VRAM always describes the same adapter as the load figure.
                    if (vram && TryGpuVram(hw, out var used, out var total))
                    {
                        vramScore = score;
                        vramUsed = used;
                        vramTotal = total;
                    }
                    else if (vram)
                    {
                        vramScore = score;
                        vramUsed = -1;
                        vramTotal = -1;
                    }
                }
                else if (hw.Type == LibreHardwareMonitor.Hardware.HardwareType.Cpu)
                {
                    if (clocks)
                    {
                        var mhz = PickClock(hw, gpu: false);
                        if (mhz > cpuMhz) cpuMhz = mhz;
                    }
                    var t = PickTemp(hw, gpu: false);
                    if (t > cpuC) cpuC = t;
                }
            });

            // The peaks are returned even with clocks off, but updated only with clocks on. A
            // stored peak of 4800 with a current 4500 stays 4800.
            var cpuPeak = _cpuClockPeak;
            var gpuPeak = _gpuClockPeak;
            if (clocks)
            {
                if (cpuMhz > cpuPeak) cpuPeak = cpuMhz;
                if (gpuMhz > gpuPeak) gpuPeak = gpuMhz;
                _cpuClockPeak = cpuPeak;
                _gpuClockPeak = gpuPeak;
            }

            var vu = vramUsed;
            var vt = vramTotal;
            return new PaceRead
            {
                CpuMhz = cpuMhz,
                CpuPeak = cpuPeak,
                GpuMhz = gpuMhz,
                GpuPeak = gpuPeak,
                GpuLoad = gpuLoad,
                CpuTemp = cpuC,
                GpuTemp = gpuC,
                VramUsedMb = vu,
                VramTotalMb = vt,
            };
        }
        catch { return none; }
    }

    /// <summary>
    /// Setting the peaks to zero means the next valid clock reading becomes the new peak.
    /// </summary>
    public static void ResetPace()
    {
        _cpuClockPeak = 0f;
        _gpuClockPeak = 0f;
    }

    /// <summary>
    /// Gives the load of the busiest logical core. Returns false on the creating call, on the
    /// priming call, when the hottest core reads 0, and on failure.
    /// </summary>
    public static bool TryReadHotCore(out float pct)
    {
        pct = 0f;
        lock (Sync)
        {
            if (_coresFailed) return false;
            try
            {
                if (_cores is null)
                {
                    _cores = TryCreateCoreCounters();
                    if (_cores is null || _cores.Length == 0) { _coresFailed = true; return false; }
                    // Every core is read once here to start its sample interval.
                    foreach (var core in _cores) core.NextValue();
                    _coresPrimed = false;
                    return false;
                }

                // Hottest logical core, not the 0–100 average.
                float hot = 0f;
                foreach (var core in _cores)
                {
                    var v = core.NextValue();
                    // Counters are read even on the priming call so the next call has an interval.
                    // Because hot starts at 0, negative values never count.
                    if (!float.IsNaN(v) && !float.IsInfinity(v) && v >= 0 && v > hot) hot = v;
                }

                if (!_coresPrimed) { _coresPrimed = true; return false; }
                pct = Math.Min(100f, hot);
                return pct > 0f;
            }
            catch
            {
                _coresFailed = true;
                ReleaseHotCoreLocked();
                return false;
            }
        }
    }

    /// <summary>
    /// Public entry point that takes Sync before releasing the core counters.
    /// </summary>
    public static void ReleaseHotCore()
    {
        lock (Sync)
            ReleaseHotCoreLocked();
    }

    /// <summary>
    /// Resets the failed flags, so later calls try to create the counters again.
    /// </summary>
    public static void Dispose()
    {
        lock (Sync)
        {
            try { _cpu?.Dispose(); } catch { }
            _cpu = null;
            _cpuFailed = false;
            _primed = false;
            ReleaseHotCoreLocked();
            _cpuClockPeak = 0f;
            _gpuClockPeak = 0f;
        }
    }

    /// <summary>
    /// The caller must hold Sync.
    /// </summary>
    private static void ReleaseHotCoreLocked()
    {
        if (_cores is not null)
        {
            foreach (var c in _cores)
            {
                try { c.Dispose(); } catch { }
            }
        }

        _cores = null;
        _coresFailed = false;
        _coresPrimed = false;
    }

    /// <summary>
    /// Prefers the Processor Information utility counter and falls back to Processor time when no
    /// instance of it can be opened.
    /// </summary>
    private static PerformanceCounter[]? TryCreateCoreCounters()
    {
        var utility = TryCores("Processor Information", "% Processor Utility");
        if (utility is { Length: > 0 }) return utility;
        return TryCores("Processor", "% Processor Time");
    }

    private static PerformanceCounter[]? TryCores(string category, string counterName)
    {
        string[] names;
        try { names = new PerformanceCounterCategory(category).GetInstanceNames(); }
        catch { return null; }

        var list = new List<PerformanceCounter>(names.Length);
        foreach (var name in names)
        {
            // Skips aggregate instances such as "_Total" or per-group "0,_Total", and any instance
            // named with Idle.
            if (string.IsNullOrWhiteSpace(name) ||
                name.Contains("Total", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Idle", StringComparison.OrdinalIgnoreCase))
                continue;
            // Counters are opened read-only. A core whose counter fails is skipped rather than
            // failing the whole set.
            try { list.Add(new PerformanceCounter(category, counterName, name, true)); }
            catch { }
        }
        // Returns null, not an empty array, so the caller falls back to the second category.
        return list.Count > 0 ? list.ToArray() : null;
    }

    private static float PickClock(LhmHardwareSnap hw, bool gpu)
    {
        float best = -1;
        foreach (var s in hw.Sensors)
        {
            if (s.SensorType != LibreHardwareMonitor.Hardware.SensorType.Clock) continue;
            // Readings outside 200–8000 MHz are discarded.
            if (s.Value is not { } v || float.IsNaN(v) || v < 200 || v > 8000) continue;
            var n = s.Name ?? "";
            if (gpu)
            {
                // Only GPU Core clocks; skip memory clocks.
                if (n.IndexOf("GPU Core", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                if (n.IndexOf("Memory", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
            }
            else
            {
                // Per-core clocks only; skip effective, bus and average readings.
                if ((n.IndexOf("Core #", StringComparison.OrdinalIgnoreCase) < 0 &&
                     n.IndexOf("Core ", StringComparison.OrdinalIgnoreCase) < 0) ||
                    n.IndexOf("Effective", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Bus", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Average", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
            }
            // Keeps the fastest matching core or GPU clock.
            if (v > best) best = v;
        }
        return best;
    }

    // NVIDIA: Data "D3D Dedicated"; AMD: Data "GPU Memory Used/Total";
    // Data sensors can be GB - convert to MB for RTSS {VRAM}.
    private static bool TryGpuVram(LhmHardwareSnap hw, out float usedMb, out float totalMb)
    {
        usedMb = -1f;
        totalMb = -1f;
        float nvUsed = -1f, nvTotal = -1f, amdUsed = -1f, amdTotal = -1f;
        foreach (var s in hw.Sensors)
        {
            if (s.SensorType is not (LibreHardwareMonitor.Hardware.SensorType.Data or LibreHardwareMonitor.Hardware.SensorType.SmallData))
                continue;
            if (s.Value is not { } v || float.IsNaN(v) || v < 0) continue;
            // A Data sensor at or below 64 is treated as GB, so 11.5 becomes 11776 MB. SmallData
            // is taken as MB already.
            var mb = s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Data && v <= 64f ? v * 1024f : v;
            var n = s.Name ?? "";
            // If several sensors match the same name, the last one read wins.
            if (n.IndexOf("D3D Dedicated Memory Used", StringComparison.OrdinalIgnoreCase) >= 0) nvUsed = mb;
            else if (n.IndexOf("D3D Dedicated Memory Total", StringComparison.OrdinalIgnoreCase) >= 0) nvTotal = mb;
            else if (n.IndexOf("GPU Memory Used", StringComparison.OrdinalIgnoreCase) >= 0) amdUsed = mb;
            else if (n.IndexOf("GPU Memory Total", StringComparison.OrdinalIgnoreCase) >= 0) amdTotal = mb;
        }
        // Prefer the AMD pair; NVIDIA dedicated pair is valid too.
        if (PairOk(amdUsed, amdTotal)) { usedMb = amdUsed; totalMb = amdTotal; return true; }
        if (PairOk(nvUsed, nvTotal)) { usedMb = nvUsed; totalMb = nvTotal; return true; }
        return false;
    }

    /// <summary>
    /// Total must be at least 512 MB, and used may exceed total by up to 5%. With a total of 8192,
    /// used can be at most 8601.6.
    /// </summary>
    private static bool PairOk(float used, float total) =>
        total >= 512f && used >= 0f && used <= total * 1.05f;

    /// <summary>
    /// Ranks adapters by score first and uses load only to break ties.
    /// </summary>
    private static bool PreferGpu(int score, float load, int bestScore, float bestLoad)
    {
        if (score > bestScore) return true;
        if (score < bestScore) return false;
        return load > bestLoad;
    }

    /// <summary>
    /// Priority is "GPU Core", then "D3D 3D", then the first load sensor not named with memory. The
    /// last matching core or D3D sensor wins.
    /// </summary>
    private static float PickGpuLoad(LhmHardwareSnap hw)
    {
        float d3d = -1f, core = -1f, any = -1f;
        foreach (var s in hw.Sensors)
        {
            if (s.SensorType != LibreHardwareMonitor.Hardware.SensorType.Load) continue;
            if (s.Value is not { } v || float.IsNaN(v) || v < 0) continue;
            var n = s.Name ?? "";
            if (n.IndexOf("GPU Core", StringComparison.OrdinalIgnoreCase) >= 0) core = v;
            else if (n.IndexOf("D3D 3D", StringComparison.OrdinalIgnoreCase) >= 0) d3d = v;
            else if (any < 0 && n.IndexOf("memory", StringComparison.OrdinalIgnoreCase) < 0) any = v;
        }
        if (core >= 0) return core;
        if (d3d >= 0) return d3d;
        return any;
    }

    /// <summary>
    /// Only readings from 1 to 120 degrees count. The highest-priority name wins, and on a tie the
    /// first sensor found is kept.
    /// </summary>
    private static float PickTemp(LhmHardwareSnap hw, bool gpu)
    {
        float best = -1;
        int bestPri = -1;
        foreach (var s in hw.Sensors)
        {
            if (s.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature) continue;
            if (s.Value is not { } v || float.IsNaN(v) || v < 1 || v > 120) continue;
            var n = s.Name ?? "";
            int pri;
            if (gpu)
            {
                // "GPU Core" first, then "Hot Spot", then any other GPU temperature.
                if (n.IndexOf("GPU Core", StringComparison.OrdinalIgnoreCase) >= 0) pri = 4;
                else if (n.IndexOf("Hot Spot", StringComparison.OrdinalIgnoreCase) >= 0) pri = 2;
                else pri = 1;
            }
            else
            {
                // Package first, then Tctl, then CCD.
                if (n.IndexOf("Package", StringComparison.OrdinalIgnoreCase) >= 0) pri = 5;
                else if (n.IndexOf("Tctl", StringComparison.OrdinalIgnoreCase) >= 0) pri = 4;
                else if (n.IndexOf("CCD", StringComparison.OrdinalIgnoreCase) >= 0) pri = 2;
                else pri = 1;
            }
            if (pri > bestPri) { bestPri = pri; best = v; }
        }
        return best;
    }

    /// <summary>
    /// Uses the same category fallback as the per-core counters, but reads the "_Total" instance.
    /// </summary>
    private static PerformanceCounter? TryCreateCpuCounter()
    {
        try { return new PerformanceCounter("Processor Information", "% Processor Utility", "_Total", true); }
        catch { }
        try { return new PerformanceCounter("Processor", "% Processor Time", "_Total", true); }
        catch { }
        return null;
    }
}
