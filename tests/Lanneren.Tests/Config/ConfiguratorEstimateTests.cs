using lanneren.Services.Config;
using Xunit;

namespace Lanneren.Tests.Config;

// The configurator's time estimate: which arena runs first, which second, and what the run length changes.
public class ConfiguratorEstimateTests
{
    private static ConfigDiagnosis Desktop(bool pro) => new() { Pro = pro, BenchInstalled = true, BenchLive = true };

    [Fact]
    public void A_gpu_bound_player_measures_on_the_gpu_arena_first_and_checks_the_cpu_arena_after()
    {
        var a = new ConfigAnswers { GameKind = "aaa", EsportArena = "arena2", RestorePoint = false };
        var (mainSec, mainWarm, secondSec, arena, second) = Configurator.Estimate(Desktop(pro: true), a);
        Assert.Equal("arena-gpu", arena);
        Assert.Equal("arena2", second);
        Assert.True(mainSec > 0 && mainWarm > mainSec && secondSec > 0);
        Assert.False(a.FreeUser);
    }

    [Fact]
    public void The_quickest_length_skips_the_second_arena_and_a_restore_point_adds_its_time()
    {
        var quick = new ConfigAnswers { Length = 0, RestorePoint = false };
        var withRp = new ConfigAnswers { Length = 0, RestorePoint = true };
        var e1 = Configurator.Estimate(Desktop(pro: false), quick);
        var e2 = Configurator.Estimate(Desktop(pro: false), withRp);
        Assert.Equal(0, e1.secondSec);
        Assert.Equal("arena", e1.arena);
        Assert.Equal(40, e2.mainWarm - e1.mainWarm, 3);
        Assert.True(quick.FreeUser);
    }
}
