using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Engine.Session;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Pro;

// A PRO session's end in the history, the core layout its affinity pass pins, the catalog switches
// it enters with, the loop delays the settings share carries, the detection switches and fullscreen mode
// the scan loop starts with (and its idle delay), the suspend pass following the page's suspend list switch, and the page's
// session tweaks (game priority) a session enters with, its loop delay and MMCSS level, a custom profile's settings, and the stats tiles it ends with (CPU, Close).
// A session moved on to a game on the Default drops the first game's custom profile; a custom profile's session reads that profile's own lists.
public class ProSessionEndAndAffinityTests
{
    private const BindingFlags Inst = BindingFlags.NonPublic | BindingFlags.Instance;
    private const BindingFlags Stat = BindingFlags.NonPublic | BindingFlags.Static;

    // optimizePRO's constructor needs a running App; these paths use neither.
    internal static optimizePRO Pro()
    {
        var pro = (optimizePRO)RuntimeHelpers.GetUninitializedObject(typeof(optimizePRO));
        typeof(optimizePRO).GetField("SuspendedProcessesThisSession", Inst)!.SetValue(pro, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        typeof(optimizePRO).GetField("_hardAffinityPids", Inst)!.SetValue(pro, new HashSet<int>());
        typeof(optimizePRO).GetField("_hardAffinityGamePid", Inst)!.SetValue(pro, -1);
        // The field initializers the scan loop, the session queue and the session stats use.
        foreach (var name in new[] { "_testMetrics", "_proSessionTransitionSync", "_killRelaunchSync", "_killedThisSession", "_userKilledThisSession", "_catalogRelaunchCommand", "_deferredRelaunch" })
            Field(name).SetValue(pro, Activator.CreateInstance(Field(name).FieldType));
        Field("_proSessionTransitionQueue").SetValue(pro, Task.CompletedTask);
        return pro;
    }

    private static FieldInfo Field(string name) => typeof(optimizePRO).GetField(name, Inst)!;

    private static Task Call(optimizePRO pro, string name, params object[] args) =>
        (Task)typeof(optimizePRO).GetMethod(name, Inst)!.Invoke(pro, args)!;

    internal static void EndRuntime()
    {
        typeof(ProSessionRuntime).GetProperty(nameof(ProSessionRuntime.Active))!.SetValue(null, null);
        ProDataVault.SetSettingsProfiles(new List<ProSettingsProfile> { new() { Id = "default", Name = "Default", IsDefault = true } });
    }

    // The settings a session enters with, as its game's custom profile (each entry activates the game's profile; here, with no App, the Default's are the snapshot's defaults).
    internal static void ProfileFor(string game, ProSettingsSnapshot settings) =>
        ProDataVault.SetSettingsProfiles(new List<ProSettingsProfile>
        {
            new() { Id = "default", Name = "Default", IsDefault = true },
            new() { Id = "game", Name = "Game", ProcessNames = { game }, Settings = settings }
        });

    [Fact]
    public async Task A_session_left_is_recorded_as_ended_in_the_history()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-prohist-").FullName);
        var pro = Pro();
        int pid = Environment.ProcessId;
        pro.FullScreenApp = pid.ToString();
        ProfileFor(Process.GetCurrentProcess().ProcessName, new ProSettingsSnapshot { KillList = false });
        try
        {
            await Call(pro, "EnterProSessionAsync", pid.ToString());
            await Call(pro, "ExitProSessionAsync");

            var last = ProSessionHistory.Recent[0];
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().ProcessName, last.Game);
            Assert.NotNull(last.EndUtc);
            Assert.False(last.Interrupted);
        }
        finally { EndRuntime(); }
    }

    [Fact]
    public async Task The_affinity_pass_pins_the_game_to_the_cores_the_page_stored()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-procores-").FullName);
        UserDataVault.WriteCpuCoresJson("{\"GameCores\":[1],\"BackgroundCores\":[0]}");
        var pro = Pro();
        pro.FullScreenAppONOFFafinity_pro_onoff = true;
        int pid = Environment.ProcessId;
        // The seek runner's trace notes the mask each affinity call gives its game pid.
        var seek = typeof(ProSeekRunner);
        seek.GetField("_cts", Stat)!.SetValue(null, new CancellationTokenSource());
        seek.GetField("_gamePid", Stat)!.SetValue(null, pid);
        seek.GetField("_ourMask", Stat)!.SetValue(null, -1L);
        try
        {
            await Call(pro, "SetAffinityForAllProcessesExceptActiveAsync", new OptimizePC(), pid.ToString());
            Assert.Equal(0x2L, (long)seek.GetField("_ourMask", Stat)!.GetValue(null)!);
        }
        finally
        {
            seek.GetField("_cts", Stat)!.SetValue(null, null);
            seek.GetField("_gamePid", Stat)!.SetValue(null, 0);
        }
    }

    [Fact]
    public async Task A_session_ends_with_the_cpu_tile_of_the_stored_cores_and_the_ram_clean_of_its_switch()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-protiles-").FullName);
        UserDataVault.WriteCpuCoresJson("{\"GameCores\":[1],\"BackgroundCores\":[0]}");
        var pro = Pro();
        int pid = Environment.ProcessId;
        ProfileFor(Process.GetCurrentProcess().ProcessName, new ProSettingsSnapshot { KillList = false, Affinity = true, RamBackground = true });
        try
        {
            await Call(pro, "EnterProSessionAsync", pid.ToString());
            // The metrics the exit hands the history and the stats toast.
            var stats = (ProSessionTestMetrics)typeof(optimizePRO).GetMethod("ProHistorySnapshot", Inst)!.Invoke(pro, null)!;
            Assert.True(stats.RamBackgroundClean);
            Assert.Contains(stats.EnumerateTiles(false), t => t.Title == "CPU" && t.Value == "game 1" && t.Hint == "bg 0");
        }
        finally
        {
            await Call(pro, "ExitProSessionAsync");
            EndRuntime();
        }
    }

    [Fact]
    public async Task A_session_takes_the_catalog_switches_and_relaunch_ask_the_page_saved()
    {
        var pro = Pro();
        // The constructor starts them on.
        pro.FullScreenAppONOFFapi_suspend = pro.FullScreenAppONOFFapi_exclude = pro.FullScreenAppONOFFkill_relaunch_ask = true;
        ProSessionRuntime.Activate(new ProSettingsSnapshot { KillList = false, ApiKillList = true, KillRelaunchAskToast = false });
        try
        {
            await Call(pro, "KernelTimer_ON");
            Assert.False(pro.FullScreenAppONOFFapi_suspend);
            Assert.True(pro.FullScreenAppONOFFapi_kill);
            Assert.False(pro.FullScreenAppONOFFapi_exclude);
            Assert.False(pro.FullScreenAppONOFFkill_relaunch_ask);
        }
        finally { EndRuntime(); }
    }

    [Fact]
    public void A_shared_pro_section_carries_the_idle_loop_delay_the_loader_reads()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-proshare-").FullName);
        UserDataVault.SetSettingsLines(new[] { "delay_time=1500", "delay_idle_time=4000" });

        var addon = SettingsShareExport.Build(new[] { "pro" }).Payload["pro"]!["addon"]!;

        Assert.Equal("1500", (string?)addon["delay_time"]);
        Assert.Equal("4000", (string?)addon["delay_idle_time"]);
    }

    [Fact]
    public async Task The_scan_loop_starts_with_the_detection_switches_the_fullscreen_mode_and_the_idle_delay()
    {
        var pro = Pro();
        pro.FullScreenAppONOFFapi_exclude = true; // the constructor starts it on
        ProSessionRuntime.Activate(new ProSettingsSnapshot { CustomDetect = true, ExcludesList = true, ApiExcludeList = false, DelayIdleMs = 8000 });
        try
        {
            await Call(pro, "StartOptimizerTask");

            Assert.True(pro.FullScreenAppONOFFCustomDetectListPro);
            Assert.True(pro.FullScreenAppONOFFexcludes_list_onoff);
            Assert.False(pro.FullScreenAppONOFFapi_exclude);
            Assert.True(pro.FullScreenAppONOFF);
            // Between sessions the loop waits the saved idle delay (the engine was built with none).
            Assert.Equal(8000, (int)typeof(optimizePRO).GetMethod("CurrentLoopDelayMs", Inst)!.Invoke(pro, null)!);
        }
        finally
        {
            EndRuntime();
            // The running flag is set as the loop starts; it is cleared once it is, so the loop ends.
            for (int i = 0; i < 200 && !(bool)Field("isTaskRunning").GetValue(pro)!; i++) await Task.Delay(10);
            Field("isTaskRunning").SetValue(pro, false);
        }
    }

    [Fact]
    public async Task The_suspend_pass_leaves_the_user_list_alone_with_the_page_suspend_list_switch_off()
    {
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-prosuspend-").FullName);
        using var listed = Process.Start(OperatingSystem.IsWindows() ? "ping" : "sleep", OperatingSystem.IsWindows() ? "-n 30 127.0.0.1" : "30")!;
        ProDataVault.SetList(ProDataVault.ListKeys.AddonSuspendProcessList, listed.ProcessName);
        var pro = Pro();
        Field("SuspendedProcessesThisSession").SetValue(pro, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        pro.FullScreenAppONOFF = true;
        try
        {
            await Call(pro, "SuspendProcessesAsync", new OptimizePC());
            Assert.Empty((HashSet<string>)Field("SuspendedProcessesThisSession").GetValue(pro)!);
        }
        finally { listed.Kill(); }
    }

    [Fact]
    public async Task An_entered_session_gives_the_game_the_priority_the_page_saved_and_its_stats_tile()
    {
        if (OperatingSystem.IsWindows()) return;
        UserDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-proprio-").FullName);
        // A stand-in game under a name no other process has, so the priority step finds only it.
        var exe = Path.Combine(Path.GetTempPath(), "lnrg" + Random.Shared.Next(100000, 999999));
        File.Copy("/bin/sleep", exe, true);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var game = Process.Start(exe, "30")!;
        var pro = Pro();
        pro.FullScreenApp = game.Id.ToString();
        ProfileFor(game.ProcessName, new ProSettingsSnapshot { KillList = false, GamePriority = true, GamePriorityLevel = "BelowNormal" });
        try
        {
            await Call(pro, "EnterProSessionAsync", game.Id.ToString());
            game.Refresh();
            Assert.Equal(ProcessPriorityClass.BelowNormal, game.PriorityClass);
            // The stats the exit hands the history and the stats toast carry its Priority tile.
            var stats = (ProSessionTestMetrics)typeof(optimizePRO).GetMethod("ProHistorySnapshot", Inst)!.Invoke(pro, null)!;
            Assert.Contains(stats.EnumerateTiles(false), t => t.Title == "Priority" && t.Value == "BelowNormal" && t.Hint == $"pid {game.Id}");
        }
        finally
        {
            await Call(pro, "ExitProSessionAsync");
            EndRuntime();
            game.Kill();
            File.Delete(exe);
        }
    }

    [Fact]
    public async Task A_session_loops_at_the_saved_delay_and_its_mmcss_level_names_a_profile_by_strength()
    {
        ProDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-prodelay-").FullName);
        var pro = Pro();
        int pid = Environment.ProcessId;
        var me = Process.GetCurrentProcess().ProcessName;
        ProfileFor(me, new ProSettingsSnapshot { KillList = false, DelayEnabled = true, DelayMs = 5000, MmcssLevel = "Aggressive" });
        var resolve = typeof(ProSessionEnhancements).GetMethod("ResolveMmcssProfile", Stat)!;
        int LoopDelay() => (int)typeof(optimizePRO).GetMethod("CurrentLoopDelayMs", Inst)!.Invoke(pro, null)!;
        string Profile(string level) => ((ValueTuple<string, int, int, string, string>)resolve.Invoke(null, new object[] { level })!).Item1;
        try
        {
            await Call(pro, "EnterProSessionAsync", pid.ToString());
            Assert.Equal(5000, LoopDelay());
            Assert.Equal("AudioProduction", Profile(ProSessionRuntime.CurrentOrApp().MmcssLevel));
            Assert.Equal(new[] { "MediaPlayback", "Pro" }, new[] { "Mild", "Balanced" }.Select(Profile));

            // No delay saved: the engine's default, not a Thread.Sleep(0) loop.
            ProfileFor(me, new ProSettingsSnapshot { KillList = false, DelayEnabled = true, DelayMs = 0 });
            await Call(pro, "EnterProSessionAsync", pid.ToString());
            Assert.Equal(2000, LoopDelay());
        }
        finally
        {
            await Call(pro, "ExitProSessionAsync");
            EndRuntime();
        }
    }

    // A stand-in background app under a name no other process has (off Windows).
    private static Process StandIn()
    {
        var exe = Path.Combine(Directory.CreateTempSubdirectory("lanneren-standin-").FullName, "lnrb" + Random.Shared.Next(100000, 999999));
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return Process.Start(exe, "30")!;
    }

    [Fact]
    public async Task A_custom_profile_session_kills_and_suspends_from_the_profile_lists()
    {
        if (OperatingSystem.IsWindows()) return;
        ProDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-prolists-").FullName);
        using var kill = StandIn();
        using var freeze = StandIn();
        // On the kill catalog too, but also on the profile's catalog kill skip list, so the user list keeps it.
        ProDataVault.SetList(ProDataVault.ListKeys.ApiCatalogKillLast, kill.ProcessName);
        ProfileFor(Process.GetCurrentProcess().ProcessName, new ProSettingsSnapshot { KillProcesses = { kill.ProcessName }, CatalogKillSkipProcesses = { kill.ProcessName }, SuspendProcesses = { freeze.ProcessName } });
        var pro = Pro();
        try
        {
            await Call(pro, "EnterProSessionAsync", Environment.ProcessId.ToString());
            Assert.True(kill.WaitForExit(5000));
            // The suspend pass as the session's cleaner tick runs it (the entry resumes what its own run paused).
            pro.FullScreenAppONOFF = true;
            await Call(pro, "SuspendProcessesAsync", new OptimizePC());
            Assert.Contains(freeze.ProcessName, (HashSet<string>)Field("SuspendedProcessesThisSession").GetValue(pro)!);
        }
        finally
        {
            await Call(pro, "ExitProSessionAsync");
            EndRuntime();
            foreach (var p in new[] { kill, freeze }) { if (!p.HasExited) p.Kill(); Directory.Delete(Path.GetDirectoryName(p.StartInfo.FileName)!, true); }
        }
    }

    [Fact]
    public async Task A_session_ends_with_the_close_tile_of_the_processes_its_kill_pass_closed()
    {
        if (OperatingSystem.IsWindows()) return;
        ProDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-prokilled-").FullName);
        using var kill = StandIn();
        ProfileFor(Process.GetCurrentProcess().ProcessName, new ProSettingsSnapshot { KillProcesses = { kill.ProcessName } });
        var pro = Pro();
        try
        {
            await Call(pro, "EnterProSessionAsync", Environment.ProcessId.ToString());
            Assert.True(kill.WaitForExit(5000));
            var stats = (ProSessionTestMetrics)typeof(optimizePRO).GetMethod("ProHistorySnapshot", Inst)!.Invoke(pro, null)!;
            Assert.Contains(stats.EnumerateTiles(false), t => t.Title == "Close" && t.Value == "1");
        }
        finally
        {
            await Call(pro, "ExitProSessionAsync");
            EndRuntime();
            if (!kill.HasExited) kill.Kill();
            Directory.Delete(Path.GetDirectoryName(kill.StartInfo.FileName)!, true);
        }
    }

    [Fact]
    public async Task A_custom_profile_session_skips_what_the_profile_skip_lists_name()
    {
        ProDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-proskips-").FullName);
        var pro = Pro();
        int pid = Environment.ProcessId;
        var me = Process.GetCurrentProcess().ProcessName;
        ProfileFor(me, new ProSettingsSnapshot
        {
            KillList = false, Affinity = true, AffinityExcludeProcesses = { me },
            KernelTimer = true, KernelTimerSkipList = true, KernelTimerSkipProcesses = { me },
            RamCleanSkipProcesses = { "lnrram" }
        });
        // The seek runner's trace notes the mask each affinity call gives its game pid.
        var seek = typeof(ProSeekRunner);
        seek.GetField("_cts", Stat)!.SetValue(null, new CancellationTokenSource());
        seek.GetField("_gamePid", Stat)!.SetValue(null, pid);
        seek.GetField("_ourMask", Stat)!.SetValue(null, -1L);
        try
        {
            await Call(pro, "EnterProSessionAsync", pid.ToString());
            Assert.Equal(-1L, (long)seek.GetField("_ourMask", Stat)!.GetValue(null)!);
            Assert.False(pro.ShouldEnableKernelTimerForProcess(me));
            // The skip set the session's RAM clean hands RamCleaner (which cleans only on Windows).
            Assert.Contains("lnrram", (HashSet<string>)typeof(optimizePRO).GetMethod("BuildRamCleanSkipList", Inst)!.Invoke(pro, new object[] { new[] { me } })!);
        }
        finally
        {
            seek.GetField("_cts", Stat)!.SetValue(null, null);
            seek.GetField("_gamePid", Stat)!.SetValue(null, 0);
            await Call(pro, "ExitProSessionAsync");
            EndRuntime();
        }
    }

    [Fact]
    public async Task A_game_in_a_custom_profile_runs_with_that_profile_and_the_exit_ends_it()
    {
        ProDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-proprofile-").FullName);
        ProDataVault.SetSettingsProfiles(new List<ProSettingsProfile>
        {
            new() { Id = "default", Name = "Default", IsDefault = true },
            new() { Id = "game", Name = "Game", ProcessNames = { Process.GetCurrentProcess().ProcessName }, Settings = new ProSettingsSnapshot { KillList = false, ApiKillList = true } }
        });
        var pro = Pro();
        int pid = Environment.ProcessId;
        try
        {
            await Call(pro, "EnterProSessionAsync", pid.ToString());
            Assert.True(pro.FullScreenAppONOFFapi_kill);
            await Call(pro, "ExitProSessionAsync");
            Assert.Null(ProSessionRuntime.Active);
        }
        finally
        {
            EndRuntime();
            ProDataVault.SetSettingsProfiles(new List<ProSettingsProfile> { new() { Id = "default", Name = "Default", IsDefault = true } });
        }
    }

    [Fact]
    public async Task A_session_moved_from_a_custom_profile_game_to_a_default_one_reads_the_default()
    {
        ProDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-proswitch-").FullName);
        ProfileFor(Process.GetCurrentProcess().ProcessName, new ProSettingsSnapshot { KillList = false, DelayMs = 5000 });
        using var b = Process.Start(OperatingSystem.IsWindows() ? "ping" : "sleep", OperatingSystem.IsWindows() ? "-n 30 127.0.0.1" : "30")!;
        var pro = Pro();
        try
        {
            await Call(pro, "EnterProSessionAsync", Environment.ProcessId.ToString());
            Assert.Equal(5000, ProSessionRuntime.Active!.DelayMs);
            // None active: B's session reads the app's settings, the Default's.
            await Call(pro, "EnterProSessionAsync", b.Id.ToString());
            Assert.Null(ProSessionRuntime.Active);
        }
        finally
        {
            await Call(pro, "ExitProSessionAsync");
            EndRuntime();
            b.Kill();
        }
    }

    [Fact]
    public void The_session_RAM_clean_skips_the_RAM_catalog_less_its_exceptions_but_not_its_locked_names()
    {
        ProDataVault.Initialize(Directory.CreateTempSubdirectory("lanneren-proramcat-").FullName);
        ProDataVault.SetList(ProDataVault.ListKeys.ApiCatalogRamLast, "lnrkeep;lnrtrim;lnrlock");
        ProDataVault.SetList(ProDataVault.ListKeys.ApiCatalogRamLastLevels, "lnrlock|anticheat");
        ProDataVault.SetList(ProDataVault.ListKeys.ApiCatalogRamSkip, "lnrtrim;lnrlock");
        var skip = (HashSet<string>)typeof(optimizePRO).GetMethod("BuildRamCleanSkipList", Inst)!.Invoke(Pro(), new object[] { Array.Empty<string>() })!;
        Assert.Contains("lnrkeep", skip);
        Assert.Contains("lnrlock", skip);
        Assert.DoesNotContain("lnrtrim", skip);
    }

    // Holds the scan loop's thread at its first line until the test lets it go.
    private sealed class HoldTrace(string line, ManualResetEventSlim go) : TraceListener
    {
        public override void Write(string message) { }
        public override void WriteLine(string message) { if (message == line) go.Wait(5000); }
    }

    [Fact]
    public async Task A_stop_before_the_scan_loop_body_runs_ends_the_loop()
    {
        var pro = Pro();
        using var go = new ManualResetEventSlim();
        var hold = new HoldTrace("lanneren lifecycle started", go);
        Trace.Listeners.Add(hold);
        ProSessionRuntime.Activate(new ProSettingsSnapshot());
        try
        {
            await Call(pro, "StartOptimizerTask");
            Field("isTaskRunning").SetValue(pro, false); // what StopOptimizerTask clears
            go.Set();
            var loop = (Task)Field("_optimizerTask").GetValue(pro)!;
            Assert.Same(loop, await Task.WhenAny(loop, Task.Delay(5000)));
            Assert.True(loop.IsCompletedSuccessfully); // ended without a scan pass (one fails here, with no App)
        }
        finally
        {
            go.Set();
            Trace.Listeners.Remove(hold);
            Field("isTaskRunning").SetValue(pro, false);
            EndRuntime();
        }
    }
}
