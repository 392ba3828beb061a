/*
 * Detects a fullscreen or listed foreground game, starts and ends a PRO session for it, and
 * applies and undoes the session's process passes. FullScreenAppChecker stores the chosen process
 * id as a string in FullScreenApp. The manual hold methods set that id too, and queue enter or
 * exit transitions. RunQueuedProSessionTransitionAsync runs those transitions one after another
 * and checks the shared state again just before each one runs. EnterProSessionAsync and
 * ExitProSessionAsync switch optimizeSTATUS and call KernelTimer_ON or KernelTimer_OFF, which pin
 * affinity, suspend, kill, trim RAM and apply tweaks, then undo them. Kill and relaunch tracking
 * is shared between sessions under _killRelaunchSync, and killed programs are relaunched or
 * offered in a toast after the exit.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Services;
namespace lanneren.Engine
{
    public partial class optimizePRO
    {


        /// <summary>
        /// Has two modes chosen by FullScreenApp. When it is empty, the foreground process is found
        /// and three tests run in order: the custom list with the foreground-only check, the custom
        /// list without it, then the generic fullscreen test. The first test that passes stores the
        /// pid and returns true. When FullScreenApp already holds a pid, that process is checked
        /// again to see whether it still owns the foreground. The token is checked between steps,
        /// so a cancel throws OperationCanceledException out of this method.
        /// </summary>
        public bool FullScreenAppChecker(CancellationToken token)
        {
            (IntPtr foregroundHandle, int foregroundPid) = GetForegroundInfo();
            token.ThrowIfCancellationRequested();

            bool fullscreenApp = false;

            if (string.IsNullOrEmpty(FullScreenApp))
            {
                // GetProcessById throws ArgumentException for a pid that no longer runs. That
                // case, and a pid of 0, leave the process null, so none of the tests below run.
                Process foregroundProcess = null;
                try
                {
                    if (foregroundPid > 0)
                        foregroundProcess = Process.GetProcessById(foregroundPid);
                }
                catch (ArgumentException)
                {
                    foregroundProcess = null;
                }

                token.ThrowIfCancellationRequested();

                if (foregroundProcess != null)
                {
                    // Every real, visible, non-shell foreground app is recorded as active here,
                    // before any fullscreen test decides whether it is a session target.
                    if (IsRealVisibleAppWindow(foregroundHandle) &&
                        !IsWindowsShellImage(foregroundProcess))
                    {
                        AddProcessToListNoFullscreenJustActive(foregroundProcess.ProcessName);
                    }

                    token.ThrowIfCancellationRequested();

                    // The resolver can put another process in place of the foreground one. A null
                    // result keeps the foreground process. All later tests, and the pid stored in
                    // FullScreenApp, use the resolved process.
                    foregroundProcess = ProGameProcessResolver.ResolveSessionTarget(foregroundProcess)
                        ?? foregroundProcess;

                    // First list test: the name must be on the user's list with the
                    // foreground-only check. It must also match the foreground by the smart name
                    // check, with no same-directory fallback, and own a real foreground window.
                    if (FullScreenAppONOFFCustomDetectListPro &&
                        !ShouldSkipFullscreenDetect(foregroundProcess.ProcessName) &&
                        CheckIfProcessISonUserList_not_fullscreen_pro(foregroundProcess.ProcessName, checkForegroundOnly: true))
                    {
                        fullscreenApp = IsProcessNameForegroundSmart(
                                foregroundProcess.ProcessName,
                                (foregroundHandle, foregroundPid),
                                sameDirFallback: false) &&
                            ProcessHasRealForegroundWindow(foregroundProcess, (foregroundHandle, foregroundPid));
                        if (fullscreenApp)
                        {
                            FullScreenApp = foregroundProcess.Id.ToString();
                            AddFullScreenDetectedProcessToList(foregroundProcess.ProcessName);
                            token.ThrowIfCancellationRequested();
                            return fullscreenApp;
                        }
                    }

                    token.ThrowIfCancellationRequested();

                    // Second list test: a listed name only needs a real foreground window. Without
                    // one, the method returns false here, so the generic fullscreen test below is
                    // not reached for a listed process.
                    if (FullScreenAppONOFFCustomDetectListPro &&
                        !ShouldSkipFullscreenDetect(foregroundProcess.ProcessName) &&
                        CheckIfProcessISonUserList_not_fullscreen_pro(foregroundProcess.ProcessName, checkForegroundOnly: false))
                    {
                        if (!ProcessHasRealForegroundWindow(
                                foregroundProcess,
                                (foregroundHandle, foregroundPid)))
                        {
                            token.ThrowIfCancellationRequested();
                            return false;
                        }

                        fullscreenApp = true;
                        FullScreenApp = foregroundProcess.Id.ToString();
                        AddFullScreenDetectedProcessToList(foregroundProcess.ProcessName);
                        token.ThrowIfCancellationRequested();
                        return fullscreenApp;
                    }

                    token.ThrowIfCancellationRequested();

                    // Generic test for processes on no list. The skip check comes after the mode
                    // test, so an excluded process that really is fullscreen still returns false
                    // and stores nothing.
                    if (IsProcessInFullScreenMode(foregroundProcess))
                    {
                        if (ShouldSkipFullscreenDetect(foregroundProcess.ProcessName))
                            return false;

                        fullscreenApp = true;
                        FullScreenApp = foregroundProcess.Id.ToString();
                        AddFullScreenDetectedProcessToList(foregroundProcess.ProcessName);
                        token.ThrowIfCancellationRequested();
                        return fullscreenApp;
                    }
                }

                // A discovery call that matched nothing ends here with fullscreenApp still false
                // and FullScreenApp left empty.
                token.ThrowIfCancellationRequested();
            }
            else
            {
                token.ThrowIfCancellationRequested();

                // FullScreenApp holds the stored pid as a string. When that process is gone,
                // clearing the field sends the next call back to the discovery branch.
                Process fullScreenAppProcess = GetProcessById(FullScreenApp);
                token.ThrowIfCancellationRequested();

                if (fullScreenAppProcess == null)
                {
                    FullScreenApp = string.Empty;
                    return false;
                }

                token.ThrowIfCancellationRequested();

                bool listMatch = false;
                if (FullScreenAppONOFFCustomDetectListPro &&
                    !ShouldSkipFullscreenDetect(fullScreenAppProcess.ProcessName) &&
                    CheckIfProcessISonUserList_not_fullscreen_pro(fullScreenAppProcess.ProcessName, checkForegroundOnly: true))
                {
                    // The stored listed process keeps the session when it is still the
                    // smart-matched foreground and the foreground window is a real app window.
                    listMatch = IsProcessNameForegroundSmart(
                            fullScreenAppProcess.ProcessName,
                            (foregroundHandle, foregroundPid),
                            sameDirFallback: false) &&
                        IsRealVisibleAppWindow(foregroundHandle);
                    token.ThrowIfCancellationRequested();
                }

                if (listMatch)
                {
                    token.ThrowIfCancellationRequested();
                    fullscreenApp = true;
                    FullScreenApp = fullScreenAppProcess.Id.ToString();
                    return fullscreenApp;
                }

                // Computed once and reused by the steps below, so the stored process is checked
                // against the same foreground handle and pid for the whole call.
                bool foregroundStillOwnsFullScreen =
                    ProcessHasRealForegroundWindow(
                        fullScreenAppProcess,
                        (foregroundHandle, foregroundPid));
                token.ThrowIfCancellationRequested();

                if (foregroundStillOwnsFullScreen && !IsWindowsShellImage(fullScreenAppProcess))
                {
                    AddProcessToListNoFullscreenJustActive(fullScreenAppProcess.ProcessName);
                    token.ThrowIfCancellationRequested();
                }

                // A listed name that still owns the foreground keeps the session without a
                // fullscreen-mode test.
                if (FullScreenAppONOFFCustomDetectListPro &&
                    !ShouldSkipFullscreenDetect(fullScreenAppProcess.ProcessName) &&
                    CheckIfProcessISonUserList_not_fullscreen_pro(fullScreenAppProcess.ProcessName, checkForegroundOnly: false))
                {
                    token.ThrowIfCancellationRequested();
                    if (foregroundStillOwnsFullScreen)
                    {
                        fullscreenApp = true;
                        AddFullScreenDetectedProcessToList(fullScreenAppProcess.ProcessName);
                        token.ThrowIfCancellationRequested();
                        return true;
                    }

                    token.ThrowIfCancellationRequested();
                }

                // Losing the foreground returns false but leaves FullScreenApp set, so the next
                // call checks the same pid again rather than discovering a new one.
                if (!foregroundStillOwnsFullScreen)
                    return false;

                token.ThrowIfCancellationRequested();

                // Otherwise the stored process must be in fullscreen mode or listed. This list
                // check ignores the skip lists, which the step below covers.
                if (!IsProcessInFullScreenMode(fullScreenAppProcess) &&
                    !(FullScreenAppONOFFCustomDetectListPro &&
                      CheckIfProcessISonUserList_not_fullscreen_pro(fullScreenAppProcess.ProcessName, checkForegroundOnly: false)))
                    return false;

                token.ThrowIfCancellationRequested();

                if (ShouldSkipFullscreenDetect(fullScreenAppProcess.ProcessName))
                    return false;

                token.ThrowIfCancellationRequested();

                fullscreenApp = true;
                AddFullScreenDetectedProcessToList(fullScreenAppProcess.ProcessName);
                token.ThrowIfCancellationRequested();
            }

            return fullscreenApp;
        }



        /// <summary>
        /// True when the window has no caption and its rectangle matches the nearest monitor's full
        /// rectangle within 8 pixels on each edge and size. Example: on a 0,0–1920,1080 monitor, a
        /// window at -4,-4 sized 1928×1088 is off by 4 at the left and top and by 8 in width and
        /// height, so it counts. A 1930-wide window does not.
        /// </summary>
        private static bool WindowCoversMonitorWithoutCaption(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out NativeRect windowRect))
                return false;

            int style = GetWindowLongW(hwnd, GwlStyle);
            if ((style & WsCaption) != 0)
                return false;

            IntPtr monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
            if (monitor == IntPtr.Zero)
                return false;

            // GetMonitorInfo reads the struct's size field to know which layout to fill, so it is
            // set before the call.
            MonitorInfo monitorInfo = new()
            {
                Size = Marshal.SizeOf(typeof(MonitorInfo))
            };

            if (!GetMonitorInfo(monitor, ref monitorInfo))
                return false;

            int windowWidth = windowRect.Right - windowRect.Left;
            int windowHeight = windowRect.Bottom - windowRect.Top;
            int monitorWidth = monitorInfo.Monitor.Right - monitorInfo.Monitor.Left;
            int monitorHeight = monitorInfo.Monitor.Bottom - monitorInfo.Monitor.Top;

            if (windowWidth <= 0 || windowHeight <= 0 || monitorWidth <= 0 || monitorHeight <= 0)
                return false;

            const int tolerance = 8;
            return Math.Abs(windowRect.Left - monitorInfo.Monitor.Left) <= tolerance &&
                   Math.Abs(windowRect.Top - monitorInfo.Monitor.Top) <= tolerance &&
                   Math.Abs(windowWidth - monitorWidth) <= tolerance &&
                   Math.Abs(windowHeight - monitorHeight) <= tolerance;
        }


        /// <summary>
        /// The hard excludes apply every time. The catalog exclude list and the user's exclude list
        /// apply only while their switches are on.
        /// </summary>
        private bool ShouldSkipFullscreenDetect(string processName)
        {
            if (ProHardExcludes.IsLocked(processName))
                return true;
            if (FullScreenAppONOFFapi_exclude && IsExcludedProcess(processName))
                return true;
            if (FullScreenAppONOFFexcludes_list_onoff && CheckIFProcesIsInexclude(processName))
                return true;
            return false;
        }
        //refresh shortcut
        public void RefreshShortcutOnly()
        {
            // Nothing runs when the app has no optimizer token source or it is already cancelled.
            var app = Application.Current as App;
            if (app?.OptimizerCancellationTokenSource == null ||
                app.OptimizerCancellationTokenSource.IsCancellationRequested)
                return;

            // TryEnter does not wait: if processLock is held elsewhere, this refresh is dropped
            // instead of blocking the caller.
            if (!Monitor.TryEnter(processLock))
                return;

            try
            {
                // A cancel during the check is swallowed, and the finally block releases
                // processLock on every path.
                ExecuteFullscreenCheck(app.OptimizerCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                Monitor.Exit(processLock);
            }
        }

        /// <summary>Test session forced by hand.</summary>
        public bool ManualHold => _testForceSession;

        /// <summary>Start or end test session.</summary>
        public bool SetManualHold(bool on)
        {
            // Turning the hold on has three routes. When a session already runs, only the hold
            // flag is set and no transition is queued. Otherwise the foreground game pid is held.
            // If neither works, the forced test session is the fallback.
            if (on)
            {
                if (_testForceSession)
                    return true;
                if (optimizeSTATUS && CanRunProSessionFromApp())
                {
                    var appHost = Application.Current as App;
                    if (appHost == null || !appHost.optimizePro)
                        return false;
                    // Clearing the alt-tab grace tick here means the hold does not start with a
                    // leftover grace count.
                    _altTabExitGraceTick = 0;
                    _testForceSession = true;
                    return true;
                }

                int manualFgPid = ForegroundGamePid();
                if (manualFgPid > 0 && HoldOnProcess(manualFgPid))
                    return true;

                return TestForceAggressiveSession(true);
            }

            if (!_testForceSession)
                return true;

            // Invalidate pending session transitions before we re-run detection.
            System.Threading.Interlocked.Increment(ref _testSessionEpoch);
            _testForceSession = false;
            // The HUD's manual PRO card and light follow a hold ended here (module off, seek end, PRO off).
            OverlayHudService.RaiseManualHold();
            // An empty FullScreenApp makes FullScreenAppChecker take its discovery branch instead
            // of checking the old held pid again.
            FullScreenApp = string.Empty;

            // Re-run fullscreen detection instead of leaving the session directly.
            bool redetected = false;
            // CancellationToken.None means the check is never cancelled. Any exception from it
            // counts as no fullscreen app found.
            try { redetected = FullScreenAppChecker(CancellationToken.None); }
            catch { redetected = false; }

            // With the overlay's no-auto-detect preference set, a new detection does not keep the
            // session, and the code falls through to the forced exit.
            if (redetected && optimizeSTATUS && !lanneren.Services.OverlayManualProPrefs.NoAutoDetect)
            {
                // Detection re-found fullscreen → sync LastKnownFullScrenApp to
                // the new app so ticks keep the session alive.
                LastKnownFullScrenApp = FullScreenApp;
                return true;
            }

            // Cleared again because the detection above may have stored a pid that is not used.
            // The exit is queued with forceExit true and epoch -1, so the queue runs it without
            // its state checks.
            FullScreenApp = string.Empty;
            EnqueueProSessionTransition(wantEnter: false, snapshotApp: string.Empty,
                testEpoch: -1, forceExit: true);
            return true;
        }

        /// <summary>Hold ON for a known PID.</summary>
        public bool HoldOnProcess(int pid)
        {
            // Pids up to 4 are refused, which excludes the Windows Idle (0) and System (4)
            // processes.
            if (pid <= 4 || !CanRunProSessionFromApp())
                return false;

            try
            {
                // The probe only checks that the process is alive. It is disposed at once, and any
                // failure, such as an unknown pid, refuses the hold.
                using var probe = Process.GetProcessById(pid);
                if (probe.HasExited)
                    return false;
            }
            catch
            {
                return false;
            }

            var app = Application.Current as App;
            if (app == null || !app.optimizePro)
                return false;

            _altTabExitGraceTick = 0;

            // With a hold or a session already running, the hold moves to the new pid instead of
            // starting a fresh entry.
            if (_testForceSession || optimizeSTATUS)
            {
                _testForceSession = true;
                return RetargetManualHold(pid);
            }

            // Turning these switches on matters because
            // SetAffinityForAllProcessesExceptActiveAsync runs the suspend pass only while
            // FullScreenAppONOFF is true.
            FullScreenAppONOFF = true;
            app.fsopt = true;
            FullScreenApp = pid.ToString();
            // The epoch is read before the hold flag is set. If SetManualHold(false) increments
            // the epoch before the queued enter runs, the enter sees a changed epoch and is
            // dropped.
            var triggerEpoch = Volatile.Read(ref _testSessionEpoch);
            _testForceSession = true;

            EnqueueProSessionTransition(
                wantEnter: true,
                snapshotApp: FullScreenApp,
                testEpoch: triggerEpoch,
                forceExit: false);

            return true;
        }

        /// <summary>
        /// Example: for pid 1234, this is true only when the session is on and both
        /// LastKnownFullScrenApp and FullScreenApp equal "1234". While a retarget is still waiting
        /// in the queue, the two fields can differ and the result is false.
        /// </summary>
        public bool SessionOn(int pid)
        {
            if (!optimizeSTATUS)
                return false;
            return LastKnownFullScrenApp == pid.ToString() && FullScreenApp == pid.ToString();
        }

        /// <summary>
        /// Works only while a hold is on. A pid that is already held returns true without queuing a
        /// second enter.
        /// </summary>
        public bool RetargetManualHold(int pid)
        {
            if (!_testForceSession || pid <= 0)
                return false;

            try
            {
                using var probe = Process.GetProcessById(pid);
                if (probe.HasExited)
                    return false;
            }
            catch
            {
                return false;
            }

            var next = pid.ToString();
            if (FullScreenApp == next)
                return true;

            FullScreenApp = next;
            var epoch = Volatile.Read(ref _testSessionEpoch);
            EnqueueProSessionTransition(
                wantEnter: true,
                snapshotApp: next,
                testEpoch: epoch,
                forceExit: false);
            return true;
        }

        /// <summary>
        /// Serializes session transitions. Each call chains its work onto the previous task under
        /// _proSessionTransitionSync, and Unwrap makes the chain wait until the inner async work
        /// has finished. TaskContinuationOptions.None runs the next step even when the previous one
        /// faulted. The returned task is the new end of the chain.
        /// </summary>
        private Task RunQueuedProSessionTransitionAsync(
            bool wantEnter,
            string snapshotApp,
            int testEpoch,
            bool forceExit)
        {
            async Task RunAsync()
            {
                var app = Application.Current as App;

                // The checks run when the step executes, not when it is queued. An exit is dropped
                // when no session is on. An enter is dropped when PRO is off, when FullScreenApp
                // has moved to another app, or when the hold epoch has changed since the call.
                if (!forceExit)
                {
                    if (!wantEnter)
                    {
                        if (!optimizeSTATUS)
                            return;
                    }
                    else
                    {
                        if (app == null || !app.optimizePro || !CanRunProSessionFromApp())
                            return;
                        if (!string.Equals(FullScreenApp, snapshotApp, StringComparison.Ordinal))
                            return;
                        // An epoch of -1 marks a transition that does not depend on the hold
                        // epoch, so this comparison is skipped for it.
                        if (testEpoch >= 0 && Volatile.Read(ref _testSessionEpoch) != testEpoch)
                            return;
                    }
                }

                try
                {
                    // Exceptions from the enter or exit passes are swallowed so one failed
                    // transition does not stop the ones queued after it.
                    if (wantEnter)
                        await EnterProSessionAsync(snapshotApp);
                    else
                        await ExitProSessionAsync();
                }
                catch { }
            }

            lock (_proSessionTransitionSync)
            {
                _proSessionTransitionQueue = _proSessionTransitionQueue.ContinueWith(
                        _ => RunAsync(),
                        CancellationToken.None,
                        TaskContinuationOptions.None,
                        TaskScheduler.Default)
                    .Unwrap();
                return _proSessionTransitionQueue;
            }
        }

        /// <summary>
        /// targetApp is a pid string. A non-numeric value makes int.Parse throw, and it is treated
        /// like a process that has exited: nothing is entered.
        /// </summary>
        private async Task EnterProSessionAsync(string targetApp)
        {
            if (string.IsNullOrWhiteSpace(targetApp))
                return;

            string exe = null;
            try
            {
                using var probe = Process.GetProcessById(int.Parse(targetApp));
                if (probe.HasExited)
                    return;
                // Reading MainModule can fail for processes this one may not inspect. In that case
                // exe stays null and the entry still goes on.
                try { exe = probe.MainModule?.FileName; } catch { }
            }
            catch
            {
                return;
            }

            // "Games on the dedicated GPU" (System page): Windows keeps that preference per game exe, so it is
            // written for the game this session runs for.
            try
            {
                if ((Application.Current as App)?.GamesOnDgpu == true && lanneren.Scripts.SystemOpt.DisplayGpuTweaks.IsHybridGpu())
                    lanneren.Scripts.SystemOpt.DisplayGpuTweaks.PreferHighPerformance(exe);
            }
            catch { }

            // The session is on for this app from here: the scan loop, SessionOn and the app's readers see it.
            // An enter while on (a hold moved to another app) goes on under the new title in the history.
            bool retarget = optimizeSTATUS;
            optimizeSTATUS = _proSessionActive = true;
            LastKnownFullScrenApp = targetApp;
            if (retarget) ProHistoryRetarget();
            else try { lanneren.Engine.Session.ProSessionHistory.Begin(SessionGameName); } catch { }
            // The start the session panel's and the overlay's running time count from (a retarget goes on).
            if (!retarget) _sessionSinceUtc = DateTime.UtcNow;
            // The memory available before the session's passes, which its RAM tile compares with the sample at the exit.
            if (!retarget) try { _ramSampleBeforeEnter = ProSessionTestMetrics.GetAvailablePhysicalBytes(); } catch { }
            // The spoken cue of the PRO page's voice switch: a session starts (a retarget goes on quietly).
            if (!retarget) ProSessionVoice("pro-on");
            // Each entry (a retarget too) runs with the game's custom PRO profile, else with none: the Default (the exit ends it).
            try { var profile = ProSettingsProfileStore.ResolveForProcess(SessionGameName); ProSessionRuntime.Activate(profile.IsDefault ? null : profile.Settings); } catch { }
            // The full entry passes run on every entry, including a retarget, after the flags and
            // the history above are set. ConfigureAwait(false) lets the rest continue off the
            // caller's context.
            await KernelTimer_ON().ConfigureAwait(false);

            try
            {
                await OptimizePC.RunApexRefreshLoopForActiveSessionAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }
        private async Task ExitProSessionAsync()
        {
            // A session that was on ends in the history with its metrics, which the stats toast shows when switched on.
            if (optimizeSTATUS)
            {
                // The metrics are taken while the session state is still set, because the lines
                // below clear it.
                var metrics = ProHistorySnapshot();
                ProHistoryEnd(metrics);
                ProSessionVoice("pro-off");
                try { if ((Application.Current as App)?.ProSessionStatsToast == true) ProSessionStatsToast.Offer(metrics); } catch { }
            }
            optimizeSTATUS = _proSessionActive = false;
            _sessionSinceUtc = DateTime.MinValue;
            LastKnownFullScrenApp = string.Empty;
            // The exit time is written with Volatile.Write so other threads reading
            // _lastProSessionExitTick see the new value.
            Volatile.Write(ref _lastProSessionExitTick, Environment.TickCount);
            // The passes are undone before the session profile is cleared, so KernelTimer_OFF
            // still runs while the game's profile is active.
            await KernelTimer_OFF();
            ProSessionRuntime.Activate(null);

            try
            {
                await OptimizePC.RefreshApexSessionBackgroundsAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// The session flags are set first because later passes read them; for example,
        /// SuspendProcessesAsync reads the suspend list switch. Then come DNS, affinity and
        /// suspend, the power plan, CPU boost, resume, kills, RAM trimming, network, explorer and
        /// the per-game tweaks. Everything sits in one try, so an exception is logged and skips the
        /// remaining passes.
        /// </summary>
        private async Task KernelTimer_ON()
        {
            try
            {
                // Two sources feed the passes: the OnEnter snapshot supplies the kill, RAM,
                // explorer, auto-tune and focus switches and the game pid, and the current
                // settings supply the rest.
                var snapshot = lanneren.Engine.Management.ProSessionRuntime.OnEnter();
                // The session flags the passes below read take the switches the PRO page saved.
                var settings = ProSessionRuntime.CurrentOrApp();
                FullScreenAppONOFFafinity_pro_onoff = settings.Affinity;
                SetDetectionFlags(settings);
                FullScreenAppONOFFkill_list_onoff = snapshot.KillProcessONOFF;
                FullScreenAppONOFFdelay10sec = settings.DelayEnabled;
                // The scan loop's delay in the session: the saved one, else the engine's default.
                delayInterval = settings.DelayMs > 0 ? settings.DelayMs : defaultInterval;
                // The catalog switches and the relaunch ask (on until the page saves them) follow the page too.
                FullScreenAppONOFFapi_suspend = settings.ApiSuspendList;
                FullScreenAppONOFFapi_kill = settings.ApiKillList;
                FullScreenAppONOFFkill_relaunch_ask = settings.KillRelaunchAskToast ?? true;
                // The suspend pass reads the suspend list switch; the test window's report of the session's options reads these.
                FullScreenAppONOFFsuspend_list_onoff = settings.SuspendList;
                FullScreenAppONOFFram_reduce_bg = snapshot.Kill_Processes_That_Use_Too_much_RAM_And_CPU;
                FullScreenAppONOFFexplorer_exe = snapshot.Hide_Explorer;
                FullScreenAppONOFFexplorer_mask = snapshot.AutoTuneON;
                FullSCreenAppONOFFkerneltimer = settings.KernelTimer;
                // The high-precision timer with the kernel timer switch on, unless the game is on its skip list.
                await EnableKernelTimerAsync();

                // Both kill records are reset before any kill pass, so WasKilledThisSession starts
                // empty for this session.
                KillRelaunchStore.BeginFreshSession();
                BeginFreshKillSessionTracking();

                var optimizepc = new OptimizePC();

                try { DNSControlChanger.Activate(); } catch { }
                // The affinity masks go on first, then the suspend pass. Both are keyed to the
                // game pid from the snapshot, turned into a string.
                await SetAffinityForAllProcessesExceptActiveAsync(optimizepc, snapshot.FullScreenAppPid.ToString());
                try { PowerPlanManager.ActivateHighPerformance(); } catch { }

                lanneren.Engine.Management.CpuStateManager.EnablePerformanceBoost();

                // Resume runs after the suspend pass inside the affinity step and uses the set
                // that pass filled (with the names a retargeted session held), so processes are suspended and resumed again on entry.
                await ResumeSuspendedProcessesAsync(optimizepc);

                if (snapshot.KillProcessONOFF)
                {
                    // Each name is checked against the core protected set before its kill, and
                    // names already killed this session are skipped.
                    var procesesToKill = SnapshotUserKillList();
                    if (procesesToKill.Length > 0)
                    {
                        await Task.Run(() =>
                        {
                            foreach (var processName in procesesToKill)
                            {
                                if (WasKilledThisSession(processName))
                                    continue;
                                KillNamedIfRunning(processName, BuildProtectedProcessSkipSet(), optimizepc);
                            }
                        });
                    }
                }

                // With AutoTuneON, the masks applied above are undone here. They go on again only
                // when Hide_Explorer is on too, after explorer is hidden, further below.
                if (snapshot.AutoTuneON)
                    await RestoreOriginalAffinitiesAsync();

                // The session stats show their RAM tile for a session this switch cleans RAM in.
                _testMetrics.RamBackgroundClean = snapshot.Kill_Processes_That_Use_Too_much_RAM_And_CPU;
                if (snapshot.Kill_Processes_That_Use_Too_much_RAM_And_CPU)
                {
                    await ReduceRAMUsageOfBackgroundProcesses(SnapshotUserSuspendList());
                    // The RAM clean of the same switch passes over the game and the page's RAM clean skip list.
                    await CleanRamAsync(new[] { SessionGameName });
                }

                // The network, explorer-hide and working-set steps run on the thread pool, each in
                // its own try, so one failure does not skip the others.
                await Task.Run(() =>
                {
                    try
                    {
                        ApplyNetworkSessionOptimizations(snapshot);
                    }
                    catch { }

                    try
                    {
                        if (snapshot.Hide_Explorer)
                            optimizepc.Hide_Explorer();
                    }
                    catch { }

                    try
                    {
                        Unloadmemory.EmptyWorkingSet();
                        Unloadmemory.Compacting();
                    }
                    catch { }
                });

                if (snapshot.FocusAssist)
                    ApplyFocusAssistIfEnabled();
                // The session stats' Focus tile when the switch's Focus Assist went through.
                _testMetrics.FocusAssist = snapshot.FocusAssist && ProSessionEnhancements.FocusAssistApplied;

                if (snapshot.Hide_Explorer && snapshot.AutoTuneON)
                {
                    // The short delay comes before the second affinity pass, which repins all
                    // processes after explorer is hidden.
                    await Task.Delay(120, CancellationToken.None).ConfigureAwait(false);
                    try { await SetAffinityForAllProcessesExceptActiveAsync(optimizepc, snapshot.FullScreenAppPid.ToString()).ConfigureAwait(false); } catch { }
                }

                // The PRO page's session tweaks (the exit undoes them): the game's priority unless it is on the
                // priority exclusions, the MMCSS games profile, the minimum CPU state and the standby purge.
                var game = SessionGameName;
                // Exclusions are compared by file name without extension and ignore case, so an
                // entry "Game.exe" excludes a session game named "game".
                if (settings.GamePriority && !settings.GamePriorityExcludeProcesses.Any(x => string.Equals(Path.GetFileNameWithoutExtension(x), game, StringComparison.OrdinalIgnoreCase)))
                {
                    var level = ProSessionEnhancements.ParsePriorityLevel(settings.GamePriorityLevel);
                    ProSessionEnhancements.ApplySessionEnter_PriorityOnly(game, level);
                    // The session stats' Priority tile (level, game pid) and GPU (MMCSS) tile when those went through.
                    _testMetrics.GamePriority = ProSessionEnhancements.IsGamePriorityApplied;
                    _testMetrics.GamePriorityLevel = level.ToString();
                    _testMetrics.GamePriorityPid = ProSessionEnhancements.GamePriorityPid;
                }
                if (settings.MmcssGames)
                    ProSessionEnhancements.ApplySessionEnter_MmcssOnly();
                _testMetrics.Mmcss = settings.MmcssGames && ProSessionEnhancements.IsMmcssApplied;
                ProSessionTweaks.Enter(settings.CpuMinState, settings.StandbyPurge);
            }
            catch (Exception ex)
            {
                App.LogErrorForProGod(ex, nameof(KernelTimer_ON));
            }
        }

        /// <summary>The switches FullScreenAppChecker finds a session with (custom detect list, excludes list,
        /// catalog excludes), from the PRO page's settings: set where the scan loop starts and at session entry.</summary>
        private void SetDetectionFlags(ProSettingsSnapshot settings)
        {
            FullScreenAppONOFFCustomDetectListPro = settings.CustomDetect;
            FullScreenAppONOFFexcludes_list_onoff = settings.ExcludesList;
            FullScreenAppONOFFapi_exclude = settings.ApiExcludeList;
        }

        private static void ApplyFocusAssistIfEnabled()
        {
            var snapshot = ProSessionRuntime.CurrentOrApp();
            if (snapshot?.FocusAssist == true)
                ProSessionEnhancements.ApplySessionEnter_FocusOnly();
        }

        /// <summary>
        /// Affinity, network, DNS and suspended processes are restored inside the try. The finally
        /// block resets the session state and the tweaks even when one of those restores throws.
        /// </summary>
        private async Task KernelTimer_OFF()
        {
            try
            {
                await RestoreOriginalAffinitiesAsync();
                ApplyNetworkSessionRestore();
                try { DNSControlChanger.Restore(); } catch { }

                await ResumeSuspendedProcessesAsync(null);
            }
            finally
            {
                KernelTimer_ON_OFF = false;
                NoFullscreenDetectIterations = 0;
                // Clearing FullScreenApp makes the next FullScreenAppChecker call start a new
                // discovery.
                FullScreenApp = string.Empty;

                try { ResetCpuUsageCache(); } catch { }
                try { Unloadmemory.EmptyWorkingSet(); Unloadmemory.Compacting(); } catch { }

                try { ProSessionEnhancements.RestoreAfterSession(); } catch { }
                ProSessionTweaks.Exit();
                await DisableKernelTimerAsync();
                // Those passes are undone, and with them the session stats' tiles of them.
                _testMetrics.FocusAssist = _testMetrics.GamePriority = _testMetrics.Mmcss = _testMetrics.KernelTimer = false;
            }

            ApplyFocusAssistOnFullscreenExit();

            // The relaunch runs on the thread pool and is not awaited, so the exit finishes
            // without waiting for programs to start.
            _ = Task.Run(() =>
            {
                try { RestoreKilledProcessesAfterSession(); }
                catch { }
            });
        }

        /// <summary>
        /// The skip set combines the core names, the voice chat names and the session's affinity
        /// exclude list. That list is split on ';' and empty entries are dropped.
        /// </summary>
        private HashSet<string> BuildAffinityApplySkipSet()
        {
            var skip = ProcessSkipLists.CloneCoreSkip();
            ProcessSkipLists.AddNames(skip, ProcessSkipLists.VoiceChat);
            ProcessSkipLists.AddNames(skip, SessionProList(ProDataVault.ListKeys.AffinityExcludes, s => s.AffinityExcludeProcesses).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            return skip;
        }

        private HashSet<string> BuildProtectedProcessSkipSet() => ProcessSkipLists.CloneCoreSkip();

        private async Task SetAffinityForAllProcessesExceptActiveAsync(OptimizePC optimizepc, string activeProcessId)
        {
            try
            {
                // The affinity pass depends on ApplyAffinitySubOpt and the suspend pass on
                // FullScreenAppONOFF. Exceptions from either are swallowed.
                if (ApplyAffinitySubOpt)
                {
                    await ApplyAffinityMasksAsync(optimizepc, activeProcessId);
                }

                if (FullScreenAppONOFF)
                {
                    await SuspendProcessesAsync(optimizepc);
                }
            }
            catch { }
        }

        private async Task ApplyAffinityMasksAsync(OptimizePC optimizepc, string activeProcessId)
        {
            int cpuCores = Environment.ProcessorCount;
            if (cpuCores <= 0)
                return;

            // Example: 8 logical processors give (1<<8)-1 = 255, all eight bits set. At 64 or
            // more, -1 sets every bit, because shifting by 64 would not work.
            long maskCalc = cpuCores >= 64 ? -1L : (1L << cpuCores) - 1L;

            var gameCores = GetHardOsOrder();
            // Without a stored game layout, the game uses every core. Core indexes outside 0–62
            // are left out. Example: cores {2,3,5} give 4+8+32 = 44. A mask with no bits falls
            // back to all cores.
            var gameCpuMask = (gameCores ?? Enumerable.Range(0, cpuCores).ToList())
                .Aggregate(0L, (mask, core) => core is >= 0 and < 63 ? mask | (1L << core) : mask);
            if (gameCpuMask == 0)
                gameCpuMask = maskCalc;

            var gameCpuMaskN = new IntPtr(gameCpuMask);
            var allCpuMask = new IntPtr(maskCalc);

            int activePid = 0;
            // An unparseable id leaves activePid at 0. Because pids up to 4 are filtered out
            // below, every process is then treated as background.
            int.TryParse(activeProcessId, out activePid);

            var skipSet = BuildAffinityApplySkipSet();
            bool hard = HardOSRegime;
            bool cpuSets = CpuSetsActive;

            Process[] procs;
            var bgCores = GetBackgroundHardCores();
            // The session stats' CPU tile: the stored core layout this pass pins (none stored leaves every core free).
            if (gameCores != null || bgCores.Count > 0)
            {
                _testMetrics.AffinityApplied = true;
                _testMetrics.GameCores = (gameCores ?? Enumerable.Range(0, cpuCores).ToList()).OrderBy(c => c).ToList();
                _testMetrics.BackgroundCores = (bgCores.Count > 0 ? bgCores : Enumerable.Range(0, cpuCores).ToList()).OrderBy(c => c).ToList();
            }
            await Task.Run(() =>
            {
                try { procs = Process.GetProcesses(); } catch { return; }
                object appliedSync = new();
                var applied = new List<(int Pid, bool Active, bool Hard)>();

                // Masks are set in parallel, and the pids that succeed are collected under
                // appliedSync. Priority classes are applied afterwards, one at a time, in the loop
                // below.
                Parallel.ForEach(procs, proc =>
                {
                    try
                    {
                        var pid = proc.Id;
                        if (pid <= 4) return;

                        string name;
                        try { name = proc.ProcessName.ToLowerInvariant(); }
                        catch { return; }

                        if (ProcessSkipLists.IsSkipped(skipSet, name)) return;

                        bool isActive = pid == activePid;

                        // The background mask passed here is all cores. A narrower background core
                        // set only takes effect through CPU sets when cpuSets is on.
                        if (ApplyAffinityToProcess(
                                pid,
                                isActive,
                                skipGame: !isActive,
                                skipBackground: isActive,
                                gameCpuMaskN,
                                allCpuMask,
                                allCpuMask,
                                bgCores,
                                cpuSets,
                                _hardAffinityPids,
                                ref _hardAffinityGamePid))
                        {
                            lock (appliedSync)
                                applied.Add((pid, isActive, hard && !isActive));
                        }
                    }
                    catch { }
                    finally { proc.Dispose(); }
                });

                foreach (var (pid, active, isHard) in applied)
                    optimizepc.ApplyPriorityClass(pid, active, hardPriority: isHard);
            });
        }

        /// <summary>
        /// Hard-regime affinity apply. Returns true when the affinity was applied, False
        /// otherwise. <paramref name="gameHardPid"/> tracks the last pid that was given
        /// the game mask so the exit path can target it with all processors.
        /// </summary>
        internal static bool ApplyAffinityToProcess(
            int       pid,
            bool      isActive,
            bool      skipGame,
            bool      skipBackground,
            nint      gameMask,
            nint      backgroundMask,
            nint      allMask,
            IReadOnlyList<int> backgroundCores,
            bool      cpuSets,
            HashSet<int> bgHardPids,
            ref int   gameHardPid)
        {
            // The active process leaves its CPU sets and the background hard set. If it had a
            // background pin and the game pass is skipped, it gets all cores back so the
            // background pin does not remain.
            if (isActive)
            {
                ProCpuSets.Clear(pid);
                bool wasInBg;
                lock (bgHardPids) wasInBg = bgHardPids.Remove(pid);
                if (wasInBg && skipGame) TrySetProcessAffinity(pid, allMask);
            }
            else if (pid == gameHardPid)
            {
                gameHardPid = -1;
                if (skipBackground || cpuSets)
                    TrySetProcessAffinity(pid, allMask);
            }

            if (isActive ? skipGame : skipBackground) return false;
            // The game always gets an affinity mask. Background processes get a mask only when CPU
            // sets are off, and otherwise get their core set through ProCpuSets.
            bool viaAffinity = isActive || !cpuSets;
            bool applied = viaAffinity
                ? TrySetProcessAffinity(pid, isActive ? gameMask : backgroundMask)
                : ProCpuSets.Apply(pid, backgroundCores);
            // Only pids pinned by an affinity mask are tracked. The restore pass resets these with
            // the all-cores mask, while CPU set pins are removed through ProCpuSets.Clear.
            if (applied && viaAffinity)
                if (isActive) gameHardPid = pid;
                else lock (bgHardPids) bgHardPids.Add(pid);
            return applied;
        }

        /// <summary>
        /// A synchronous variant that takes explicit core lists. A null or empty list means all
        /// cores, and a mask with no valid bits falls back to all cores. Unlike
        /// ApplyAffinityMasksAsync, it records no tracked pids and sets no priorities. Background
        /// processes use CPU sets when supported, otherwise the background mask.
        /// </summary>
        public void SeekSetAffinity(int gamePid,
            IReadOnlyList<int> gameCores, IReadOnlyList<int> backgroundCores)
        {
            int cpuCores = Environment.ProcessorCount;
            if (cpuCores <= 0 || gamePid <= 4) return;
            long maskCalc = cpuCores >= 64 ? -1L : (1L << cpuCores) - 1L;
            var g = gameCores is { Count: > 0 } ? gameCores : Enumerable.Range(0, cpuCores).ToList();
            var b = backgroundCores is { Count: > 0 } ? backgroundCores : Enumerable.Range(0, cpuCores).ToList();
            nint gameMask = (nint)g.Aggregate(0L, (m, c) => c is >= 0 and < 63 ? m | (1L << c) : m);
            nint bgMask = (nint)b.Aggregate(0L, (m, c) => c is >= 0 and < 63 ? m | (1L << c) : m);
            if (gameMask == IntPtr.Zero) gameMask = (nint)maskCalc;
            if (bgMask == IntPtr.Zero) bgMask = (nint)maskCalc;
            var skip = BuildAffinityApplySkipSet();
            Process[] procs;
            try { procs = Process.GetProcesses(); } catch { return; }
            foreach (var p in procs)
            {
                try
                {
                    if (p.Id <= 4) continue;
                    string n;
                    try { n = p.ProcessName.ToLowerInvariant(); } catch { continue; }
                    if (ProcessSkipLists.IsSkipped(skip, n)) continue;
                    bool isGame = p.Id == gamePid;
                    if (isGame) ProCpuSets.Clear(p.Id);
                    if (isGame || !ProCpuSets.Supported)
                        TrySetProcessAffinity(p.Id, isGame ? gameMask : bgMask);
                    else
                        ProCpuSets.Apply(p.Id, b);
                }
                catch { }
                finally { p.Dispose(); }
            }
        }

        /// <summary>
        /// Every attempt is traced before the process is opened. It returns false when the process
        /// cannot be opened with set-information access, and the handle is closed in the finally
        /// block.
        /// </summary>
        private static bool TrySetProcessAffinity(int pid, nint mask)
        {
            ProSeekRunner.TraceAffinity(pid, mask);
            var hProc = OpenProcess(ProcessSetInformation, false, pid);
            if (hProc == IntPtr.Zero) return false;
            try { return SetProcessAffinityMask(hProc, mask); }
            finally { CloseHandle(hProc); }
        }

        private async Task RestoreOriginalAffinitiesAsync()
        {
            try
            {
                // Same gate as the apply pass, so nothing is restored while ApplyAffinitySubOpt is
                // off.
                if (ApplyAffinitySubOpt)
                {
                    await RestoreAffinityMasksAsync();
                }
            }
            catch { }
        }

        /// <summary>
        /// Each process is handled by the first case that fits: a tracked game or background pin
        /// gets all cores, a CPU set pin is cleared, and with healIdle every other process gets all
        /// cores. Any other process is left alone. A restored process gets Normal priority and an
        /// ideal processor.
        /// </summary>
        private async Task RestoreAffinityMasksAsync()
        {
            int cpuCores = Environment.ProcessorCount;
            if (cpuCores <= 0)
                return;

            long maskCalc = cpuCores >= 64 ? -1L : (1L << cpuCores) - 1L;
            var allCpuMask = new IntPtr(maskCalc);
            // The pins go, and with them the session stats' CPU tile.
            _testMetrics.AffinityApplied = false;
            // healIdle widens the restore to every process, not only the tracked ones, while the
            // ghost heal, the hard regime or CPU sets are on.
            bool healIdle = GhostHealIdle || HardOSRegime || CpuSetsActive;

            await Task.Run(() =>
            {
                try
                {
                    foreach (var proc in Process.GetProcesses())
                    {
                        try
                        {
                            var pid = proc.Id;
                            if (pid <= 4) continue;
                            bool isHard = pid == _hardAffinityGamePid;
                            bool wasBgHard;
                            lock (_hardAffinityPids) wasBgHard = _hardAffinityPids.Remove(pid);
                            bool applied;
                            if (isHard || wasBgHard)
                            {
                                if (isHard) _hardAffinityGamePid = -1;
                                applied = TrySetProcessAffinity(pid, allCpuMask);
                            }
                            else if (CpuSetsActive && ProCpuSets.Clear(pid))
                            {
                                applied = true;
                            }
                            else if (healIdle)
                            {
                                applied = TrySetProcessAffinity(pid, allCpuMask);
                            }
                            else
                            {
                                continue;
                            }

                            // Without a restore, the Normal priority class is restored by name,
                            // but only once the fullscreen switch is off.
                            if (applied)
                                OptimizePC.ApplyProcessPriorityClass(pid, ProcessPriorityClass.Normal);
                            else if (!FullScreenAppONOFF)
                                OptimizePC.RestoreNormalPriorityClass(proc.ProcessName);

                            if (applied)
                            {
                                try
                                {
                                    Microsoft.Win32.SafeHandles.SafeProcessHandle hIdealCpu =
                                        NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_INFORMATION | NativeMethods.PROCESS_SET_INFORMATION, false, pid);
                                    if (!hIdealCpu.IsInvalid)
                                    {
                                        // The ideal processor spreads processes across cores by
                                        // pid. Example: pid 5000 on 12 cores gets 5000 % 12 = 8.
                                        try { NativeMethods.SetProcessIdealProcessor(hIdealCpu, (uint)pid % (uint)cpuCores); }
                                        finally { hIdealCpu.Dispose(); }
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                        finally
                        {
                            proc.Dispose();
                        }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Returns false for protected, never-suspend or non-running names. True means a kill was
        /// attempted and recorded, not that the process has exited.
        /// </summary>
        private bool KillNamedIfRunning(string processName, HashSet<string> skipKill, OptimizePC optimizepc)
        {
            if (ProcessSkipLists.IsSkipped(skipKill, processName)) return false;
            if (ProcessSkipLists.IsNeverSuspend(processName)) return false;
            if (!IsProcessRunning(ProcessSkipLists.NormalizeName(processName))) return false;

            var norm = ProcessSkipLists.NormalizeName(processName);
            bool isCatalog = IsCatalogKillReenableName(processName);
            // Capture relaunch info BEFORE the kill so the same exe
            // can be restarted later.
            string exePath = null;
            // For catalog names, the exe path and icon are read before the kill, while the process
            // still runs. Afterwards there is nothing left to read them from.
            if (isCatalog)
            {
                exePath = KillRelaunchStore.TryDetectExePath(norm);
                ProcessListIconHelper.CacheIconFromRunningProcess(norm);
            }
            KillProcessOLD(processName, optimizepc);

            lock (_killRelaunchSync)
            {
                // The name is stored normalized. A catalog name with no exe path found gets an
                // empty command, so it still counts as queued for relaunch.
                _killedThisSession.Add(norm);
                if (isCatalog)
                    _catalogRelaunchCommand[norm] = exePath ?? string.Empty;
            }
            return true;
        }

        /// <summary>
        /// True when the name, once normalized, equals a normalized catalog kill entry, ignoring
        /// case. A null or empty catalog, or a name that normalizes to empty, gives false.
        /// </summary>
        private bool IsCatalogKillReenableName(string processName)
        {
            if (processtokillreenable == null || processtokillreenable.Length == 0)
                return false;
            var norm = ProcessSkipLists.NormalizeName(processName);
            if (norm.Length == 0) return false;
            foreach (var p in processtokillreenable)
            {
                if (string.IsNullOrEmpty(p)) continue;
                if (ProcessSkipLists.NormalizeName(p).Equals(norm, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }


        /// <summary>
        /// A name that normalizes to empty never counts as killed.
        /// </summary>
        private bool WasKilledThisSession(string processName)
        {
            var norm = ProcessSkipLists.NormalizeName(processName);
            return !string.IsNullOrEmpty(norm) && _killedThisSession.Contains(norm);
        }
        private async Task SuspendProcessesAsync(OptimizePC optimizepc)
        {
            // The user's list is paused only with the PRO page's suspend list switch on (SuspendProcessLIST_new).
            if (!FullScreenAppONOFF || !FullScreenAppONOFFsuspend_list_onoff)
                return;

            var processesToSuspend = SnapshotUserSuspendList();
            if (processesToSuspend.Length == 0)
                return;

            // Suspends skip the core names plus stream-capture, image-edit and voice-chat names.
            // Names killed earlier in this session are skipped too.
            HashSet<string> suspendSkipSet = ProcessSkipLists.CloneCoreSkip();
            ProcessSkipLists.AddNames(suspendSkipSet, ProcessSkipLists.StreamCapture);
            ProcessSkipLists.AddNames(suspendSkipSet, ProcessSkipLists.ImageEdit);
            ProcessSkipLists.AddNames(suspendSkipSet, ProcessSkipLists.VoiceChat);

            await Task.Run(() =>
            {
                foreach (var proc in processesToSuspend)
                {
                    if (string.IsNullOrEmpty(proc)) continue;
                    if (WasKilledThisSession(proc)) continue;
                    if (ProcessSkipLists.IsSkipped(suspendSkipSet, proc)) continue;

                    var norm = ProcessSkipLists.NormalizeName(proc);
                    // A name this session already holds is not suspended again: Windows counts each suspend and the
                    // exit resumes a name once, so a second suspend (a live switch's pass) would leave it frozen.
                    if (SuspendedProcessesThisSession.Contains(norm)) continue;
                    if (!IsProcessRunning(norm)) continue;

                    SuspendProcess(proc, optimizepc);
                    SuspendedProcessesThisSession.Add(norm);
                }
            });
        }

        /// <summary>
        /// A process is throttled only when every threshold is exceeded: working set above 400, CPU
        /// above 15, kernel time above 30 seconds and more than 100 threads. Example: 600 working
        /// set, CPU 20, 45 seconds and 150 threads qualifies. The same values with 90 threads do
        /// not.
        /// </summary>
        private async Task ReduceRAMUsageOfBackgroundProcesses(string[] userProcesses)
        {
            const double MemoryThresholdMB = 400;
            const double PrivateBytesThresholdMB = 500;
            const double CpuUsageThreshold = 15;
            const int KernelTimeThresholdSeconds = 30;
            const int ThreadCountThreshold = 100;

            #region UnnecessaryProcessesList
            var skipNames = ProcessSkipLists.CloneCoreSkip();
            ProcessSkipLists.AddNames(skipNames, ProcessSkipLists.StreamCapture);

            // Names in this set are never throttled by the RAM pass, even when they cross every
            // threshold.
            var criticalProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "msedge", "chrome", "firefox", "code", "slack", "teams",
                "discord", "spotify", "steam", "epicgameslauncher",
                "notepad++", "obsidian", "winword", "excel", "powerpnt"
            };
            #endregion

            await Task.Run(() =>
            {
                foreach (var processName in userProcesses)
                {
                    if (string.IsNullOrEmpty(processName)) continue;
                    if (WasKilledThisSession(processName)) continue;

                    var process = GetProcessById(processName);
                    if (process == null) continue;

                    if (skipNames.Contains(process.ProcessName)) continue;
                    if (criticalProcesses.Contains(process.ProcessName)) continue;

                    var memoryUsage = GetMemoryUsages(process);
                    if (memoryUsage.WorkingSet <= MemoryThresholdMB) continue;

                    var cpuUsage = GetCPUUsagesOfProcess(process);
                    if (cpuUsage <= CpuUsageThreshold) continue;

                    var kernelTime = GetKernelTimeUsage(process);
                    if (kernelTime <= KernelTimeThresholdSeconds) continue;

                    var threadCount = lanneren.Engine.OptimizePC.GetThreadCount(process.ProcessName);
                    if (threadCount <= ThreadCountThreshold) continue;

                    // Idle priority is set on every process that qualifies. Only the first time a
                    // name enters HighMemoryBackgroundProcesses is its working set trimmed and
                    // capped at 100 MB (104,857,600 bytes), with a 10 MB minimum. That dictionary
                    // is cleared when suspended processes are resumed.
                    process.PriorityClass = ProcessPriorityClass.Idle;
                    if (OptimizePC.HighMemoryBackgroundProcesses.TryAdd(process.ProcessName, process))
                    {
                        ReduceWorkingSet(process);
                        process.MaxWorkingSet = (IntPtr)(100 * 1024 * 1024);
                        process.MinWorkingSet = (IntPtr)(10 * 1024 * 1024);
                    }
                }
            });
        }

        /// <summary>
        /// Reads the user's suspend list and returns its normalized, distinct names,
        /// leaving out names that belong to the active catalog.
        /// </summary>
        private string[] SnapshotUserSuspendList() =>
            SnapshotUserProcessList(() => SessionProList(ProDataVault.ListKeys.AddonSuspendProcessList, s => s.SuspendProcesses), kill: false);

        private string[] SnapshotUserKillList() =>
            SnapshotUserProcessList(() => SessionProList(ProDataVault.ListKeys.AddonKillProcessList, s => s.KillProcesses), kill: true);

        /// <summary>
        /// The list is split on ';', each name is normalized, empty names and the active catalog's
        /// names are dropped, and names that differ only in case count once. Any failure returns an
        /// empty array, so the calling pass finds nothing to do.
        /// </summary>
        private string[] SnapshotUserProcessList(Func<string> readList, bool kill)
        {
            try
            {
                var catalog = ActiveCatalogNameSet(kill, session: true);

                return readList()
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(lanneren.Engine.Management.ProcessSuspender.NormalizeProcessName)
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Where(p => !catalog.Contains(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }
        /// <summary>
        /// Tries up to 12 times and stops early when optimization is turned off, a forced hold is
        /// on, or the optimizer loop generation changes. A missing explorer is started and given
        /// 250 ms. With hideMask, success means explorer got the foreground. Without it, the
        /// affinity is restored on each of the 12 tries, 200 ms apart.
        /// </summary>
        private async Task EnsureExplorerAliveAsync(CancellationToken token, int generation, bool hideMask)
        {
            try
            {
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    token.ThrowIfCancellationRequested();
                    if (TriggerOptimizationOFF || IsForcedHoldSessionActive() || Volatile.Read(ref _optimizerLoopGeneration) != generation)
                        return;

                    var explorerProcess = Process.GetProcessesByName("explorer").FirstOrDefault();
                    if (explorerProcess == null)
                    {
                        // Starting explorer can fail. The failure is ignored and the next try
                        // looks for the process again.
                        try { Process.Start(new ProcessStartInfo { FileName = "explorer.exe", WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true }); } catch { }
                        await Task.Delay(250, token).ConfigureAwait(false);
                        continue;
                    }

                    SetProcessPriority(explorerProcess.Id, ProcessPriorityClass.Normal);

                    if (hideMask)
                    {
                        ApplyExplorerCpuMask(explorerProcess.Id);
                        if (await TryFocusExplorerShellAsync(token).ConfigureAwait(false))
                            return;
                    }
                    else
                    {
                        optimizePRO.RestoreProcessAffinity(explorerProcess.Id);
                    }

                    await Task.Delay(200, token).ConfigureAwait(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Up to six tries, 150 ms apart. Focusing only happens while PRO is on and no window owns
        /// the foreground.
        /// </summary>
        private async Task<bool> TryFocusExplorerShellAsync(CancellationToken token)
        {
            for (int attempt = 0; attempt < 6; attempt++)
            {
                token.ThrowIfCancellationRequested();
                if (TriggerOptimizationOFF || IsForcedHoldSessionActive())
                    return false;

                try
                {
                    var app = Application.Current as App;
                    if (app?.optimizePro == true && GetForegroundInfo().Item1 == IntPtr.Zero)
                    {
                        var shell = Process.GetProcessesByName("explorer").FirstOrDefault();
                        if (shell != null)
                        {
                            try
                            {
                                FocusSupports.RestoreWindowLongPtr(shell.MainWindowHandle, ExplorerFocusSupports.BlockActivationOnLongpath, previousAttemptAlreadyFocusingExplorer: false);
                                // Refresh drops the Process object's cached values, so
                                // MainWindowHandle is read again after the window change above.
                                shell.Refresh();
                                if (shell.MainWindowHandle != IntPtr.Zero)
                                {
                                    NativeMethods.SetForegroundWindow(shell.MainWindowHandle);
                                    // Returns true once SetForegroundWindow has been called,
                                    // whatever that call returns.
                                    return true;
                                }
                            }
                            finally
                            {
                                shell.Dispose();
                            }
                        }
                    }
                }
                catch { }

                await Task.Delay(150, token).ConfigureAwait(false);
            }

            return false;
        }

        /// <summary>
        /// Under the lock, the pending list is built from this session's kills plus the deferred
        /// items still not running, and saved as deferred. Outside the lock, ask mode offers a
        /// toast, and launch mode starts the programs. Either is skipped while the game owns the
        /// foreground, and the deferred list then carries the items to the next exit.
        /// </summary>
        private void RestoreKilledProcessesAfterSession()
        {
            // Snapshot the processes killed this session that are queued for relaunch.
            List<KillRelaunchPending> pending;
            bool envAsk;
            bool gameOwnsForeground;
            lock (_killRelaunchSync)
            {
                PruneDeferredRelaunchIfRunning();
                pending = CollectPendingRelaunch();
                MergeDeferredRelaunch(pending);
                if (pending.Count == 0)
                {
                    // With nothing pending, deferred items left from earlier sessions are dropped
                    // too.
                    _deferredRelaunch.Clear();
                    return;
                }

                RememberDeferredRelaunch(pending);
                envAsk = FullScreenAppONOFFkill_relaunch_ask;
                gameOwnsForeground = GameOwnsForegroundNow();
            }

            if (envAsk)
            {
                if (!gameOwnsForeground)
                    KillRelaunchAskToast.Offer(pending);
                // In ask mode nothing is acknowledged here, so the items stay deferred until
                // AckKillRelaunchAsk is called for them.
                return;
            }

            if (gameOwnsForeground)
                return;

            // After launching, the items are acknowledged, which removes them from the deferred
            // list and the kill records.
            KillRelaunchStore.LaunchPending(pending);
            AckKillRelaunchAsk(pending);
        }

        /// <summary>
        /// Clears this session's kill records but keeps deferred relaunches from earlier sessions,
        /// except those now running again.
        /// </summary>
        private void BeginFreshKillSessionTracking()
        {
            lock (_killRelaunchSync)
            {
                _killedThisSession.Clear();
                _userKilledThisSession.Clear();
                _catalogRelaunchCommand.Clear();
                PruneDeferredRelaunchIfRunning();
            }
        }

        /// <summary>
        /// Drops deferred items whose name normalizes to empty or whose process runs again. Every
        /// caller shown holds _killRelaunchSync.
        /// </summary>
        private void PruneDeferredRelaunchIfRunning()
        {
            if (_deferredRelaunch.Count == 0)
                return;

            _deferredRelaunch.RemoveAll(item =>
            {
                var norm = ProcessSkipLists.NormalizeName(item?.Name);
                return norm.Length == 0 || IsProcessRunning(norm);
            });
        }

        /// <summary>
        /// Any failure while reading the foreground counts as the game not owning it, so the
        /// relaunch is not held back.
        /// </summary>
        private bool GameOwnsForegroundNow()
        {
            try { return ForegroundIsTrackedGame(GetForegroundInfo().Item1); }
            catch { return false; }
        }

        /// <summary>
        /// Items already pending win. A deferred item is added only when its name is new and its
        /// process is not running, so duplicates among the deferred items are dropped as well.
        /// </summary>
        private void MergeDeferredRelaunch(List<KillRelaunchPending> pending)
        {
            if (pending == null || _deferredRelaunch.Count == 0) return;
            var names = ProcessSkipLists.NewNameSet();
            foreach (var item in pending)
            {
                var norm = ProcessSkipLists.NormalizeName(item?.Name);
                if (norm.Length > 0) names.Add(norm);
            }

            foreach (var deferred in _deferredRelaunch)
            {
                var norm = ProcessSkipLists.NormalizeName(deferred?.Name);
                if (norm.Length == 0 || !names.Add(norm))
                    continue;
                if (IsProcessRunning(norm)) continue;
                pending.Add(deferred);
            }
        }

        /// <summary>
        /// The deferred list is replaced by the current pending list, leaving out null items and
        /// items with blank names.
        /// </summary>
        private void RememberDeferredRelaunch(List<KillRelaunchPending> pending)
        {
            _deferredRelaunch.Clear();
            if (pending == null || pending.Count == 0) return;
            foreach (var p in pending)
            {
                if (p != null && !string.IsNullOrWhiteSpace(p.Name))
                    _deferredRelaunch.Add(p);
            }
        }

        /// <summary>Marks the given relaunch items as handled so they are not offered again.</summary>
        public void AckKillRelaunchAsk(IReadOnlyList<KillRelaunchPending> items)
        {
            // The name set is built outside the lock. Items whose names normalize to empty are
            // ignored, and an empty set changes nothing.
            if (items == null || items.Count == 0) return;
            var names = ProcessSkipLists.NewNameSet();
            foreach (var item in items)
            {
                var norm = ProcessSkipLists.NormalizeName(item?.Name);
                if (norm.Length > 0) names.Add(norm);
            }
            if (names.Count == 0) return;

            lock (_killRelaunchSync)
            {
                // Ack only the names the caller asked about.
                _deferredRelaunch.RemoveAll(item => names.Contains(ProcessSkipLists.NormalizeName(item?.Name)));
                foreach (var name in names)
                {
                    _userKilledThisSession.Remove(name);
                    _killedThisSession.Remove(name);
                    _catalogRelaunchCommand.Remove(name);
                }
            }
        }

        /// <summary>
        /// User kill-list entries come first, and only while the kill list switch is on. Catalog
        /// names follow, only while the catalog kill switch is on, and only when they were killed
        /// this session and are not running. The seen set keeps the first entry for a name, so a
        /// name on both lists is relaunched as a user entry.
        /// </summary>
        private List<KillRelaunchPending> CollectPendingRelaunch()
        {
            var pending = new List<KillRelaunchPending>();
            var seen = ProcessSkipLists.NewNameSet();

            if (FullScreenAppONOFFkill_list_onoff)
            {
                var names = KillRelaunchStore.NamesPendingRelaunch(_userKilledThisSession, IsProcessRunning);
                var entries = KillRelaunchStore.LoadAll();
                foreach (var raw in names)
                {
                    var norm = ProcessSkipLists.NormalizeName(raw);
                    if (norm.Length == 0 || !seen.Add(norm)) continue;
                    // A user name with no stored relaunch entry is skipped, so there is nothing to
                    // start it with.
                    if (!entries.TryGetValue(norm, out var entry) || entry == null) continue;
                    pending.Add(new KillRelaunchPending
                    {
                        Name = norm,
                        FromCatalog = false,
                        UserEntry = entry,
                    });
                }
            }

            if (FullScreenAppONOFFapi_kill)
            {
                foreach (var entry in (processtokillreenable ?? Array.Empty<string>())
                    .Where(p => !string.IsNullOrEmpty(p)))
                {
                    if (!WasKilledThisSession(entry)) continue;
                    var norm = ProcessSkipLists.NormalizeName(entry);
                    if (norm.Length == 0 || !seen.Add(norm)) continue;
                    if (IsProcessRunning(norm)) continue;
                    _catalogRelaunchCommand.TryGetValue(norm, out var cmd);
                    pending.Add(new KillRelaunchPending
                    {
                        Name = norm,
                        FromCatalog = true,
                        CatalogCommand = cmd,
                    });
                }
            }

            return pending;
        }

        /// <summary>
        /// Iterates over a copy of the suspended set and then clears it, together with the
        /// RAM-throttled set. It runs both at entry, after the suspend pass, and at exit.
        /// </summary>
        private async Task ResumeSuspendedProcessesAsync(OptimizePC optimizepc)
        {
            await Task.Run(() =>
            {
                foreach (var processName in SuspendedProcessesThisSession.ToList())
                {
                    ResumeProcessByName(processName, optimizepc);
                }

                SuspendedProcessesThisSession.Clear();
                OptimizePC.HighMemoryBackgroundProcesses.Clear();
            });
        }

        public async Task<string> GetAllProcessListForAffinityAsync()
        {
            return await Task.Run(() =>
            {
                var processNames = new List<string>();
                var processes = Process.GetProcesses();

                foreach (var proc in processes)
                {
                    // Protected processes (Idle, System) deny the exit query; they are skipped.
                    try
                    {
                        if (!proc.HasExited)
                        {
                            processNames.Add(proc.ProcessName);
                        }
                    }
                    catch
                    {
                    }
                }

                // Names are joined with ';' and duplicates ignoring case are removed. Example: two
                // "Chrome" processes and one "chrome" give a single entry.
                return string.Join(";", processNames.Distinct(StringComparer.OrdinalIgnoreCase));
            });
        }
    }
}
