using LanneRen.Bench.Score;
using LanneRen.Bench.Shared;
using Xunit;

namespace Lanneren.Tests.Core;

public class BenchScoreTests
{
    [Fact]
    public void Reference_results_score_1000_and_the_combined_scores_follow()
    {
        var parts = new BenchParts
        {
            Cpu1t = new CpuPart { Kernels = BenchSuite.CpuRef1T.ToDictionary(k => k.Key, k => new List<double> { k.Value }) },
            Ram = new RamPart { ReadGbs = new() { 20 }, LatNs = new() { 80 } },
            Gpu3d = new Gpu3dPart { AvgFps = new() { 120 } },
            Arena = new ArenaPart { AvgFps = 144, Low1 = 100 },
        };

        var s = BenchScore.Compute(parts);

        Assert.Equal(1000, s.Cpu1t);
        Assert.Equal(1000, s.Ram);
        Assert.Equal(2000, s.Gpu3d);
        Assert.Equal(480, s.Arena);
        Assert.Null(s.Gamecpu);
        Assert.Null(s.Esport);
        Assert.True(s.TasksPartial);
        Assert.Equal(1000, s.Tasks);
        Assert.Equal(s.Aaa, s.Gaming);
    }

    [Fact]
    public void Gpu_bound_arena_and_a_failed_browser_run_give_no_score()
    {
        var s = BenchScore.Compute(new BenchParts
        {
            Arena = new ArenaPart { AvgFps = 200, Low1 = 150, GpuBound = true },
            Browser = new BrowserResult { Status = "error", AvgFps = new() { 60 } },
        });

        Assert.Null(s.Arena);
        Assert.Null(s.Browser);
        Assert.Null(s.Overall);
        Assert.False(s.TasksPartial);
    }
}
