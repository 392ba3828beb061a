using System.Reflection;
using Xunit;

namespace Lanneren.Tests.Services;

public class FpsBackgroundSpikeLineTests
{
    private static string SpikeLine(string cpuName, double cpuPct, long cpuRam, string gpuName, float gpuPct) =>
        (string)typeof(lanneren.Services.FpsBackgroundWatch)
            .GetMethod("SpikeLine", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { cpuName, cpuPct, cpuRam, gpuName, gpuPct })!;

    [Fact]
    public void A_gpu_leader_below_the_cpu_threshold_keeps_its_name()
    {
        Assert.Equal("render GPU 12%", SpikeLine("render.exe", 3, 0, "render.exe", 12f));
        Assert.Equal("render CPU 20% GPU 12%", SpikeLine("render.exe", 20, 0, "render.exe", 12f));
    }
}
