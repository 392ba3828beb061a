namespace LanneRen.Bench.Score;

/// <summary>
/// Bump Version whenever a workload definition or score formula changes in any way that could
/// affect the result. A change invalidates per-machine comparisons.
///
/// PROVISIONAL: reference points and weights are calibration-to-be. Score numbers are real but
/// should not be compared across machines until Provisional is cleared.
/// </summary>
public static class BenchSuite
{
    public static string Version = new string(new[]
    {
        (char)(1601599170u ^ 1601599216u),
        (char)(478433780u ^ 478433754u),
        (char)(988395716u ^ 988395765u),
    });

    /// <summary>True until references + weights are frozen.</summary>
    public const bool Provisional = true;
    /// <summary>
    /// The fixed seed makes the workloads generate the same inputs on every run. Changing it
    /// changes results, so it needs a Version bump.
    /// </summary>
    public const ulong Seed = 6005341493555054641UL;

    // ---- CPU references + weights (provisional) ----
    public static readonly Dictionary<string, double> CpuRef1T = new()
    {
        ["compress"] = 120, ["crypto"] = 70, ["physics"] = 12, ["sort"] = Bench.Score.BenchSuite.RamRefCopy,
    };
    /// <summary>
    /// The keys match CpuRef1T and CpuWeights, so a workload added to one dictionary needs an entry
    /// in the others.
    /// </summary>
    public static readonly Dictionary<string, double> CpuRefAll = new()
    {
        ["compress"] = 900, ["crypto"] = 520, ["physics"] = 85, ["sort"] = 170,
    };
    /// <summary>
    /// These weights sum to 1.0 (0.30+0.10+0.30+0.30).
    /// </summary>
    public static readonly Dictionary<string, double> CpuWeights = new()
    {
        ["compress"] = 0.30, ["crypto"] = 0.10, ["physics"] = 0.30, ["sort"] = 0.30,
    };

    // ---- RAM ----
    // Provisional reference bandwidths and latency; freeze before publishing rankings.
    public const double RamRefRead = 50;   // GB/s
    public const double RamRefWrite = 35;  // GB/s
    public const double RamRefCopy = 30;   // GB/s
    public const double RamRefLatNs = 95;  // ns (lower is better)
    /// <summary>
    /// These weights sum to 1.0 (0.25+0.20+0.25+0.30). Latency is weighted heaviest even though
    /// lower values are better for it.
    /// </summary>
    public const double RamWRead = 0.25, RamWWrite = 0.20, RamWCopy = 0.25, RamWLat = 0.30;

    // ---- GPU ----
    public const double GpuRefFps = 90, GpuRefCompute = 450;

    // ---- WEB ---- (ms reference lower is better except scroll uses FPS)
    public const double WebRefDomMs = 1500;
    public const double WebRefStyleMs = 1000;
    public const double WebRefJsMs = 300;
    public const double WebRefScrollFps = 60;
    /// <summary>
    /// The scroll, JS, DOM and style weights sum to 1.0. Scroll is an FPS value, while the others
    /// are millisecond times.
    /// </summary>
    public const double WebWScroll = 0.40, WebWJs = 0.30, WebWDom = 0.15, WebWStyle = 0.15;

    // GPU aggregate weights
    public const double GpuWScene = 0.70, GpuWCompute = 0.30;

    // Game blend weights
    public const double GameGpu = 0.55, GameCpu1T = 0.25, GameCpuAll = 0.10, GameRam = 0.10;
    /// <summary>
    /// The keys are strings, so lookups must use the same text ("16", "48", "128"). The two tables
    /// share these keys.
    /// </summary>
    public static readonly Dictionary<string, double> GameRef1T = new() { ["16"] = 18.4, ["48"] = 9.64, ["128"] = 5.01 };
    public static readonly Dictionary<string, double> GameRef8T = new() { ["16"] = 132.5, ["48"] = 97.0, ["128"] = 48.4 };

    // ---- ARENA (competitive headless) ----
    public const double ArenaRef = 225;
    /// <summary>
    /// This is a percentage on a 0–100 scale, not a fraction.
    /// </summary>
    public const double ArenaGpuBoundPct = 92;
    // Sim weights
    public const double EsArena = 0.40, EsGameCpu = 0.30, EsCpu1T = 0.15, EsGpu = 0.10, EsRamLat = 0.05;
    // AAA weights
    public const double AaaGpu = 0.75, AaaGameCpu = 0.15, AaaCpu1T = 0.05, AaaRamLat = 0.05;
    // TASK weights
    public const double TaskCpuAll = 0.40, TaskCpu1T = 0.25, TaskRam = 0.15, TaskBrowser = 0.20;
}
