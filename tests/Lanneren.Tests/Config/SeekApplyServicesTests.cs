using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Config;

// A configurator run that kept "background services off" saves the Basic switch of every measured
// service group (Basic's run stops a group only while its switch is on); the next start reads them back.
public class SeekApplyServicesTests
{
    [Fact]
    public void A_kept_services_off_pick_turns_every_group_switch_on_after_a_restart()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-seeksvc-").FullName);
        var view = new SeekView();
        view.Picks.Add(new SeekPick { Group = "svc", Id = "svc-all-off", Title = "Background services: off" });
        typeof(ProSeekRunner).GetMethod("SaveServiceFlags", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { (App)RuntimeHelpers.GetUninitializedObject(typeof(App)), view });

        var next = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
        AppSettingsLoader.LoadFromVault(next);
        Assert.True(next.TurnOfXbox);
        Assert.True(next.BasicSvcTelemetry && next.BasicSvcLocation && next.BasicSvcRemote && next.BasicSvcNetwork && next.BasicSvcSearch);
    }
}
