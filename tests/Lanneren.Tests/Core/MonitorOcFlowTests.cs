using lanneren.Scripts.SystemOpt;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Core;

// The monitor overclock flow: which monitors it takes, the PRO gate, and a driver that refuses.
public class MonitorOcFlowTests
{
    private static DisplayMonitors.MonitorInfo Monitor(string gpu, string connector = "DisplayPort", int orientation = 0) => new()
    {
        Device = @"\\.\DISPLAY1", Name = "Test", Gpu = gpu, Connector = connector,
        Width = 2560, Height = 1440, CurrentHz = 144, MaxHz = 144, Orientation = orientation,
        HzOptions = new() { 60, 120, 144 },
    };

    [Fact]
    public void A_landscape_monitor_on_nvidia_is_taken_a_rotated_one_is_not()
    {
        Assert.Null(MonitorOcFlow.Blocker(Monitor("NVIDIA GeForce RTX 4070")));
        Assert.Equal("Landscape orientation only.", MonitorOcFlow.Blocker(Monitor("NVIDIA GeForce RTX 4070", orientation: 1)));
    }

    [Fact]
    public void A_built_in_screen_on_intel_and_an_unknown_card_are_refused()
    {
        Assert.StartsWith("Built-in laptop screen on Intel graphics", MonitorOcFlow.Blocker(Monitor("Intel(R) Iris(R) Xe Graphics", "Internal")));
        Assert.Null(MonitorOcFlow.Blocker(Monitor("Intel(R) Iris(R) Xe Graphics", "HDMI")));
        Assert.Equal("Only monitors on an NVIDIA or AMD card.", MonitorOcFlow.Blocker(Monitor("Microsoft Basic Display Adapter")));
    }

    [Fact]
    public async Task Without_pro_the_trial_never_starts()
    {
        var r = await MonitorOcFlow.AutoAsync(Monitor("NVIDIA GeForce RTX 4070"), null, null!);

        Assert.False(r.Saved);
        Assert.True(r.IsError);
        Assert.Equal("Monitor overclock is a PRO feature.", r.Message);
        Assert.False(MonitorOcFlow.IsRunning);
    }

    [Fact]
    public async Task Remove_without_the_driver_reports_it_and_frees_the_flow()
    {
        if (OperatingSystem.IsWindows()) return;
        var r = await MonitorOcFlow.RemoveAsync(Monitor("NVIDIA GeForce RTX 4070"));

        Assert.False(r.Saved);
        Assert.True(r.IsError);
        Assert.Equal("NVIDIA driver not found", r.Message);
        Assert.False(MonitorOcFlow.IsRunning);
    }
}
