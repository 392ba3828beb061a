/*
 * Measures CPU heat under a self-made load, and watches a GPU while some other load runs, turning
 * the samples into a TipLevel and a message key. RunAsync takes an idle baseline through
 * IdleAsync, starts Burn threads that share one linked token, samples Read and Watts once a
 * second, then cancels and joins the threads before Judge grades the run. WatchGpuAsync takes an
 * idle value such as GpuIdleAsync returns, polls ReadGpu, GpuWatts and GpuHotspot each second
 * while the alive callback holds, and grades inline. WithBenchStop can afterwards raise a result
 * to Change. The sensor readers return -1 when they get nothing usable.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using lanneren.Core;

namespace lanneren.Services.Config;

// CPU heat under sustained load. One below-normal-priority worker runs a
// vector loop on every logical processor for Seconds, while the package
// temperature, clock and power are sampled once a second. The GPU side
// only watches the card while something else loads it.
internal static class ConfigHeatTest
{
    /// <summary>
    /// Burn stores the first lane of its vector here when it stops, so its loop leaves a stored
    /// result; nothing in this class reads it back.
    /// </summary>
    private static volatile float _sink;

    /// <summary>
    /// Each sampling loop waits one second per step, so these are the most samples a CPU run or a
    /// GPU watch records.
    /// </summary>
    public static int Seconds => Debug(30);
    public static int GpuSeconds => Debug(60);

    // [CONFIG-DBG-BEGIN]
    private static int Debug(int seconds) => seconds;
    // [CONFIG-DBG-END]

    public static async Task<HeatResult> RunAsync(string cpuName, IProgress<HeatSample>? progress, CancellationToken ct)
    {
        // Cancellation during the idle probe below throws out of this method, because that probe
        // runs before the try block that marks a run as interrupted.
        int requested = Seconds;
        (int limit, bool clockHeavy) = Limit(cpuName);

        // Sampled before the load starts, so the rise has a baseline.
        float idle = await IdleAsync(ct).ConfigureAwait(false);

        // The linked source stops the workers either when the caller cancels or when the finally
        // block cancels it after normal completion.
        using var burn = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var workers = new List<Thread>();
        // Math.Max keeps at least one worker. The threads are background threads, so they cannot
        // hold the process open if the join times out.
        for (int i = 0; i < Math.Max(1, Environment.ProcessorCount); i++)
        {
            var t = new Thread(() => Burn(burn.Token)) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "cfg-heat" };
            workers.Add(t);
            t.Start();
        }

        // Peak starts at the idle reading, so failed reads (-1) never lower it; -1 elsewhere means
        // not read yet.
        float peak = idle, rise5 = -1f, held = -1f, endMhz = -1f;
        int recorded = 0;
        bool interrupted = false;
        float wattsPeak = -1f;

        try
        {
            for (int i = 1; i <= requested; i++)
            {
                await Task.Delay(1000, ct).ConfigureAwait(false);

                var (temp, mhz) = Read();
                float watts = Watts();
                if (watts > wattsPeak) wattsPeak = watts;
                recorded = i;
                if (temp > peak) peak = temp;
                // If the fifth read fails, rise5 stays -1, and the fallback after the loop uses
                // the peak instead.
                if (i == 5) rise5 = temp;
                // Held is the highest clock seen, and endMhz is the last positive one; Judge
                // compares the two to detect a clock drop.
                if (mhz > held) held = mhz;
                if (mhz > 0f) endMhz = mhz;
                // The CPU sample has no load figure, so -1 is passed in its place.
                progress?.Report(new HeatSample(i, temp, mhz, watts, -1f));
            }
        }
        catch (OperationCanceledException) { interrupted = true; }
        finally
        {
            // Workers check the token only between blocks of 200000 iterations, so each Join gets
            // up to two seconds before the thread is left running.
            burn.Cancel();
            foreach (var t in workers) t.Join(2000);
        }

        // When fewer than five samples were taken, the peak stands in for the five-second
        // temperature.
        if (rise5 < 0f) rise5 = peak;
        // For example, idle 40 °C and 72 °C at five seconds give a gain of 32, which Judge grades
        // as a jump. The gain is passed into Judge's rise5 parameter.
        float gain = idle > 0f && rise5 > 0f ? rise5 - idle : -1f;
        var (level, key) = Judge(idle, peak, gain, held, endMhz, limit, clockHeavy);
        bool amd = cpuName.Contains("AMD", StringComparison.OrdinalIgnoreCase) || cpuName.Contains("Ryzen", StringComparison.OrdinalIgnoreCase);

        return new HeatResult(idle, peak, gain, held, endMhz, limit, clockHeavy, level, key, recorded, interrupted, wattsPeak, amd, HeatPart.Cpu, -1f, -1f, false);
    }

    /// <summary>
    /// Each step computes sqrt(a * (b + 1)), which settles near 1.9999 and stays finite however
    /// long it runs; the vector width follows Vector&lt;float&gt; on the machine.
    /// </summary>
    private static void Burn(CancellationToken ct)
    {
        var a = new Vector<float>(1.0001f);
        var b = new Vector<float>(0.9999f);
        while (!ct.IsCancellationRequested)
        {
            for (int i = 0; i < 200000; i++) a = Vector.SquareRoot(a * b + a);
        }
        _sink = a[0];
    }

    // Temperature limit by vendor and series. The flag marks chips that are
    // meant to run up to their limit under load.
    internal static (int Limit, bool ClockHeavy) Limit(string cpu)
    {
        // Examples: 7800X3D gives (89, false) and 9800X3D gives (95, false); 7950X gives (95,
        // true); 5600X, or 5900X in "Ryzen 9 5900X", gives (90, false), because the first digit of
        // the model must be 7 or 9.
        string u = cpu.ToUpperInvariant();
        if (u.Contains("RYZEN"))
        {
            // X3D parts have their own limit: the 9000 series 95 °C, the others 89 °C.
            Match m = Regex.Match(u, @"\b([579])(\d)(\d{2})X3D\b");
            if (m.Success)
                return (m.Groups[1].Value == "9" ? 95 : 89, false);
            return Regex.Match(u, @"\b([79])\d{3}X?\b").Success ? (95, true) : (90, false);
        }
        // Names matching neither vendor fall through to 95.
        if (u.Contains("INTEL")) return (100, false);
        return (95, false);
    }

    // A clock drop near the limit outranks a fast rise, which outranks
    // plain heat; a chip that is hot by design only gets a softer note.
    private static (TipLevel, string) Judge(float idle, float peak, float rise5, float peakMhz, float endMhz, int limit, bool hotByDesign)
    {
        // A non-positive peak means no valid temperature was read at any point, idle included.
        if (peak <= 0f) return (TipLevel.Unknown, "cfg_hw_heat_unread");

        // Example: a held clock of 5000 MHz ending at 4100 MHz is below 4250 (85%); with a limit
        // of 95, a peak of 92 or more counts as throttling.
        bool throttled = peakMhz > 0f && endMhz > 0f && endMhz < peakMhz * 0.85 && peak >= limit - 3;
        if (throttled) return (TipLevel.Change, "cfg_hw_heat_throttle");

        // An unknown gain is -1, so it never reaches this threshold.
        if (rise5 >= 30f) return (TipLevel.Change, "cfg_hw_heat_jump");

        if (peak >= limit - 2)
        {
            return hotByDesign ? (TipLevel.Consider, "cfg_hw_heat_design")
                               : (TipLevel.Change, "cfg_hw_heat_hot");
        }

        // With a limit of 90, peaks from 78 up to just under 88 land here; from 88 on the check
        // above applies.
        if (peak >= limit - 12) return (TipLevel.Consider, "cfg_hw_heat_warm");
        return (TipLevel.Ok, "cfg_hw_heat_ok");
    }

    // GPU limits: 83 °C for NVIDIA cards, 90 °C for the rest.
    internal static int GpuLimit(string gpu)
    {
        // The name is matched by upper-case substrings, so any name containing RTX or GTX gets 83.
        string u = gpu.ToUpperInvariant();
        return u.Contains("NVIDIA") || u.Contains("GEFORCE") || u.Contains("RTX") || u.Contains("GTX") ? 83 : 90;
    }

    // Same sampling as the CPU idle read, on the GPU temperature.
    public static async Task<float> GpuIdleAsync(CancellationToken ct)
    {
        // The longest wait is about 2.8 seconds; a valid first read is kept only if no later read
        // is valid.
        float idle = -1f;
        for (int i = 0; i < 4; i++)
        {
            float t = ReadGpu().Item1;
            if (t > 0f)
            {
                idle = t;
                if (i >= 1) break;
            }
            await Task.Delay(700, ct).ConfigureAwait(false);
        }

        return idle;
    }

    public static HeatResult WithBenchStop(HeatResult r, string? benchStop)
    {
        // Only a stop text containing "temp" in any case changes the result.
        if (string.IsNullOrEmpty(benchStop) || !benchStop.Contains("temp", StringComparison.OrdinalIgnoreCase))
            return r;
        var stopped = r with { BenchTemp = true, Stopped = true };
        // A result already at Change keeps its own key; any other level is raised to Change with
        // the GPU heat key.
        return stopped.Level == TipLevel.Change ? stopped : stopped with { Level = TipLevel.Change, Key = "cfg_hw_gpu_hot" };
    }

    public static async Task<HeatResult> WatchGpuAsync(string gpuName, float idle, Func<bool> alive, IProgress<HeatSample>? progress, CancellationToken ct)
    {
        int requested = GpuSeconds;
        int limit = GpuLimit(gpuName);

        int recorded = 0;
        bool interrupted = false;
        // Here rise5 holds the tenth-second temperature, and gain subtracts idle from it.
        float peak = idle, held = -1f, endMhz = -1f, rise5 = -1f, gain = -1f;
        float wattsPeak = -1f, hotspotPeak = -1f;
        float loadSum = 0f; int loadN = 0;

        try
        {
            for (int i = 1; i <= requested; i++)
            {
                await Task.Delay(1000, ct).ConfigureAwait(false);

                // The load gets a few seconds to start before its absence ends the watch.
                if (i > 3 && !alive())
                {
                    // The alive callback is ignored for the first three seconds; after that, a
                    // false return ends the watch as interrupted.
                    interrupted = true;
                    break;
                }

                var (temp, mhz, load) = ReadGpu();
                float watts = GpuWatts();
                float spot = GpuHotspot();
                if (spot > hotspotPeak) hotspotPeak = spot;

                recorded = i;
                if (temp > peak) peak = temp;
                if (i == 10) rise5 = temp;
                if (mhz > held) held = mhz;
                if (mhz > 0f) endMhz = mhz;
                if (watts > wattsPeak) wattsPeak = watts;
                // Load is averaged only from the sixth sample on, and negative readings are
                // skipped.
                if (i > 5 && load >= 0) { loadSum += load; loadN++; }
                progress?.Report(new HeatSample(i, temp, mhz, watts, load));
            }
        }
        catch (OperationCanceledException) { interrupted = true; }

        // With no load samples the mean is -1, which skips the low-load verdict below.
        float meanLoad = loadN > 0 ? loadSum / loadN : -1f;
        gain = idle > 0f && rise5 > 0f ? rise5 - idle : -1f;

        // Example with limit 83: a peak of 82 or more is hot, 75 to 81 is warm; a hot spot of 100
        // over a core peak of 74 differs by 26 and wins first.
        TipLevel level;
        string key;
        // A hot spot far above the core temperature is called before the
        // rest; a card that was hardly loaded gets no verdict on its heat.
        if (peak <= 0f) { level = TipLevel.Unknown; key = "cfg_hw_gpu_unread"; }
        else if (hotspotPeak >= 105f || (hotspotPeak > 0f && hotspotPeak - peak >= 25f)) { level = TipLevel.Change; key = "cfg_hw_gpu_hotspot"; }
        else if (meanLoad < 70 && meanLoad >= 0) { level = TipLevel.Unknown; key = "cfg_hw_gpu_noload"; }
        else if (held > 0 && endMhz > 0f && endMhz < held * 0.85 && peak >= limit - 5) { level = TipLevel.Change; key = "cfg_hw_gpu_throttle"; }
        else if (peak >= limit - 1) { level = TipLevel.Change; key = "cfg_hw_gpu_hot"; }
        else if (peak >= limit - 8) { level = TipLevel.Consider; key = "cfg_hw_gpu_warm"; }
        else { level = TipLevel.Ok; key = "cfg_hw_gpu_ok"; }

        bool amd = gpuName.Contains("AMD", StringComparison.OrdinalIgnoreCase) || gpuName.Contains("Radeon", StringComparison.OrdinalIgnoreCase);
        // GPU results never carry the clock-heavy flag, and the bench-stop flag starts false for
        // WithBenchStop to set.
        return new HeatResult(idle, peak, gain, held, endMhz, limit,
            false, level, key, recorded, interrupted, wattsPeak, amd, HeatPart.Gpu, meanLoad, hotspotPeak, false);
    }

    // The package power sensor if there is one, otherwise the largest
    // CPU power reading.
    private static float Watts()
    {
        // Null, NaN, non-positive and above-1000 readings are skipped; any exception from the
        // snapshot gives -1.
        float package = -1f, any = -1f;
        try
        {
            // Walk visits the snapshot's hardware, and only CPU entries are searched for power
            // sensors.
            HardwareSnapshot.Walk(HardwareDataCollector.Instance.GetHardwareSnapshot(), hw =>
            {
                if (hw.Type != LibreHardwareMonitor.Hardware.HardwareType.Cpu) return;
                foreach (var s in hw.Sensors)
                {
                    if (s.SensorType != LibreHardwareMonitor.Hardware.SensorType.Power)
                        continue;
                    float w = s.Value ?? 0f;
                    if (float.IsNaN(w) || w <= 0f || w > 1000f) continue;
                    if (s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase) && w > package) package = w;
                    if (w > any) any = w;
                }
            });
            return package > 0f ? package : any;
        }
        catch { return -1f; }
    }

    private static float GpuWatts()
    {
        // Sensors named Package or Board are preferred, capped at 1500 W; otherwise the largest
        // power reading on any NVIDIA, AMD or Intel GPU is used.
        float named = -1f, any = -1f;
        try
        {
            HardwareSnapshot.Walk(HardwareDataCollector.Instance.GetHardwareSnapshot(), hw =>
            {
                if (hw.Type != LibreHardwareMonitor.Hardware.HardwareType.GpuNvidia
                    && hw.Type != LibreHardwareMonitor.Hardware.HardwareType.GpuAmd
                    && hw.Type != LibreHardwareMonitor.Hardware.HardwareType.GpuIntel) return;
                foreach (var s in hw.Sensors)
                {
                    if (s.SensorType != LibreHardwareMonitor.Hardware.SensorType.Power) continue;
                    float w = s.Value ?? 0f;
                    if (float.IsNaN(w) || w <= 0f || w > 1500f) continue;
                    if ((s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase)
                        || s.Name.Contains("Board", StringComparison.OrdinalIgnoreCase)) && w > named) named = w;
                    if (w > any) any = w;
                }
            });
            return named > 0f ? named : any;
        }
        catch { return -1f; }
    }

    private static float GpuHotspot()
    {
        // The hottest temperature sensor whose name contains Hot Spot, Hotspot or Junction,
        // between 5 and 130 °C exclusive, is returned, or -1 when none qualifies.
        float best = -1f;

        try
        {
            HardwareSnapshot.Walk(HardwareDataCollector.Instance.GetHardwareSnapshot(), hw =>
            {
                if (hw.Type != LibreHardwareMonitor.Hardware.HardwareType.GpuNvidia
                    && hw.Type != LibreHardwareMonitor.Hardware.HardwareType.GpuAmd
                    && hw.Type != LibreHardwareMonitor.Hardware.HardwareType.GpuIntel) return;
                foreach (var s in hw.Sensors)
                {
                    if (s.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature) continue;
                    float v = s.Value ?? 0f;
                    if (float.IsNaN(v) || v <= 5f || v >= 130f) continue;
                    if (!(s.Name.Contains("Hot Spot", StringComparison.OrdinalIgnoreCase)
                        || s.Name.Contains("Hotspot", StringComparison.OrdinalIgnoreCase)
                        || s.Name.Contains("Junction", StringComparison.OrdinalIgnoreCase))) continue;
                    if (v > best) best = v;
                }
            });
            return best;
        }
        catch { return -1f; }
    }

    private static (float, float, float) ReadGpu()
    {
        try
        {
            var pace = OverlayOsSampler.TryReadPace(true, false);
            float temp = pace.GpuTemp;
            float mhz = pace.GpuMhz;
            float load = pace.GpuLoad;
            // Only the temperature is range-checked; clock and load pass through as read.
            return (temp > 5f && temp < 125f ? temp : -1f, mhz, load);
        }
        catch { return (-1f, -1f, -1f); }
    }

    // Package temperature and clock from OverlayOsSampler, so the idle probe
    // and the readings under load come from the same place.
    private static (float, float) Read()
    {
        try
        {
            var pace = OverlayOsSampler.TryReadPace(true, false);
            float temp = pace.CpuTemp;
            float mhz = pace.CpuMhz;
            // A temperature outside 5 to 125 °C becomes -1, so later checks treat it as unread;
            // the clock passes through unchecked.
            return (temp > 5f && temp < 125f ? temp : -1f, mhz);
        }
        catch { return (-1f, -1f); }
    }

    // Up to four reads 700 ms apart; the first valid read from the second
    // on is taken, or the last valid one if none came after the first.
    private static async Task<float> IdleAsync(CancellationToken ct)
    {
        float idle = -1f;
        for (int i = 0; i < 4; i++)
        {
            float t = Read().Item1;
            if (t > 0f)
            {
                idle = t;
                if (i >= 1) break;
            }
            // A cancelled delay throws OperationCanceledException to the caller; there is no catch
            // here.
            await Task.Delay(700, ct).ConfigureAwait(false);
        }

        return idle;
    }
}
