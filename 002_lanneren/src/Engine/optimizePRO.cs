/*
 * Runs a background loop that watches the foreground window and starts or ends a PRO session
 * through AgresiveProcessCleanerFC, along with helpers that read API-provided catalog lists minus
 * their skip lists. StartOptimizerTask sets the detection flags and idle delay, then launches a
 * long-running task. That task repeatedly calls ExecuteFullscreenCheck and sleeps for
 * CurrentLoopDelayMs until isTaskRunning goes false. StopOptimizerTask ends any session, clears
 * the kill/relaunch records under _killRelaunchSync, waits for the loop, and restores process
 * settings and affinity under _restoreLock. Session state such as optimizeSTATUS, FullScreenApp
 * and the exit ticks is shared between the loop thread and these calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Windows.Services;
using Windows.Storage;
using Windows.Media.Audio;
using lanneren.Services;

namespace lanneren.Engine
{
    public partial class optimizePRO
    {
        string mainfolderofapp;
        /// <summary>
        /// Compared with FullScreenApp: when both are equal during a session, a fullscreen match
        /// changes nothing; both are cleared when the loop or a stop ends.
        /// </summary>
        public string LastKnownFullScrenApp;
        public string FullScreenApp;
        public bool FullScreenAppONOFF;
        public bool FullScreenAppONOFFexplorer_exe;
        public bool FullScreenAppONOFFexplorer_mask;
        public bool FullScreenAppONOFFafinity_pro_onoff;
        public bool FullScreenAppONOFFram_reduce_bg;
        /// <summary>
        /// Chooses delayInterval instead of defaultInterval as the scan delay while a session is
        /// active or in its grace period.
        /// </summary>
        public bool FullScreenAppONOFFdelay10sec;
        public bool FullScreenAppONOFFsuspend_list_onoff;
        public bool FullScreenAppONOFFkill_list_onoff;
        public bool FullScreenAppONOFFkill_relaunch_ask;
        public bool FullScreenAppONOFFapi_suspend;
        public bool FullScreenAppONOFFapi_kill;
        public bool FullScreenAppONOFFapi_exclude;
        public bool FullScreenAppONOFFCustomDetectListPro;
        public bool FullScreenAppONOFFexcludes_list_onoff;
        public bool FullSCreenAppONOFFkerneltimer;
        public bool TimerOn;

        /// <summary>
        /// These start as empty arrays rather than null, so callers can enumerate them before any
        /// list is loaded.
        /// </summary>
        public string[] excludespro = { };
        public string[] processtokill = { };
        public string[] processtokillreenable = { };
        public string[] processtosuspend = { };

        /// <summary>
        /// Case-insensitive, so "Game.exe" and "game.exe" count as one entry.
        /// </summary>
        private readonly HashSet<string> _suspendedThisSession =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _userKilledThisSession =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _killedThisSession =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cleared together with _killedThisSession and _deferredRelaunch under _killRelaunchSync,
        /// both when the loop ends and in StopOptimizerTask.
        /// </summary>
        private readonly Dictionary<string, string> _catalogRelaunchCommand =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KillRelaunchPending> _deferredRelaunch =
            new List<KillRelaunchPending>();
        private readonly object _killRelaunchSync = new object();
        private bool _proSessionActive;
        private bool _explorerKilledThisSession;
        /// <summary>
        /// Cancelled, disposed and set to null on stop, so no explorer restore stays pending after
        /// PRO is turned off.
        /// </summary>
        private CancellationTokenSource _explorerRestoreCts;
        private int _explorerRestoreGeneration;
        private ProSessionTestMetrics _testMetrics;
        private long _ramSampleBeforeEnter;
        private bool _apiListsLoaded;

        /// <summary>
        /// Active scan delay in milliseconds, used unless FullScreenAppONOFFdelay10sec selects
        /// delayInterval.
        /// </summary>
        private const int defaultInterval = 2000;
        private int delayInterval;
        /// <summary>
        /// Idle scan delay taken from settings.DelayIdleMs; CurrentLoopDelayMs replaces any value
        /// below 500 with 5000.
        /// </summary>
        private int idleInterval;
        /// <summary>After leaving PRO session, scan at PRO speed for this long.</summary>
        private const int IdleScanGraceMs = 30000;
        /// <summary>
        /// Loop condition of the optimizer task; setting it false makes the loop leave after its
        /// current sleep.
        /// </summary>
        private bool isTaskRunning = false;
        private Task _optimizerTask;

        /// <summary>
        /// 0 or 1, swapped with Interlocked.Exchange, so a second StopOptimizerTask that overlaps
        /// the first returns at once.
        /// </summary>
        private int _stopInProgress;

        static readonly object processLock = new object();

        private bool isCleaning = false;
        private bool optimizeSTATUS = false;
        /// <summary>
        /// Volatile because the loop thread reads it; while set, the loop keeps the active delay
        /// and never ends the session on a missed match.
        /// </summary>
        private volatile bool _testForceSession;
        private int _testSessionEpoch;
        private readonly object _proSessionQueueSync = new object();
        private Task _proSessionQueueTail;
        /// <summary>
        /// Environment.TickCount at the last session exit, read with Volatile.Read; 0 means none,
        /// and otherwise scanning stays fast for IdleScanGraceMs afterwards.
        /// </summary>
        private int _lastProSessionExitTick = 0;
        /// <summary>
        /// Tick of the first scan that missed the session's app; 0 means no miss is being timed,
        /// and every path that matches or ends the session resets it.
        /// </summary>
        private int _altTabExitGraceTick = 0;
        private const int ProEnterDebounceAfterExitMs = 1200;
        /// <summary>
        /// A running session survives missed matches for this many milliseconds, so a brief alt-tab
        /// does not end it.
        /// </summary>
        private const int ProAltTabExitGraceMs = 1500;
        private const int AffinityBatchSize = 24;
        private const int AffinityYieldMs = 1;
        private const uint ProcessSetInformation = 0x0200;
        private nint lastActiveWindowHandle = 0;

        /// <summary>
        /// Win32 imports used to find the foreground window, its process, and that window's state
        /// and size.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern int GetWindowLongW(IntPtr hwnd, int index);
        [DllImport("user32.dll", SetLastError = true)]
        static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageNameW(IntPtr h, int flags, System.Text.StringBuilder buf, ref int size);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("user32.dll")]
        static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo lpmi);

        /// <summary>
        /// Win32 values for nearest-monitor lookup (MONITOR_DEFAULTTONEAREST) and for reading the
        /// window style (GWL_STYLE, WS_CAPTION).
        /// </summary>
        const int MonitorDefaultToNearest = 2;
        const int FullscreenTolerancePx = 8;
        const int GwlStyle = -16;
        const int WsCaption = 0x00C00000;

        private bool isOptimizationActive;

        private readonly HashSet<int> _affinityBgHardPids = new HashSet<int>();
        private int _affinityGameHardPid;
        private bool _affinityTouchedThisSession;

        private static readonly string[] DefaultKernelTimerSkipProcesses;
        private static readonly string[] DefaultRamCleanSkipProcesses;
        private static readonly string[] ClassicMenuClsids;
        private DateTime _sessionSinceUtc;

        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hWnd, out NativeRect lpRect);
        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentThread();
        [DllImport("kernel32.dll")]
        static extern bool SetProcessAffinityMask(IntPtr hProcess, IntPtr dwProcessAffinityMask);
        [DllImport("kernel32.dll")]
        static extern bool GetProcessAffinityMask(IntPtr hProcess, out IntPtr dwProcessAffinityMask, out IntPtr dwSystemAffinityMask);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        const int SW_RESTORE = 9;

        /// <summary>
        /// Fire-and-forget: the continuation runs only on fault and logs the first inner exception,
        /// falling back to the aggregate itself, so the failure is observed rather than lost.
        /// </summary>
        private void LoadApiData()
        {
            _ = LoadProApiListsAsync().ContinueWith(
                t =>
                {
                    var agg = t.Exception;
                    var inner = agg?.InnerException;
                    AppLog.WarnException(inner ?? t.Exception, "load PRO API lists (background)");
                },
                TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// Hands ApplyApiListSnapshot to ProApiLists as the callback that applies the loaded lists.
        /// </summary>
        internal Task LoadProApiListsAsync() =>
            ProApiLists.LoadAndApplyAsync(ApplyApiListSnapshot);

        /// <summary>PRO Pause must never list anti-cheat or protected processes (see ProcessSkipLists.IsNeverSuspend).</summary>
        private static string[] DropProtectedFromPauseKill(IEnumerable<string> names) =>
            (names ?? Array.Empty<string>()).Where(n => !ProcessSkipLists.IsNeverSuspend(n)).ToArray();

        /// <summary>
        /// Empty or null input gives an empty array, and an empty skip list returns the same array
        /// unchanged; otherwise a filtered copy is returned, e.g. {a, b, c} with skip {b} gives {a,
        /// c}.
        /// </summary>
        private static string[] ExceptCatalogSkip(string[] names, string skipKey)
        {
            if (names == null || names.Length == 0)
                return Array.Empty<string>();
            var skip = ProcessSkipLists.NewNameSet();
            ProcessSkipLists.AddNames(skip, ProProcessListUi.ParseNames(ReadProList(skipKey)));
            if (skip.Count == 0)
                return names;
            return names.Where(n => !ProcessSkipLists.IsSkipped(skip, n)).ToArray();
        }

        /// <summary>
        /// Each Has… check parses the last stored catalog text and is true when it holds at least
        /// one name.
        /// </summary>
        public bool HasApiCatalogSuspend() =>
            ProProcessListUi.ParseNames(GetApiCatalogSuspendLast()).Count > 0;

        public bool HasApiCatalogKill() =>
            ProProcessListUi.ParseNames(GetApiCatalogKillLast()).Count > 0;

        public bool HasApiCatalogRam() =>
            ProProcessListUi.ParseNames(GetApiCatalogRamLast()).Count > 0;

        /// <summary>
        /// Locked in two steps: the built-in freeze classification first, then the level stored for
        /// the normalized name in the RAM catalog. Only AntiCheat or ProtectedSystem locks; a name
        /// with no level gives false.
        /// </summary>
        public bool IsRamCleanSkipLocked(string processName)
        {
            ProcessSkipKind k = ProcessSkipLists.ClassifyFreezeSkip(processName);
            if (k == ProcessSkipKind.AntiCheat || k == ProcessSkipKind.ProtectedSystem)
                return true;

            Dictionary<string, ProcessSkipKind> lvls = ProApiLists.ParseLevels(GetApiCatalogRamLastLevels());
            string n = ProcessSkipLists.NormalizeName(processName);
            if (n.Length > 0 && lvls.TryGetValue(n, out ProcessSkipKind lv))
                return lv == ProcessSkipKind.AntiCheat || lv == ProcessSkipKind.ProtectedSystem;

            return false;
        }

        /// <summary>Append one name to a write-skip key.</summary>
        private static void AppendCatalogSkip(string key, string processName)
        {
            // Normalizing before the empty check means a name that normalizes to nothing is never
            // appended.
            processName = NormalizeProcessName(processName);
            if (string.IsNullOrEmpty(processName)) return;
            AppendProList(key, processName);
        }

        /// <summary>True if <paramref name="processName"/> appears on the API catalog suspend or kill
        /// list AND is not in the corresponding skip list.</summary>
        public bool IsOnActiveApiCatalog(string processName, bool kill)
        {
            // Uses the stored skip lists, not a session profile's; IsSkipped serves as the
            // membership test against the active set, and an empty catalog always gives false.
            HashSet<string> cat = ActiveCatalogNameSet(kill);
            return cat.Count > 0 && ProcessSkipLists.IsSkipped(cat, processName);
        }

        /// <summary>The active catalog less its skip list: the stored skip list, or with <paramref name="session"/> (session passes) the running custom profile's.</summary>
        private HashSet<string> ActiveCatalogNameSet(bool kill, bool session = false)
        {
            // Example: kill catalog {a.exe, b.exe} with skip {b.exe} returns {a.exe}; when session
            // is true, the skip names come from the running profile through SessionProList
            // instead.
            var active = ProcessSkipLists.NewNameSet();
            ProcessSkipLists.AddNames(active, ProProcessListUi.ParseNames(kill ? GetApiCatalogKillLast() : GetApiCatalogSuspendLast()));

            var skip = ProcessSkipLists.NewNameSet();
            ProcessSkipLists.AddNames(skip, ProProcessListUi.ParseNames(!session ? (kill ? GetApiCatalogKillSkip() : GetApiCatalogSuspendSkip()) : kill
                ? SessionProList(Management.ProDataVault.ListKeys.ApiCatalogKillSkip, s => s.CatalogKillSkipProcesses)
                : SessionProList(Management.ProDataVault.ListKeys.ApiCatalogSuspendSkip, s => s.CatalogSuspendSkipProcesses)));
            // Removal runs only when a skip list exists, so an empty skip list leaves the full
            // catalog.
            if (skip.Count > 0)
                active.RemoveWhere(n => ProcessSkipLists.IsSkipped(skip, n));
            return active;
        }

        private static bool CanFetchProProcessListsFromApi() => ProApiLists.CanFetch();

        internal static string[] ParseProProcessList(string response) =>
            ProApiLists.Parse(response);

        private static Task<string[]> FetchProProcessListAsync(string url, string action, string login, string password, string hash) =>
            ProApiLists.FetchAsync(url, action, login, password, hash);

        private static Task<string[]> GetApiDataAsync(string url, string action, string login, string password, string hash) =>
            ProApiLists.FetchAsync(url, action, login, password, hash);

        /// <summary>
        /// Blocks the calling thread until the fetch finishes; GetResult rethrows the fetch's own
        /// exception rather than an AggregateException.
        /// </summary>
        private string[] GetApiData(string url, string action, string login, string password, string hash) =>
            ProApiLists.FetchAsync(url, action, login, password, hash)
                 .ConfigureAwait(false)
                 .GetAwaiter()
                 .GetResult();

        /// <summary>
        /// During a session or a forced test it returns the active delay (2000 ms or
        /// delayInterval). Otherwise it returns the active delay for 30 s after the last exit, then
        /// the idle delay. Example: exit 10 000 ms ago gives 2000; exit 40 000 ms ago with
        /// idleInterval 300 gives 5000.
        /// </summary>
        private int CurrentLoopDelayMs()
        {
            int activeMs = FullScreenAppONOFFdelay10sec ? delayInterval : defaultInterval;
            if (optimizeSTATUS || _testForceSession)
                return activeMs;
            int exitTick = Volatile.Read(ref _lastProSessionExitTick);
            if (exitTick != 0)
            {
                // Int subtraction of ticks stays right across TickCount wraparound; a negative
                // result counts as outside the grace period.
                int elapsed = Environment.TickCount - exitTick;
                if (elapsed >= 0 && elapsed < IdleScanGraceMs)
                    return activeMs;
            }
            return idleInterval < 500 ? 5000 : idleInterval;
        }
        /// <summary>
        /// Returns Task.CompletedTask at once; the loop itself runs on a separate long-running task
        /// stored in _optimizerTask.
        /// </summary>
        private Task StartOptimizerTask()
        {
            ApplyStartupFogBusterFromSavedState();
            // The loop finds sessions from its start: in the fullscreen mode (which a manual hold also sets)
            // and with the PRO page's detection switches, not only after a first session set them.
            FullScreenAppONOFF = true;
            var settings = Management.ProSessionRuntime.CurrentOrApp();
            SetDetectionFlags(settings);
            // The idle scan waits the delay the PRO page saved, not the one the engine was built with.
            idleInterval = settings.DelayIdleMs;
            // Set before the task starts, so a stop that comes before its body runs is not undone by it.
            isTaskRunning = true;
            _optimizerTask = Task.Factory.StartNew(() =>
                {
                    Trace.WriteLine("lanneren lifecycle started");
                    ApplyStartupFogBusterFromSavedState();
                    // Returns immediately because the list load runs in the background, so the
                    // first scan is not held up by the network.
                    LoadApiData();
                    while (isTaskRunning)
                    {
                        isCleaning = false;
                        // While the Windows session is quiet, the loop only sleeps, so no session
                        // starts or ends.
                        if (lanneren.Services.WindowsSessionGate.IsQuiet)
                        {
                            Thread.Sleep(CurrentLoopDelayMs());
                            continue;
                        }
                        ExecuteFullscreenCheck(CancellationToken.None);
                        Thread.Sleep(CurrentLoopDelayMs());
                    }
                    // After the loop ends, session state and relaunch records are reset so a later
                    // start begins clean.
                    optimizeSTATUS = false;
                    LastKnownFullScrenApp = null;
                    FullScreenApp = null;
                    _proSessionActive = false;
                    lock (_killRelaunchSync)
                    {
                        _killedThisSession.Clear();
                        _catalogRelaunchCommand.Clear();
                        _deferredRelaunch.Clear();
                    }
                    Trace.WriteLine("lanneren lifecycle stopped");
                }, TaskCreationOptions.LongRunning);
            return Task.CompletedTask;
        }
        public async Task StopOptimizerTask()
        {
            if (Interlocked.Exchange(ref _stopInProgress, 1) == 1)
                return;
            try
            {
                // PRO off ends a manual hold and leaves a running session through the session's own exit (history
                // entry ended, stats toast, kernel timer off), as the scan loop does when the switch goes off.
                SetManualHold(false);
                // The session exit is awaited before _restoreLock is taken and before the loop is
                // told to stop.
                await AgresiveProcessCleanerFC(false).ConfigureAwait(false);
                await _restoreLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    isTaskRunning = false;
                    optimizeSTATUS = false;
                    _proSessionActive = false;
                    _explorerKilledThisSession = false;
                    _explorerRestoreCts?.Cancel();
                    _explorerRestoreCts?.Dispose();
                    _explorerRestoreCts = null;
                    lock (_killRelaunchSync)
                    {
                        _killedThisSession.Clear();
                        _catalogRelaunchCommand.Clear();
                        _deferredRelaunch.Clear();
                    }

                    // Restoration of the CPU governor and affinity follows this wait for the loop
                    // task.
                    await WaitForOptimizerTaskAsync().ConfigureAwait(false);

                    _proSessionActive = false;
                    StopHardCpuGovernor();
                    RestoreProcessSettingsAndAffinity();
                    // Reset again after the wait and restore, so the final state is the same
                    // whichever of the loop's exit path or this method wrote last.
                    LastKnownFullScrenApp = null;
                    FullScreenApp = null;
                    isTaskRunning = false;
                    optimizeSTATUS = false;
                    _proSessionActive = false;
                    _explorerKilledThisSession = false;
                    _explorerRestoreCts?.Cancel();
                    _explorerRestoreCts?.Dispose();
                    _explorerRestoreCts = null;
                }
                finally
                {
                    _restoreLock.Release();
                }
            }
            finally
            {
                // Cleared in finally, so a later stop can still run even if this one threw.
                Volatile.Write(ref _stopInProgress, 0);
            }
            // Outside the stop guard; any failure to set the priority is ignored.
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal; } catch { }
        }
        private Task StartOptimizerTaskOLD() => StartOptimizerTask();

        public Task StopOptimizerTaskOLD() => StopOptimizerTask();

        /// <summary>
        /// Called once per loop pass. A match starts a session (true) unless the same app is
        /// already held, and missed matches end it (false) once the grace has run out or the app
        /// has gone. Test-forced sessions are never ended here.
        /// </summary>
        private void ExecuteFullscreenCheck(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (lanneren.Services.WindowsSessionGate.IsQuiet)
            {
                _altTabExitGraceTick = 0;
                return;
            }
            if (!CanRunProSessionFromApp())
            {
                // When the app may not run PRO sessions, a running session is ended.
                if (optimizeSTATUS)
                    AgresiveProcessCleanerFC(false);
                return;
            }
            // With auto-detect off, a forced test session is kept; any other running session ends
            // and FullScreenApp is cleared.
            if (OverlayManualProPrefs.NoAutoDetect)
            {
                if (_testForceSession)
                {
                    _altTabExitGraceTick = 0;
                    return;
                }
                if (optimizeSTATUS)
                {
                    _altTabExitGraceTick = 0;
                    FullScreenApp = "";
                    AgresiveProcessCleanerFC(false);
                }
                return;
            }
            if (FullScreenAppChecker(token))
            {
                _altTabExitGraceTick = 0;
                // The game is back, so the relaunch, stats and update toasts are withdrawn.
                Windows.KillRelaunchAskToast.WithdrawBecauseGameReturned();
                Windows.ProSessionStatsToast.WithdrawBecauseGameReturned();
                Windows.UpdateAvailableToast.WithdrawBecauseGameReturned();
                token.ThrowIfCancellationRequested();
                // The same app already in a session needs no new start.
                if (LastKnownFullScrenApp == FullScreenApp && optimizeSTATUS)
                {
                    return;
                }
                token.ThrowIfCancellationRequested();
                AgresiveProcessCleanerFC(true);
                token.ThrowIfCancellationRequested();
            }
            else
            {
                token.ThrowIfCancellationRequested();
                if (_testForceSession)
                {
                    _altTabExitGraceTick = 0;
                    return;
                }
                if (optimizeSTATUS)
                {
                    // An empty name or a process that no longer exists ends the session at once,
                    // without the alt-tab grace.
                    if (string.IsNullOrEmpty(FullScreenApp) || GetProcessById(FullScreenApp) == null)
                    {
                        _altTabExitGraceTick = 0;
                        FullScreenApp = "";
                        AgresiveProcessCleanerFC(false);
                        return;
                    }
                    // Example: the first miss at tick 10 000 stores it and gives elapsed 0, so the
                    // session stays; the next scan 2000 ms later gives 2000 ≥ 1500 and ends it.
                    int nowTick = Environment.TickCount;
                    if (_altTabExitGraceTick == 0)
                        _altTabExitGraceTick = nowTick;
                    int elapsed = nowTick - _altTabExitGraceTick;
                    if (elapsed < 0 || elapsed >= ProAltTabExitGraceMs)
                    {
                        _altTabExitGraceTick = 0;
                        FullScreenApp = "";
                        AgresiveProcessCleanerFC(false);
                    }
                }
                else
                {
                    _altTabExitGraceTick = 0;
                    // Outside a session, the end call runs only when the last known app differs
                    // from the current FullScreenApp.
                    if (LastKnownFullScrenApp != FullScreenApp)
                    {
                        token.ThrowIfCancellationRequested();
                        AgresiveProcessCleanerFC(false);
                        token.ThrowIfCancellationRequested();
                    }
                }
            }
        }

        /// <summary>
        /// Requires the foreground pid to be this process and its window to pass
        /// IsRealVisibleAppWindow; a null process, zero handle or pid of 0 or less gives false.
        /// </summary>
        private static bool ProcessHasRealForegroundWindow(Process process, (IntPtr Hwnd, int Pid) fg)
        {
            if (process == null || fg.Hwnd == IntPtr.Zero || fg.Pid <= 0)
                return false;
            if (fg.Pid != process.Id)
                return false;
            return IsRealVisibleAppWindow(fg.Hwnd);
        }

        /// <summary>
        /// The window must exist, be visible and not minimized, and measure at least 320×240; e.g.
        /// a 300×600 flyout is rejected. Any exception counts as not real.
        /// </summary>
        private static bool IsRealVisibleAppWindow(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return false;
            try
            {
                if (!IsWindow(hwnd) || !IsWindowVisible(hwnd) || IsIconic(hwnd))
                    return false;
                if (!GetWindowRect(hwnd, out NativeRect rect))
                    return false;
                // Reject tray flyouts, tooltips, zero-size shells.
                int w = rect.Right - rect.Left;
                int h = rect.Bottom - rect.Top;
                return w >= 320 && h >= 240;
            }
            catch
            {
                return false;
            }
        }

        private static (IntPtr Hwnd, int Pid) GetForegroundInfo()
        {
            IntPtr hwnd = GetForegroundWindow();
            // When an overlay is in front, the window beneath it is used instead, so the pid
            // belongs to the game.
            if (OverlayHudService.TryGameBehindOverlay(hwnd, out IntPtr beneath))
                hwnd = beneath;
            // The pid stays 0 when there is no foreground window.
            int pid = 0;
            if (hwnd != IntPtr.Zero)
                GetWindowThreadProcessId(hwnd, out pid);
            return (hwnd, pid);
        }

        /// <summary>
        /// Foreground match without requiring MainWindowHandle.
        /// </summary>
        private static bool IsProcessForegroundLoose(Process p, (IntPtr Hwnd, int Pid) fg)
        {
            // Unlike ProcessHasRealForegroundWindow, this checks neither visibility nor size; a
            // main-window match or a pid match is enough.
            if (fg.Hwnd == IntPtr.Zero)
                return false;
            if (p.MainWindowHandle != IntPtr.Zero && p.MainWindowHandle == fg.Hwnd)
                return true;
            return fg.Pid == p.Id;
        }

        /// <summary>
        /// Three passes in order: main window handle, then pid, then (if sameDirFallback) a
        /// windowless process from the same folder as the foreground process.
        /// </summary>
        private static bool IsProcessNameForegroundSmart(string processName, (IntPtr Hwnd, int Pid) fg,
            bool sameDirFallback = true)
        {
            if (fg.Hwnd == IntPtr.Zero) return false;
            Process[] listed = Process.GetProcessesByName(processName);
            if (listed.Length == 0) return false;

            foreach (var p in listed)
            {
                if (p.MainWindowHandle != IntPtr.Zero && p.MainWindowHandle == fg.Hwnd)
                    return true;
            }
            foreach (var p in listed)
            {
                if (p.Id == fg.Pid)
                    return true;
            }
            if (!sameDirFallback)
                return false;

            // IPC/child: Chrome renderer, GameOverlayUI, etc. share install dir.
            string fgDir = System.IO.Path.GetDirectoryName(GetPathOfPid(fg.Pid)) ?? "";
            if (string.IsNullOrEmpty(fgDir)) return false;
            foreach (var p in listed)
            {
                string dir = System.IO.Path.GetDirectoryName(GetProcessPathSafe(p)) ?? "";
                // The foreground process itself and processes with their own main window are
                // excluded; folders compare case-insensitively.
                if (p.Id != fg.Pid && p.MainWindowHandle == IntPtr.Zero &&
                    !string.IsNullOrEmpty(dir) &&
                    string.Equals(fgDir, dir, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
