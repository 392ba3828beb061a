using lanneren.Core;
using lanneren.Services;
using Microsoft.UI.Xaml;

namespace lanneren;

// The start of the app: crash hooks, command line, single instance, instance pipe, EULA gate,
// the main window with shell and tray, then StartupPipeline. Exit goes through ExitManager.
public partial class App
{
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        CrashProbe.Hook();
        CrashPending.CapturePreviousRun();
        CrashPending.Hook();
        // Services and pages hand work to the UI thread through UiDispatcher.
        lanneren.Core.Compat.UiDispatcher.Initialize(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());

        string[] argv = Environment.GetCommandLineArgs().Skip(1).ToArray();
        var flags = AppStartup.ParseArgs(argv);
        LaunchedAtBoot = flags.BootAutostart;
        BootAsAdmin = TaskSchedulerHelper.IsRunningAsAdmin();

        // A language restart waits for the old process to leave before taking its place.
        if (flags.LanguageRestartFromPid > 0)
            AppStartup.WaitForProcessExit(flags.LanguageRestartFromPid, 10000);

        // An elevated re-exec skips the ping: its launcher is still there and would answer.
        if (!flags.Elevated && flags.LanguageRestartFromPid <= 0)
            AppStartup.GuardSingleInstance(flags.LaunchedFromTask, BootAsAdmin);
        else
            AppStartup.TryBecomePrimaryWithRetry();
        // The launcher hop (not from the task, not admin) hands over to the elevation task's instance.
        if (!flags.LaunchedFromTask && !BootAsAdmin && !flags.Elevated && flags.LanguageRestartFromPid <= 0 && RunAsTask() && await AppStartup.WaitForElevatedPeerAsync())
            AppStartup.ActivateExistingAndExit();
        CrashProbe.Reset();
        CrashProbe.Line("Launch args=" + argv.Length + " task=" + flags.LaunchedFromTask + " boot=" + flags.BootAutostart + " elevated=" + flags.Elevated);
        AppWindowIpc.EnsureEarlyListener();
        CrashPending.MarkAlive();
        OpenStores();
        language = ReadLangFile(); // the stored UI language (a -newlang restart comes back in it)
        // The x:Uid texts (Strings/<lang>/Resources.resw) follow it, not the Windows language; English reads the en-US set.
        try { Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = AppLanguage.IsPolish(language) ? AppLanguage.Polish : "en-US"; } catch { }
        // The window and its tray icon are made before StartupPipeline reads the settings: these two decide them.
        systemTray = lanneren.Engine.Management.UserDataVault.GetSettingBool("systemTR", false);
        startMinimized = lanneren.Engine.Management.UserDataVault.GetSettingBool("startMinimized", false);
        // The shell restores the saved sidebar collapse when it loads, before StartupPipeline reads the settings.
        NavCollapsed = lanneren.Engine.Management.UserDataVault.GetSettingBool("NavCollapsed", false);

        if (!await StartupPipeline.EnsureEulaAcceptedStandaloneAsync())
        {
            ExitManager.ExitWithLog(0, "EULA declined.", true);
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Activated += MainWindow_FirstActivated;
        if (!StartupHideToTray || !systemTray)
            window.Activate();
        else // started hidden in the tray: no Activated comes, yet a peer's ping must find this shell ready (not kill it)
            MainWindow_FirstActivated(window, null);
        await StartupPipeline.RunAfterLaunchAsync(window);
    }

    /// <summary>Opens the app's data stores in the data folder (settings first).</summary>
    private static void OpenStores()
    {
        string data = AppPaths.Data;
        lanneren.Engine.Management.UserDataVault.Initialize(data);
        lanneren.Engine.Management.TrayDataVault.Initialize(data);
        lanneren.Engine.Management.ProDataVault.Initialize(AppPaths.Pro);
        lanneren.Engine.Management.TempDataVault.Initialize(data);
        lanneren.Engine.Management.MobileMacroVault.Initialize(data);
        lanneren.Engine.Management.FpsSessionVault.Initialize(data);
        lanneren.Engine.Management.SystemOptiVault.Initialize(data);
        lanneren.Engine.Management.AppListCache.Initialize(data);
        lanneren.Engine.Management.GameListCache.Initialize(data);
        lanneren.Engine.Management.GameCatalogLiteCache.Initialize(data);
        lanneren.Engine.Management.AppCatalogLiteCache.Initialize(data);
    }

    private void MainWindow_FirstActivated(object sender, WindowActivatedEventArgs e)
    {
        if (sender is not Window window) return;
        window.Activated -= MainWindow_FirstActivated;
        AppWindowIpc.EnsurePipeServer(window);
        AppWindowIpc.MarkShellReady();
    }

    /// <summary>Starts a new copy of the app and ends this one through ExitManager.</summary>
    public static void RestartApplication(string arguments = "")
    {
        string exe = TaskSchedulerHelper.GetNativeExecutablePath();
        string args = ("-frompid=" + Environment.ProcessId + " " + (arguments ?? "")).Trim();
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LiveTraceLog.Log("restart", "start failed: " + ex.GetType().Name);
            return;
        }
        ExitManager.ExitWithLog(0, "Restart.", true);
    }

    public void RestartApplication() => RestartApplication("");

    /// <summary>Runs the autostart optimizations and starts the phone server as the settings ask, after the UI is up.</summary>
    public async Task RunAutostartOptimizationsAfterUiAsync()
    {
        bool basic = AutostartOptimize;
        bool pro = autostartoptimizepro && HasProCatalogAccess();
        bool mobile = AutostartMobileAppBool;
        if (!basic && !pro && !mobile) return;
        Boot.OptimizeAppStartupOngoing = true;
        CockpitAutostartSessionActive = true;
        CockpitAutostartPendingBasic = basic;
        CockpitAutostartPendingPro = pro;
        CockpitAutostartPendingMobile = mobile;
        NotifyOptimizeStepUiChanged();
        try
        {
            if (basic)
            {
                CockpitAutostartPendingBasic = false;
                await OptimizeRunner.OptimizeBasic_Run(true).ConfigureAwait(false);
            }
        }
        finally
        {
            Boot.OptimizeAppStartupOngoing = false;
        }
        try
        {
            if (pro)
            {
                CockpitAutostartPendingPro = false;
                await OptimizeRunner.OptimizePro_Run(false, true).ConfigureAwait(false);
            }
        }
        finally
        {
            // The phone server comes last in the cockpit's autostart queue, and starts even when Pro failed.
            if (mobile)
            {
                CockpitAutostartPendingMobile = false;
                await SetMobileServerEnabledAsync(true).ConfigureAwait(false);
            }
            CockpitAutostartSessionActive = false;
            NotifyOptimizeStepUiChanged();
        }
    }

    /// <summary>Applies the settings just read that change the running app.</summary>
    public Task UseFunctionFromSettings()
    {
        // A logon autostart set up earlier follows this exe (a broken task is rebuilt) and an older Run value moves onto the task.
        try
        {
            string exe = TaskSchedulerHelper.GetNativeExecutablePath();
            if (TaskSchedulerHelper.LogonAutostartTaskExists()) TaskSchedulerHelper.EnsureLogonAutostartHealthy(exe);
            else TaskSchedulerHelper.MigrateLegacyRegistryAutostart(exe);
        }
        catch { }
        autostart = CheckAutoStart();
        // The local MCP server starts with the app when the setting is on (as SettingsV starts it).
        if (McpServerEnabled) lanneren.Services.Mcp.McpHttpServer.Start();
        // The phone backends follow their saved switches from start: the camera driver its autostart/visibility ones.
        MobileFeatSettings.ApplyIdleBackends();
        NotifyAutostartUiChanged();
        NotifyProSettingsUiChanged();
        ThemeChanged?.Invoke();
        return Task.CompletedTask;
    }
}
