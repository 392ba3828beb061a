using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Core;

public class TweakRulesTests
{
    [Fact]
    public void Service_start_takes_the_given_names_or_all_stopped_ones_and_start_stopped_only_those_it_stopped()
    {
        var stopped = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "DiagTrack", "SysMain" };

        Assert.Equal(new[] { "DiagTrack", "SysMain" }, ServiceSwitch.StartTargets(Array.Empty<string>(), stopped, onlyStopped: false).OrderBy(n => n));
        Assert.Equal(new[] { "sysmain", "Spooler" }, ServiceSwitch.StartTargets(new[] { " sysmain ", "Spooler", "" }, stopped, onlyStopped: false));
        Assert.Equal(new[] { "sysmain" }, ServiceSwitch.StartTargets(new[] { "sysmain", "Spooler" }, stopped, onlyStopped: true));
    }

    [Fact]
    public void Avx_is_only_restored_when_the_boot_entry_sets_xsavedisable()
    {
        Assert.True(AvxInstructionTweaks.XsaveDisabled("identifier              {current}\r\nxsavedisable            1\r\n"));
        Assert.False(AvxInstructionTweaks.XsaveDisabled("identifier              {current}\r\nxsavedisable            0\r\n"));
        Assert.False(AvxInstructionTweaks.XsaveDisabled("identifier              {current}\r\nnx                      OptIn\r\n"));
    }

    [Fact]
    public void Latency_settings_go_only_to_interfaces_with_an_address()
    {
        Assert.True(NetworkLatencyTweaks.IsConnected("192.168.1.20", null));
        Assert.True(NetworkLatencyTweaks.IsConnected("0.0.0.0", new[] { "0.0.0.0", "10.0.0.5" }));
        Assert.False(NetworkLatencyTweaks.IsConnected("0.0.0.0", new[] { "0.0.0.0" }));
        Assert.False(NetworkLatencyTweaks.IsConnected(null, null));
    }

    [Fact]
    public void Mouse_profile_comes_from_the_marker_while_applied_else_from_precision()
    {
        var other = new byte[] { 1, 2, 3 };
        Assert.Equal(lanneren.Scripts.SystemOpt.MouseCurveProfile.HighDpi, lanneren.Scripts.SystemOpt.MouseOptimization.ProfileOf("HighDpi", false, other));
        Assert.Equal(lanneren.Scripts.SystemOpt.MouseCurveProfile.Enhanced, lanneren.Scripts.SystemOpt.MouseOptimization.ProfileOf("0", true, other));
        Assert.Equal(lanneren.Scripts.SystemOpt.MouseCurveProfile.WindowsLinear, lanneren.Scripts.SystemOpt.MouseOptimization.ProfileOf("", false, null));
        Assert.Equal(lanneren.Scripts.SystemOpt.MouseCurveProfile.WindowsLinear, lanneren.Scripts.SystemOpt.MouseOptimization.ProfileOf("7", false, other));
    }

    [Fact]
    public void Hosts_entries_count_only_when_an_uncommented_line_maps_them()
    {
        var all = TelemetryHostsBlocker.Missing("");
        var text = "127.0.0.1 localhost\r\n0.0.0.0 vortex.data.microsoft.com # blocked\r\n# 0.0.0.0 oca.telemetry.microsoft.com\r\n";

        var missing = TelemetryHostsBlocker.Missing(text);

        Assert.Equal(all.Count - 1, missing.Count);
        Assert.DoesNotContain("vortex.data.microsoft.com", missing);
        Assert.Contains("oca.telemetry.microsoft.com", missing);
    }
}
