using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren;
using lanneren.Engine;
using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Pro;

// The PRO session's on/off state: what the engine, the app's readers and the live switch see once a session is entered, and its running time.
public class ProSessionStateTests
{
    private static Task Call(optimizePRO pro, string name, params object[] args) =>
        (Task)typeof(optimizePRO).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(pro, args)!;

    [Fact]
    public async Task An_entered_session_is_on_for_its_app_and_the_app_readers_until_it_is_left()
    {
        // optimizePRO's constructor needs a running App; the session path uses neither.
        var pro = ProSessionEndAndAffinityTests.Pro();
        var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
        app.optimizeProApp = pro;
        int pid = Environment.ProcessId;
        pro.FullScreenApp = pid.ToString();
        ProSessionEndAndAffinityTests.ProfileFor(System.Diagnostics.Process.GetCurrentProcess().ProcessName, new ProSettingsSnapshot { KillList = false });
        try
        {
            await Call(pro, "EnterProSessionAsync", pid.ToString());
            Assert.True(pro.SessionOn(pid));
            Assert.True(app.optimizeagressivepro);
            Assert.True(app.optimize_pro_fc);

            await Call(pro, "ExitProSessionAsync");
            Assert.False(pro.SessionActive);
            Assert.False(app.optimizeagressivepro);
        }
        finally { ProSessionEndAndAffinityTests.EndRuntime(); }
    }

    [Fact]
    public async Task An_entered_session_counts_its_running_time_from_the_entry_and_a_left_one_none()
    {
        var pro = ProSessionEndAndAffinityTests.Pro();
        int pid = Environment.ProcessId;
        pro.FullScreenApp = pid.ToString();
        ProSessionEndAndAffinityTests.ProfileFor(System.Diagnostics.Process.GetCurrentProcess().ProcessName, new ProSettingsSnapshot { KillList = false });
        try
        {
            var before = DateTime.UtcNow;
            await Call(pro, "EnterProSessionAsync", pid.ToString());
            Assert.InRange(pro.SessionSinceUtc, before, DateTime.UtcNow);

            await Call(pro, "ExitProSessionAsync");
            Assert.Equal(DateTime.MinValue, pro.SessionSinceUtc);
        }
        finally { ProSessionEndAndAffinityTests.EndRuntime(); }
    }

    [Fact]
    public async Task The_test_window_report_names_the_suspend_list_and_explorer_mask_a_session_entered_with()
    {
        var pro = (optimizePRO)RuntimeHelpers.GetUninitializedObject(typeof(optimizePRO));
        ProSessionRuntime.Activate(new ProSettingsSnapshot { KillList = false, SuspendList = true, ExplorerMask = true });
        try
        {
            await Call(pro, "KernelTimer_ON");
            var report = pro.BuildTestSessionOptionsReport(false);
            Assert.Contains("Suspend list", report);
            Assert.Contains("Explorer mask", report);
        }
        finally
        {
            typeof(ProSessionRuntime).GetProperty(nameof(ProSessionRuntime.Active))!.SetValue(null, null);
        }
    }
}
