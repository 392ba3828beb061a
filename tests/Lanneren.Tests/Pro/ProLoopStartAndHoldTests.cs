using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Pro;

// The PRO engine's scan loop finds sessions from its start with the page's detection switches in the fullscreen
// mode, whose suspend pass follows the page's suspend list switch.
public class ProLoopStartAndHoldTests
{
    private const BindingFlags Inst = BindingFlags.NonPublic | BindingFlags.Instance;

    private static FieldInfo Field(string name) => typeof(optimizePRO).GetField(name, Inst)!;

    // optimizePRO's constructor needs a running App; the field initializers the loop and the session queue use are set here.
    private static optimizePRO Pro()
    {
        var pro = (optimizePRO)RuntimeHelpers.GetUninitializedObject(typeof(optimizePRO));
        foreach (var name in new[] { "_proSessionTransitionSync", "_killRelaunchSync", "_killedThisSession", "_catalogRelaunchCommand", "_deferredRelaunch" })
            Field(name).SetValue(pro, Activator.CreateInstance(Field(name).FieldType));
        Field("_proSessionTransitionQueue").SetValue(pro, Task.CompletedTask);
        return pro;
    }

    private static Task Call(optimizePRO pro, string name, params object[] args) =>
        (Task)typeof(optimizePRO).GetMethod(name, Inst)!.Invoke(pro, args)!;

    private static void EndRuntime() =>
        typeof(ProSessionRuntime).GetProperty(nameof(ProSessionRuntime.Active))!.SetValue(null, null);

    [Fact]
    public async Task The_scan_loop_starts_with_the_detection_switches_and_the_fullscreen_mode()
    {
        var pro = Pro();
        pro.FullScreenAppONOFFapi_exclude = true; // the constructor starts it on
        ProSessionRuntime.Activate(new ProSettingsSnapshot { CustomDetect = true, ExcludesList = true, ApiExcludeList = false });
        try
        {
            await Call(pro, "StartOptimizerTask");

            Assert.True(pro.FullScreenAppONOFFCustomDetectListPro);
            Assert.True(pro.FullScreenAppONOFFexcludes_list_onoff);
            Assert.False(pro.FullScreenAppONOFFapi_exclude);
            Assert.True(pro.FullScreenAppONOFF);
        }
        finally
        {
            EndRuntime();
            // The loop sets its running flag as it starts; it is cleared once it has, so the loop ends.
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
}
