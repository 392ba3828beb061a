using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Engine;

public class VaultTests
{
    private static string NewFolder() => Directory.CreateTempSubdirectory("lanneren-vault-").FullName;

    [Fact]
    public void User_settings_survive_a_reopen_and_last_line_wins()
    {
        string folder = NewFolder();
        UserDataVault.Initialize(folder);
        UserDataVault.UpsertSettingValue("delay_time", "500");
        UserDataVault.UpsertSettingBool("startMinimized", true);
        UserDataVault.UpsertSettingValue("DELAY_TIME", "700");
        UserDataVault.WriteUserDataJson("{\"username\":\"u\"}");

        UserDataVault.Initialize(folder);

        Assert.Equal("700", UserDataVault.GetSettingValue("delay_time"));
        Assert.True(UserDataVault.GetSettingBool("startMinimized", false));
        Assert.False(UserDataVault.GetSettingBool("missing", false));
        Assert.Single(UserDataVault.GetSettingsLines(), l => l.StartsWith("DELAY_TIME=", StringComparison.OrdinalIgnoreCase));
        Assert.DoesNotContain("username", File.ReadAllText(Directory.GetFiles(folder).Single()));
        UserDataVault.ClearCredentials();
        Assert.False(UserDataVault.UserDataJsonExists());
    }

    [Fact]
    public void Run_history_keeps_each_game_once_newest_last()
    {
        TempDataVault.Initialize(NewFolder());
        TempDataVault.RememberLastRunGame("7", "Game", "g.exe", "steam://run/7");
        TempDataVault.RememberLastRunGame("", "Other", "o.exe", "o.exe");
        TempDataVault.RememberLastRunGame("7", "Game renamed", "g.exe", "steam://run/7");

        var lines = TempDataVault.ReadLines("lastrungamesnew.txt");
        Assert.Equal(new[] { "|Other|o.exe|o.exe", "7|Game renamed|g.exe|steam://run/7" }, lines);
    }
}
