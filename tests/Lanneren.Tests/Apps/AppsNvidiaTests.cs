using lanneren.Engine;
using Xunit;

namespace Lanneren.Tests.Apps;

// The catalog's NVIDIA profile functions as the apps page reads them.
public class AppsNvidiaTests
{
    [Fact]
    public void Functions_give_the_named_settings_and_leave_the_rest_empty()
    {
        const string f = "config;nvidiacp;nvidiacp_power=1;NVIDIACP_LowLatency=2;nvidiacp_vsync;lodbias=0";

        Assert.True(NvidiaControlPanel.HasNvidiaCpToken(f));
        Assert.False(NvidiaControlPanel.HasNvidiaCpToken("config;lodbias"));
        var o = NvidiaControlPanel.ParseOptionsFromFunctions(f);
        Assert.Equal(("1", "2"), (o.Power, o.LowLatency));
        Assert.Equal("", o.Vsync);      // no value given
        Assert.Equal("", o.LodBias);    // not an nvidiacp setting
    }
}
