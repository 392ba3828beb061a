using lanneren.Core;
using Xunit;

namespace Lanneren.Tests.Core;

public class GpuBootTuneTests
{
    [Fact]
    public void Same_setting_ignores_name_case_and_the_power_limit_of_a_card_without_one()
    {
        var saved = new GpuBootTune.Saved(true, "NVIDIA GeForce RTX 4070", 200, 150, 800, 2700);

        Assert.True(GpuBootTune.Same(saved, "nvidia geforce rtx 4070", 200, 150, 800, true, 2700));
        Assert.True(GpuBootTune.Same(saved, "NVIDIA GeForce RTX 4070", 180, 150, 800, false, 2700));
        Assert.False(GpuBootTune.Same(saved, "NVIDIA GeForce RTX 4070", 180, 150, 800, true, 2700));
        Assert.False(GpuBootTune.Same(saved, "NVIDIA GeForce RTX 4070", 200, 150, 800, true, 0));
    }
}
