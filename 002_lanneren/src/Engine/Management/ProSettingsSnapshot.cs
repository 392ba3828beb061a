/*
 * Holds a copy of the pro optimization settings so they can be captured from the App, copied and
 * written back. FromApp4 reads the flags, delays and level strings from App fields, and reads the
 * process-name lists and the kill-relaunch JSON from ProDataVault. ApplyTo4 reverses this in a
 * fixed order: it sets the App fields first, then writes the lists to ProDataVault, and last
 * passes each flag, level and delay to the App's save calls. Clone gives a separate snapshot whose
 * lists go through CloneNames. Reading and writing use the same vault key strings, so each list
 * returns to the entry it came from.
 */
using System.Collections.Generic;

namespace lanneren.Engine.Management;

public sealed partial class ProSettingsSnapshot
{
    /// <summary>
    /// These defaults are what a snapshot holds when FromApp4 gets a null App: delay on at 500 ms,
    /// with 800 ms idle. The suspend and kill lists are on, KillRelaunchAskToast is null, and every
    /// other bool flag is off.
    /// </summary>
    public bool ExplorerExe { get; set; } = false;
    public bool ExplorerMask { get; set; } = false;
    public bool DelayEnabled { get; set; } = true;
    public int DelayMs { get; set; } = 500;
    public int DelayIdleMs { get; set; } = 800;
    public bool SuspendList { get; set; } = true;
    public bool KillList { get; set; } = true;
    /// <summary>
    /// Null means no choice was made. SetAppFields turns null into true, so applying a fresh
    /// snapshot leaves both the App field and the saved setting at true.
    /// </summary>
    public bool? KillRelaunchAskToast { get; set; } = null;
    public bool ApiSuspendList { get; set; } = false;
    public bool ApiKillList { get; set; } = false;
    public bool ApiExcludeList { get; set; } = false;
    public bool CustomDetect { get; set; } = false;
    public bool ExcludesList { get; set; } = false;
    public bool Affinity { get; set; } = false;
    public bool RamBackground { get; set; } = false;
    public bool KernelTimer { get; set; } = false;
    public bool KernelTimerSkipList { get; set; } = false;
    public bool FocusAssist { get; set; } = false;
    public bool GamePriority { get; set; } = false;
    /// <summary>
    /// A blank or whitespace level is replaced with "Normal" both when FromApp4 reads it and when
    /// SetAppFields applies it.
    /// </summary>
    public string GamePriorityLevel { get; set; } = "Normal";
    public bool MmcssGames { get; set; } = false;
    /// <summary>
    /// FromApp4 copies this from the App as it is, but SetAppFields applies a blank value as
    /// "High", not as this "Normal" default.
    /// </summary>
    public string MmcssLevel { get; set; } = "Normal";
    public bool CpuMinState { get; set; } = false;
    public bool StandbyPurge { get; set; } = false;
    /// <summary>
    /// Each list has its own ProDataVault key, for example SuspendProcesses uses "suspend" and
    /// WindowedGameProcesses uses "Windowed". FromApp4 and WriteVaultLists use the same key for
    /// each list.
    /// </summary>
    public List<string> SuspendProcesses { get; set; } = [];
    public List<string> KillProcesses { get; set; } = [];
    public List<string> WindowedGameProcesses { get; set; } = [];
    public List<string> ExcludeProcesses { get; set; } = [];
    public List<string> KernelTimerSkipProcesses { get; set; } = [];
    public List<string> RamCleanSkipProcesses { get; set; } = [];
    public List<string> GamePriorityExcludeProcesses { get; set; } = [];
    public List<string> AffinityExcludeProcesses { get; set; } = [];
    public List<string> CatalogSuspendSkipProcesses { get; set; } = [];
    public List<string> CatalogKillSkipProcesses { get; set; } = [];
    public List<string> CatalogExcludeSkipProcesses { get; set; } = [];
    public List<string> CatalogRamSkipProcesses { get; set; } = [];
    /// <summary>
    /// Kept as one raw string under "kill_relaunch_snaps" rather than as a name list. This code
    /// passes it to and from ProDataVault without parsing it.
    /// </summary>
    public string KillRelaunchJson { get; set; } = "{}";

    /// <summary>
    /// Value fields and strings are assigned directly, which is enough because strings cannot
    /// change in place. Only the twelve lists go through CloneNames, so they are the only members
    /// whose sharing with the source depends on that call.
    /// </summary>
    public ProSettingsSnapshot Clone()
    {
        return new ProSettingsSnapshot
        {
            ExplorerExe = ExplorerExe,
            ExplorerMask = ExplorerMask,
            DelayEnabled = DelayEnabled,
            DelayMs = DelayMs,
            DelayIdleMs = DelayIdleMs,
            SuspendList = SuspendList,
            KillList = KillList,
            KillRelaunchAskToast = KillRelaunchAskToast,
            ApiSuspendList = ApiSuspendList,
            ApiKillList = ApiKillList,
            ApiExcludeList = ApiExcludeList,
            CustomDetect = CustomDetect,
            ExcludesList = ExcludesList,
            Affinity = Affinity,
            RamBackground = RamBackground,
            KernelTimer = KernelTimer,
            KernelTimerSkipList = KernelTimerSkipList,
            FocusAssist = FocusAssist,
            GamePriority = GamePriority,
            GamePriorityLevel = GamePriorityLevel,
            MmcssGames = MmcssGames,
            MmcssLevel = MmcssLevel,
            CpuMinState = CpuMinState,
            StandbyPurge = StandbyPurge,
            SuspendProcesses = CloneNames(SuspendProcesses),
            KillProcesses = CloneNames(KillProcesses),
            WindowedGameProcesses = CloneNames(WindowedGameProcesses),
            ExcludeProcesses = CloneNames(ExcludeProcesses),
            KernelTimerSkipProcesses = CloneNames(KernelTimerSkipProcesses),
            RamCleanSkipProcesses = CloneNames(RamCleanSkipProcesses),
            GamePriorityExcludeProcesses = CloneNames(GamePriorityExcludeProcesses),
            AffinityExcludeProcesses = CloneNames(AffinityExcludeProcesses),
            CatalogSuspendSkipProcesses = CloneNames(CatalogSuspendSkipProcesses),
            CatalogKillSkipProcesses = CloneNames(CatalogKillSkipProcesses),
            CatalogExcludeSkipProcesses = CloneNames(CatalogExcludeSkipProcesses),
            CatalogRamSkipProcesses = CloneNames(CatalogRamSkipProcesses),
            KillRelaunchJson = KillRelaunchJson
        };
    }

    public static ProSettingsSnapshot FromApp4(App app)
    {
        // A null App yields the defaults and skips the vault entirely, so none of the stored lists
        // are read.
        if (app == null)
        {
            return new ProSettingsSnapshot();
        }

        // Read once, so the blank check and the assigned value see the same string.
        var lv = app.GamePriority_pro_level;

        // The lists come from ProDataVault, not from the App's list fields. A list the App holds
        // but has not yet written to the vault is not captured here.
        return new ProSettingsSnapshot
        {
            ExplorerExe = app.explorer_exe,
            ExplorerMask = app.optimize_pro_explorer_mask,
            DelayEnabled = app.delay_10_sec,
            DelayMs = app.delay_time_ms,
            DelayIdleMs = app.delay_idle_time_ms,
            SuspendList = app.suspend_list_onoff,
            KillList = app.kill_list_onoff,
            KillRelaunchAskToast = app.KillRelaunchAskToast,
            ApiSuspendList = app.ApiSuspendListOnOff,
            ApiKillList = app.ApiKillListOnOff,
            ApiExcludeList = app.ApiExcludeListOnOff,
            CustomDetect = app.CustomDetectListPro,
            ExcludesList = app.excludes_list_onoff,
            Affinity = app.AfinityProOnOff,
            RamBackground = app.Ram_ussage_background_pro,
            KernelTimer = app.KernelTimer_High_Freq_onoff,
            KernelTimerSkipList = app.KernelTimer_SkipList_onoff,
            FocusAssist = app.FocusAssist_pro_onoff,
            GamePriority = app.GamePriority_pro_onoff,
            GamePriorityLevel = string.IsNullOrWhiteSpace(lv) ? "Normal" : lv,
            MmcssGames = app.MmcssGames_pro_onoff,
            MmcssLevel = app.MmcssGames_pro_level,
            CpuMinState = app.CpuMinState_pro_onoff,
            StandbyPurge = app.StandbyPurge_pro_onoff,
            SuspendProcesses = ReadVaultList("suspend"),
            KillProcesses = ReadVaultList("kill"),
            WindowedGameProcesses = ReadVaultList("Windowed"),
            ExcludeProcesses = ReadVaultList("exclude_processes"),
            KernelTimerSkipProcesses = ReadVaultList("kernel_timer_skip_processes"),
            RamCleanSkipProcesses = ReadVaultList("ram_clean_skip_processes"),
            GamePriorityExcludeProcesses = ReadVaultList("game_priority_exclude_processes"),
            AffinityExcludeProcesses = ReadVaultList("affinity_exclude_processes"),
            CatalogSuspendSkipProcesses = ReadVaultList("catalog_suspend_skip_processes"),
            CatalogKillSkipProcesses = ReadVaultList("catalog_kill_skip_processes"),
            CatalogExcludeSkipProcesses = ReadVaultList("catalog_exclude_skip_processes"),
            CatalogRamSkipProcesses = ReadVaultList("catalog_ram_skip_processes"),
            KillRelaunchJson = ProDataVault.GetList("kill_relaunch_snaps")
        };
    }

    public void ApplyTo4(App app)
    {
        // A null App returns before anything is written, so neither the vault nor the settings
        // change.
        if (app == null)
        {
            return;
        }

        // This must run before the saves below, because the KillRelaunchAskToast, level and delay
        // saves read App fields that this call has just set, with defaults applied. For example, a
        // snapshot whose MmcssLevel is blank saves "High" under "MmcssGames_pro_level".
        SetAppFields(app);
        // Writes the twelve lists and the kill-relaunch JSON. These go only to ProDataVault, never
        // through SettingUse.
        WriteVaultLists();

        // The setting keys differ from the App field names: SuspendList is saved as
        // "suspendprocesslist" and RamBackground as "ram_ussage_background". FromApp4 reads none
        // of these keys back.
        app.SettingUse("explorer_exe", ExplorerExe);
        app.SettingUse("optimize_pro_explorer_mask", ExplorerMask);
        app.SettingUse("delay_10_sec", DelayEnabled);
        app.SettingUse("suspendprocesslist", SuspendList);
        app.SettingUse("killprocesslist", KillList);
        // This passes the App's value rather than the snapshot's, so a null in the snapshot is
        // saved as the true that SetAppFields put there.
        app.SettingUse("KillRelaunchAskToast", app.KillRelaunchAskToast);
        app.SettingUse("ApiSuspendList", ApiSuspendList);
        app.SettingUse("ApiKillList", ApiKillList);
        app.SettingUse("ApiExcludeList", ApiExcludeList);
        app.SettingUse("CustomDetectListPro", CustomDetect);
        app.SettingUse("excludeslist", ExcludesList);
        app.SettingUse("Afinity_pro", Affinity);
        app.SettingUse("ram_ussage_background", RamBackground);
        app.SettingUse("KernelTimer_High_Freq", KernelTimer);
        app.SettingUse("KernelTimer_SkipList", KernelTimerSkipList);
        app.SettingUse("FocusAssist_pro", FocusAssist);
        app.SettingUse("GamePriority_pro", GamePriority);
        app.SettingUse("MmcssGames_pro", MmcssGames);
        app.SettingUse("CpuMinState_pro", CpuMinState);
        app.SettingUse("StandbyPurge_pro", StandbyPurge);
        // The levels are saved as text from the App fields. Likewise, DelayMs and DelayIdleMs
        // reach the settings only through the App fields set earlier.
        app.SettingStringSave("GamePriority_pro_level", app.GamePriority_pro_level);
        app.SettingStringSave("MmcssGames_pro_level", app.MmcssGames_pro_level);
        // ints are saved as their ToString() text, for example 500 is stored as "500", under the
        // keys the page saves and the settings loader reads.
        app.SettingStringSave("delay_time", app.delay_time_ms.ToString());
        app.SettingStringSave("delay_idle_time", app.delay_idle_time_ms.ToString());
    }

    /// <summary>The second stage of ApplyTo4: the lists into ProDataVault, under the keys the engine reads.</summary>
    private void WriteVaultLists()
    {
        // Each key matches the one FromApp4 reads, so capture and apply round-trip through the
        // same vault entries.
        WriteVaultList("suspend", SuspendProcesses);
        WriteVaultList("kill", KillProcesses);
        WriteVaultList("Windowed", WindowedGameProcesses);
        WriteVaultList("exclude_processes", ExcludeProcesses);
        WriteVaultList("kernel_timer_skip_processes", KernelTimerSkipProcesses);
        WriteVaultList("ram_clean_skip_processes", RamCleanSkipProcesses);
        WriteVaultList("game_priority_exclude_processes", GamePriorityExcludeProcesses);
        WriteVaultList("affinity_exclude_processes", AffinityExcludeProcesses);
        WriteVaultList("catalog_suspend_skip_processes", CatalogSuspendSkipProcesses);
        WriteVaultList("catalog_kill_skip_processes", CatalogKillSkipProcesses);
        WriteVaultList("catalog_exclude_skip_processes", CatalogExcludeSkipProcesses);
        WriteVaultList("catalog_ram_skip_processes", CatalogRamSkipProcesses);
        // The JSON goes to the vault as a single string through SetList, mirroring the GetList
        // read in FromApp4.
        ProDataVault.SetList("kill_relaunch_snaps", KillRelaunchJson);
    }

    /// <summary>The first stage of ApplyTo4: the App fields, with the snapshot's own lists.</summary>
    private void SetAppFields(App app)
    {
        // The blank fallbacks differ between the two levels. A GamePriorityLevel of " " becomes
        // "Normal", while a MmcssLevel of " " becomes "High".
        var lv = GamePriorityLevel;
        if (string.IsNullOrWhiteSpace(lv))
        {
            lv = "Normal";
        }

        var mlv = MmcssLevel;
        if (string.IsNullOrWhiteSpace(mlv))
        {
            mlv = "High";
        }

        app.explorer_exe = ExplorerExe;
        app.optimize_pro_explorer_mask = ExplorerMask;
        app.delay_10_sec = DelayEnabled;
        app.delay_time_ms = DelayMs;
        app.delay_idle_time_ms = DelayIdleMs;
        app.suspend_list_onoff = SuspendList;
        app.kill_list_onoff = KillList;
        // Null becomes true here. ApplyTo4 then saves this App value, so null never reaches the
        // settings.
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
        app.GamePriority_pro_level = lv;
        app.MmcssGames_pro_onoff = MmcssGames;
        app.MmcssGames_pro_level = mlv;
        app.CpuMinState_pro_onoff = CpuMinState;
        app.StandbyPurge_pro_onoff = StandbyPurge;

        // The App receives the snapshot's list objects themselves, not copies. After ApplyTo4, an
        // edit to one of these lists through either the App or this snapshot shows in both.
        app.suspend = SuspendProcesses;
        app.kill = KillProcesses;
        app.WindowedGameProcesses = WindowedGameProcesses;
        app.exclude_processessss = ExcludeProcesses;
        app.kernel_timer_skip_processessss = KernelTimerSkipProcesses;
        app.RamCleanSkipProcesses = RamCleanSkipProcesses;
        app.GamePriorityExcludeProcesses = GamePriorityExcludeProcesses;
        app.AffinityExcludeProcesses = AffinityExcludeProcesses;
        app.CatalogSuspendSkipProcesses = CatalogSuspendSkipProcesses;
        app.CatalogKillSkipProcesses = CatalogKillSkipProcesses;
        app.CatalogExcludeSkipProcesses = CatalogExcludeSkipProcesses;
        app.CatalogRamSkipProcesses = CatalogRamSkipProcesses;
        // The App gets the same JSON string that WriteVaultLists stores under
        // "kill_relaunch_snaps".
        app.KillRelaunchJson = KillRelaunchJson;
    }
}
