using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class OverlayChartHistoryTests
{
    [Fact]
    public void Commit_pushes_the_leading_number_of_each_sample()
    {
        OverlayChartHistory.Clear();
        OverlayChartHistory.Sample("cpu", "72C");
        OverlayChartHistory.Sample("gpu", "-3,5°");
        OverlayChartHistory.Sample("ram", "-");
        OverlayChartHistory.Commit();

        Assert.Equal(new[] { 72f }, OverlayChartHistory.Copy("cpu"));
        Assert.Equal(new[] { -3.5f }, OverlayChartHistory.Copy("gpu"));
        Assert.Empty(OverlayChartHistory.Copy("ram"));
    }

    [Fact]
    public void A_sample_committed_within_700_ms_is_dropped_not_carried_over()
    {
        OverlayChartHistory.Clear();
        OverlayChartHistory.Sample("fps", "140");
        OverlayChartHistory.Commit();
        OverlayChartHistory.Sample("fps", "90");
        OverlayChartHistory.Commit();
        Thread.Sleep(750);
        OverlayChartHistory.Commit();

        Assert.Equal(new[] { 140f }, OverlayChartHistory.Copy("fps"));
    }
}
