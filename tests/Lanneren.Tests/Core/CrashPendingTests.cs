using System.Diagnostics;
using lanneren.Core;
using Xunit;

namespace Lanneren.Tests.Core;

// A second start that only hands over to the running app must leave that app's session lock, or
// the running app's later crash reads as a clean exit on the next start.
public class CrashPendingTests
{
    [Fact]
    public void Clean_exit_keeps_a_live_peers_session_lock_and_drops_its_own()
    {
        var exe = Path.Combine(Path.GetTempPath(), "lanneren-" + Guid.NewGuid().ToString("N")[..6]);
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var peer = Process.Start(exe, "30");
        var lockPath = Path.Combine(AppPaths.Data, "crash", "session.lock");
        Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
        try
        {
            File.WriteAllText(lockPath, "pid=" + peer.Id + "\nutc=" + DateTime.UtcNow.ToString("o") + "\n");
            CrashPending.MarkCleanExit();
            Assert.True(File.Exists(lockPath));

            File.WriteAllText(lockPath, "pid=" + Environment.ProcessId + "\n");
            CrashPending.MarkCleanExit();
            Assert.False(File.Exists(lockPath));
        }
        finally { peer.Kill(); File.Delete(lockPath); File.Delete(exe); }
    }
}
