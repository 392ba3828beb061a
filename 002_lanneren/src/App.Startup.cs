namespace lanneren;

// Startup progress and boot state, set by StartupPipeline and read by the shell's loading overlay.
public partial class App
{
    public bool AutostartOptimize;
    public bool IsOfflineLimitedUi;
    public bool IsUpToDate;
    public bool NotFullyAdmin;
    public bool PreloadHardwareMonitorAtStartup;
    public bool StartupApiReachable;
    public string StartupBlockReason = "";
    public bool StartupContinuedOffline;
    public int StartupUiStep = -1;
    public bool UpdaterProcessStarted;
    public string all_data_load_action = "";
    public bool all_data_loaded;
    public bool autostart;
    public bool autostartoptimizepro;
    public bool prerelease_available;
    public bool skipupdate;

    /// <summary>Raised when the startup step, action text or block reason changes.</summary>
    public event EventHandler StartupUiChanged;

    /// <summary>Launched by the logon autostart (-boot).</summary>
    public bool LaunchedAtBoot;

    /// <summary>Start hidden in the tray: logon autostart, or the "start minimized" setting.</summary>
    public bool StartupHideToTray => LaunchedAtBoot || startMinimized;

    /// <summary>Running elevated (set at launch).</summary>
    public static bool BootAsAdmin;

    /// <summary>Startup state that the optimizer runners check before they start.</summary>
    public AppBootState Boot { get; } = new AppBootState();

    /// <summary>The logon autostart (the scheduled logon task) is set up and healthy.</summary>
    public bool CheckAutoStart() =>
        TaskSchedulerHelper.IsLogonAutostartEnabled(TaskSchedulerHelper.GetNativeExecutablePath());

    /// <summary>Turns the logon autostart task on or off; true when that worked.</summary>
    public bool AutoStartChange(bool on)
    {
        bool ok;
        if (on)
        {
            ok = TaskSchedulerHelper.TryEnableLogonAutostart(TaskSchedulerHelper.GetNativeExecutablePath(), out string error);
            if (!ok) lanneren.Core.LiveTraceLog.Log("autostart", "enable failed: " + error);
        }
        else
        {
            TaskSchedulerHelper.DisableLogonAutostart();
            ok = true;
        }
        NotifyAutostartUiChanged();
        return ok;
    }

    /// <summary>The elevation task (run as admin without a UAC prompt) is registered for this exe.</summary>
    public bool RunAsTask() =>
        TaskSchedulerHelper.CheckIfElevationTaskExists(TaskSchedulerHelper.GetNativeExecutablePath());

    bool UsePolishText => language?.StartsWith("pl", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Moves the loading overlay to step (0..5) and shows its text in the UI language.</summary>
    public void SetStartupLoadStep(int step, string polish, string english, string traceKey)
    {
        StartupUiStep = step;
        SetStartupLoadAction(polish, english, traceKey);
    }

    /// <summary>Shows what startup is doing now, without moving the step.</summary>
    public void SetStartupLoadAction(string polish, string english, string traceKey)
    {
        all_data_load_action = UsePolishText ? polish : english;
        StartupUiChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Why startup went on in a limited way (shown after the action text).</summary>
    public void SetStartupBlockReason(string polish, string english)
    {
        StartupBlockReason = UsePolishText ? polish : english;
        StartupUiChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Startup state of the app that other parts read.</summary>
public sealed class AppBootState
{
    /// <summary>The autostart optimizations requested at launch are still running.</summary>
    public bool OptimizeAppStartupOngoing;
}
