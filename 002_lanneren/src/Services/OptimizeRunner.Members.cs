using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Windows;
using lanneren.Scripts.Pro.FpsBoost;

namespace lanneren.Services;

// OptimizeRunner's own helpers that OptimizeRunner.cs and its callers use.
public static partial class OptimizeRunner
{
    /// <summary>A Pro engine is held by the app and has session work (lists, observers) running.</summary>
    public static bool HasActiveProEngine(App? app) =>
        app?.optimizeProApp != null && app.optimizeProApp.HasProSessionWork();

    /// <summary>The licence allows a Pro session now (partner licence, running trial or paid Pro).</summary>
    public static bool CanRunProSession() =>
        Application.Current is App app && LicenseAccessGate.HasProCatalog(app);

    /// <summary>Switches Pro on or off, not forced: the start-up block and the licence gate apply.</summary>
    public static Task OptimizePro_Run(bool run) => OptimizePro_Run(false, run);

    /// <summary>The Basic page's own switches Basic on applies, by the keys the page saves them under: the ones it has on.</summary>
    internal static List<string> BasicOptionKeysOn(App app) =>
        new[] { "xboxServiceOff", "ChangePowerPlan", "FlipOptimizeEnabled", "BasicNetBoost", "MemoryCompression", "CleanTempOnBasic" }
            .Where(key => LiveOptionApply.Describe(app, key).Enabled).ToList();

    /// <summary>Pro UI marks left from a session whose engine is gone are cleared.</summary>
    private static void ClearStaleProUiFlags(App app)
    {
        if (!app.proOptimizeStepIsDone && !app.proOptimizeStepIsLoading)
            return;
        app.proOptimizeStepIsDone = false;
        app.proOptimizeStepIsLoading = false;
        app.optimizeProStepText = "";
        app.optimizeProStepPercent = 0;
        app.NotifyOptimizeStepUiChanged();
    }

    /// <summary>The tray progress toast is shown when the user keeps the tray progress popup on.</summary>
    private static bool ShouldShowProgressModal(App app) => app != null && app.TrayOptimizeProgressPopup;

    private static string Lang(App app, string pl, string en) => AppLanguage.IsPolish(app?.language) ? pl : en;

    private static void NotifyOptimizeStepTransition(App app, string label, bool on) =>
        AppLog.Info($"Basic step | {(on ? "on" : "off")} | {label}");

    /// <summary>Closes the shared progress toast on the UI thread; the next open makes a new one.</summary>
    private static void CloseSessionProgress()
    {
        UiDispatcher.Enqueue(() =>
        {
            OptimizeTrayProgressToast? toast;
            lock (SessionProgressLock)
            {
                toast = _sessionProgress;
                _sessionProgress = null;
            }
            OptimizeTrayProgressApplier.MutateSessionAndRestoreShell(() => toast?.Close());
        });
    }

    /// <summary>Waits (at most 5 s) until no FPS boost work is left after a Pro "off".</summary>
    private static async Task WaitForFpsBoostTeardownAsync()
    {
        for (int i = 0; i < 100 && FpsBoostRuntime.HasActiveWork(); i++)
            await Task.Delay(50).ConfigureAwait(false);
        if (FpsBoostRuntime.HasActiveWork())
            AppLog.Info("Pro OFF — FPS boost teardown still running after 5 s");
    }

    /// <summary>
    /// After a Pro switch, once the start-up is over, the power plan follows the session when the
    /// user keeps "power plan change" on: the fast plan while the Pro engine has work, the default
    /// plan when it has none.
    /// </summary>
    private static async Task DeferredWindowsPowerMatchAfterProStartupAsync()
    {
        if (Application.Current is not App app || !app.PowerPlanChange)
            return;
        for (int i = 0; i < 60 && app.Boot.OptimizeAppStartupOngoing; i++)
            await Task.Delay(500).ConfigureAwait(false);
        if (app.Boot.OptimizeAppStartupOngoing)
            return;
        await new OptimizePC().PowerPlanChange(HasActiveProEngine(app)).ConfigureAwait(false);
    }
}
