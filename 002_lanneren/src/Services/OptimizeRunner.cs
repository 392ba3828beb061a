/*
 * Runs the Basic and Pro optimization sessions and drives the tray progress toast that reports
 * them. A Basic request goes through OptimizeBasic_Run: it records the wanted state, debounces
 * bursts of toggles, then runs either the enable steps or the full restore sequence. Each step
 * goes through RunBasicOptionStepAsync, so the page label and the toast update before the work
 * starts. A Pro request goes through OptimizePro_Run, which checks startup and the license gate,
 * arms the critical button, then hands the work to the Pro engine off the UI thread. Static
 * interlocked flags allow one Basic run and one Pro start at a time, and every progress helper
 * reuses the one shared toast in _sessionProgress.
 */
using System.Management;
using Microsoft.UI.Xaml;
using lanneren.Core.Compat;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Windows;
using lanneren.Scripts;
using lanneren.Scripts.Basic;
using lanneren.Scripts.Pro;
using lanneren.Scripts.Pro.PerfMode;
using lanneren.Scripts.Pro.FpsBoost;
using lanneren.Scripts.SystemOpt;
using lanneren.Optimizations;
using lanneren.Platform.NividaOptimization;
using lanneren.Platform.Processes;

namespace lanneren.Services;

public static partial class OptimizeRunner
{
    /// <summary>
    /// Shared toast for the current session. PushTrayProgress and OpenSessionProgressAsync create
    /// it lazily, and UpdateSessionProgressAsync does nothing while it is null.
    /// </summary>
    private static OptimizeTrayProgressToast? _sessionProgress;
    private static readonly object SessionProgressLock = new();
    /// <summary>
    /// 0/1 flag set by CompareExchange so that only one license-driven Pro stop runs at a time.
    /// </summary>
    private static int _stopLicenseInFlight;
    /// <summary>
    /// 0/1 flag held for the whole of a Basic run. A second request that finds it set leaves its
    /// wanted state in _wantOn for the running session to pick up.
    /// </summary>
    private static int _basicRunInFlight;
    /// <summary>
    /// Latest requested Basic state (1 = on). It is written before the debounce wait, so the last
    /// toggle wins.
    /// </summary>
    private static int _wantOn;
    /// <summary>
    /// Bumped by every debounced request. A waiter goes on only if the counter still holds its own
    /// value after the delay.
    /// </summary>
    private static int _basicDebounceGen;
    private const int BasicDebounceMs = 900;
    /// <summary>
    /// 0/1 flag taken only by Pro starts (run == true). Stops are never blocked by it.
    /// </summary>
    private static int _proRunInFlight;

    public static async Task StopIfLicenseNotProAsync()
    {
        // Nothing to stop while the app is missing or still loading Pro.
        if (Application.Current is not App app || app.loadingPRO)
            return;
        if (!HasActiveProEngine(app))
        {
            // No engine is running, so only the UI flags that still say Pro are cleared.
            ClearStaleProUiFlags(app);
            return;
        }
        if (CanRunProSession())
            return;

        // A second call while a stop is running returns at once instead of stopping twice.
        if (Interlocked.CompareExchange(ref _stopLicenseInFlight, 1, 0) != 0)
            return;

        try
        {
            // The flag is released in finally, so a stop that throws still allows later stops.
            await OptimizePro_Run(false).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Exchange(ref _stopLicenseInFlight, 0);
        }
    }

    public static async Task ForceStopProSessionAsync()
    {
        // Goes through the same startup, engine and license checks, so a Pro session that may
        // still run is left untouched.
        await StopIfLicenseNotProAsync().ConfigureAwait(false);
    }

    public static Task OptimizeBasic_Run(bool? forceRun = null) =>
        UiDispatcher.OffUi(() => OptimizeBasic_RunCore(forceRun, debounce: true));

    private static async Task OptimizeBasic_RunCore(bool? forceRun, bool debounce)
    {
        if (Application.Current is not App app)
            return;

        // A forced value overrides the stored switch state. A null value keeps what the page
        // already saved.
        if (forceRun.HasValue)
            app.SetBasicSessionOn(forceRun.Value);

        var desiredOn = app.BasicSessionOn;

        LogBasicOptionFlags(app, desiredOn);
        // Turning on with no service group selected is cancelled and saved back as off, so the
        // stored state matches what runs.
        if (desiredOn && !HasAnyBasicServiceGroup(app))
        {
            desiredOn = app.BasicSessionOn = false;
            AppLog.Info("Basic cancelled — no service group was saved");
        }

        Interlocked.Exchange(ref _wantOn, desiredOn ? 1 : 0);

        if (debounce)
        {
            // Example: toggles at 0 ms and 300 ms get gens 1 and 2. At 900 ms the first waiter
            // sees 2 and returns, and only the second runs, at 1200 ms.
            var gen = Interlocked.Increment(ref _basicDebounceGen);
            try
            {
                await Task.Delay(BasicDebounceMs).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            if (gen != Volatile.Read(ref _basicDebounceGen))
                return;
        }

        // Read again after the delay, because a later request may have changed it while this one
        // waited.
        var wantOn = Volatile.Read(ref _wantOn) != 0;

        // If a run is already going, this request ends here. The finally block of that run
        // compares _wantOn with its own state and restarts if they differ.
        if (Interlocked.Exchange(ref _basicRunInFlight, 1) != 0)
        {
            AppLog.Info("Basic switch queued — current session will restart when it finishes");
            return;
        }

        var optimizePc = new OptimizePC();
        // Captured once, so the restart check in finally compares against what this run actually
        // did.
        var shouldStart = wantOn;
        app.IsBasicBusy = true;
        app.OptimizeStepsIndeterminate = true;
        await WindowsPerformanceGuard.BeforeOptimizeAsync().ConfigureAwait(false);
        try
        {
            if (shouldStart)
            {
                // Running FPS boost work is stopped, and its settings restored, before any Basic
                // group is applied.
                if (FpsBoostRuntime.HasActiveWork())
                    await FpsBoostRuntime.StopAllWithRestoreAsync(default).ConfigureAwait(false);

                // Each enabled service group runs as its own step, in a fixed order, so the label
                // shown always matches the work in progress.
                if (app.BasicSvcTelemetry)
                    await RunBasicOptionStepAsync("Optymalizacja telemetrii / diagnostyki", "Telemetry / diagnostics optimization", true,
                        () => optimizePc.BasicServiceStep("telemetry", true)).ConfigureAwait(false);

                if (app.BasicSvcLocation)
                    await RunBasicOptionStepAsync("Wyłączanie lokalizacji i usług klienta", "Disabling location and client services", true,
                        () => optimizePc.BasicServiceStep("location", true)).ConfigureAwait(false);

                if (app.BasicSvcRemote)
                    await RunBasicOptionStepAsync("Zarządzane usługi (Netflix, Steam, Google, Discord…)", "Managed services (Netflix, Steam, Google, Discord…)", true,
                        () => optimizePc.BasicServiceStep("remote", true)).ConfigureAwait(false);

                if (app.BasicSvcNetwork)
                    await RunBasicOptionStepAsync("Wyłączanie usług sieciowych", "Disabling network services", true,
                        () => optimizePc.BasicServiceStep("network", true)).ConfigureAwait(false);

                if (app.BasicSvcSearch)
                    await RunBasicOptionStepAsync("Zatrzymywanie Windows Search (+ Defrag)", "Stopping Windows Search (+ Defrag)", true,
                        () => optimizePc.BasicServiceStep("search", true)).ConfigureAwait(false);

                // The page's own switches, each as LiveOptionApply applies it when switched during a session.
                foreach (var key in BasicOptionKeysOn(app))
                {
                    // The label pair comes from LiveOptionApply, so a step started here reads the
                    // same as one switched live.
                    var (pl, en, _) = LiveOptionApply.Describe(app, key);
                    await RunBasicOptionStepAsync(pl, en, true, () => LiveOptionApply.ApplyKeyAsync(app, key)).ConfigureAwait(false);
                }

                // Runs on every start, whichever groups are enabled.
                await RunBasicOptionStepAsync("Tuning kolejki sieci NVIDIA (MPO+PTN)", "NVIDIA network queue tuning (MPO+PTN)", true,
                    () => FpsGainFloor.EnsureAppliedAsync()).ConfigureAwait(false);

                if (app.BasicSvcReports)
                    await RunBasicOptionStepAsync("Wyłączanie raportów systemowych", "Disabling system reports", true,
                        () => optimizePc.OptimizeScheduledTasks(true)).ConfigureAwait(false);

                AppLog.Info("Basic ON — done");
                // Reapplied after all steps, so the profile is in force once the service changes
                // are done.
                NvidiaSessionProfile.Reapply();
            }
            else
            {
                // The baseline counter is reset only when the last saved action was the overclock
                // turned on.
                if (OptimizeTelemetrySaveLoad.LastActionWasOverclockOn())
                    OptimizeTelemetrySaveLoad.ResetBaselineCounter();
                // Turning off restores every group unconditionally, not only the ones enabled at
                // start, so flags changed while on cannot leave settings applied (the Search
                // switch turned on during the session throttles the indexer: SearchIndexerTweak).
                await RunBasicOptionStepAsync("Wyłączanie Windows Search", "Disabling Windows Search", false,
                    () => { SearchIndexerTweak.Restore(); return optimizePc.BasicServiceStep("search", false); }).ConfigureAwait(false);
                // Restore steps run one after another in a fixed order, and a failing step stops
                // the ones after it, since the exception goes straight to finally.
                await RunBasicOptionStepAsync("Przywracanie telemetrii / diagnostyki", "Restoring telemetry / diagnostics", false,
                    () => optimizePc.BasicServiceStep("telemetry", false)).ConfigureAwait(false);
                await RunBasicOptionStepAsync("Przywracanie lokalizacji i usług klienta", "Restoring location and client services", false,
                    () => optimizePc.BasicServiceStep("location", false)).ConfigureAwait(false);
                await RunBasicOptionStepAsync("Przywracanie zarządzanych usług (Netflix, Steam, Google, Discord…)", "Restoring managed services (Netflix, Steam, Google, Discord…)", false,
                    () => optimizePc.BasicServiceStep("remote", false)).ConfigureAwait(false);
                await RunBasicOptionStepAsync("Przywracanie usług sieciowych", "Restoring network services", false,
                    () => optimizePc.BasicServiceStep("network", false)).ConfigureAwait(false);
                await RunBasicOptionStepAsync("Przywracanie usług Xbox", "Restoring Xbox services", false,
                    () => optimizePc.XboxOptimizeServices(false)).ConfigureAwait(false);
                await RunBasicOptionStepAsync("Przywracanie domyślnego planu zasilania + USB / sen dysków", "Restoring default power plan + USB / disk sleep", false,
                    () => optimizePc.PowerPlanChange(false)).ConfigureAwait(false);
                await RunBasicOptionStepAsync("Przywracanie raportów systemowych", "Restoring system reports", false,
                    () => optimizePc.OptimizeScheduledTasks(false)).ConfigureAwait(false);
                // The network and fullscreen restores are synchronous, so Task.Run wraps them to
                // keep this method asynchronous.
                await RunBasicOptionStepAsync("Przywracanie ustawień sieci (TCP / Nagle)", "Restoring network settings (TCP / Nagle)", false,
                    () => Task.Run(BasicNetworkBoost.Restore)).ConfigureAwait(false);
                await RunBasicOptionStepAsync("Przywracanie Fullscreen Optimizations", "Restoring Fullscreen Optimizations", false,
                    () => Task.Run(() => FullscreenFlipOptimization.RestoreWindows())).ConfigureAwait(false);
            }

            // The flag is set only for the profile apply below, and finally clears it even if
            // Apply throws.
            app.BasicSessionApplying = true;
            NvidiaSessionProfile.Apply(SessionKind.Basic, false);

            // A started session keeps its toast open. A stopped one closes it here.
            if (shouldStart)
                AppLog.Info("Basic ENGINE READY — persistent observer active");
            else
                CloseSessionProgress();
        }
        finally
        {
            // UI state is reset on every exit, including when a step throws.
            app.BasicSessionApplying = false;
            app.IsBasicBusy = false;
            app.OptimizeStepsIndeterminate = true;
            app.optimizeBasicStepText = "";
            app.NotifyOptimizeStepUiChanged();
            // Released before the restart check, so the restarted run can take the flag itself.
            Interlocked.Exchange(ref _basicRunInFlight, 0);
            // A switch queued while this run went on: the session restarts for the newest request.
            if ((Volatile.Read(ref _wantOn) != 0) != shouldStart)
                _ = OptimizeBasic_RunCore(null, debounce: false);
        }
    }

    /// <summary>
    /// A forced call skips the startup block, the Pro gate, the cleanup of a running session and
    /// the progress modal. A run == false call stops the session and never takes _proRunInFlight.
    /// </summary>
    public static async Task OptimizePro_Run(bool force, bool run)
    {
        if (Application.Current is not App app)
            return;
        // During app load or startup only forced calls go on. Others report 0% with a message and
        // return.
        if ((app.loadingPRO || app.Boot.OptimizeAppStartupOngoing) && !force)
        {
            AppLog.Error($"Pro blocked: loading={app.loadingPRO}, startup={app.Boot.OptimizeAppStartupOngoing}");
            if (!force)
                await ReportAsync(app, 0, "Pro zablokowane — poczekaj na start aplikacji", "Pro blocked — wait for app startup", forPro: true).ConfigureAwait(false);
            return;
        }

        // Only starts are serialized. A second start while one is in progress is dropped, not
        // queued.
        if (run && Interlocked.CompareExchange(ref _proRunInFlight, 1, 0) != 0)
        {
            AppLog.Info("Pro switch ignored — session switch already running");
            return;
        }

        try
        {
            // An unforced stop while the last step is not done goes on only if a start is still
            // loading and the engine reports session work. Otherwise only the loading flag is
            // reset.
            if (!run && !force && !app.proOptimizeStepIsDone)
            {
                if (app.proOptimizeStepIsLoading
                    && app.optimizeProApp != null
                    && app.optimizeProApp.HasProSessionWork())
                {
                    AppLog.Info("Pro OFF — zatrzymywanie (nie resetuj flagi przed sprawdzeniem sesji)");
                }
                else
                {
                    AppLog.Info("Pro OFF — sesja nieaktywna, reset UI");
                    app.proOptimizeStepIsLoading = false;
                    app.NotifyOptimizeStepUiChanged();
                    await Task.Delay(40).ConfigureAwait(false);
                    return;
                }
            }

            // Every branch of the modal code below resolves this, including the failure paths.
            var uiDone = new TaskCompletionSource();
            // The same session-name value goes to the engine for both start and stop.
            var etwSession = EtwSessionNames.Remove;

            var license = app.license_type?? "Loading...";

            AppLog.Info($"Pro owner path active | pro={LicenseAccessGate.IsProLicense(license)}");

            if (Application.Current is App app2)
            {
                var etwSessionMain = app2.optimizeProApp;
                
#pragma warning disable CS0618
                // CS0618 is the obsolete-member warning, disabled only around these calls. If the
                // engine has live work and the call is not forced, everything is reset to load
                // defaults. Otherwise new session tasks are only blocked.
                var etwSessionActive = etwSessionMain != null && etwSessionMain.HasProSessionWork();
                var shouldRunCleanup = etwSessionActive && !force;
                if (shouldRunCleanup)
                    await OptimizeOfflineBundleService.ResetEverythingToLoadDefaultsAsync().ConfigureAwait(false);
                else
                    OptimizeOfflineBundleService.BlockNewSessionTasks();
#pragma warning restore CS0618
            }

#pragma warning disable CS0618
            // The critical-button flag is switched on here for Pro licenses, before the background
            // arm below reads it.
            if (Application.Current is App appTrayLic
                && LicenseAccessGate.IsProLicense(appTrayLic.license_type))
                appTrayLic.CriticalButtonOnOff = true;
#pragma warning restore CS0618

            // Arming runs on a long-running task so this method does not wait for it. Its errors
            // are logged and do not end the session switch.
            _ = Task.Factory.StartNew(() =>
            {
                try
                {
                    if (Application.Current is App appTray && appTray.CriticalButtonOnOff)
                        new OptimizerProCriticalButton().Arm();
                }
                catch (Exception ex) { AppLog.Error("Layer 0.6 KRYTYCZNY PRZYCISK E ETAP 2 — phase 1, before timeBeginPeriod etc.: {ex}", ex); }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            if (run)
            {
                AppLog.NotifyProLicenseAllowedOnce();
#pragma warning disable CS0618
                if (Application.Current is App appOn)
                    appOn.CriticalButtonOnOff = true;
#pragma warning restore CS0618
            }
            else
            {
                AppLog.NotifyProSessionEndOnce();
            }

            try
            {
                // The emergency view is shown on the UI thread only when the modal is wanted and
                // the call is not forced.
                if (ShouldShowProgressModal(app) && !force)
                {
                    try
                    {
                        await UiDispatcher.RunOnUiAsync(() =>
                        {
                            try
                            {
                                if (app.CriticalButtonOnOff)
                                {
                                    try
                                    {
                                        new OptimizerProCriticalButton().ShowEmergency();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            finally
                            {
                                uiDone.TrySetResult();
                            }
                        }).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("Node E2 trayKbStart: {ex}", ex);
                        uiDone.TrySetResult();
                    }
                }
                else
                {
                    uiDone.TrySetResult();
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Node E2 uiDone / tray KB: {ex}", ex);
                uiDone.TrySetResult();
            }

            // An unforced start that fails the pre-activation gate resets the step flags and stops
            // here. The finally block still releases _proRunInFlight.
            if (run && !force && !PreActivationGate.PassesProOptimizeGate(app))
            {
                app.proOptimizeStepIsLoading = false;
                app.NotifyOptimizeStepUiChanged();
                app.proOptimizeStepIsDone = false;
                return;
            }

            app.proOptimizeStepIsLoading = run;
            app.proOptimizeStepIsDone = false;
            // The off transition runs before the engine stop, and the FPS teardown wait comes
            // after it.
            if (!run)
                await OptimizeOfflineBundleService.TransitionToOffAsync().ConfigureAwait(false);
            if (run)
            {
                await ReportAsync(app, 8, "Pro: przygotowanie silnika…", "Pro: preparing engine…", forPro: true).ConfigureAwait(false);
                // If the app holds no engine, a new one is created for this call only and is not
                // stored back on the app.
                await UiDispatcher.OffUi(() => (app.optimizeProApp ?? new optimizePRO()).OptimizePro_RunCore(run, etwSession, force)).ConfigureAwait(false);
            }
            else
            {
                await ReportAsync(app, 8, "Pro: przywracanie ustawień…", "Pro: restoring settings…", forPro: true).ConfigureAwait(false);
                await UiDispatcher.OffUi(() => (app.optimizeProApp ?? new optimizePRO()).OptimizePro_RunCore(run, etwSession, force)).ConfigureAwait(false);
                await WaitForFpsBoostTeardownAsync().ConfigureAwait(false);
                await ReportAsync(app, 24, "Pro: filtry ETW…", "Pro: ETW filters…", forPro: true).ConfigureAwait(false);
                await Task.Delay(12).ConfigureAwait(false);
                // On the stop path the 24% and 84% reports are progress labels, each followed by a
                // short 12 ms pause.
                await ReportAsync(app, 84, "Pro: przywracanie domyślnych (ostatni krok)…", "Pro: restoring defaults (last step)…", forPro: true).ConfigureAwait(false);
                await Task.Delay(12).ConfigureAwait(false);
            }

            AppLog.Info("Pro path done (tray close on StepFpsPipelineDone when progress modal was shown)");

            if (run)
            {
                // ReportAsync stores 0 for the page (clamped from -1) but passes the raw -1 to the
                // toast.
                await ReportAsync(app, -1, "Pro — gotowe", "Pro — ready", forPro: true).ConfigureAwait(false);

#pragma warning disable CS0618
                if (Application.Current is App appOn)
                    appOn.CriticalButtonOnOff = true;
#pragma warning restore CS0618
                FocusManager.PauseProxy();
                // Focus proxy pause and priority override run only once a start completed.
                WindowsPriorityManager.OverrideForMasterOn();
            }
            else
            {
#pragma warning disable CS0618
                if (Application.Current is App appOff)
                    appOff.CriticalButtonOnOff = false;
#pragma warning restore CS0618
            }

            AppLog.Info($"Pro tray toast timer hit | new={run}");
            
            App? app3 = Application.Current as App;
            // With the critical button on, the toast closes at once. Otherwise, if the modal is
            // wanted, a final status stays visible for 350 ms (start) or 100 ms (stop) before it
            // closes.
            if (app3 != null && app3.CriticalButtonOnOff)
            {
                CloseSessionProgress();
            }
            else if (ShouldShowProgressModal(app))
            {
                await UpdateSessionProgressAsync(-1, run ? "Pro — aktywne" : "Pro — zastosowano ustawienia").ConfigureAwait(false);
                await Task.Delay(run ? 350 : 100).ConfigureAwait(false);
                CloseSessionProgress();
            }

            // Reached on both start and stop, so the page always leaves the loading state at the
            // end.
            app.proOptimizeStepIsDone = true;
            app.proOptimizeStepIsLoading = false;
            app.NotifyOptimizeStepUiChanged();

            await DeferredWindowsPowerMatchAfterProStartupAsync().ConfigureAwait(false);

            AppLog.Info($"SESSION END | pro | on={run} | tray={app.CriticalButtonOnOff}");
            AppLog.Info($"Pro deep restore done | new={run}");
            AppLog.Info($"Pro optimize finished | new={run}");
        }
        finally
        {
            // Released only on the run path, because only starts acquire the flag.
            if (run)
                Interlocked.Exchange(ref _proRunInFlight, 0);
        }
    }

    /// <summary>
    /// Publishes the label to the page and, if the modal is wanted, to the toast, and only then
    /// awaits the work. Without an App the work still runs, just with no labels.
    /// </summary>
    public static async Task RunBasicOptionStepAsync(string namePl, string nameEn, bool on, Func<Task> work)
    {
        if (Application.Current is App app)
        {
            var label = Lang(app, namePl, nameEn);
            LogBasicOptionFlags(app, on);
            NotifyOptimizeStepTransition(app, label, on);
            app.optimizeBasicStepText = label;
            app.NotifyOptimizeStepUiChanged();
            if (ShouldShowProgressModal(app))
                await UpdateSessionProgressAsync(-1, label).ConfigureAwait(false);
        }
        // Exceptions from work propagate to the caller, so a failed step stops the sequence in
        // OptimizeBasic_RunCore.
        await work().ConfigureAwait(false);
    }

    /// <summary>
    /// Without ConfigureAwait(false), each await here resumes on the caller's captured context.
    /// </summary>
    public static async Task RunWithTrayProgressAsync(string title, Func<Task> work)
    {
        // Decided once, so open, update and close stay paired even if the modal setting changes
        // during the work.
        var showModal = Application.Current is App app && ShouldShowProgressModal(app);
        if (showModal)
            await OpenSessionProgressAsync(title);

        try
        {
            if (showModal)
                await UpdateSessionProgressAsync(15, title);

            // Progress jumps from 15 to 100 around the work. There is no step-level progress in
            // between.
            await work();

            if (showModal)
                await UpdateSessionProgressAsync(100, title);
            if (showModal)
                await Task.Delay(350);
        }
        finally
        {
            // Closed in finally, so a throwing work still dismisses the toast.
            if (showModal)
                CloseSessionProgress();
        }
    }

    /// <summary>
    /// True if at least one of the five service groups is selected. The search group counts too.
    /// </summary>
    private static bool HasAnyBasicServiceGroup(App app) =>
        app.BasicSvcTelemetry || app.BasicSvcLocation || app.BasicSvcRemote || app.BasicSvcNetwork || app.BasicSvcSearch;

    private static void LogBasicOptionFlags(App app, bool shouldStart)
    {
    }

    /// <summary>Update the same tray toast that shows Basic/Pro stats (e.g. MPO pipeline).</summary>
    public static void PushTrayProgress(string title, int percent, string status)
    {
        // The mutation is wrapped in MutateSessionAndRestoreShell, and any exception is swallowed
        // so a toast failure never reaches the caller.
        Action apply = () =>
        {
            try
            {
                OptimizeTrayProgressApplier.MutateSessionAndRestoreShell(() =>
                {
                    if (Application.Current is App app)
                    {
                        app.optimizeProStepText = status;
                        app.NotifyOptimizeStepUiChanged();
                    }

                    // The existing toast is reused, so Basic and Pro share one window.
                    var session = _sessionProgress ?? new OptimizeTrayProgressToast();
                    _sessionProgress = session;
                    session.BeginSession(title);
                    session.DismissGuard();
                    session.UpdateProgress(percent, status);
                });
            }
            catch
            {
            }
        };

        // On the UI thread the update is applied synchronously. Otherwise it is queued and this
        // method returns before it runs.
        if (UiDispatcher.TryCheckAccess())
        {
            apply();
            return;
        }

        UiDispatcher.Enqueue(apply, null);
    }

    /// <summary>
    /// Page state gets the clamped value, for example 120 is stored as 100, while the toast
    /// receives the unclamped percent.
    /// </summary>
    private static async Task ReportAsync(App app, int percent, string pl, string en, bool forPro = false)
    {
        if (app == null)
            return;

        var label = Lang(app, pl, en);
        var p = Math.Clamp(percent, 0, 100);
        if (forPro)
        {
            app.optimizeProStepText = label;
            app.optimizeProStepPercent = p;
        }
        else
        {
            app.optimizeBasicStepText = label;
            app.optimizeBasicStepPercent = p;
        }
        app.NotifyOptimizeStepUiChanged();

        // The toast is also updated when the modal is not wanted, as long as one is already open.
        if (ShouldShowProgressModal(app) || _sessionProgress != null)
            await UpdateSessionProgressAsync(percent, label).ConfigureAwait(false);
    }

    /// <summary>
    /// The returned task completes only after the UI-dispatched callback has started or reused the
    /// toast.
    /// </summary>
    private static Task OpenSessionProgressAsync(string title)
    {
        var tcs = new TaskCompletionSource();
        UiDispatcher.Enqueue(() =>
        {
            OptimizeTrayProgressApplier.MutateSessionAndRestoreShell(() =>
            {
                var session = _sessionProgress ?? new OptimizeTrayProgressToast();
                _sessionProgress = session;
                session.BeginSession(title);
                session.DismissGuard();
            });
            tcs.TrySetResult();
        }, tcs);
        return tcs.Task;
    }

    /// <summary>
    /// If no toast exists, the callback does nothing but still completes the task, so callers never
    /// hang.
    /// </summary>
    private static Task UpdateSessionProgressAsync(int percent, string status)
    {
        var tcs = new TaskCompletionSource();
        UiDispatcher.Enqueue(() =>
        {
            OptimizeTrayProgressApplier.MutateSessionAndRestoreShell(() =>
            {
                _sessionProgress?.UpdateProgress(percent, status);
            });
            tcs.TrySetResult();
        }, tcs);
        return tcs.Task;
    }
}
