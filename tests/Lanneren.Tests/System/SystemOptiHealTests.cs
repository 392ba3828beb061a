using System.IO;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.SystemOpt;

// The start-up heal runs only for a kept intent with auto-heal on; the telemetry switch's off
// half takes out only the HOSTS lines it added itself.
public class SystemOptiHealTests
{
    [Fact]
    public void Heal_does_nothing_without_intent_or_with_auto_heal_off()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanneren-sysopti-" + System.Guid.NewGuid().ToString("N"));
        try
        {
            SystemOptiVault.Initialize(dir);
            var want = new SystemOptiVault.SystemOptiDesired { Privacy = true, GameMode = true };
            SystemOptiVault.SaveDesired(want, hasIntent: false, windowsBuild: "1");
            Assert.Equal(0, SystemOptiHealService.TryHealOnStartup());

            SystemOptiVault.SaveDesired(want, hasIntent: true, windowsBuild: "1");
            SystemOptiVault.SetAutoHeal(false);
            Assert.Equal(0, SystemOptiHealService.TryHealOnStartup());
            Assert.Equal("1", SystemOptiVault.WindowsBuild);
        }
        finally
        {
            SystemOptiVault.SetAutoHeal(true);
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void Only_the_blockers_own_hosts_lines_count_as_its_own()
    {
        Assert.True(TelemetryHostsBlocker.IsOwnLine("0.0.0.0 vortex.data.microsoft.com"));
        Assert.False(TelemetryHostsBlocker.IsOwnLine("127.0.0.1 vortex.data.microsoft.com"));
        Assert.False(TelemetryHostsBlocker.IsOwnLine("0.0.0.0 example.org"));
        Assert.False(TelemetryHostsBlocker.IsOwnLine("0.0.0.0 vortex.data.microsoft.com # mine"));
    }
}
