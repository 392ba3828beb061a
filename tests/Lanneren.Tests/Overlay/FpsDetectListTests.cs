using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class FpsDetectListTests
{
    private static void Vault() => FpsSessionVault.Initialize(Directory.CreateTempSubdirectory("lanneren-fps-").FullName);

    [Fact]
    public void A_quoted_full_path_is_added_by_its_process_name_and_saved()
    {
        Vault();
        Assert.True(FpsDetectList.TryAdd("\"C:\\Games\\Indie\\MyIndieGame.exe\"", out var reason), reason);

        Assert.True(FpsDetectList.Has("myindiegame.exe"));
        Assert.Contains("myindiegame", FpsSessionVault.GetDetect());
        Assert.False(FpsDetectList.TryAdd("MYINDIEGAME.exe", out reason));
        Assert.Equal("dup", reason);
    }

    [Theory]
    [InlineData("my game.exe", "bad")]
    [InlineData("C:\\Program Files\\LanneRen\\lanneren.exe", "blocked")]
    [InlineData("   ", "empty")]
    public void Names_that_are_not_process_shaped_or_are_the_app_itself_are_refused(string raw, string why)
    {
        Vault();
        Assert.False(FpsDetectList.TryAdd(raw, out var reason));
        Assert.Equal(why, reason);
    }
}
