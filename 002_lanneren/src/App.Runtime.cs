namespace lanneren;

// Optimizer run state shared by the pages, the tray and the runners.
public partial class App
{
    public readonly LanneRen.Core.Engine.KernelTimer.TimerService _timerService = new();
    public bool BasicSessionApplying;
    public bool BasicSessionOn;
    public bool CockpitAutostartPendingBasic;
    public bool CockpitAutostartPendingMobile;
    public bool CockpitAutostartPendingPro;
    public bool CockpitAutostartSessionActive;
    public bool IsBasicBusy;
    public bool OptimizeStepsIndeterminate;
    public bool Test_Optimize_Probtn_show;
    public bool fsopt;
    /// <summary>Basic's run-busy state under the name Home, the Basic page and LiveOptionApply read; the runner writes IsBasicBusy.</summary>
    public bool loadingBASIC { get => IsBasicBusy; set => IsBasicBusy = value; }
    public bool loadingMobile;
    /// <summary>The PRO run's loading flag (proOptimizeStepIsLoading, which the runner writes) under the name its readers use.</summary>
    public bool loadingPRO { get => proOptimizeStepIsLoading; set => proOptimizeStepIsLoading = value; }
    /// <summary>Basic's on/off state under the name the pages, the tray and the Configurator read; the runner writes BasicSessionOn.</summary>
    public bool optimize { get => BasicSessionOn; set => BasicSessionOn = value; }
    public int optimizeBasicStepPercent;
    public string optimizeBasicStepText = "";
    public string optimizeMobileStepText = "";
    public bool optimizePro;
    public int optimizeProStepPercent;
    public string optimizeProStepText = "";
    /// <summary>The PRO fullscreen session (AgresiveProcessCleanerFC) is on, under the name the engine's live switch reads.</summary>
    public bool optimize_pro_fc => optimizeagressivepro;
    public bool optimize_tab;
    public bool proOptimizeStepIsDone;
    public bool proOptimizeStepIsLoading;

    /// <summary>Cancels a running Pro optimization; null when none runs.</summary>
    public CancellationTokenSource OptimizerCancellationTokenSource;

    /// <summary>Polls the critical-button state while Pro runs (OptimizerProCriticalButton).</summary>
    public System.Timers.Timer CriticalButtonOptimizeProCheck;

    public event EventHandler OptimizeStepUiChanged;
    public event EventHandler AutostartUiChanged;
    public event EventHandler ProSettingsUiChanged;
    public event EventHandler HudMeasureUiChanged;

    public void NotifyOptimizeStepUiChanged() => OptimizeStepUiChanged?.Invoke(this, EventArgs.Empty);
    public void NotifyAutostartUiChanged() => AutostartUiChanged?.Invoke(this, EventArgs.Empty);
    public void NotifyProSettingsUiChanged() => ProSettingsUiChanged?.Invoke(this, EventArgs.Empty);
    public void NotifyHudMeasureUiChanged() => HudMeasureUiChanged?.Invoke(this, EventArgs.Empty);

    public void SetBasicSessionOn(bool on)
    {
        if (BasicSessionOn == on) return;
        BasicSessionOn = on;
        NotifyOptimizeStepUiChanged();
    }

    /// <summary>Shows the mobile server's start/stop text on the cockpit.</summary>
    public void OptimizeMobileStep(string text)
    {
        loadingMobile = true;
        optimizeMobileStepText = text;
        NotifyOptimizeStepUiChanged();
    }

    public void ClearOptimizeMobileStep()
    {
        loadingMobile = false;
        optimizeMobileStepText = "";
        NotifyOptimizeStepUiChanged();
    }

    /// <summary>Drops every busy and pending-autostart mark (logout).</summary>
    public void ClearCockpitBusyFlags()
    {
        loadingBASIC = false;
        loadingPRO = false;
        loadingMobile = false;
        IsBasicBusy = false;
        optimizeBasicStepText = "";
        optimizeProStepText = "";
        optimizeMobileStepText = "";
        CockpitAutostartPendingBasic = false;
        CockpitAutostartPendingPro = false;
        CockpitAutostartPendingMobile = false;
        CockpitAutostartSessionActive = false;
        NotifyOptimizeStepUiChanged();
    }
}
