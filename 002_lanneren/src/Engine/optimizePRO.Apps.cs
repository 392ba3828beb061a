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
        /// skip list from the vault at each use (ActiveCatalogNameSet, IsExcludedProcess,
        /// BuildRamCleanSkipList, SnapshotUserProcessList), so it holds no filtered copy to rebuild and
        /// the change is in force from the next use on.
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
