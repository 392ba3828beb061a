using lanneren.Engine;
using Xunit;

namespace Lanneren.Tests.Engine;

// The launch-command split of the tray/app launcher: an unquoted path with spaces splits after
// ".exe", a quoted one at its closing quote, and a protocol stays whole (a drive letter is no protocol).
public class AddonsLaunchSplitTests
{
    [Fact]
    public void Unquoted_exe_path_with_spaces_splits_after_exe()
    {
        Addons.SplitLaunchCommand(@"C:\Program Files\Some App\app.exe --profile 2", out var file, out var args);
        Assert.Equal(@"C:\Program Files\Some App\app.exe", file);
        Assert.Equal("--profile 2", args);
    }

    [Fact]
    public void Quoted_path_and_protocol_and_drive_letter()
    {
        Addons.SplitLaunchCommand("\"C:\\My Games\\run me.bat\" -x", out var file, out var args);
        Assert.Equal(@"C:\My Games\run me.bat", file);
        Assert.Equal("-x", args);
        Addons.SplitLaunchCommand("steam://run/250820", out file, out args);
        Assert.Equal("steam://run/250820", file);
        Assert.Null(args);
        Assert.False(Addons.IsProtocolOrUrlLaunch(@"C:\Games\a.exe"));
    }
}
