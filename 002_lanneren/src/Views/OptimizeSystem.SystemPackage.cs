/*
 * Runs the one-click system optimization package and reads the current tweak state back into the
 * panel. RunSystemOptimizePackageAsync checks catalog access and shows the quiz. It may then
 * create a restore point and resolves hardware advice. After that it applies a fixed series of
 * tweaks through a progress window, raising a percentage at each stage. TryOptimizeAllStep wraps
 * the HAGS and Memory Integrity steps so their exceptions are logged instead of ending the run.
 * optimizeSystemDataFormatData does its system reads on a worker thread and sends the results to
 * the UI dispatcher. Both methods disable the controls while they work and re-enable them in a
 * finally block.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Services;
using WinRT.Interop;
using lanneren.Engine.Windows;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Views;

/// <summary>
/// System optimization and privacy/performance tweaks panel.  Hosts the kernel
/// interrupt affinity assigner, GPU interrupt priority editor, telemetry blocker,
/// Task Scheduler tweaker, ULPS/AMD driver toggles, and Android optimization saved profiles.
/// </summary>
public sealed partial class OptimizeSystem : UserControl
{
    // ──────────────────────────────────────────────────────────────────
    //  System optimization package
    // ──────────────────────────────────────────────────────────────────
    #region System optimization

    private async Task<bool> RunSystemOptimizePackageAsync()
    {
        // Returns false before any UI changes when AppCurrent is null or catalog access is not
        // granted, because comparing with != true treats a null result as denied.
        if (AppCurrent?.HasProCatalogAccess() != true)
            return false;

        // Keep it simple: always use the fast single-click profile (KISS mode).
        var quiz = await lanneren.Engine.Windows.SystemOptimizeAllQuiz.ShowAsync().ConfigureAwait(true);
        // A null quiz result ends the run here, before the progress window, the loading animation
        // or control state is touched.
        if (quiz == null)
            return false;

        var progress = new lanneren.Engine.Windows.OptimizeWindowProgress();
        progress.SetCancelVisible(false);
        // The language is chosen once for every message in this run. Any language other than
        // pl-PL, including a null AppCurrent, gets English text.
        bool pl = AppCurrent?.language == "pl-PL";
        // The bar starts at 4, and later updates rise toward 100: 8, 9 to 12 or 13, 14, 18, then
        // the step values.
        progress.ShowProgress(
            pl ? "Optymalizacja systemu" : "System optimize",
            4,
            pl ? "Start" : "Starting");
        if (loading_anim != null)
            loading_anim.Visibility = Visibility.Visible;

        // Controls are disabled before the try so that the finally block re-enables them on
        // success, on an early return, or when a step throws.
        SetControlsEnabled(false);
        try
        {
            bool createRestore = CreateRestorePointOnOptimizeCheckBox?.IsChecked == true;
            if (createRestore)
            {
                progress.Update(8, pl ? "Punkt przywracania" : "Restore point");

                // Restore point creation runs on the thread pool so the UI thread can keep
                // updating the progress window while it waits.
                var restoreTask = Task.Run(() => RestorePointManager.CreateRestorePointDetailed());
                int restorePct = 8;
                // Polls every 1.5 seconds and adds one percent per poll that finds the task still
                // running, capped at 12. For example, four idle polls go 8, 9, 10, 11, 12, and the
                // bar then stays at 12 until the restore point finishes.
                while (!restoreTask.IsCompleted)
                {
                    await Task.WhenAny(restoreTask, Task.Delay(1500)).ConfigureAwait(true);
                    if (restoreTask.IsCompleted)
                        break;
                    restorePct = Math.Min(restorePct + 1, 12);
                    progress.Update(restorePct,
                        pl
                            ? "Punkt przywracania (to może chwilę potrwać)"
                            : "Restore point (this can take a while)");
                }

                // Awaiting the finished task yields its result. Any result other than Created only
                // changes the message to 13, and the optimization continues either way.
                var restore = await restoreTask.ConfigureAwait(true);
                if (restore != RestorePointManager.RestorePointResult.Created)
                    progress.Update(13, lanneren.Properties.Langs.lang.Restore_point_skipped_continue);
            }
            else
            {
                progress.Update(8,
                    pl ? "Pomijam punkt przywracania" : "Skipping restore point");
            }

            // The quiz may already carry hardware advice. When it does not, the advice is resolved
            // with the HardwareAdviceTimeoutMs limit.
            var advice = quiz.Hardware;
            if (advice == null)
            {
                progress.Update(14,
                    pl ? "Analizuję sprzęt pod zalecane opcje" : "Analyzing hardware for recommended options");
                advice = await ResolveSystemOptimizeAdviceAsync(HardwareAdviceTimeoutMs).ConfigureAwait(true);
            }
            else
            {
                progress.Update(14, pl ? "Używam profilu z konfiguratora" : "Using profile from the quiz");
            }

            // Quiz answers are folded into the advice before it is cached and shown, so the Hags
            // and VbsDisable branches below follow the quiz.
            SystemOptimizeHardwareAdvisor.ApplyQuiz(advice, quiz);
            _cachedHardwareAdvice = advice;
            ApplyHardwareRecommendationsUi(advice);
            // A blank Summary shows only the label, for example "Hardware profile". Otherwise the
            // summary is appended after a colon.
            string adviceLine = string.IsNullOrWhiteSpace(advice.Summary)
                ? (pl ? "Profil sprzętu" : "Hardware profile")
                : (pl ? "Profil sprzętu: " : "Hardware profile: ") + advice.Summary;
            progress.Update(18, adviceLine);
            double mouseSpeed = ReadMouseSpeedFromUi();

            // No optional-tweak enable list: one click runs the full baseline set,
            // with the one-click quiz answers controlling the advice-driven
            // performance branches.
            await progress.RunStepAsync(22, pl ? "Optymalizuję ustawienia Telemetrii" : "Optimizing Telemetry settings", () =>
            {
                // Each step creates its own optimizePRO instance and passes "enable" to apply the
                // tweak. RunStepAsync shows the given percentage and label for that step.
                optimizePRO opti = new optimizePRO();
                opti.BlockTelemetryHosts("enable", 1);
            }).ConfigureAwait(true);

            await progress.RunStepAsync(30, pl ? "Optymalizuję ustawienia Prywatności" : "Optimizing Privacy settings", () =>
            {
                optimizePRO opti = new optimizePRO();
                opti.FixPrivacySettings("enable",1);
            }).ConfigureAwait(true);

            await progress.RunStepAsync(38, pl ? "Optymalizuję Interfejs użytkownika" : "Optimizing User Interface", () =>
            {
                optimizePRO opti = new optimizePRO();
                opti.UserInterface("enable",1);
            }).ConfigureAwait(true);

            await progress.RunStepAsync(46, pl ? "Optymalizuję Windows Update" : "Optimizing Windows Update", () =>
            {
                optimizePRO opti = new optimizePRO();
                opti.WindowsUpdateOpti("enable");
            }).ConfigureAwait(true);

            await progress.RunStepAsync(54, pl ? "Optymalizuję zużycie RAM" : "Optimizing RAM usage", () =>
            {
                optimizePRO opti = new optimizePRO();
                opti.Regedit_LowerRamUsage("enable");
            }).ConfigureAwait(true);

            await progress.RunStepAsync(62, pl ? "Optymalizuję wyszukiwanie sterowników" : "Optimizing Drivers search", () =>
            {
                optimizePRO opti = new optimizePRO();
                opti.Regedit_AutomaticDrivers("enable");
            }).ConfigureAwait(true);

            await progress.RunStepAsync(70, pl ? "Zmieniam opcje Fast Startup" : "Changing Fast Startup options", () =>
            {
                optimizePRO opti = new optimizePRO();
                opti.RedEdit_FastStartup("enable");
            }).ConfigureAwait(true);

            await progress.RunStepAsync(78, pl ? "Optymalizuję Game DVR" : "Optimizing GAMEDVR", () =>
            {
                optimizePRO opti = new optimizePRO();
                opti.RedEdit_GameDVR("enable");
            }).ConfigureAwait(true);

            // Several Windows feature tweaks share the single 86 percent stage. If one of them
            // throws, the ones after it in this block do not run.
            await progress.RunStepAsync(86, pl ? "Ustawiam Game Mode / siec / tlo UI" : "Checking Game Mode / network / background UI", () =>
            {
                optimizePRO opti = new optimizePRO();
                opti.RedEdit_GameMode("enable");
                opti.RedEdit_TransferLimit("enable");
                RecallSnapshotsOptimization.Apply();
                WidgetsNewsOptimization.Apply();
                CopilotTaskbarOptimization.Apply(enable: true);
                SearchHighlightsOptimization.Apply();
                MenuShowDelayOptimization.Apply(enable: true);
                StartRecommendationsOptimization.Apply(enable: true);
                DeliveryOptimizationP2P.Apply();
            }).ConfigureAwait(true);

            await progress.RunStepAsync(90, pl ? "Optymalizuję mysz / klawiaturę / Explorer" : "Optimizing mouse / keyboard / Explorer", () =>
            {
                // The vault save below records true only for hags and vbsDisable, taken from the
                // advice. Every other flag is written as false, along with the current app
                // version.
                optimizePRO opti = new optimizePRO();
                opti.MouseOptimize("enable");
                opti.KeyboardOptimize("enable");
                opti.ExplorerOptimize("enable");
                // One click restores the recommended precise-pointer profile;
                // after that the wizard leaves the user's current mouse choices alone.
                MouseOptimization.Apply(MouseCurveProfile.Enhanced, 10, precision: false);
                // One click no longer silently persists the last manual curve,
                // extra mouse settings, explorer visibility toggles, or a
                // recommendation guess as PRO state. It restores the recommended
                // defaults; later manual changes still get saved per setting.
                SystemOptiVaultWriter.Save(
                    optimizeAll: false,
                    mouseOptimize: false,
                    keyboardOptimize: false,
                    explorerOptimize: false,
                    hags: advice.Hags,
                    fullscreenOpti: false,
                    cs2Opti: false,
                    valorantOpti: false,
                    rustOpti: false,
                    vbsDisable: advice.VbsDisable,
                    usbSelectiveSuspend: false,
                    recallSnapshots: false,
                    widgetsNews: false,
                    copilotTaskbar: false,
                    searchHighlights: false,
                    menuShowDelay: false,
                    startRecommendations: false,
                    deliveryOpti: false,
                    mouseExtrasSaved: false,
                    explorerOptionsSaved: false,
                    sourceVersion: RequestsApi.AppVersion());
            }).ConfigureAwait(true);

            // USB selective suspend is enabled on every run, whatever the advice says.
            await progress.RunStepAsync(93, pl ? "Wyłączam USB selective suspend" : "Disabling USB selective suspend", () =>
            {
                optimizePRO opti = new optimizePRO();
                opti.UsbSelectiveSuspend("enable");
            }).ConfigureAwait(true);

            // This stage is labelled with Update rather than RunStepAsync because FpsGainFloor is
            // awaited directly as an async call.
            progress.Update(94, pl ? "Profil NVIDIA pod FPS" : "NVIDIA FPS profile");
            await FpsGainFloor.EnsureAppliedAsync().ConfigureAwait(true);

            // HAGS and Memory Integrity run only when the advice asks for them. TryOptimizeAllStep
            // wraps each one so a failure is logged and the run still reaches 100.
            if (advice.Hags)
            {
                await progress.RunStepAsync(96, pl ? "Ustawiam HAGS (wymaga restartu)" : "Setting HAGS (reboot required)", () =>
                    TryOptimizeAllStep(() => OptimizeHagsWork(true))).ConfigureAwait(true);
            }

            if (advice.VbsDisable)
            {
                await progress.RunStepAsync(98, pl ? "Memory Integrity (wymaga restartu)" : "Memory Integrity (reboot required)", () =>
                    TryOptimizeAllStep(() => OptimizeVbsWork(true))).ConfigureAwait(true);
            }

            progress.Update(100, pl ? "Gotowe" : "Done");

            // The restart flag is set first. Then the panel reloads the state from the system,
            // saves the desired state from the refreshed UI, and refreshes the recommendations.
            // This order means the saved desired state reflects what was just applied.
            if (AppCurrent != null) AppCurrent.RestartIsNeeded = true;
            await UpdateAllDataFromSystem().ConfigureAwait(true);
            PersistDesiredFromUi(true);
            await RefreshHardwareRecommendationsAsync().ConfigureAwait(true);
            return true;
        }
        finally
        {
            // Cleanup runs on every exit: controls come back, registry availability is re-applied,
            // and the animation is hidden.
            SetControlsEnabled(true);
            ApplyRegistryAvailabilityUi();
            if (loading_anim != null)
                loading_anim.Visibility = Visibility.Collapsed;
            // Dismissal sits in its own try/catch so an error while closing the window does not
            // replace the method's return value or an exception raised by a step.
            try { progress.SafeDismiss(); } catch { }
        }
    }

    /// <summary>
    /// Execute each optimization step independently instead of aborting the
    /// whole "Optimize all" package on the first failure (e.g. HAGS="Failed"
    /// when the GPU/driver combo doesn't support the scheduler, or VBS when
    /// Memory Integrity is locked by hypervisor policy). Logs individual
    /// failures but lets the remaining safe optimizations apply.
    /// </summary>
    private static void TryOptimizeAllStep(System.Action step)
    {
        // Catches every exception from the step and passes it to CrashProbe.Fail under the
        // "OptimizeAllStep" tag. Anything the step changed before it threw is left as it is.
        try
        {
            step();
        }
        catch (System.Exception ex)
        {
            lanneren.Core.CrashProbe.Fail("OptimizeAllStep", ex);
        }
    }
    #endregion
    /// <summary>
    /// Refreshes the panel from the live system state. It reads each tweak in check mode,
    /// reconciles the mouse curve with the saved desired state, then updates the toggles on the UI
    /// thread.
    /// </summary>
    private async Task optimizeSystemDataFormatData()
    {
        SetControlsEnabled(false);
        try
        {
            // Heavy registry / netsh / shell work off the UI thread.
            await Task.Run(() =>
            {
                // One instance serves every "check" call. Their return values are not used here,
                // and only the feature Check results below are stored in locals.
                var tel = new optimizePRO();
                tel.BlockTelemetryHosts("check", 1);
                tel.FixPrivacySettings("check", 1);
                tel.UserInterface("check", 1);
                tel.WindowsUpdateOpti("check");
                tel.Regedit_LowerRamUsage("check");
                tel.Regedit_AutomaticDrivers("check");
                tel.RedEdit_FastStartup("check");
                tel.RedEdit_GameDVR("check");
                tel.RedEdit_GameMode("check");
                // Some feature checks return a string, which counts as on only when it equals
                // "enabled". Copilot and Start recommendations return a bool directly.
                bool recallSnapshots = lanneren.Scripts.SystemOpt.RecallSnapshotsOptimization.Check() == "enabled";
                bool widgetsNews = lanneren.Scripts.SystemOpt.WidgetsNewsOptimization.Check() == "enabled";
                bool copilotTaskbar = lanneren.Scripts.SystemOpt.CopilotTaskbarOptimization.Check();
                bool searchHighlights = lanneren.Scripts.SystemOpt.SearchHighlightsOptimization.Check() == "enabled";
                bool menuShowDelay = lanneren.Scripts.SystemOpt.MenuShowDelayOptimization.Check() == "enabled";
                bool startRecommendations = lanneren.Scripts.SystemOpt.StartRecommendationsOptimization.Check();
                bool deliveryOpti = lanneren.Scripts.SystemOpt.DeliveryOptimizationP2P.Check() == "enabled";
                tel.RedEdit_TransferLimit("check");
                tel.MouseOptimize("check");
                tel.KeyboardOptimize("check");
                tel.ExplorerOptimize("check");
                tel.HagsOptimize("check");
                tel.UsbSelectiveSuspend("check");
                tel.VbsMemoryIntegrity("check");
                var mouseState = MouseOptimization.Read();
                // The mouse curve is re-applied only when the vault is initialized, the saved
                // state wants mouse optimization with extras saved, the saved curve parses, and it
                // differs from the live profile.
                if (lanneren.Engine.Management.SystemOptiVault.IsInitialized)
                {
                    var desired = lanneren.Engine.Management.SystemOptiVault.GetDesired();
                    if (desired.MouseOptimize && desired.MouseExtrasSaved &&
                        Enum.TryParse<MouseCurveProfile>(desired.MouseCurve, out var savedCurve) &&
                        mouseState.Profile != savedCurve)
                    {
                        // A saved speed of zero or less falls back to 10, so a saved speed of 0
                        // applies the saved curve at speed 10.
                        int savedSpeed = desired.MouseSpeed > 0 ? desired.MouseSpeed : 10;
                        MouseOptimization.Apply(savedCurve, savedSpeed, desired.MousePrecision);
                        // Reading again after applying makes the UI show the profile that is
                        // actually in effect, not the stale reading.
                        mouseState = MouseOptimization.Read();
                    }
                }

                var explorerOpts = lanneren.Scripts.SystemOpt.ExplorerOptimization.ReadOptions();
                bool windowedOpt = DisplayGpuTweaks.WindowedOptOn();

                // Toggle updates go through the dispatcher because this code runs inside Task.Run,
                // off the UI thread.
                lanneren.Core.Compat.UiDispatcher.Invoke(() =>
                {
                    ApplyMouseStateToUi(mouseState);
                    ApplyExplorerStateToUi(explorerOpts);
                    BindTelemetryExtras();
                    SetToggleState(OptimizeRecall, recallSnapshots);
                    SetToggleState(OptimizeWidgets, widgetsNews);
                    SetToggleState(OptimizeCopilotButton, copilotTaskbar);
                    SetToggleState(OptimizeSearchHighlights, searchHighlights);
                    SetToggleState(OptimizeMenuDelay, menuShowDelay);
                    SetToggleState(OptimizeStartRec, startRecommendations);
                    SetToggleState(OptimizeDeliveryOpt, deliveryOpti);
                    // _dispSyncing is true only while the windowed switch is set from system
                    // state, and it is cleared straight after.
                    _dispSyncing = true;
                    DispWindowedSwitch.IsOn = windowedOpt;
                    _dispSyncing = false;
                });
            }).ConfigureAwait(true);

        }
        finally
        {
            // The card layout is recomputed after controls and availability are restored, even
            // when the refresh threw.
            SetControlsEnabled(true);
            ApplyRegistryAvailabilityUi();
            RelayoutOptSysCards();
        }
    }
}
