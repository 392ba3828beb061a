using System.Reflection;
using lanneren.Views;
using Xunit;

namespace Lanneren.Tests.Views;

// Tools › hibernation, reserved storage and FTH: the switches read "Turn off …" (the page shows them on
// while the feature is off), so a toggle applies the opposite of the switch to the feature.
public class ToolsTweakSwitchesTests
{
    [Fact]
    public void A_tweak_switch_that_is_on_turns_its_feature_off()
    {
        var featureOn = typeof(ToolsView).GetMethod("FeatureOn", BindingFlags.NonPublic | BindingFlags.Static)!;

        Assert.False((bool)featureOn.Invoke(null, [true])!);
        Assert.True((bool)featureOn.Invoke(null, [false])!);
    }
}
