using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class FpsFrameAggregatorTests
{
    [Fact]
    public void A_session_summary_gives_average_fps_and_the_1_percent_low_from_frame_times()
    {
        var agg = new FpsFrameAggregator();
        for (int i = 0; i < 990; i++) agg.TryAddFrameMs(10);
        for (int i = 0; i < 10; i++) agg.TryAddFrameMs(50);

        var s = agg.TryBuild("game", 42);

        Assert.NotNull(s);
        Assert.Equal(1000, s!.FrameCount);
        Assert.Equal(1000.0 * 1000 / 10400, s.AvgFps, 6);
        // 1% of 10,400 ms is 104 ms: the two longest frames (100 ms) fit, the third 50 ms frame sets the low.
        Assert.Equal(20, s.OnePercentLowFps, 6);
        Assert.Equal(10, s.P95FrameMs, 6);
    }

    [Fact]
    public void A_gap_longer_than_500_ms_adds_no_frame_and_a_short_session_gives_no_summary()
    {
        var agg = new FpsFrameAggregator();
        Assert.False(agg.TryAddFrameMs(600));
        Assert.False(agg.TryAddFrameMs(0.2));
        for (int i = 0; i < 119; i++) agg.TryAddFrameMs(16.7);

        Assert.Equal(119, agg.FrameCount);
        Assert.Null(agg.TryBuild("game", 1));
    }
}
