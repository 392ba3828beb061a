/*
 * Launches an external updater at most once per process and reports whether it started.
 * EnsureAsync runs TryStartAsync and passes that outcome, with pulseIfFailed, to ExitAfterAttempt.
 * Concurrent callers share three int flags: only the first does the refresh-and-start sequence,
 * while the rest poll until the result is recorded or an updater process shows up. TryReadPending
 * reads a pending-install file and passes its text to InstallHealRules.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Core;

namespace lanneren.Engine.ApiCrypto;

internal static partial class ForcedUpdateGate
{
    /// <summary>
    /// Set from 0 to 1 by Interlocked.Exchange, so only the first TryStartAsync caller performs the
    /// launch.
    /// </summary>
    private static int _started;
    /// <summary>
    /// Polled with Volatile.Read by waiting callers; a nonzero value ends their wait.
    /// </summary>
    private static int _done;
    private static int _ok;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    private static bool TryReadPending(string hit, string why, out int attempts, out long lastUnix)
    {
        // Outputs are zeroed first, so every false return, whether from a missing file or a thrown
        // exception, yields 0 for both.
        attempts = 0;
        lastUnix = 0;
        try
        {
            var p = PendingPath();
            if (!File.Exists(p)) return false;
            return InstallHealRules.TryReadPending(File.ReadAllText(p), hit, why, out attempts, out lastUnix);
        }
        catch
        {
            return false;
        }
    }

    public static async Task EnsureAsync(string pulseIfFailed)
    {
        var launched = false;
        try
        {
            launched = await TryStartAsync().ConfigureAwait(false);
        }
        catch
        {
            // Even when starting throws, an updater process that is already running counts as
            // launched.
            launched = UpdaterLaunchHelper.IsUpdaterRunning();
        }

        ExitAfterAttempt(launched, pulseIfFailed);
    }

    internal static async Task<bool> TryStartAsync()
    {
        // A running updater counts as success before the once-only flag is consumed.
        if (UpdaterLaunchHelper.IsUpdaterRunning())
        {
            MarkDone(true);
            return true;
        }

        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            var launched = false;
            try
            {
                await UpdaterLaunchHelper.EnsureUpdaterFreshAsync().ConfigureAwait(false);
                // Success is the first item of the confirm result, or else a running updater
                // process.
                launched = (await Task.Run(() => UpdaterLaunchHelper.StartAndConfirmAsync()).ConfigureAwait(false)).Item1
                    || UpdaterLaunchHelper.IsUpdaterRunning();
            }
            catch
            {
                launched = UpdaterLaunchHelper.IsUpdaterRunning();
            }

            MarkDone(launched);
            return launched;
        }

        // Other callers poll 960 times at 500 ms, about 8 minutes.
        for (var i = 0; i < 960; i++)
        {
            if (Volatile.Read(ref _done) != 0)
            {
                return Volatile.Read(ref _ok) != 0;
            }

            if (UpdaterLaunchHelper.IsUpdaterRunning())
            {
                return true;
            }

            await Task.Delay(500).ConfigureAwait(false);
        }

        // After timeout, a running updater or a recorded success still returns true.
        return UpdaterLaunchHelper.IsUpdaterRunning() || Volatile.Read(ref _ok) != 0;
    }
}
