/*
 * Puts the app into a low-footprint tray state when its window is hidden and brings it back when
 * shown. Enter pauses session timers and the hardware collector, releases tray caches, and
 * schedules a delayed garbage collection plus working-set trim; Leave cancels any pending trim,
 * unpauses the collector and timers, and restores the tray icon. A single lock guards the idle
 * flag and the pending trim's cancellation source, while all side effects run outside it. Both
 * transitions are idempotent, so repeated calls do nothing until the state flips.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;

namespace lanneren.Services
{
    /// <summary>
    /// Parks the app when the main window is hidden to the notification area.
    /// Stops background polling, releases tray caches, and kicks a working-set
    /// trim so the process footprint drops while still running in the tray.
    /// </summary>
    internal static class TrayIdleService
    {
        /// <summary>
        /// Guards both _idle and _trimCts so that flipping the flag and swapping the trim token
        /// stay consistent across threads.
        /// </summary>
        private static readonly object Sync = new object();
        private static CancellationTokenSource? _trimCts;
        private static bool _idle;

        public static event Action? IdleEntered;
        public static event Action? IdleLeft;

        public static bool IsIdle
        {
            get { lock (Sync) return _idle; }
        }

        /// <summary>True when the tray idle state is active or the main shell is hidden.</summary>
        public static bool IsShellIdle()
        {
            // The idle flag is checked first, and the shell's visibility is consulted only when
            // the flag is off.
            if (IsIdle)
                return true;
            try
            {
                return Application.Current is App app && app.IsMainShellHidden();
            }
            catch
            {
                // Any failure reading the application or shell state is reported as not idle.
                return false;
            }
        }

        public static void Enter()
        {
            lock (Sync)
            {
                // A second Enter while already idle returns here, so pausing and trimming are not
                // repeated.
                if (_idle) return;
                _idle = true;
            }

            AppSessionTimers.PauseForTray();
            PauseHardwareIfCreated();
            try { optimizeGames.ReleaseTrayCaches(); } catch { }
            ScheduleWorkingSetTrim();

            try
            {
                // Subscriber exceptions are swallowed so one faulty handler cannot abort entering
                // idle.
                IdleEntered?.Invoke();
            }
            catch { }
        }

        public static void Leave()
        {
            lock (Sync)
            {
                if (!_idle) return;
                _idle = false;
            }

            // Cancelled first so a trim scheduled by Enter cannot run after the window is shown
            // again.
            CancelWorkingSetTrim();

            if (Core.HardwareDataCollector.HasInstance)
            {
                try { Core.HardwareDataCollector.Instance.SetPaused(false); }
                catch { }
            }

            AppSessionTimers.ResumeFromTray();

            try
            {
                IdleLeft?.Invoke();
            }
            catch { }

            try
            {
                var window = App.ResolveMainWindow();
                window?.RestoreTrayIcon();
            }
            catch { }
        }

        private static void PauseHardwareIfCreated()
        {
            // Without an existing collector there is nothing to pause, and the Instance getter is
            // not touched.
            if (!Core.HardwareDataCollector.HasInstance)
                return;

            try
            {
                Core.HardwareDataCollector.Instance.SetPaused(true);
                Core.HardwareDataCollector.Instance.MarkIdle();
            }
            catch { }

            // Resource release runs on the thread pool, so Enter does not wait for it.
            _ = Task.Run(() =>
            {
                try
                {
                    // Keep the collector's resources while the mobile server still needs hardware monitoring.
                    if (Application.Current is App app && app._mobileServer?.NeedsHardwareMonitoring() == true)
                        return;
                    Core.HardwareDataCollector.Instance.ReleaseIdleResources();
                }
                catch { }
            });
        }

        private static void ScheduleWorkingSetTrim()
        {
            // Any earlier trim is cancelled, so at most one delayed trim is pending at a time.
            CancelWorkingSetTrim();
            var cts = new CancellationTokenSource();
            lock (Sync) _trimCts = cts;
            var ct = cts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    // Give cleanup / other services a beat to settle before shrinking the set.
                    await Task.Delay(8000, ct).ConfigureAwait(false);
                    // The 8000 ms delay throws on cancellation, and this check catches a cancel
                    // that lands just after it completes.
                    if (ct.IsCancellationRequested) return;
                    // The trim is skipped if the shell was shown again during the delay without
                    // Leave cancelling it.
                    if (Application.Current is App app && !app.IsMainShellHidden())
                        return;

                    try
                    {
                        // Two compacting full collections bracket the finalizer wait, so objects
                        // freed by finalizers are reclaimed in the second pass before the working
                        // set is trimmed.
                        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                        GC.WaitForPendingFinalizers();
                        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                        ProcessSuspender.TrimCurrentProcess();

                        // The tray icon restore is posted to the UI thread because this code runs
                        // on a pool thread.
                        Core.Compat.UiDispatcher.BeginInvoke(() =>
                        {
                            try
                            {
                                App.ResolveMainWindow()?.RestoreTrayIcon();
                            }
                            catch { }
                        });
                    }
                    catch { }
                }
                catch (OperationCanceledException) { }
                catch (ObjectDisposedException) { }
            });
        }

        private static void CancelWorkingSetTrim()
        {
            CancellationTokenSource? old;
            // The source is swapped out under the lock, then cancelled and disposed outside it.
            // Cancelling before disposing makes the waiting delay end with
            // OperationCanceledException, which the trim task catches.
            lock (Sync)
            {
                old = _trimCts;
                _trimCts = null;
            }
            try { old?.Cancel(); } catch { }
            try { old?.Dispose(); } catch { }
        }
    }
}
