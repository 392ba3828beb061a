using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Engine;

// The Basic run reads what the Basic page saves; the run-busy state is one; Basic's temp clean cleans the folders its page picked.
// Basic off with no saved power panel uses the page's plan timeouts.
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

    [Fact]
    public void Basic_off_with_no_saved_power_panel_writes_the_pages_timeouts()
    {
        // The App's field defaults are set by its constructor before the WinUI base, which fails off Windows.
        var app = NewApp();
        Assert.ThrowsAny<Exception>(() => typeof(App).GetConstructor(Type.EmptyTypes)!.Invoke(app, null));

        // Basic off's PowerPlanChange(false) writes these (minutes) into the Basic plan: the page's 10/30/20, not 0 (never).
        Assert.Equal((10, 30, 20), (app.PowerPlanBasicMonitorTimeoutMin, app.PowerPlanBasicSleepTimeoutMin, app.PowerPlanBasicDiskTimeoutMin));
    }

    [Fact]
    public void Basic_temp_clean_cleans_only_the_temp_folders_the_page_picked()
    {
        var root = Directory.CreateTempSubdirectory("lanneren-temptargets-").FullName;
        var userTemp = Directory.CreateDirectory(Path.Combine(root, "user")).FullName;
        var windowsTemp = Directory.CreateDirectory(Path.Combine(root, "win", "Temp")).FullName;
        File.WriteAllText(Path.Combine(userTemp, "keep.tmp"), "");
        File.WriteAllText(Path.Combine(windowsTemp, "old.tmp"), "");
        var tmpdir = Environment.GetEnvironmentVariable("TMPDIR");
        var systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
        try
        {
            Environment.SetEnvironmentVariable("TMPDIR", userTemp);
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(root, "win"));
            Assert.StartsWith(userTemp, Path.GetTempPath());
            UserDataVault.Initialize(Path.Combine(root, "vault"));
            UserDataVault.UpsertSettingValue("CleanTempTargets", BasicTempTargets.Join(new[] { "windows" }));

            new OptimizePC().OptimizeTempFiles();

            Assert.True(File.Exists(Path.Combine(userTemp, "keep.tmp")));
            Assert.False(File.Exists(Path.Combine(windowsTemp, "old.tmp")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", tmpdir);
            Environment.SetEnvironmentVariable("SystemRoot", systemRoot);
            Directory.Delete(root, true);
        }
    }

    // A target written in other case ("USER") still names the user's temp folder, not the Windows one.
    [Fact]
    public void A_temp_target_in_upper_case_names_the_user_temp_folder()
        => Assert.Equal(Path.GetTempPath(), BasicTempTargets.Folder(BasicTempTargets.Parse("USER").Single()));
}
