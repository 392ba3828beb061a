using lanneren.Core;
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
}
