using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

public class SensCalcTests
{
    [Fact]
    public void Sensitivity_converts_by_rate_and_dpi_and_keeps_the_cm_per_360()
    {
        var cs = new SensGame { Name = "A", Rate = 1.0 };
        var other = new SensGame { Name = "B", Rate = 2.0 };
        double to = SensCalcData.Convert(2.0, cs, 0, other, 0, 800, 1600);
        Assert.Equal(2.0, to, 6);
        Assert.Equal(SensCalcData.Cm360(800, 2.0, SensCalcData.Yaw(cs, 0)), SensCalcData.Cm360(1600, to, SensCalcData.Yaw(other, 0)), 6);
        Assert.Equal("25.977273", SensCalcData.Round(SensCalcData.Cm360(800, 2, 0.022)));
    }

    [Fact]
    public void Fov_games_scale_the_default_rate_by_the_tangent_ratio_and_a_bad_rate_counts_as_one()
    {
        var g = new SensGame { Rate = 1.0, HasFov = true, DefaultFov = 90, FovRates = new Dictionary<int, double> { [90] = 1.0 } };
        Assert.Equal(Math.Tan(Math.PI / 4) / Math.Tan(103 * Math.PI / 360), SensCalcData.EffectiveRate(g, 103), 9);
        Assert.Equal(1.0, SensCalcData.EffectiveRate(new SensGame { Rate = -3 }, 0));
        Assert.Equal("", SensCalcData.Round(double.PositiveInfinity));
    }
}
