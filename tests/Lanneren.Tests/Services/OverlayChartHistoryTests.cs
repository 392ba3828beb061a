using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

public class OverlayChartHistoryTests
{
    [Fact]
    public void Readings_with_units_are_kept_and_a_second_commit_within_700_ms_is_dropped()
    {
        OverlayChartHistory.Clear();
        OverlayChartHistory.Sample("cpu", "72C");
        OverlayChartHistory.Sample("gpu", "-3,5 W");
        OverlayChartHistory.Sample("fan", "-");
        OverlayChartHistory.Commit();
        OverlayChartHistory.Sample("cpu", "99");
        OverlayChartHistory.Commit();

        Assert.Equal(new[] { 72f }, OverlayChartHistory.Copy("cpu"));
        Assert.Equal(new[] { -3.5f }, OverlayChartHistory.Copy("gpu"));
        Assert.Empty(OverlayChartHistory.Copy("fan"));
    }
}
