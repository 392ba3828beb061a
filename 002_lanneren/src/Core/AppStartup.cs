/*
 * Parses command-line arguments into launch flags and pending deep links, then decides at startup
 * whether this process becomes the primary instance, hands off to a running peer, or continues as
 * a launcher hop. A peer counts as live when it answers the IPC ping (AppWindowIpc.TryPingReady),
 * and as present when a same-session process with one of the app's process names exists.
 * GuardSingleInstance moves step by step from pinging, to waiting, to claiming the mutex, and
 * finally to killing peers that hold the mutex but never answer. Handing off always goes through
 * ActivateExistingAndExit, which forwards any pending deep link to the peer and ends this process.
 */
using System.Diagnostics;
using lanneren.Core;

namespace lanneren.Core;

/// <summary>
/// Startup flags, single-instance guard via IPC pipe ping, deep-link args.
/// </summary>
internal static class AppStartup
{
    /// <summary>
    /// When a switch is absent, its field keeps its default of false or 0, because ParseArgs starts
    /// from default(LaunchFlags).
    /// </summary>
    internal struct LaunchFlags
    {
        public bool ForceLanguageReset;
        /// <summary>
        /// Comes from "-frompid=N". Only a positive N that parses is kept, so "-frompid=0" or
        /// "-frompid=x" leaves 0.
        /// </summary>
        public int LanguageRestartFromPid;
        public bool LaunchedFromTask;
        /// Logon autostart - never elevate via UAC.
        public bool BootAutostart;
        /// Re-exec as admin - skip single-instance ping.
        public bool Elevated;
    }

    /// <summary>
    /// Every argument is tested against every switch independently. Deep links are not returned but
    /// stored in DeepLink's static Pending and PendingUrl, and a later match overwrites an earlier
    /// one.
    /// </summary>
    internal static LaunchFlags ParseArgs(string[] args)
    {
        var result = default(LaunchFlags);
        if (args == null) return result;
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (arg == null) continue;
            // The value is prefixed with "tools/" and kept only if the normalized result still
            // contains a slash. Because i is not advanced, the value is also examined as an
            // argument of its own on the next pass.
            if (arg.Equals("--tool", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                string t = DeepLink.Normalize("tools/" + args[i + 1]);
                if (t != null && t.Contains('/')) DeepLink.Pending = t;
            }
            if (arg.Equals("--url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                string u = DeepLink.CleanUrl(args[i + 1]);
                if (u != null) DeepLink.PendingUrl = u;
            }
            if (arg.Equals("--single-argument", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the switch is joined with spaces into one URL candidate; for
                // example "--single-argument a b" yields "a b". The break keeps those trailing
                // words from being read as switches.
                string joined = string.Join(' ', args[(i + 1)..]);
                string blob = DeepLink.CleanUrl(joined);
                if (blob != null) DeepLink.PendingUrl = blob;
                break;
            }
            if (arg.Equals("-newlang", StringComparison.OrdinalIgnoreCase)) result.ForceLanguageReset = true;
            if (arg.StartsWith("-frompid=", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(arg.AsSpan("-frompid=".Length), out int pid) && pid > 0)
                result.LanguageRestartFromPid = pid;
            if (arg.Equals("-taskmode", StringComparison.OrdinalIgnoreCase)) result.LaunchedFromTask = true;
            if (arg.Equals("-boot", StringComparison.OrdinalIgnoreCase)) result.BootAutostart = true;
            if (arg.Equals("-elevated", StringComparison.OrdinalIgnoreCase)) result.Elevated = true;
            // Every argument, switches included, is offered to DeepLink.Parse. A non-null result
            // replaces any Pending route set earlier, including one from --tool.
            string deep = DeepLink.Parse(arg);
            if (deep != null) DeepLink.Pending = deep;
        }
        return result;
    }

    /// <summary>
    /// Returns normally when this process should keep running, either as primary or as a launcher
    /// hop. Otherwise it ends the process through ActivateExistingAndExit.
    /// </summary>
    internal static void GuardSingleInstance(bool launchedFromTask, bool isAdmin)
    {
        bool peerReady = AppWindowIpc.TryPingReady();
        int peers = CountPeerProcesses();
        LiveTraceLog.Log("startup", $"Guard pingReady={peerReady} peers={peers} task={launchedFromTask} admin={isAdmin}");

        // gatekeeper: shell already alive - wake it instead of new hops or second mutex instance
        if (peerReady)
        {
            ActivateExistingAndExit();
            return;
        }

        if (launchedFromTask)
        {
            // Task may race a dying peer - give it up to 2 s to go away.
            for (int attempt = 0; attempt < 20 && CountPeerProcesses() > 0; attempt++)
                Thread.Sleep(100);
        }

        // launch/elevate hop: never instance holder - wake the window and bail out before stub loads
        if (!(launchedFromTask || isAdmin))
        {
            // A plain launch (neither task nor admin) never claims the mutex. It hands off only if
            // a peer process exists and answers within 2 s; otherwise it returns with the mutex
            // unclaimed.
            if (CountPeerProcesses() > 0 && WaitForLivePeer(2000))
            {
                LiveTraceLog.Log("startup", "Launcher saw live peer - activate, no second hop");
                ActivateExistingAndExit();
                return;
            }
            LiveTraceLog.Log("startup", "Launcher hop - skip mutex, elevate via task");
            return;
        }

        if (TryBecomePrimaryWithRetry()) return;

        // The mutex is held elsewhere, but the holder may still be booting. Ping once, then wait
        // up to 800 ms for it to answer.
        if (AppWindowIpc.TryPingReady() || WaitForLivePeer(800))
        {
            LiveTraceLog.Log("startup", "Primary mutex taken by peer - activate instead of kill");
            ActivateExistingAndExit();
            return;
        }

        // handed off: UAC launch (or user re-click) while the hop/first instance is still booting -
        // never the instance holder; wake it instead of killing it
        if (WaitForLivePeer(4000))
        {
            LiveTraceLog.Log("startup", "Peer answered late - activate instead of kill");
            ActivateExistingAndExit();
            return;
        }

        // Dead peer left the mutex orphaned but nobody answers IPC - prefer winning over dying.
        int killed = KillUnresponsivePeers();
        LiveTraceLog.Log("startup", $"Zombie peer held mutex, no pipe - killed={killed}");
        TryBecomePrimaryWithRetry();
    }

    /// <summary>
    /// A peer that holds the mutex but does not answer IPC shows no UI: every later
    /// activation would be swallowed while looking like a live second instance.
    /// Collect the evidence (trace-log line + crash-pending fingerprint) and kill
    /// it, then take over cleanly - a visible process always wins over an invisible one.
    /// </summary>
    internal static int KillUnresponsivePeers()
    {
        // Skips this process and processes in other sessions. A kill counts once Kill returns,
        // whether or not WaitForExit saw the exit within 2 s.
        int self = Process.GetCurrentProcess().Id;
        int killed = 0;
        foreach (string name in PeerProcessNames())
        {
            Process[] peers;
            try { peers = Process.GetProcessesByName(name); }
            catch { continue; }
            foreach (Process proc in peers)
            {
                try
                {
                    if (proc.Id == self) continue;
                    if (!IsProcessInCurrentSession(proc)) continue;
                    int victimPid = proc.Id;
                    proc.Kill();
                    proc.WaitForExit(2000);
                    killed++;
                    CrashPending.NotePeerKilled(victimPid);
                    LiveTraceLog.Log("startup", $"Killed unresponsive peer pid={victimPid}");
                }
                catch (Exception killErr)
                {
                    LiveTraceLog.Log("startup", $"Kill peer failed: {killErr.GetType().Name}");
                }
                finally
                {
                    // Runs for every process returned, including skipped ones, so no handle
                    // outlives the loop.
                    try { proc.Dispose(); } catch { }
                }
            }
        }
        return killed;
    }

    internal static bool WaitForLivePeer(int timeoutMs)
    {
        // Uses 100 ms ticks; for example 2000 gives 20 pings plus one final ping, and timeouts
        // under 100 still give one tick. Each ping may block up to 400 ms while connecting, so the
        // real wait can exceed timeoutMs.
        int ticks = Math.Max(1, timeoutMs / 100);
        for (int i = 0; i < ticks; i++)
        {
            if (AppWindowIpc.TryPingReady()) return true;
            Thread.Sleep(100);
        }
        return AppWindowIpc.TryPingReady();
    }

    /// <summary>UAC re-exec overlaps the dying parent — mutex may lag a beat.</summary>
    internal static bool TryBecomePrimaryWithRetry()
    {
        // Makes 10 tries 100 ms apart, with one last try after the loop. It gives up early with
        // false when a ready peer answers, because that peer legitimately owns the mutex.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (AppWindowIpc.TryBecomePrimaryInstance()) return true;
            if (AppWindowIpc.TryPingReady()) return false;
            Thread.Sleep(100);
        }
        return AppWindowIpc.TryBecomePrimaryInstance();
    }

    internal static void ActivateExistingAndExit()
    {
        LiveTraceLog.Log("startup", "Second instance -> activate live peer");
        // RequestShow forwards any pending URL or tool route before the plain show, so the deep
        // link is not lost when this process exits.
        AppWindowIpc.RequestShow();
        Environment.Exit(0);
    }

    internal static bool IsProcessInCurrentSession(Process proc)
    {
        // If the session cannot be read, the result is false, so such a process is neither counted
        // nor killed.
        try { return proc.SessionId == Process.GetCurrentProcess().SessionId; }
        catch { return false; }
    }

    internal static int CountPeerProcesses()
    {
        int self = Process.GetCurrentProcess().Id;
        int count = 0;
        foreach (string name in PeerProcessNames())
        {
            Process[] peers;
            try { peers = Process.GetProcessesByName(name); }
            catch { continue; }
            foreach (Process proc in peers)
            {
                try
                {
                    if (proc.Id == self) continue;
                    if (!IsProcessInCurrentSession(proc)) continue;
                    count++;
                }
                catch { continue; }
                finally
                {
                    try { proc.Dispose(); } catch { }
                }
            }
        }
        return count;
    }

    private static string[] PeerProcessNames()
    {
        // When the current name matches either app spelling, only that name is queried; a
        // differently named executable also looks for both app spellings.
        string self = Process.GetCurrentProcess().ProcessName;
        if (string.Equals(self, "LanneRen", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(self, "lanneren", StringComparison.OrdinalIgnoreCase))
            return new[] { self };
        return new[] { self, "LanneRen", "lanneren" };
    }

    internal static bool WaitForProcessExit(int pid, int timeoutMs)
    {
        // A pid of 0 or less is treated as already gone. The process is polled every 50 ms; for
        // example 3000 gives 60 checks plus a final one.
        if (pid <= 0) return true;
        int ticks = Math.Max(1, timeoutMs / 50);
        for (int i = 0; i < ticks; i++)
        {
            if (!IsProcessStillRunning(pid)) return true;
            Thread.Sleep(50);
        }
        return !IsProcessStillRunning(pid);
    }

    internal static bool IsProcessStillRunning(int pid)
    {
        try
        {
            using Process proc = Process.GetProcessById(pid);
            // An unknown pid makes GetProcessById throw, which is reported as not running.
            return proc is { HasExited: false };
        }
        catch (ArgumentException) { return false; }
        catch { return false; }
    }

    internal static bool WaitForPeerProcess(int timeoutMs)
    {
        // Uses the same 100 ms polling as WaitForLivePeer, but tests for peer processes instead of
        // pipe answers.
        int ticks = Math.Max(1, timeoutMs / 100);
        for (int i = 0; i < ticks; i++)
        {
            if (CountPeerProcesses() > 0) return true;
            Thread.Sleep(100);
        }
        return CountPeerProcesses() > 0;
    }

    /// Runs the elevated scheduled task, then waits up to 15 s for its instance to answer.
    internal static async Task<bool> WaitForElevatedPeerAsync()
    {
        LiveTraceLog.Log("startup", "TryElevateViaScheduledTask begin");
        TaskSchedulerHelper.RunTask();

        // 75 polls at 200 ms make the 15 s limit. The first ping happens only after the first
        // delay.
        for (int attempt = 0; attempt < 75; attempt++)
        {
            await Task.Delay(200).ConfigureAwait(false);
            if (AppWindowIpc.TryPingReady())
            {
                LiveTraceLog.Log("startup", "TryElevateViaScheduledTask peer ready via IPC");
                return true;
            }
        }
        LiveTraceLog.Log("startup", "TryElevateViaScheduledTask timeout (no shell ping)");
        return false;
    }
}
