/*
 * Enters and leaves a PRO session in the background, and stops the running optimizer. Entry goes
 * through several checks: the test epoch must still match, the app must allow a session,
 * full-screen mode must be on, and a debounce wait after the last exit must pass. Each exit
 * records Environment.TickCount in _lastProSessionExitTick, which the next entry reads for that
 * debounce. Stopping the optimizer cancels the token source held on App, waits for isTaskRunning
 * to clear, and then releases the token source.
 */
using Microsoft.UI.Xaml;
using Microsoft.Win32;
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;

namespace lanneren.Engine
{
    public partial class optimizePRO
    {
        /// <summary>
        /// Enters or exits the PRO session off the UI thread. Entering waits out the debounce after the
        /// last exit and drops stale test epochs; exiting runs when forced or when a session is active.
        /// </summary>
        private async Task StartDeferredEnterProPipeline(bool wantEnter, bool forceExit, int testEpoch, string? snapshotApp)
        {
            try
            {
                if (wantEnter)
                {
                    // A non-negative testEpoch marks a test request. If a newer test session has
                    // begun since the request, it is stale and is dropped.
                    if (
                        testEpoch >= 0
                        && testEpoch != Volatile.Read(ref _testSessionEpoch)
                    )
                        return;

                    if (
                        !CanRunProSessionFromApp()
                        || !FullScreenAppONOFF
                    )
                        return;

                    // Zero means no exit has been recorded yet, so there is no wait.
                    int lastExitTick = Volatile.Read(ref _lastProSessionExitTick);
                    if (lastExitTick != 0)
                    {
                        // For example, with a debounce of 500 ms and an exit 200 ms ago, the
                        // method waits 300 ms. A negative difference, as when TickCount wraps,
                        // skips the wait.
                        int sinceExitMs = Environment.TickCount - lastExitTick;
                        if (sinceExitMs >= 0 && sinceExitMs < ProEnterDebounceAfterExitMs)
                            await Task.Delay(ProEnterDebounceAfterExitMs - sinceExitMs)
                                .ConfigureAwait(false);
                    }

                    // The epoch is checked again because it may have changed during the delay.
                    if (
                        testEpoch >= 0
                        && testEpoch != Volatile.Read(ref _testSessionEpoch)
                    )
                        return;

                    // The live full-screen app is preferred; the snapshot taken when the request
                    // was made is the fallback.
                    string todo = !string.IsNullOrEmpty(FullScreenApp)
                        ? FullScreenApp
                        : (snapshotApp ?? string.Empty);
                    if (string.IsNullOrEmpty(todo))
                        return;

                    // A session that is already active for the same app is left as it is.
                    if (
                        optimizeSTATUS
                        && LastKnownFullScrenApp == todo
                    )
                        return;

                    if (!FullScreenAppONOFF)
                        return;
                    // Test requests only enter a session when _testForceSession is set.
                    if (!_testForceSession && testEpoch >= 0)
                        return;
                    await EnterProSessionAsync(todo).ConfigureAwait(false);
                    // If the epoch moved while the session was being entered, the session is
                    // undone and the exit is timestamped so the next entry is debounced.
                    if (
                        testEpoch >= 0
                        && testEpoch != Volatile.Read(ref _testSessionEpoch)
                    )
                    {
                        await ExitProSessionAsync().ConfigureAwait(false);
                        Volatile.Write(ref _lastProSessionExitTick, Environment.TickCount);
                    }
                }
                else if (forceExit || optimizeSTATUS)
                {
                    if (optimizeSTATUS || forceExit)
                    {
                        await ExitProSessionAsync().ConfigureAwait(false);
                        Volatile.Write(ref _lastProSessionExitTick, Environment.TickCount);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies the affinity masks for the given process.
        /// </summary>
        private async Task ApplyAffinityMasksForProcessAsync(OptimizePC optimizepc, string activeProcessId)
        {
            await ApplyAffinityMasksAsync(optimizepc, activeProcessId).ConfigureAwait(false);
        }

        /// <summary>
        /// Cancels the running optimizer, waits until its task has finished, then turns it off.
        /// </summary>
        private async Task StopOptimizerAsync()
        {
            // A null or already cancelled source means there is nothing to stop, or a stop is
            // already under way.
            App app = (App)Application.Current;
            if (app.OptimizerCancellationTokenSource == null || app.OptimizerCancellationTokenSource.IsCancellationRequested)
                return;

            app.OptimizerCancellationTokenSource.Cancel();
            // Waits on a pool thread until isTaskRunning reads false, and only then disposes and
            // clears the source.
            await Task.Run(() =>
            {
                while (isTaskRunning)
                {
                }
            });
            app.OptimizerCancellationTokenSource.Dispose();
            app.OptimizerCancellationTokenSource = null;
            TurnOffOptimizer();
        }

        /// <summary>
        /// Fields follow the Win32 MONITORINFO order: size, monitor rectangle, work area and flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MonitorInfo {
            public int Size;
            public NativeRect Monitor;
            public NativeRect Work;
            public int Flags;
        }

        /// <summary>
        /// Field order matches the Win32 RECT layout.
        /// </summary>
        private struct NativeRect {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
