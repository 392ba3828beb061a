namespace LanneRen.Bench.Shared;

/// <summary>
/// Scores of one run: a sub-score per test group and the combined scores BenchScore derives;
/// null where the run had no data for it.
/// </summary>
public sealed class ScoreInfo
{
    public int? Cpu1t { get; set; }
    public int? Cpuall { get; set; }
    public int? Ram { get; set; }
    public int? Gpu3d { get; set; }
    public int? Browser { get; set; }
    public int? Gamecpu { get; set; }
    public int? Arena { get; set; }
    public int? Esport { get; set; }
    public int? Aaa { get; set; }
    public int? Gaming { get; set; }
    public int? Tasks { get; set; }
    public bool TasksPartial { get; set; }
    public int? Overall { get; set; }
}
