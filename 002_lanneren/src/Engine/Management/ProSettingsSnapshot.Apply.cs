namespace lanneren.Engine.Management;

public sealed partial class ProSettingsSnapshot
{
    /// <summary>
    /// Puts this profile's settings into the app. For the default profile (<paramref name="isDefault"/>,
    /// callers also name it <paramref name="persist"/>) they are also saved as the app's settings and
    /// lists (ApplyTo4); a custom profile only changes the running app, so the saved default stays.
    /// </summary>
    public void ApplyToApp(App app, bool isDefault = false, bool persist = false)
    {
        if (app == null) return;
        if (isDefault || persist)
        {
            ApplyTo4(app);
            return;
        }
        app.explorer_exe = ExplorerExe;
        app.optimize_pro_explorer_mask = ExplorerMask;
        app.delay_10_sec = DelayEnabled;
        app.delay_time_ms = DelayMs;
        app.delay_idle_time_ms = DelayIdleMs;
        app.suspend_list_onoff = SuspendList;
        app.kill_list_onoff = KillList;
        app.KillRelaunchAskToast = KillRelaunchAskToast ?? true;
        app.ApiSuspendListOnOff = ApiSuspendList;
        app.ApiKillListOnOff = ApiKillList;
        app.ApiExcludeListOnOff = ApiExcludeList;
        app.CustomDetectListPro = CustomDetect;
        app.excludes_list_onoff = ExcludesList;
        app.AfinityProOnOff = Affinity;
        app.Ram_ussage_background_pro = RamBackground;
        app.KernelTimer_High_Freq_onoff = KernelTimer;
        app.KernelTimer_SkipList_onoff = KernelTimerSkipList;
        app.FocusAssist_pro_onoff = FocusAssist;
        app.GamePriority_pro_onoff = GamePriority;
        app.GamePriority_pro_level = string.IsNullOrWhiteSpace(GamePriorityLevel) ? "Normal" : GamePriorityLevel;
        app.MmcssGames_pro_onoff = MmcssGames;
        app.MmcssGames_pro_level = string.IsNullOrWhiteSpace(MmcssLevel) ? "High" : MmcssLevel;
        app.CpuMinState_pro_onoff = CpuMinState;
        app.StandbyPurge_pro_onoff = StandbyPurge;
        app.suspend = CloneNames(SuspendProcesses);
        app.kill = CloneNames(KillProcesses);
        app.WindowedGameProcesses = CloneNames(WindowedGameProcesses);
        app.exclude_processessss = CloneNames(ExcludeProcesses);
        app.kernel_timer_skip_processessss = CloneNames(KernelTimerSkipProcesses);
        app.RamCleanSkipProcesses = CloneNames(RamCleanSkipProcesses);
        app.GamePriorityExcludeProcesses = CloneNames(GamePriorityExcludeProcesses);
        app.AffinityExcludeProcesses = CloneNames(AffinityExcludeProcesses);
        app.CatalogSuspendSkipProcesses = CloneNames(CatalogSuspendSkipProcesses);
        app.CatalogKillSkipProcesses = CloneNames(CatalogKillSkipProcesses);
        app.CatalogExcludeSkipProcesses = CloneNames(CatalogExcludeSkipProcesses);
        app.CatalogRamSkipProcesses = CloneNames(CatalogRamSkipProcesses);
        app.KillRelaunchJson = KillRelaunchJson;
    }
}
