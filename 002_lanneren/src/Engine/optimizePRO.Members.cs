using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Engine.Management;
using lanneren.Services;

namespace lanneren.Engine
{
    /// <summary>
    /// The members of optimizePRO its other files call and none of them holds: the session
    /// fields, the PRO list storage (ProDataVault under ListKeys), and the per-process helpers.
    /// </summary>
    public partial class optimizePRO
    {
        // ── session state ──
        private readonly SemaphoreSlim _restoreLock = new SemaphoreSlim(1, 1);
        private readonly object _proSessionTransitionSync = new object();
        private Task _proSessionTransitionQueue = Task.CompletedTask;
        private readonly HashSet<int> _hardAffinityPids = new HashSet<int>();
        private int _hardAffinityGamePid = -1;
        private int _optimizerLoopGeneration;
        private readonly HashSet<string> SuspendedProcessesThisSession = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Set while an exit is asked for; loops waiting on the shell stop at once.</summary>
        public bool TriggerOptimizationOFF;
        public bool KernelTimer_ON_OFF;
        public int NoFullscreenDetectIterations;

        /// <summary>The PRO affinity step runs only with its switch on ("afinity pro").</summary>
        private bool ApplyAffinitySubOpt => FullScreenAppONOFFafinity_pro_onoff;

        /// <summary>Hard OS regime: background processes are held on their own cores (ProCpuSets).</summary>
        private bool HardOSRegime => GetBackgroundHardCores().Count > 0;

        /// <summary>Background pinning goes through CPU sets when the hard regime has cores and Windows offers them.</summary>
        private bool CpuSetsActive => HardOSRegime && ProCpuSets.Supported;

        /// <summary>Restore also sends healed processes to idle priority; off unless set.</summary>
        private bool GhostHealIdle;

        /// <summary>The game's cores in order; null = every core (no core layout is stored).</summary>
        private List<int> GetHardOsOrder() => null;

        /// <summary>The cores background processes are held on; none while no core layout is stored.</summary>
        private IReadOnlyList<int> GetBackgroundHardCores() => Array.Empty<int>();

        private Task EnqueueProSessionTransition(bool wantEnter, string snapshotApp, int testEpoch, bool forceExit) =>
            RunQueuedProSessionTransitionAsync(wantEnter, snapshotApp, testEpoch, forceExit);

        /// <summary>PRO sessions run only with a PRO licence and the PRO switch on.</summary>
        private static bool CanRunProSessionFromApp() =>
            Application.Current is App app && app.optimizePro && ApiCrypto.LicenseAccessGate.HasProCatalog(app);

        private bool IsForcedHoldSessionActive() => _testForceSession && optimizeSTATUS;

        private async Task WaitForOptimizerTaskAsync()
        {
            var t = _optimizerTask;
            if (t == null) return;
            try { await Task.WhenAny(t, Task.Delay(5000)).ConfigureAwait(false); } catch { }
        }

        // ── PRO lists (stored in ProDataVault) ──
        private static string ReadProList(string key) => ProDataVault.GetList(key) ?? string.Empty;

        /// <summary>Adds one name to a ';' list unless it is there already.</summary>
        private static void AppendProList(string key, string processName)
        {
            var names = ProProcessListUi.ParseNames(ReadProList(key));
            if (names.Any(n => string.Equals(ProcessSkipLists.NormalizeName(n), ProcessSkipLists.NormalizeName(processName), StringComparison.OrdinalIgnoreCase)))
                return;
            names.Add(processName);
            ProDataVault.SetList(key, string.Join(";", names));
        }

        private static string NormalizeProcessName(string processName) => ProcessSkipLists.NormalizeName(processName);

        public string GetApiCatalogSuspendLast() => ReadProList(ProDataVault.ListKeys.ApiCatalogSuspendLast);
        public string GetApiCatalogKillLast() => ReadProList(ProDataVault.ListKeys.ApiCatalogKillLast);
        public string GetApiCatalogRamLast() => ReadProList(ProDataVault.ListKeys.ApiCatalogRamLast);
        public string GetApiCatalogRamLastLevels() => ReadProList(ProDataVault.ListKeys.ApiCatalogRamLastLevels);
        public string GetApiCatalogSuspendSkip() => ReadProList(ProDataVault.ListKeys.ApiCatalogSuspendSkip);
        public string GetApiCatalogKillSkip() => ReadProList(ProDataVault.ListKeys.ApiCatalogKillSkip);
        public string GetAddonProcessListToSuspend() => ReadProList(ProDataVault.ListKeys.AddonSuspendProcessList);
        public string GetAddonProcessListToKill() => ReadProList(ProDataVault.ListKeys.AddonKillProcessList);
        public string GetExcludesListAffinity() => ReadProList(ProDataVault.ListKeys.AffinityExcludes);

        /// <summary>
        /// Stores a loaded API snapshot as the catalog lists; each list leaves out the API's own
        /// excludes for it. A snapshot that did not load changes nothing.
        /// </summary>
        private void ApplyApiListSnapshot(ProApiListSnapshot snap)
        {
            if (snap == null || !snap.Loaded) return;
            static string Join(IEnumerable<string> names, IEnumerable<string> except)
            {
                var skip = ProcessSkipLists.NewNameSet();
                ProcessSkipLists.AddNames(skip, except ?? Array.Empty<string>());
                return string.Join(";", (names ?? Array.Empty<string>()).Where(n => !ProcessSkipLists.IsSkipped(skip, n)));
            }
            ProDataVault.SetList(ProDataVault.ListKeys.ApiCatalogSuspendLast, Join(DropProtectedFromPauseKill(snap.ProcessToSuspend), snap.ProcessToSuspendExcludes));
            ProDataVault.SetList(ProDataVault.ListKeys.ApiCatalogKillLast, Join(DropProtectedFromPauseKill(snap.ProcessToKill), snap.ProcessToKillExcludes));
            ProDataVault.SetList(ProDataVault.ListKeys.ApiCatalogKillReenableLast, Join(DropProtectedFromPauseKill(snap.ProcessToKillReenable), snap.ProcessToKillExcludes));
            ProDataVault.SetList(ProDataVault.ListKeys.ApiCatalogExcludeLast, Join(snap.ExcludesPro, null));
            ProDataVault.SetList(ProDataVault.ListKeys.ApiCatalogRamLast, Join(snap.RamCleanExcludes, null));
            ProDataVault.SetList(ProDataVault.ListKeys.ApiCatalogRamLastLevels, snap.RamCleanLevelsRaw ?? string.Empty);
            _apiListsLoaded = true;
        }

        /// <summary>True when the name is on the API exclude catalog and not on its skip list.</summary>
        private bool IsExcludedProcess(string processName)
        {
            var set = ProcessSkipLists.NewNameSet();
            ProcessSkipLists.AddNames(set, ProProcessListUi.ParseNames(ReadProList(ProDataVault.ListKeys.ApiCatalogExcludeLast)));
            var skip = ProcessSkipLists.NewNameSet();
            ProcessSkipLists.AddNames(skip, ProProcessListUi.ParseNames(ReadProList(ProDataVault.ListKeys.ApiCatalogExcludeSkip)));
            return ProcessSkipLists.IsSkipped(set, processName) && !ProcessSkipLists.IsSkipped(skip, processName);
        }

        /// <summary>True when the user's fullscreen excludes list holds the name.</summary>
        private bool CheckIFProcesIsInexclude(string processName) => OnList(ProDataVault.ListKeys.ExcludesFullscreenProcessList, processName);

        private bool IsProcessInKernelTimerSkipList(string processName) => OnList(ProDataVault.ListKeys.KernelTimerSkipList, processName);

        /// <summary>
        /// True when the user's "PRO without fullscreen" list holds the name. checkForegroundOnly
        /// asks in addition that the process owns the foreground window.
        /// </summary>
        private bool CheckIfProcessISonUserList_not_fullscreen_pro(string processName, bool checkForegroundOnly)
        {
            if (!OnList(ProDataVault.ListKeys.ProNotFullscreenProcessList, processName)) return false;
            if (!checkForegroundOnly) return true;
            var (hwnd, pid) = GetForegroundInfo();
            if (hwnd == IntPtr.Zero || pid <= 0) return false;
            using var p = GetProcessById(pid);
            return p != null && string.Equals(NormalizeProcessName(p.ProcessName), NormalizeProcessName(processName), StringComparison.OrdinalIgnoreCase);
        }

        private void AddFullScreenDetectedProcessToList(string processName) =>
            AppendCatalogSkipSafe(ProDataVault.ListKeys.LastDetectedFullscreenProcessList, processName);

        private void AddProcessToListNoFullscreenJustActive(string processName) =>
            AppendCatalogSkipSafe(ProDataVault.ListKeys.LastDetectedNotFullscreenToWorkOnPro, processName);

        private static void AppendCatalogSkipSafe(string key, string processName)
        {
            try { AppendCatalogSkip(key, processName); } catch { }
        }

        private static bool OnList(string key, string processName)
        {
            var set = ProcessSkipLists.NewNameSet();
            ProcessSkipLists.AddNames(set, ProProcessListUi.ParseNames(ReadProList(key)));
            return set.Count > 0 && ProcessSkipLists.IsSkipped(set, processName);
        }

        /// <summary>The RAM clean skips the protected set, the given user names and the RAM catalog.</summary>
        private HashSet<string> BuildRamCleanSkipList(string[] userProcesses)
        {
            var skip = ProcessSkipLists.CloneCoreSkip();
            ProcessSkipLists.AddNames(skip, userProcesses ?? Array.Empty<string>());
            ProcessSkipLists.AddNames(skip, ProProcessListUi.ParseNames(ReadProList(ProDataVault.ListKeys.RamCleanSkipList)));
            ProcessSkipLists.AddNames(skip, ProProcessListUi.ParseNames(GetApiCatalogRamLast()));
            return skip;
        }

        // ── processes ──
        private static bool IsProcessRunning(string processName)
        {
            string n = NormalizeProcessName(processName);
            if (n.Length == 0) return false;
            try
            {
                var found = Process.GetProcessesByName(n);
                foreach (var p in found) p.Dispose();
                return found.Length > 0;
            }
            catch { return false; }
        }

        /// <summary>The process with this pid ("1234" or 1234) or, for a name, its first instance; null when none.</summary>
        private static Process GetProcessById(string pidOrName)
        {
            if (string.IsNullOrWhiteSpace(pidOrName)) return null;
            if (int.TryParse(pidOrName, out int pid)) return GetProcessById(pid);
            try { return Process.GetProcessesByName(NormalizeProcessName(pidOrName)).FirstOrDefault(); }
            catch { return null; }
        }

        private static Process GetProcessById(int pid)
        {
            if (pid <= 0) return null;
            try { return Process.GetProcessById(pid); }
            catch { return null; }
        }

        private static string GetProcessPathSafe(Process p)
        {
            try { return p?.MainModule?.FileName ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static string GetPathOfPid(int pid)
        {
            using var p = GetProcessById(pid);
            return GetProcessPathSafe(p);
        }

        /// <summary>explorer.exe from the Windows folder (the shell, not a file window of another app).</summary>
        private static bool IsWindowsShellImage(Process p)
        {
            if (p == null) return false;
            try
            {
                if (!string.Equals(p.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase)) return false;
                string path = GetProcessPathSafe(p);
                return path.Length == 0 || path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static void SetProcessPriority(int pid, ProcessPriorityClass priority)
        {
            using var p = GetProcessById(pid);
            try { if (p != null) p.PriorityClass = priority; } catch { }
        }

        [DllImport("psapi.dll")]
        private static extern bool EmptyWorkingSet(IntPtr process);

        private static void ReduceWorkingSet(Process process)
        {
            if (!OperatingSystem.IsWindows()) return;
            try { EmptyWorkingSet(process.Handle); } catch { }
        }

        /// <summary>Working set and private bytes in MB.</summary>
        private static (double WorkingSet, double PrivateBytes) GetMemoryUsages(Process process)
        {
            try
            {
                process.Refresh();
                return (process.WorkingSet64 / 1048576.0, process.PrivateMemorySize64 / 1048576.0);
            }
            catch { return (0, 0); }
        }

        private static readonly Dictionary<int, (TimeSpan Cpu, DateTime At)> _cpuSamples = new();

        /// <summary>CPU use in % of the whole machine since the last sample of this pid (0 on the first).</summary>
        private static double GetCPUUsagesOfProcess(Process process)
        {
            try
            {
                var now = DateTime.UtcNow;
                var cpu = process.TotalProcessorTime;
                lock (_cpuSamples)
                {
                    bool had = _cpuSamples.TryGetValue(process.Id, out var last);
                    _cpuSamples[process.Id] = (cpu, now);
                    if (!had) return 0;
                    double wall = (now - last.At).TotalMilliseconds;
                    if (wall <= 0) return 0;
                    return (cpu - last.Cpu).TotalMilliseconds / wall / Environment.ProcessorCount * 100.0;
                }
            }
            catch { return 0; }
        }

        private static void ResetCpuUsageCache()
        {
            lock (_cpuSamples) _cpuSamples.Clear();
        }

        /// <summary>Kernel (privileged) time in seconds.</summary>
        private static double GetKernelTimeUsage(Process process)
        {
            try { return process.PrivilegedProcessorTime.TotalSeconds; }
            catch { return 0; }
        }
    }
}
