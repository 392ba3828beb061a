using lanneren.Core;
using lanneren.Views;
using Xunit;

namespace Lanneren.Tests.Games;

// The GPU page's profile list line (OptimizeGpuV.ProfileLabel, also the overlay OC card's).
public class GpuProfileLabelTests
{
    [Fact]
    public void A_tested_profile_shows_offsets_power_clock_cap_and_peak()
    {
        var p = new GpuOcProfiles.Profile("Daily", "RTX 4070", 250, 150, 500, 71, 2700, DateTime.UtcNow, 1900);

        Assert.Equal("Daily  ·  +150 MHz / +500 MHz  ·  250 W  ·  ≤1900 MHz  ·  max 71 °C", OptimizeGpuV.ProfileLabel(p));
    }

    [Fact]
    public void No_saved_power_no_cap_and_no_peak_leave_only_the_offsets()
    {
        var p = new GpuOcProfiles.Profile("Eco", "RTX 4070", -1, -100, 0, 0, 0, DateTime.UtcNow, 0);

        Assert.Equal("Eco  ·  -100 MHz / +0 MHz", OptimizeGpuV.ProfileLabel(p));
    }
}
