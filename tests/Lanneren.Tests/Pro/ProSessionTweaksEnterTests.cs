using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren.Engine;
using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Pro;

// The PRO page's session tweaks (game priority, MMCSS, minimum CPU state, standby purge) are applied where a session enters.
public class ProSessionTweaksEnterTests
{
    [Fact]
    public async Task An_entered_session_gives_the_game_the_priority_the_page_saved()
    {
        if (OperatingSystem.IsWindows()) return;
        // A stand-in game under a name no other process has, so the priority step finds only it.
        var exe = Path.Combine(Path.GetTempPath(), "lnrg" + Random.Shared.Next(100000, 999999));
        File.Copy("/bin/sleep", exe, true);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var game = Process.Start(exe, "30")!;
        // optimizePRO's constructor needs a running App; the session entry needs only its field initializers.
        var pro = (optimizePRO)RuntimeHelpers.GetUninitializedObject(typeof(optimizePRO));
        foreach (var name in new[] { "SuspendedProcessesThisSession", "_killRelaunchSync", "_killedThisSession", "_userKilledThisSession", "_catalogRelaunchCommand", "_deferredRelaunch" })
        {
            var field = typeof(optimizePRO).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;
            field.SetValue(pro, Activator.CreateInstance(field.FieldType));
        }
        pro.FullScreenApp = game.Id.ToString();
        ProSessionRuntime.Activate(new ProSettingsSnapshot { KillList = false, GamePriority = true, GamePriorityLevel = "BelowNormal" });
        try
        {
            await (Task)typeof(optimizePRO).GetMethod("EnterProSessionAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(pro, new object[] { game.Id.ToString() })!;
            game.Refresh();
            Assert.Equal(ProcessPriorityClass.BelowNormal, game.PriorityClass);
        }
        finally
        {
            ProSessionEnhancements.RestoreAfterSession();
            typeof(ProSessionRuntime).GetProperty(nameof(ProSessionRuntime.Active))!.SetValue(null, null);
            game.Kill();
            File.Delete(exe);
        }
    }
}
