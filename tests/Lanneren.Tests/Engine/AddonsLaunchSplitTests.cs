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

    // The games page's GOG start command ("<GalaxyClient.exe>" /command=runGame /gameId=<id>), as
    // StartApp hands it on: the quoted program starts with the arguments after it.
    [Fact]
    public async Task Quoted_program_with_arguments_starts_with_them()
    {
        if (OperatingSystem.IsWindows()) return;
        string prog = Path.Combine(Directory.CreateTempSubdirectory("lanneren launch ").FullName, "Galaxy Client");
        File.WriteAllText(prog, "#!/bin/sh\necho \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n");
        File.SetUnixFileMode(prog, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        await Addons.RunAndCloseNewExplorers($"\"{prog}\" /command=runGame /gameId=7", null, "game.exe");
        for (int i = 0; i < 50 && !File.Exists(prog + ".args"); i++) await Task.Delay(100);

        Assert.Equal("/command=runGame /gameId=7", File.ReadAllText(prog + ".args").Trim());
    }
}
