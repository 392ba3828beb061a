using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren.Engine.Management;
using lanneren.Services;
using lanneren.Views;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class OverlayModuleSwitchTests
{
    [Fact]
    public void A_module_switch_in_a_game_profile_edits_that_game_only_and_the_default_profile_sets_the_module()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-ovmod-").FullName);
        var view = (OverlayView)RuntimeHelpers.GetUninitializedObject(typeof(OverlayView));
        var profile = typeof(OverlayView).GetField("_profile", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var commit = typeof(OverlayView).GetMethod("CommitMod", BindingFlags.NonPublic | BindingFlags.Instance)!;
        bool global = false;

        profile.SetValue(view, "quiethills.exe");
        commit.Invoke(view, ["music", true, false, (Action)(() => global = true)]);
        Assert.False(global);
        Assert.True(OverlayModuleIgnore.OnFor("quiethills.exe", "music", false));
        Assert.False(OverlayModuleIgnore.OnFor("loudarena.exe", "music", false));

        profile.SetValue(view, "");
        commit.Invoke(view, ["music", true, false, (Action)(() => global = true)]);
        Assert.True(global);
    }
}
