using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Pro;

// A PRO page switch is saved through App.SettingUse; the engine and the profile capture
// (ProSettingsSnapshot.FromApp4) read the App field, so the save puts it there as the start does.
public class ProSwitchSettingTests
{
    [Fact]
    public void A_switch_saved_through_SettingUse_is_in_the_App_field_at_once()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-proswitch-").FullName);
        var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));

        app.SettingUse("Afinity_pro", true);
        app.SettingUse("suspendprocesslist", false);

        Assert.True(app.AfinityProOnOff);
        Assert.False(app.suspend_list_onoff);
        Assert.True(UserDataVault.GetSettingBool("Afinity_pro", false));
    }
}
