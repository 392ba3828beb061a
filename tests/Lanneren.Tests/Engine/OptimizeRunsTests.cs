using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Engine;
using lanneren.Services;
using lanneren.Views;
using Xunit;

namespace Lanneren.Tests.Engine;

// The Basic and PRO runs.
public class OptimizeRunsTests
{
    // The WinUI Application cannot be constructed off Windows; these rules only read and write its state.
    private static App NewApp() => (App)RuntimeHelpers.GetUninitializedObject(typeof(App));

    [Fact]
    public void Basic_switched_on_by_the_runner_is_what_the_Configurator_rollback_captures()
    {
        var app = NewApp();

        app.SetBasicSessionOn(true);
        Assert.True(ProSeekRunner.CaptureOrigin(app).Item2);

        app.BasicSessionOn = false;
        Assert.False(ProSeekRunner.CaptureOrigin(app).Item2);
    }

    [Fact]
    public void A_Basic_service_step_on_stops_the_services_its_name_gives_and_off_starts_them_again()
    {
        var telemetryOn = OptimizePC.BasicServicePlan("telemetry", true);
        Assert.Contains("DiagTrack", telemetryOn.Stop);
        Assert.Empty(telemetryOn.Start);
        var telemetryOff = OptimizePC.BasicServicePlan("telemetry", false);
        Assert.Contains("DiagTrack", telemetryOff.Start);
        Assert.Empty(telemetryOff.Stop);

        // "Managed services (Netflix, Steam, Google, Discord…)" is the updaters' group, not Xbox.
        var managed = OptimizePC.BasicServicePlan("remote", true).Stop;
        Assert.Contains("gupdate", managed);
        Assert.DoesNotContain(managed, n => n.StartsWith("Xb", StringComparison.OrdinalIgnoreCase));
        Assert.Equal(new[] { "WSearch" }, OptimizePC.BasicServicePlan("search", true).Stop);
    }

    [Fact]
    public async Task Search_switched_off_while_Basic_is_on_hands_back_the_Windows_Search_Basic_on_stopped()
    {
        // What Basic on's search step stopped (StopSelectedAsync), as it is kept for the start that puts it back.
        var stopped = (HashSet<string>)typeof(ServiceTweaks).GetField("Stopped", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        lock (stopped) stopped.Add("WSearch");
        try
        {
            var app = NewApp();
            app.BasicSvcSearch = false;

            await LiveOptionApply.ApplyKeyAsync(app, "BasicSvcSearch");

            // Basic off's search step (StartStoppedAsync) takes it the same way.
            lock (stopped) Assert.DoesNotContain("WSearch", stopped);
        }
        finally
        {
            lock (stopped) stopped.Remove("WSearch");
        }
    }

    [Fact]
    public void Optimize_all_runs_every_step_and_returns_the_ones_Windows_blocked()
    {
        var ran = new List<int>();
        var blocked = new UnauthorizedAccessException("Windows blocked HKLM");

        var failed = OptimizeSystem.OptimizeAllBatch.Run(new (int, Action)[]
        {
            (1, () => ran.Add(1)),
            (2, () => { ran.Add(2); throw blocked; }),
            (3, () => ran.Add(3)),
        });

        Assert.Equal(new[] { 1, 2, 3 }, ran);
        Assert.Equal((2, (Exception)blocked), Assert.Single(failed));
    }
}
