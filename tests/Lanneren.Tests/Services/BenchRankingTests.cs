using lanneren.Services.Bench;
using Xunit;

namespace Lanneren.Tests.Services;

public class BenchRankingTests
{
    private static BenchHistoryRow Clean() => new() { Kind = "bench", Mode = "quick", Cpu = "Ryzen 7 7800X3D", Overall = 12000 };

    [Fact]
    public void A_clean_quick_run_with_a_total_may_be_uploaded()
    {
        Assert.True(BenchRanking.Eligible(Clean()));
    }

    [Fact]
    public void A_stopped_run_is_not_uploaded()
    {
        var r = Clean();
        r.Stopped = "user";
        Assert.False(BenchRanking.Eligible(r));
    }

    [Fact]
    public void A_quick_run_without_a_total_is_not_uploaded()
    {
        var r = Clean();
        r.Overall = null;
        Assert.False(BenchRanking.Eligible(r));
    }

    [Fact]
    public void A_run_measured_under_untrusted_conditions_is_not_uploaded()
    {
        var r = Clean();
        r.Untrusted = "throttle";
        Assert.False(BenchRanking.Eligible(r));
    }
}
