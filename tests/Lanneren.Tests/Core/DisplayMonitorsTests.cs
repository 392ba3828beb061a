using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using Xunit;

namespace Lanneren.Tests.Core;

public class DisplayMonitorsTests
{
    [Fact]
    public void Off_windows_no_display_is_read_and_no_mode_is_applied()
    {
        if (OperatingSystem.IsWindows()) return;
        Assert.Empty(DisplayMonitors.Read());
        Assert.Equal(DisplayMonitors.ErrNoMode, DisplayMonitors.ApplyMode(@"\\.\DISPLAY1", 1920, 1080, 60, false));
        Assert.Null(PawnIoBlob.TryOpen("lanneren.PawnIo.IntelMCHBAR.bin", out string why));
        Assert.NotEqual("", why);
    }
}
