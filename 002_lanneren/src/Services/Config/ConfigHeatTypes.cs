namespace lanneren.Services.Config;

/// <summary>How a check or tip stands (traffic light plus the precheck states).</summary>
public enum TipLevel { Ok, Change, Consider, Test, Info, Missing, Wrong, Unknown }

/// <summary>Which part a heat test loads.</summary>
public enum HeatPart { None, Cpu, Gpu }

/// <summary>One second of a heat test.</summary>
public sealed record HeatSample(int Second, float Temp, float Mhz, float Watts, float Load);

/// <summary>Outcome of a heat test (CPU burn or GPU watch during the Bench). GPU-only fields are -1 for the CPU.</summary>
public sealed record HeatResult(float Idle, float Peak, float Rise5, float PeakMhz, float EndMhz, int Limit, bool ClockHeavy,
    TipLevel Level, string Key, int Seconds, bool Interrupted, float PeakWatts, bool Amd, HeatPart Part,
    float AvgLoad, float Hotspot, bool BenchTemp)
{
    /// <summary>The run did not reach its full length.</summary>
    public bool Stopped { get; init; } = Interrupted;
    /// <summary>Degrees left below the throttle limit (negative when over it).</summary>
    public float Headroom => Limit - Peak;
    /// <summary>Rated "change": the power or cooling guide is shown.</summary>
    public bool Hot => Level == TipLevel.Change;
    /// <summary>Hot spot above the edge temperature; 0 when no hot spot was read.</summary>
    public float HotDelta => Hotspot > 0f && Peak > 0f ? Hotspot - Peak : 0f;
}
