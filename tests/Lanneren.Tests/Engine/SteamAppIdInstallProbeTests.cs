using lanneren.Engine;
using Xunit;

namespace Lanneren.Tests.Engine;

public class SteamAppIdInstallProbeTests
{
    [Fact]
    public void Game_title_maps_to_its_app_ids_and_steam_folder()
    {
        Assert.True(SteamAppIdInstallProbe.TryResolveAppIds("EA SPORTS FC 27!", out var ids));
        Assert.Contains("4080220", ids);
        Assert.True(SteamAppIdInstallProbe.IsSteamAppIdPath(
            "/nonexistent/steamapps/common/EA SPORTS FC 27", "EA SPORTS FC 27"));
    }

    [Fact]
    public void Short_names_and_folders_outside_steamapps_are_refused()
    {
        Assert.False(SteamAppIdInstallProbe.TryResolveAppIds("fc", out _));
        Assert.False(SteamAppIdInstallProbe.IsSteamAppIdPath("/games/EA SPORTS FC 27", "EA SPORTS FC 27"));
        Assert.Equal("", SteamAppIdInstallProbe.FindInstallFolder("unknown game"));
    }
}
