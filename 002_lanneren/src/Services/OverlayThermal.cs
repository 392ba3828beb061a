namespace lanneren.Services;

/// <summary>The live CPU and GPU readings behind the overlay's thermal chip: sampled every
/// two seconds from OverlayOsSampler while started, judged against OverlayThermalPrefs' limits.
/// Changed fires (on the timer thread) when the state moves.</summary>
internal static class OverlayThermal
{
    private static readonly object Sync = new();
    private static Timer? _timer;
    private static ThermalState _state;
    private static DateTime _alertUtc = DateTime.MinValue;

    public static event Action? Changed;

    public static ThermalState State { get { lock (Sync) return _state; } }

    /// <summary>When the state last raised an alert (UTC); MinValue when it never did.</summary>
    public static DateTime AlertUtc { get { lock (Sync) return _alertUtc; } }

    public static void Start()
    {
        lock (Sync) _timer ??= new Timer(_ => Sample(), null, 0, 2000);
    }

    public static void Stop()
    {
        lock (Sync)
        {
            _timer?.Dispose();
            _timer = null;
            _state = default;
        }
        OverlayOsSampler.ResetPace();
    }

    private static void Sample()
    {
        ThermalState next;
        try
        {
            var pace = OverlayOsSampler.TryReadPace(true, false);
            float cpuLoad = OverlayOsSampler.TryReadCpuPercent() ?? -1f;
            next = new ThermalState(
                Part(pace.CpuTemp, cpuLoad, pace.CpuMhz, pace.CpuPeak, OverlayThermalPrefs.CpuLimit),
                Part(pace.GpuTemp, pace.GpuLoad, pace.GpuMhz, pace.GpuPeak, OverlayThermalPrefs.GpuLimit));
        }
        catch { return; }
        bool moved;
        lock (Sync)
        {
            if (_timer == null) return;
            moved = next != _state;
            _state = next;
            if (next.Alert) _alertUtc = DateTime.UtcNow;
        }
        if (moved) Changed?.Invoke();
    }

    // Under limit-10 is Ok, up to the limit Warm, at or past it Hot; Hot with the clock under 80%
    // of its peak is Throttle. Full load (98%+) counts as Maxed when the load alert is on.
    private static ThermalPart Part(float temp, float load, float mhz, float peak, int limit)
    {
        float clock = mhz > 0 && peak > 0 ? Math.Clamp(mhz / peak, 0f, 1f) : 0f;
        ThermalLevel level = temp <= 0 ? ThermalLevel.None
            : temp >= limit ? (clock > 0 && clock < 0.8f ? ThermalLevel.Throttle : ThermalLevel.Hot)
            : temp >= limit - 10 ? ThermalLevel.Warm
            : ThermalLevel.Ok;
        bool maxed = OverlayThermalPrefs.LoadAlert && load >= 98f;
        return new ThermalPart(temp, level, maxed, load, clock);
    }
}
