using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Start;

public class SettingsStoreTests
{
    [Fact]
    public void Settings_written_through_App_come_back_after_the_store_is_reopened()
    {
        string folder = Path.Combine(Path.GetTempPath(), "lanneren-start-" + Guid.NewGuid().ToString("N"));
        var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
        UserDataVault.Initialize(folder);
        app.SettingStringSave("MmcssGames_pro_level", "high");
        app.SettingUse("OverlayHudEnabled", true);
        UserDataVault.Flush();

        UserDataVault.Initialize(folder);

        Assert.Equal("high", app.SettingStringRead("MmcssGames_pro_level", "normal"));
        Assert.Equal("true", app.SettingGet("OverlayHudEnabled"));
        Assert.Equal("normal", app.SettingStringRead("NeverWritten", "normal"));
    }
}
