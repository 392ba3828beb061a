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

        /// <summary>The game's cores in the core layout the PRO page stores; null = every core (no core layout is stored).</summary>
        private List<int> GetHardOsOrder() => StoredCores(game: true);

        /// <summary>The cores background processes are held on; none while no core layout is stored.</summary>
        private IReadOnlyList<int> GetBackgroundHardCores() => (IReadOnlyList<int>)StoredCores(game: false) ?? Array.Empty<int>();

        /// <summary>One list of the stored core layout (UserDataVault's cpu cores); null when none is stored or it holds every core.</summary>
        private static List<int> StoredCores(bool game)
        {
            try
            {
                string json = UserDataVault.ReadCpuCoresJson();
                if (string.IsNullOrWhiteSpace(json)) return null;
                var layout = System.Text.Json.JsonSerializer.Deserialize<Elements.CpuCoreSettings>(json);
                var cores = game ? layout?.GameCores : layout?.BackgroundCores;
                return cores == null || Enumerable.Range(0, Environment.ProcessorCount).All(cores.Contains) ? null : cores;
            }
            catch { return null; }
        }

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

        /// <summary>A list a session pass reads: the running session's custom profile's (ProSessionRuntime.Active), else the stored one.</summary>
        private static string SessionProList(string key, Func<ProSettingsSnapshot, List<string>> pick) =>
            ProSessionRuntime.Active is { } active ? string.Join(";", pick(active)) : ReadProList(key);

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

        private bool IsProcessInKernelTimerSkipList(string processName) => OnList(ProDataVault.ListKeys.KernelTimerSkipList, processName, s => s.KernelTimerSkipProcesses);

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

        private static bool OnList(string key, string processName, Func<ProSettingsSnapshot, List<string>> session = null)
        {
            var set = ProcessSkipLists.NewNameSet();
            ProcessSkipLists.AddNames(set, ProProcessListUi.ParseNames(session == null ? ReadProList(key) : SessionProList(key, session)));
            return set.Count > 0 && ProcessSkipLists.IsSkipped(set, processName);
        }

        /// <summary>The RAM clean skips the protected set, the given user names, the RAM catalog less its skip list (locked names stay) and a custom profile's
        /// RAM clean skip list in its session (the page's stored RAM clean skip list RamCleaner adds itself, for every clean).</summary>
        private HashSet<string> BuildRamCleanSkipList(string[] userProcesses)
        {
            var skip = ProcessSkipLists.CloneCoreSkip();
            ProcessSkipLists.AddNames(skip, userProcesses ?? Array.Empty<string>());
            var catalogSkip = ProcessSkipLists.NewNameSet();
            ProcessSkipLists.AddNames(catalogSkip, ProProcessListUi.ParseNames(SessionProList(ProDataVault.ListKeys.ApiCatalogRamSkip, s => s.CatalogRamSkipProcesses)));
            ProcessSkipLists.AddNames(skip, ProProcessListUi.ParseNames(GetApiCatalogRamLast()).Where(n => !ProcessSkipLists.IsSkipped(catalogSkip, n) || IsRamCleanSkipLocked(n)));
            ProcessSkipLists.AddNames(skip, ProSessionRuntime.Active?.RamCleanSkipProcesses);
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
        // ── session switches ──

        /// <summary>The fullscreen loop's switch: true enters a PRO session for FullScreenApp, false leaves it.</summary>
        private Task AgresiveProcessCleanerFC(bool enter) =>
            EnqueueProSessionTransition(wantEnter: enter, snapshotApp: enter ? FullScreenApp : string.Empty, testEpoch: -1, forceExit: false);

        /// <summary>A live list switch: while a session runs, its suspend and background passes run again on the current lists.</summary>
        private async Task AgresiveProcessCleanerFC()
        {
            if (!_proSessionActive) return;
            var optimizepc = new OptimizePC();
            await SuspendProcessesAsync(optimizepc).ConfigureAwait(false);
            await ReduceRAMUsageOfBackgroundProcesses().ConfigureAwait(false);
        }

        /// <summary>The cleaner loop's tick: a running session picks up new list entries.</summary>
        private void AgresiveProcessCleaner(CancellationToken token)
        {
            if (token.IsCancellationRequested || !_proSessionActive) return;
            _ = AgresiveProcessCleanerFC();
        }

        private Task ReduceRAMUsageOfBackgroundProcesses() =>
            ReduceRAMUsageOfBackgroundProcesses(SnapshotUserSuspendList());

        /// <summary>With the optimizer off nothing of a session may stay: the flags drop and the session state is undone.</summary>
        private void TurnOffOptimizer()
        {
            TriggerOptimizationOFF = true;
            Interlocked.Increment(ref _optimizerLoopGeneration);
            _testForceSession = false;
            StopHardCpuGovernor();
            RestoreProcessSettingsAndAffinity();
            FullScreenApp = string.Empty;
            LastKnownFullScrenApp = null;
            NoFullscreenDetectIterations = 0;
        }

        /// <summary>Background processes leave their CPU sets and the hard pins are forgotten.</summary>
        private void StopHardCpuGovernor()
        {
            try { if (ProCpuSets.Supported) ProCpuSets.ClearAll(); } catch { }
            lock (_hardAffinityPids) _hardAffinityPids.Clear();
            _hardAffinityGamePid = -1;
        }

        /// <summary>Session affinities back to what they were, suspended processes resumed, demoted ones back to normal priority.</summary>
        private void RestoreProcessSettingsAndAffinity()
        {
            try { RestoreOriginalAffinitiesAsync().GetAwaiter().GetResult(); } catch { }
            try { ResumeSuspendedProcessesAsync(new OptimizePC()).GetAwaiter().GetResult(); } catch { }
            ResetCpuUsageCache();
        }

        /// <summary>Explorer is held on the last core while the game runs.</summary>
        private static void ApplyExplorerCpuMask(int pid)
        {
            int cores = Math.Min(Environment.ProcessorCount, 63);
            if (cores < 2) return;
            TrySetProcessAffinity(pid, new IntPtr(1L << (cores - 1)));
        }

        /// <summary>Every core allowed again.</summary>
        internal static void RestoreProcessAffinity(int pid)
        {
            int cores = Environment.ProcessorCount;
            TrySetProcessAffinity(pid, new IntPtr(cores >= 64 ? -1L : (1L << cores) - 1L));
        }

        // ── foreground ──

        /// <summary>A window covering its whole monitor without a caption counts as fullscreen.</summary>
        private static bool IsProcessInFullScreenMode(Process process)
        {
            try
            {
                var hwnd = process.MainWindowHandle;
                return hwnd != IntPtr.Zero && WindowCoversMonitorWithoutCaption(hwnd);
            }
            catch { return false; }
        }

        /// <summary>The pid of the foreground window when it is a real app window (not the shell); 0 otherwise.</summary>
        private int ForegroundGamePid()
        {
            var (hwnd, pid) = GetForegroundInfo();
            if (hwnd == IntPtr.Zero || pid <= 4 || !IsRealVisibleAppWindow(hwnd)) return 0;
            using var p = GetProcessById(pid);
            return p == null || IsWindowsShellImage(p) ? 0 : pid;
        }

        /// <summary>True when the window belongs to the process the session tracks (FullScreenApp holds its pid).</summary>
        private bool ForegroundIsTrackedGame(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero || !int.TryParse(FullScreenApp, out int tracked) || tracked <= 0) return false;
            GetWindowThreadProcessId(hwnd, out int pid);
            return pid == tracked;
        }

        /// <summary>Manual hold without a game in front: the session is forced for the foreground app, if any.</summary>
        internal bool TestForceAggressiveSession(bool on)
        {
            if (!on)
            {
                _testForceSession = false;
                return EnqueueProSessionTransition(false, string.Empty, -1, forceExit: true) != null;
            }
            var (_, pid) = GetForegroundInfo();
            return pid > 4 && HoldOnProcess(pid);
        }

        // ── session report and the live switches' actions ──

        /// <summary>After entering: the RAM now available against the sample taken before, the paused and closed counts, and the session flags.</summary>
        private void CaptureTestMetricsAfterEnter()
        {
            var m = _testMetrics;
            if (m == null) return;
            m.SessionActive = _proSessionActive;
            m.ExplorerKilled = _explorerKilledThisSession;
            lock (SuspendedProcessesThisSession) m.SuspendedCount = SuspendedProcessesThisSession.Count;
            // The session stats' Close tile: the names the session's kill passes closed.
            lock (_killRelaunchSync) m.KilledCount = _killedThisSession.Count;
            if (_ramSampleBeforeEnter > 0 && OsMemoryInfo.TryRead(out _, out double availGb, out _))
            {
                m.HasRamSample = true;
                m.RamAvailBeforeBytes = _ramSampleBeforeEnter;
                m.RamAvailAfterBytes = (long)(availGb * 1024 * 1024 * 1024);
            }
        }

        internal ProSessionTestMetrics GetTestSessionMetrics() => _testMetrics;

        /// <summary>Leaving fullscreen ends the session's Focus Assist (Do Not Disturb) again.</summary>
        private static void ApplyFocusAssistOnFullscreenExit()
        {
            try { ProSessionEnhancements.RestoreSessionExit_FocusOnly(); } catch { }
        }

        private static int _startupFogBusted;

        /// <summary>Once per run: CPU sets a crashed earlier session left on processes are taken off.</summary>
        private static void ApplyStartupFogBusterFromSavedState()
        {
            if (Interlocked.Exchange(ref _startupFogBusted, 1) == 1) return;
            try { ProCpuSets.Recover(); } catch { }
        }

        /// <summary>"HiddenApp": the app's window leaves the screen (the tray icon stays).</summary>
        private static void InvisibleApp()
        {
            try
            {
                lanneren.Core.Compat.UiDispatcher.Enqueue(() =>
                {
                    try { (Application.Current as App)?.MainWindow?.AppWindow?.Hide(); } catch { }
                });
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>"KillExplorer": the shell is ended for the session; EnsureExplorerAliveAsync brings it back.</summary>
        private async Task KillExplorerInstance_OLD(bool onlyDuringSession)
        {
            if (onlyDuringSession && !_proSessionActive) return;
            await Task.Run(() =>
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName("explorer"))
                    {
                        using (p)
                        {
                            if (!IsWindowsShellImage(p)) continue;
                            try { p.Kill(); _explorerKilledThisSession = true; } catch { }
                        }
                    }
                }
                catch { }
            }).ConfigureAwait(false);
        }

        /// <summary>Makes sure the temp folders the fixer cleans exist, so it never fails on a missing one.</summary>
        private static void PreCheckForTempFolders()
        {
            foreach (var dir in new[] { Path.GetTempPath(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp") })
            {
                try { if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir); } catch { }
            }
        }

        /// <summary>"cached_files_fixer": OptimizePC's temp clean.</summary>
        private static void PowerfulTempFixerOLD()
        {
            try { new OptimizePC().TempClean(); } catch { }
        }

        // ── suspend / kill ──

        private static void SuspendProcess(string processName, OptimizePC optimizepc)
        {
            try { ProcessSuspender.SuspendAsync(processName).GetAwaiter().GetResult(); } catch { }
        }

        private static void ResumeProcessByName(string processName, OptimizePC optimizepc)
        {
            try { ProcessSuspender.ResumeProcess(processName); } catch { }
        }

        /// <summary>Ends every instance of the name (protected and anti-cheat names never).</summary>
        private static void KillProcessOLD(string processName, OptimizePC optimizepc)
        {
            string n = NormalizeProcessName(processName);
            if (n.Length == 0 || ProcessSkipLists.IsProtectedProcess(n) || ProcessSkipLists.IsNeverSuspend(n)) return;
            try
            {
                foreach (var p in Process.GetProcessesByName(n))
                {
                    using (p)
                    {
                        try { p.Kill(); } catch { }
                    }
                }
            }
            catch { }
        }

        // ── session network and the minimize mask ──
        private const string NetProfileKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        private int? _netThrottleBefore;
        private bool _netSessionApplied;

        /// <summary>Session entry: multimedia network throttling off (NetworkThrottlingIndex 0xFFFFFFFF); the value before is kept for the restore.</summary>
        private void ApplyNetworkSessionOptimizations(ProSessionEnterSnapshot snapshot)
        {
            if (snapshot == null || !OperatingSystem.IsWindows() || _netSessionApplied) return;
            _netThrottleBefore = lanneren.Scripts.SystemOpt.SysOptReg.Dword(Microsoft.Win32.Registry.LocalMachine, NetProfileKey, "NetworkThrottlingIndex");
            lanneren.Scripts.SystemOpt.SysOptReg.WriteDword(Microsoft.Win32.Registry.LocalMachine, NetProfileKey, "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF));
            _netSessionApplied = true;
        }

        /// <summary>Session exit: NetworkThrottlingIndex back to the value before entry (removed when there was none).</summary>
        private void ApplyNetworkSessionRestore()
        {
            if (!_netSessionApplied) return;
            _netSessionApplied = false;
            if (_netThrottleBefore is int before)
                lanneren.Scripts.SystemOpt.SysOptReg.WriteDword(Microsoft.Win32.Registry.LocalMachine, NetProfileKey, "NetworkThrottlingIndex", before);
            else
                lanneren.Scripts.SystemOpt.SysOptReg.DeleteValue(Microsoft.Win32.Registry.LocalMachine, NetProfileKey, "NetworkThrottlingIndex");
        }

        /// <summary>Shows the minimize mask window (on the UI thread, see ShowMinimizeMaskLive).</summary>
        private void ShowMinimizeMask() => new Windows.MinimizeMask().Activate();
    }

    /// <summary>The app's own memory: working set emptied and the managed heap compacted.</summary>
    internal static class Unloadmemory
    {
        public static void EmptyWorkingSet() => ProcessSuspender.TrimCurrentProcess();

        public static void Compacting()
        {
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        }
    }

    /// <summary>Processes whose rows keep their priority in the PRO process report.</summary>
    internal static class ImportantProcesses
    {
        public static HashSet<string> Names()
        {
            var set = ProcessSkipLists.CloneCoreSkip();
            ProcessSkipLists.AddNames(set, ProcessSkipLists.AntyCheat);
            ProcessSkipLists.AddNames(set, ProcessSkipLists.Input);
            ProcessSkipLists.AddNames(set, ProcessSkipLists.VoiceChat);
            return set;
        }
    }
}

