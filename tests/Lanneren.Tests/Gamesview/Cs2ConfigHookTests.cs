using System.Reflection;
using lanneren.Views;
using Xunit;

namespace Lanneren.Tests.Gamesview;

// The games page's CS2 editor hooks its user config into autoexec.cfg on every load.
public class Cs2ConfigHookTests
{
    [Fact]
    public void Loading_twice_keeps_one_exec_line_before_host_writeconfig()
    {
        string dir = Directory.CreateTempSubdirectory("lanneren-cs2-").FullName;
        string cfg = Path.Combine(dir, "Smooth_User_Config.cfg"), autoexec = Path.Combine(dir, "autoexec.cfg");
        File.WriteAllLines(autoexec, new[] { "bind x jump", "host_writeconfig", "EXEC Smooth_User_Config.cfg" });
        var ensure = typeof(OptimizeGamesV).GetMethod("EnsureCs2UserConfig", BindingFlags.NonPublic | BindingFlags.Static)!;

        ensure.Invoke(null, new object[] { cfg, autoexec });
        string text = (string)ensure.Invoke(null, new object[] { cfg, autoexec })!;

        Assert.Equal("", text);
        Assert.Equal(new[] { "bind x jump", "exec Smooth_User_Config", "host_writeconfig" }, File.ReadAllLines(autoexec));
    }
}
