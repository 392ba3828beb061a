using System.Collections.Generic;

namespace LanneRen.Bench.Shared;

/// <summary>
/// The raw measurements of one suite run, one part per test group; a part the run skipped is null.
/// Read from the result file (snake_case JSON) and scored by BenchScore.
/// </summary>
public sealed class BenchParts
{
    public CpuPart? Cpu1t { get; set; }
    public CpuPart? Cpuall { get; set; }
    public RamPart? Ram { get; set; }
    public Gpu3dPart? Gpu3d { get; set; }
    public GpuComputePart? Gpucompute { get; set; }
    public BrowserResult? Browser { get; set; }
    public GameCpuPart? Gamecpu { get; set; }
    public ArenaPart? Arena { get; set; }
}

/// <summary>CPU kernels: samples per kernel name, the core the single-thread run was pinned to,
/// and the all-core scaling factor.</summary>
public sealed class CpuPart
{
    public Dictionary<string, List<double>> Kernels { get; set; } = new();
    public double? Core { get; set; }
    public double Scaling { get; set; }
}

/// <summary>Memory bandwidth samples in GB/s and latency samples in ns.</summary>
public sealed class RamPart
{
    public List<double>? ReadGbs { get; set; }
    public List<double>? WriteGbs { get; set; }
    public List<double>? CopyGbs { get; set; }
    public List<double>? LatNs { get; set; }
}

/// <summary>3D scene: average fps and 1% low per pass.</summary>
public sealed class Gpu3dPart
{
    public List<double>? AvgFps { get; set; }
    public List<double>? Low1 { get; set; }
}

/// <summary>GPU compute rate samples.</summary>
public sealed class GpuComputePart
{
    public List<double>? Rate { get; set; }
}

/// <summary>Browser page test; Status is "ok" when the page ran to the end.</summary>
public sealed class BrowserResult
{
    public string Status { get; set; } = "";
    public List<double>? AvgFps { get; set; }
    public List<double>? JsMs { get; set; }
    public List<double>? DomBuildMs { get; set; }
    public List<double>? StyleMs { get; set; }
}

/// <summary>Game CPU simulation: samples per scene size, single thread (T1) and eight threads (T8).</summary>
public sealed class GameCpuPart
{
    public Dictionary<string, List<double>>? T1 { get; set; }
    public Dictionary<string, List<double>>? T8 { get; set; }
}

/// <summary>Arena run: average fps, 1% low, and whether the GPU limited it.</summary>
public sealed class ArenaPart
{
    public double AvgFps { get; set; }
    public double Low1 { get; set; }
    public bool GpuBound { get; set; }
}
