using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Engine;

// Issue 23: the Basic run reads what the Basic page saves; the run-busy state is one.
public class RunsReadPageSavesTests
{
    // The WinUI Application cannot be constructed off Windows; these rules only read and write its state.
    private static App NewApp() => (App)RuntimeHelpers.GetUninitializedObject(typeof(App));

    [Fact]
    public void Basic_on_with_the_power_plan_switch_on_plans_its_step()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-basicopts-").FullName);
        var app = NewApp();

        app.SettingUse("ChangePowerPlan", true);
        app.SettingUse("MemoryCompression", false);

        var keys = OptimizeRunner.BasicOptionKeysOn(app);
        Assert.Contains("ChangePowerPlan", keys);
        Assert.DoesNotContain("MemoryCompression", keys);
    }

    [Fact]
    public void The_run_busy_state_the_runner_sets_is_what_Home_and_the_pages_read()
    {
        var app = NewApp();

        app.IsBasicBusy = true;
        app.proOptimizeStepIsLoading = true;
        Assert.True(app.loadingBASIC);
        Assert.True(app.loadingPRO);

        app.ClearCockpitBusyFlags();
        Assert.False(app.IsBasicBusy);
        Assert.False(app.proOptimizeStepIsLoading);
    }
}
