using lanneren.Core;
using Xunit;

namespace Lanneren.Tests.Start;

public class AppStartupArgsTests
{
    [Fact]
    public void Launch_switches_set_their_flags_and_only_a_positive_pid_is_taken()
    {
        var flags = AppStartup.ParseArgs(new[] { "-NEWLANG", "-frompid=4242", "-taskmode", "-boot", "-elevated" });

        Assert.True(flags.ForceLanguageReset);
        Assert.Equal(4242, flags.LanguageRestartFromPid);
        Assert.True(flags.LaunchedFromTask);
        Assert.True(flags.BootAutostart);
        Assert.True(flags.Elevated);
        Assert.Equal(0, AppStartup.ParseArgs(new[] { "-frompid=0", "-frompid=-7", "-frompid=abc" }).LanguageRestartFromPid);
        Assert.Equal(default, AppStartup.ParseArgs(null));
    }

    [Fact]
    public void A_lanneren_link_on_the_command_line_becomes_the_pending_route()
    {
        DeepLink.Pending = null;
        try
        {
            var flags = AppStartup.ParseArgs(new[] { "lanneren://Settings/?from=mail" });

            Assert.Equal("settings", DeepLink.Pending);
            Assert.Equal(default, flags);
        }
        finally
        {
            DeepLink.Pending = null;
        }
    }
}
