using System.Reflection;
using lanneren.Core;
using lanneren.Views;
using Xunit;

namespace Lanneren.Tests.Services;

public class NvmlGpuTests
{
    [Fact]
    public void Without_the_driver_library_every_read_reports_not_available()
    {
        if (OperatingSystem.IsWindows()) return; // a Windows runner may have a real card
        Assert.False(NvmlGpu.TryRead().Ok);
        Assert.False(NvmlGpu.TryReadNamed("GeForce").Ok);
        Assert.False(NvmlGpu.TryPowerPercent("GeForce", out _));
        var pids = new Dictionary<int, int>();
        NvmlGpu.FillProcessGpu(pids);
        Assert.Empty(pids);
    }

    [Fact]
    public void A_card_that_cannot_lock_clocks_resets_and_applies_without_a_cap_but_not_with_one()
    {
        if (OperatingSystem.IsWindows()) return; // without NVML every clock write answers "unsupported"
        Assert.Equal("ok", NvmlGpu.TryReset(new NvmlGpu.Tune { ClockLock = true }));
        var apply = typeof(OptimizeGpuV).GetMethod("ApplyCurve", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal("ok", apply.Invoke(null, new object?[] { "", null, null, null, 0 }));
        Assert.Equal("unsupported", apply.Invoke(null, new object?[] { "", null, null, null, 1800 }));
    }
}
