using lanneren.Engine.Management;
using lanneren.Services;

namespace lanneren.Engine
{
    /// <summary>
    /// The PRO list members the list windows (excludes, affinity excludes, custom detect, suspend/kill,
    /// catalog exceptions) call: each list is a ';' list in ProDataVault under its ListKeys name.
    /// </summary>
    public partial class optimizePRO
    {
        /// <summary>Takes one name off a ';' list (names compared normalized); false when it was not there.</summary>
        private static bool RemoveFromProList(string key, string processName)
        {
            string n = NormalizeProcessName(processName);
            var names = ProProcessListUi.ParseNames(ReadProList(key));
            int removed = names.RemoveAll(x => string.Equals(NormalizeProcessName(x), n, StringComparison.OrdinalIgnoreCase));
            if (removed > 0) ProDataVault.SetList(key, string.Join(";", names));
            return removed > 0;
        }

        // ── detected processes ──
        public string GetLastDetectedProcessList() => ReadProList(ProDataVault.ListKeys.LastDetectedFullscreenProcessList);
        public string GetLastDetectedProcessListNoFullscreenJustActive() => ReadProList(ProDataVault.ListKeys.LastDetectedNotFullscreenToWorkOnPro);
        public void Clear_LastDetectedProcessListNoFullscreenJustActive() => ProDataVault.SetList(ProDataVault.ListKeys.LastDetectedNotFullscreenToWorkOnPro, string.Empty);

        // ── the user's "PRO without fullscreen" list ──
        public string GetAddonProcessListNoFullscreenJustActive() => ReadProList(ProDataVault.ListKeys.ProNotFullscreenProcessList);
        public void User_AddProcessToListNoFullscreenJustActive(string processName) => AppendCatalogSkip(ProDataVault.ListKeys.ProNotFullscreenProcessList, processName);
        public void User_RemoveProcessFromListNoFullscrennJustActive(string processName) => RemoveFromProList(ProDataVault.ListKeys.ProNotFullscreenProcessList, processName);

        // ── excludes ──
        public string GetExcludesList() => ReadProList(ProDataVault.ListKeys.ExcludesFullscreenProcessList);
        public void AddProcessToExcludeList(string processName) => AppendCatalogSkip(ProDataVault.ListKeys.ExcludesFullscreenProcessList, processName);
        public void RemoveProcessToExcludeList(string processName) => RemoveFromProList(ProDataVault.ListKeys.ExcludesFullscreenProcessList, processName);
        public void AddProcessToExcludeListAffinity(string processName) => AppendCatalogSkip(ProDataVault.ListKeys.AffinityExcludes, processName);
        public void RemoveProcessToExcludeListAffinity(string processName) => RemoveFromProList(ProDataVault.ListKeys.AffinityExcludes, processName);

        public string GetGamePriorityExcludeList() => ReadProList(ProDataVault.ListKeys.GamePriorityExcludeList);
        public void AddProcessToGamePriorityExcludeList(string processName) => AppendCatalogSkip(ProDataVault.ListKeys.GamePriorityExcludeList, processName);
        public void RemoveProcessFromGamePriorityExcludeList(string processName) => RemoveFromProList(ProDataVault.ListKeys.GamePriorityExcludeList, processName);

        public string GetRamCleanSkipList() => ReadProList(ProDataVault.ListKeys.RamCleanSkipList);
        public void AddProcessToRamCleanSkipList(string processName) => AppendCatalogSkip(ProDataVault.ListKeys.RamCleanSkipList, processName);
        public void RemoveProcessFromRamCleanSkipList(string processName) => RemoveFromProList(ProDataVault.ListKeys.RamCleanSkipList, processName);

        public string GetKernelTimerSkipList() => ReadProList(ProDataVault.ListKeys.KernelTimerSkipList);
        public void AddProcessToKernelTimerSkipList(string processName) => AppendCatalogSkip(ProDataVault.ListKeys.KernelTimerSkipList, processName);
        public void RemoveProcessFromKernelTimerSkipList(string processName) => RemoveFromProList(ProDataVault.ListKeys.KernelTimerSkipList, processName);

        // ── API catalog and its exceptions ──
        public string GetApiCatalogExcludeLast() => ReadProList(ProDataVault.ListKeys.ApiCatalogExcludeLast);
        public string GetApiCatalogKillReenableLast() => ReadProList(ProDataVault.ListKeys.ApiCatalogKillReenableLast);
        public string GetApiCatalogExcludeSkip() => ReadProList(ProDataVault.ListKeys.ApiCatalogExcludeSkip);
        public string GetApiCatalogRamSkip() => ReadProList(ProDataVault.ListKeys.ApiCatalogRamSkip);
        public void AddApiCatalogSuspendSkip(string processName) => AppendCatalogSkip(ProDataVault.ListKeys.ApiCatalogSuspendSkip, processName);
        public void AddApiCatalogKillSkip(string processName) => AppendCatalogSkip(ProDataVault.ListKeys.ApiCatalogKillSkip, processName);
        public void AddApiCatalogExcludeSkip(string processName) => AppendCatalogSkip(ProDataVault.ListKeys.ApiCatalogExcludeSkip, processName);
        public void AddApiCatalogRamSkip(string processName) => AppendCatalogSkip(ProDataVault.ListKeys.ApiCatalogRamSkip, processName);
        public void RemoveApiCatalogSuspendSkip(string processName) => RemoveFromProList(ProDataVault.ListKeys.ApiCatalogSuspendSkip, processName);
        public void RemoveApiCatalogKillSkip(string processName) => RemoveFromProList(ProDataVault.ListKeys.ApiCatalogKillSkip, processName);
        public void RemoveApiCatalogExcludeSkip(string processName) => RemoveFromProList(ProDataVault.ListKeys.ApiCatalogExcludeSkip, processName);
        public void RemoveApiCatalogRamSkip(string processName) => RemoveFromProList(ProDataVault.ListKeys.ApiCatalogRamSkip, processName);

        /// <summary>
        /// Called after a catalog exception list changed. The engine reads every catalog list and its
        /// skip list at each use (ActiveCatalogNameSet, IsExcludedProcess, BuildRamCleanSkipList,
        /// SnapshotUserProcessList): from the vault, but during a custom-profile session the session passes
        /// (BuildRamCleanSkipList, SnapshotUserProcessList) read the profile's skip lists. It holds no
        /// filtered copy to rebuild, and the change is in force from the next use on.
        /// </summary>
        public void ReapplyCatalogFiltersFromVault()
        {
        }

        // ── the user's suspend / kill lists ──
        /// <summary>
        /// Adds a name to the user's kill list. The list lives in the vault, which writes its file on
        /// every change, so the stored addons list is in sync whether or not syncAddonsFile is set.
        /// </summary>
        public void AddProcessToKillList(string processName, bool syncAddonsFile = false) => AppendCatalogSkip(ProDataVault.ListKeys.AddonKillProcessList, processName);
        public void AddProcessToSuspendList(string processName, bool syncAddonsFile = false) => AppendCatalogSkip(ProDataVault.ListKeys.AddonSuspendProcessList, processName);
        public void RemoveProcessToKillList(string processName) => RemoveFromProList(ProDataVault.ListKeys.AddonKillProcessList, processName);
        public void RemoveProcessToSuspendList(string processName) => RemoveFromProList(ProDataVault.ListKeys.AddonSuspendProcessList, processName);

        /// <summary>Takes off the user's kill (or suspend) list every name the catalog set holds; returns how many left.</summary>
        public int DropUserListCatalogOverlaps(bool kill, HashSet<string> catalogTargets)
        {
            if (catalogTargets == null || catalogTargets.Count == 0) return 0;
            string key = kill ? ProDataVault.ListKeys.AddonKillProcessList : ProDataVault.ListKeys.AddonSuspendProcessList;
            var names = ProProcessListUi.ParseNames(ReadProList(key));
            int dropped = names.RemoveAll(n => catalogTargets.Contains(NormalizeProcessName(n)));
            if (dropped > 0) ProDataVault.SetList(key, string.Join(";", names));
            return dropped;
        }

        // ── list defaults the editors seed once ──
        /// <summary>
        /// The first time the RAM-clean skip editor opens, its list gets the voice chat and
        /// capture programs (a trimmed working set stutters a call or a recording); later opens
        /// leave the user's list, even an emptied one, alone.
        /// </summary>
        public void EnsureRamCleanSkipDefaults() =>
            SeedOnce(ProDataVault.ListKeys.RamCleanSkipList, "ram_clean_skip_seeded", ProcessSkipLists.VoiceChat.Concat(ProcessSkipLists.StreamCapture));

        /// <summary>The same for the kernel-timer skip list: voice chat and capture programs keep the default timer.</summary>
        public void EnsureKernelTimerSkipDefaults() =>
            SeedOnce(ProDataVault.ListKeys.KernelTimerSkipList, "kernel_timer_skip_seeded", ProcessSkipLists.VoiceChat.Concat(ProcessSkipLists.StreamCapture));

        private static void SeedOnce(string key, string seededFlagKey, IEnumerable<string> names)
        {
            if (ProDataVault.GetList(seededFlagKey) == "1") return;
            foreach (var n in names) AppendCatalogSkip(key, n);
            ProDataVault.SetList(seededFlagKey, "1");
        }

        // ── Windows 11 classic context menu ──
        private const string ClassicMenuKey = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";

        /// <summary>
        /// Windows 11's classic right-click menu (the empty InprocServer32 default of that CLSID
        /// under HKCU): "check" reads, "enable" sets it, "disable" removes the key; answers the state
        /// after it ("enabled"/"disabled"). Explorer shows the change after it restarts.
        /// </summary>
        public string ClassicRightCLickWin11(string todo) => SystemOptiSteps.LiveStep(todo,
            () =>
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClassicMenuKey + "\\InprocServer32");
                return k != null && (k.GetValue("") as string) == "";
            },
            () =>
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ClassicMenuKey + "\\InprocServer32");
                k?.SetValue("", "");
            },
            () => Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(ClassicMenuKey, throwOnMissingSubKey: false));

        /// <summary>The test window's text: one line per PRO option switched on for the session ("" when none).</summary>
        public string BuildTestSessionOptionsReport(bool pl)
        {
            var lines = new List<string>();
            void On(bool on, string plText, string enText) { if (on) lines.Add("• " + (pl ? plText : enText)); }
            On(FullScreenAppONOFFsuspend_list_onoff, "Wstrzymywanie procesów z listy", "Suspend list");
            On(FullScreenAppONOFFkill_list_onoff, "Zamykanie procesów z listy", "Kill list");
            On(FullScreenAppONOFFapi_suspend, "Wstrzymywanie z katalogu", "Catalog suspend");
            On(FullScreenAppONOFFapi_kill, "Zamykanie z katalogu", "Catalog kill");
            On(FullScreenAppONOFFapi_exclude, "Wykluczenia z katalogu", "Catalog excludes");
            On(FullScreenAppONOFFexcludes_list_onoff, "Lista wykluczeń", "Excludes list");
            On(FullScreenAppONOFFCustomDetectListPro, "Własna lista wykrywania", "Custom detect list");
            On(FullScreenAppONOFFafinity_pro_onoff, "Podział rdzeni (affinity)", "Core split (affinity)");
            On(FullScreenAppONOFFram_reduce_bg, "Czyszczenie RAM w tle", "Background RAM cleaning");
            On(FullSCreenAppONOFFkerneltimer, "Precyzyjny timer jądra", "Kernel timer");
            On(FullScreenAppONOFFexplorer_exe, "Zamykanie Eksploratora", "Explorer closed");
            On(FullScreenAppONOFFexplorer_mask, "Maska Eksploratora", "Explorer mask");
            On(FullScreenAppONOFFdelay10sec, "Opóźnienie startu", "Start delay");
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The mask's "show interface now": the shell comes back at once. A pending Explorer restore
        /// wait is cancelled and Explorer is made sure to run (started when it was closed for the
        /// session) with its cores given back.
        /// </summary>
        public void ForceTurnOffCleanter()
        {
            _explorerRestoreCts?.Cancel();
            _ = EnsureExplorerAliveAsync(CancellationToken.None, Volatile.Read(ref _optimizerLoopGeneration), hideMask: false);
        }

        /// <summary>Starts (on) or stops (off) the fullscreen optimizer loop without waiting for it.</summary>
        public void FullScreenOptimizer(bool on)
        {
            if (on)
            {
                if (!isTaskRunning && (_optimizerTask == null || _optimizerTask.IsCompleted))
                    _ = StartOptimizerTask();
                return;
            }
            _ = StopOptimizerTask();
        }
    }
}
