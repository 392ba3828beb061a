using System.Collections.Generic;

namespace LanneRen.Bench.Shared;

/// <summary>
/// A suite result file ("bench" kind): suite version, hardware, raw parts, how the run ended
/// and the verdict. Score is filled by the app from Parts.
/// </summary>
public sealed class BenchRun
{
    public string Suite { get; set; } = "";
    public bool Provisional { get; set; }
    public BenchHw Hw { get; set; } = new();
    public BenchParts Parts { get; set; } = new();
    public string? Stopped { get; set; }
    public BenchVerdict? Verdict { get; set; }
    public ScoreInfo? Score { get; set; }
}

public sealed class BenchHw
{
    public BenchNamed Cpu { get; set; } = new();
    public BenchNamed? Gpu { get; set; }
    public BenchBoard Board { get; set; } = new();
}

public sealed class BenchNamed
{
    public string Name { get; set; } = "";
}

public sealed class BenchBoard
{
    public string Vendor { get; set; } = "";
    public string Model { get; set; } = "";
    public string Bios { get; set; } = "";
}

/// <summary>The weakest part, throttle tags such as "gpu_power", and hint keys.</summary>
public sealed class BenchVerdict
{
    public string? Weakest { get; set; }
    public List<string> Throttle { get; set; } = new();
    public List<string> Hints { get; set; } = new();
}
