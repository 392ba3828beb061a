using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class OverlayIgnoreListTests
{
    public OverlayIgnoreListTests() => UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-ovign-").FullName);

    [Fact]
    public void A_process_the_user_adds_is_skipped_by_the_overlay_and_leaves_the_recent_games()
    {
        OverlayIgnoreList.NoteSeen("C:\\Games\\Quiet Hills\\QuietHills.exe");
        OverlayIgnoreList.NoteSeen("loudarena.exe");
        Assert.Contains("quiethills", OverlayIgnoreList.Recent());

        Assert.True(OverlayIgnoreList.TryAdd("QuietHills.exe", out var reason), reason);

        Assert.True(OverlayIgnoreList.IsExcluded("quiethills.exe"));
        Assert.DoesNotContain("quiethills", OverlayIgnoreList.Recent());
        Assert.Contains("loudarena", OverlayIgnoreList.Recent());
    }

    [Fact]
    public void A_name_the_built_in_catalog_already_skips_is_refused_but_still_excluded()
    {
        Assert.False(OverlayIgnoreList.TryAdd("Discord.exe", out var reason));
        Assert.Equal("catalog", reason);
        Assert.False(OverlayIgnoreList.Has("discord"));
        Assert.True(OverlayIgnoreList.IsExcluded("discord"));
    }
}
