using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class OverlayInputPrefsTests
{
    [Fact]
    public void With_no_saved_custom_keys_the_custom_set_is_the_fps_preset_and_the_listener_watches_it()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-ovin-").FullName);

        var set = OverlayInputPrefs.CustomKeySet;

        Assert.True(set.SetEquals(OverlayInputChip.PresetIds(OverlayInputPrefs.KeysFps)));
        Assert.Contains("w", set);
        Assert.DoesNotContain("f1", set);
        var watched = OverlayInputChip.WatchedFor(OverlayInputPrefs.KeysCustom, set).ToList();
        Assert.Contains('W', watched);
        Assert.Contains(OverlayInputListener.VkLButton, watched);
    }
}
