using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using Microsoft.Win32;

namespace lanneren.Services;

/// <summary>The seek runner's run state and the small steps the run is made of: options, notes,
/// row marks, power plan, services, shell, timer and core placement.</summary>
internal static partial class ProSeekRunner
{
    private const string BasicPlan = "5ccf1c47-24f8-4735-8805-5d4666b05446";

    // What is measured: null = the foreground game through the FPS session; otherwise the arena.
    private static ISeekSource? _source;
    // A finished run's view: a check run replays its picks on another arena instead of searching.
    private static SeekView? _check;

    // Options of the next run (set by the setup calls).
    private static bool _optPlan = true, _optSvc = true, _optPro = true, _optPrio = true, _optTimer = true,
        _optFocus = true, _optCores = true, _optShell = true, _optGameMode = true, _optCpuMin = true,
        _optStandby = true, _optSuspend, _fullTest;
    /// <summary>Wait after a core change when a source is set, in milliseconds.</summary>
    private static int SettleMs = 3000;

    // The run's game and what the run changed.
    private static int _gamePid;
    private static string _gameName = "";
    private static DateTime _gameStartUtc;
    private static (double Avg, double Low) _finalRef;
    private static Cfg _live = Cfg.Neutral();
    private static bool _verifyLive, _basicPaused, _servicesTouched, _svcRestoreWin, _svcRestoreXbox;
    private static bool _lastPurgeOk = true;
    private static string _proWhy = "";
    private static string? _reportPath;
    private static int _suspendHold;

    // Progress and the quiet/thermal reference of the baseline.
    private static int _measDone, _measTotal;
    private static double MeasTotal => Math.Max(1, _measTotal);
    private static double _quietRef = -1;
    private static (float Temp, float Mhz) _thermBase = (-1f, -1f);
    private static DateTime _stepEndUtc;

    // Trace lines queued before a run, and the detail panel's live lines.
    private static readonly List<string> PendingTrace = new();
    private static readonly List<string> _liveLog = new();
    private static string _liveKey = "";
    private static int _liveVer;

    // The watcher of the game's core mask and the last mask this tool set.
    private static System.Threading.Timer? _maskWatch;
    private static long _maskSeen = -1, _ourMask = -1, _ourMaskAt;

    /// <summary>The PRO option groups, in the order they are measured.</summary>
    private static readonly string[] ProGroups = { "prio", "timer", "focus", "cores", "shell", "cpumin", "standby" };

    /// <summary>The Basic service groups; the Xbox group is switched through the Xbox tweaks.</summary>
    private static readonly (string Key, bool Xbox)[] ServiceGroups =
        { ("telemetry", false), ("location", false), ("remote", false), ("network", false), ("search", false), ("xbox", true) };

    private sealed partial record SvcUnit(string Key, IReadOnlyList<string> Names);

    internal static bool IsProGroup(string group) => Array.IndexOf(ProGroups, group) >= 0;

    private static string Loc(string key, string fallback) => LangExtension.Get(key, fallback);

    private static string Again(string title) => string.Format(CultureInfo.CurrentCulture, Loc("seek_note_again", "{0}: measuring once more..."), title);

    private static string Pct(double v) => v.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + "%";

    /// <summary>Waits, and returns false as soon as the run is cancelled.</summary>
    private static bool Sleep(CancellationTokenSource cts, int ms) => !cts.Token.WaitHandle.WaitOne(ms);

    private static void Note(string text)
    {
        lock (Gate) { _view.Note = text; _view.Version++; }
        LiveLog(text);
    }

    private static void SetPhase(string phase)
    {
        lock (Gate) { _view.Phase = phase; _view.Waiting = false; _view.Version++; }
    }

    private static void Fault(Exception ex)
    {
        CrashProbe.Line("[ProSeek] " + ex);
        Trace("blad: " + ex.Message);
        lock (Gate) { _view.Phase = "error"; _view.Note = ex.Message; _view.Waiting = false; _view.Version++; }
    }

    /// <summary>The row's group from its id.</summary>
    private static string GroupOf(string id) => id switch
    {
        "base" or "final" or "pro" => id,
        "plan" => "basic",
        "shell-gpu" => "shellchk",
        _ => id.Contains('-') ? id[..id.IndexOf('-')] : id,
    };

    /// <summary>Makes the row the current step and shows what is being changed.</summary>
    private static void Arm(List<SeekRow> rows, string id, string note)
    {
        lock (Gate) { _view.Index = rows.FindIndex(r => r.Id == id); _view.Note = note; _view.Version++; }
        LiveLog(note);
    }

    private static void Detail(List<SeekRow> rows, string id, string text)
    {
        lock (Gate)
        {
            var r = rows.FirstOrDefault(x => x.Id == id);
            if (r is not null) r.Detail = text;
            _view.Note = text; _view.Version++;
        }
    }

    private static void MarkSkipped(List<SeekRow> rows, string detail, string[] ids)
    {
        lock (Gate)
        {
            foreach (var r in rows.Where(r => ids.Contains(r.Id) && r.State != SeekState.Done))
            { r.State = SeekState.Skipped; r.Detail = detail; }
            _view.Version++;
        }
    }

    private static void SetCheck(List<SeekRow> rows, string id, bool ok, string why)
    {
        lock (Gate)
        {
            var r = rows.FirstOrDefault(x => x.Id == id);
            if (r is null) return;
            r.Check = ok ? CheckResult.Working : CheckResult.NotWorking; r.CheckWhy = why; _view.Version++;
        }
    }

    private static void SetRefValues(List<SeekRow> rows, string id, string refId, (double Avg, double Low) p)
    {
        lock (Gate)
        {
            var r = rows.FirstOrDefault(x => x.Id == id);
            if (r is null) return;
            r.RefId = refId; r.RefAvg = p.Avg; r.RefLow = p.Low; _view.Version++;
        }
    }

    /// <summary>Measurements the run takes for its rows: every row once, the second baseline, the
    /// repeated reference of each PRO group and the four alternating passes at the end.</summary>
    private static int EstimateMeasures(List<SeekRow> rows) =>
        rows.Count + 1 + rows.Select(r => r.Group).Where(IsProGroup).Distinct().Count() + (rows.Any(r => r.Id == "final") ? 4 : 0);

    /// <summary>The live PRO settings, for the trace.</summary>
    private static string LiveState() =>
        $"priorytet {_live.Level}, timer {_live.Timer}, focus {_live.Focus}, {_live.Cores}, powloka off {_live.ShellOff}, cpumin {_live.CpuMin}, standby {_live.Standby}";

    /// <summary>Readback before and after a sample: null when the row's setting is in place. PRO
    /// settings are read back only while the session holds them.</summary>
    private static string? VerifyState(string id) => _verifyLive && IsProGroup(GroupOf(id)) ? VerifyTweak(id) : null;

    private static string? OkText(string id) =>
        _verifyLive && IsProGroup(GroupOf(id)) ? Loc("seek_ok_applied", "The change is in place.") : null;

    private static void ProTransitionSettle(CancellationTokenSource cts)
    {
        if (!Sleep(cts, 3000)) throw new OperationCanceledException();
    }

    // ---- PRO settings --------------------------------------------------------------------

    /// <summary>Pushes the settings and waits for the shell; false (row failed) when it throws.</summary>
    private static bool ApplyStep(List<SeekRow> rows, string id, Cfg cfg, string group, CancellationTokenSource cts, string game, int pid)
    {
        Arm(rows, id, rows.FirstOrDefault(r => r.Id == id)?.Title ?? id);
        try { ApplyCfg(cfg, group, cts, game, pid); return true; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Fail(rows, id, ex.Message, true); return false; }
    }

    private static void ApplyCfg(Cfg cfg, string group, CancellationTokenSource cts, string game, int pid)
    {
        Push(cfg, game, pid);
        if (group == "shell") WaitExplorer(!cfg.ShellOff, cts);
    }

    private static void ApplyAll(Cfg cfg, CancellationTokenSource cts, string game, int pid)
    {
        Push(cfg, game, pid);
        WaitExplorer(!cfg.ShellOff, cts);
    }

    private static void SetTimer(bool on)
    {
        if ((Microsoft.UI.Xaml.Application.Current as App)?._timerService is not { } timer) return;
        if (on) timer.EnableHighPrecision(); else timer.DisableHighPrecision();
    }

    /// <summary>Since Windows 10 2004 a finer timer only reaches the process that asked for it,
    /// unless GlobalTimerResolutionRequests is set.</summary>
    private static bool TimerPerProcess()
    {
        if (Environment.OSVersion.Version.Build < 19041) return false;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\kernel");
            return k?.GetValue("GlobalTimerResolutionRequests") is not int v || v == 0;
        }
        catch { return true; }
    }

    private static void EnsureShell()
    {
        if (ExplorerUp()) return;
        try { Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Trace("powloka: " + ex.Message); }
    }

    private static void KillShell()
    {
        foreach (var p in Process.GetProcessesByName("explorer"))
            try { p.Kill(); } catch { } finally { p.Dispose(); }
    }

    // ---- cores ---------------------------------------------------------------------------

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformation(IntPtr buffer, ref int length);

    /// <summary>The logical CPUs of physical core 0 (both threads with SMT).</summary>
    internal static List<int> Core0Threads()
    {
        var list = new List<int>();
        try
        {
            int len = 0;
            GetLogicalProcessorInformation(IntPtr.Zero, ref len);
            if (len <= 0) return list;
            var buf = Marshal.AllocHGlobal(len);
            try
            {
                if (!GetLogicalProcessorInformation(buf, ref len)) return list;
                int size = Marshal.SizeOf<LogicalProcInfo>();
                for (int off = 0; off + size <= len; off += size)
                {
                    var info = Marshal.PtrToStructure<LogicalProcInfo>(buf + off);
                    // Relationship 0 = a processor core; the first one lists core 0's threads.
                    if (info.Relationship != 0) continue;
                    var m = (ulong)info.Mask;
                    for (int b = 0; b < 64; b++) if ((m & (1UL << b)) != 0) list.Add(b);
                    break;
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { }
        return list;
    }

    /// <summary>The core map the user saved for PRO (the game's CPUs and the rest); false when none.</summary>
    private static bool SavedCores(out List<int>? game, out List<int>? rest)
    {
        game = rest = null;
        try
        {
            var s = UserDataVault.GetSettingValue("SeekCoresGame");
            if (string.IsNullOrWhiteSpace(s)) return false;
            game = s.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x, CultureInfo.InvariantCulture))
                .Where(c => c >= 0 && c < Environment.ProcessorCount).Distinct().ToList();
            var g = game;
            rest = Enumerable.Range(0, Environment.ProcessorCount).Where(c => !g.Contains(c)).ToList();
            return game.Count > 0;
        }
        catch { game = rest = null; return false; }
    }

    /// <summary>True when the saved map differs from "all cores free".</summary>
    private static bool SavedCoresDistinct() =>
        SavedCores(out var g, out _) && g is not null && g.Count < Environment.ProcessorCount;

    /// <summary>Remembers the winning core placement as the saved map for later PRO runs.</summary>
    private static void SaveCores(string id)
    {
        int n = Environment.ProcessorCount;
        var game = id switch
        {
            "cores-reserve" => Enumerable.Range(1, n - 1).ToList(),
            "cores-split" => Enumerable.Range(n / 2, n - n / 2).ToList(),
            "cores-saved" => SavedCores(out var s, out _) ? s! : Enumerable.Range(0, n).ToList(),
            _ => Enumerable.Range(0, n).ToList(),
        };
        try { UserDataVault.UpsertSettingValue("SeekCoresGame", string.Join(",", game)); } catch { }
    }

    /// <summary>Places the game on <paramref name="game"/> CPUs and the other processes on <paramref name="rest"/>
    /// (all when null) through the PRO engine's SeekSetAffinity; without the engine only the game is placed.</summary>
    private static void Affinity(int pid, List<int>? game, List<int>? rest)
    {
        if (pid <= 0) return;
        if ((Microsoft.UI.Xaml.Application.Current as App)?.optimizeProApp is { } pro) { pro.SeekSetAffinity(pid, game, rest); return; }
        int n = Math.Min(Environment.ProcessorCount, 64);
        long full = n >= 64 ? -1L : (1L << n) - 1L;
        long mask = game is null || game.Count == 0 ? full : game.Where(c => c < 64).Aggregate(0L, (m, c) => m | (1L << c));
        try
        {
            using var p = Process.GetProcessById(pid);
            p.ProcessorAffinity = (IntPtr)mask;
            Volatile.Write(ref _ourMask, mask);
            Volatile.Write(ref _ourMaskAt, Environment.TickCount64);
        }
        catch (Exception ex) { Trace("rdzenie gry: " + ex.Message); }
        if (rest is { Count: > 0 }) Trace("rdzenie tla: " + string.Join(",", rest));
    }

    private static long OurGameMask(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return (long)p.ProcessorAffinity; }
        catch { return -1; }
    }

    /// <summary>Puts the game back on the cores of the live settings.</summary>
    private static void PinGameThreads(int pid)
    {
        if (!_verifyLive) return;
        ApplyCores(pid, _live.Cores);
    }

    /// <summary>A game that moved itself onto the four lowest CPUs right after its start is placed
    /// back on the live cores.</summary>
    private static void RepinFromLowCores(int pid)
    {
        Trace("gra na czterech pierwszych rdzeniach po starcie, przywracam");
        PinGameThreads(pid);
    }

    private static void ReadCoreMasks(List<SeekRow> rows, string id)
    {
        var game = OurGameMask(_gamePid);
        lock (Gate)
        {
            var r = rows.FirstOrDefault(x => x.Id == id);
            if (r is null) return;
            r.CoreGame = game;
            int n = Math.Min(Environment.ProcessorCount, 64);
            r.CoreBg = n >= 64 ? -1L : (1L << n) - 1L;
            _view.Version++;
        }
    }

    // ---- power plan and services ----------------------------------------------------------

    /// <summary>The active power plan's GUID from powercfg; empty when it cannot be read.</summary>
    private static string ActivePlan()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("powercfg", "/getactivescheme")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
            if (p is null) return "";
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            var m = System.Text.RegularExpressions.Regex.Match(text, "[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}");
            return m.Success ? m.Value : "";
        }
        catch { return ""; }
    }

    private static void SetPlan(string guid)
    {
        if (!Guid.TryParse(guid, out var g)) return;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("powercfg", "/setactive " + g.ToString("D"))
            { UseShellExecute = false, CreateNoWindow = true });
            p?.WaitForExit(5000);
        }
        catch (Exception ex) { Trace("plan: " + ex.Message); }
    }

    /// <summary>Turns the Basic power plan on and waits until it is active.</summary>
    private static bool PlanOn(CancellationTokenSource cts)
    {
        try { new OptimizePC().PowerPlanChange(true).GetAwaiter().GetResult(); }
        catch (Exception ex) { Trace("plan Basic: " + ex.Message); }
        return WaitPlan(BasicPlan, cts);
    }

    /// <summary>True when the service is stopped and disabled, the state Basic leaves it in.</summary>
    private static bool SvcOff(string name)
    {
        try
        {
            using var s = new ServiceController(name);
            return s.StartType == ServiceStartMode.Disabled;
        }
        catch { return false; }
    }

    /// <summary>The measured service unit: every Basic service group's services this Windows has.</summary>
    private static List<SvcUnit> SvcUnits()
    {
        var names = new List<string>();
        foreach (var g in ServiceGroups)
            foreach (var n in BasicOptiCatalog.Group(g.Key))
                try { using var s = new ServiceController(n); _ = s.Status; names.Add(n); }
                catch { }
        return names.Count > 0 ? new List<SvcUnit> { new("all", names) } : new List<SvcUnit>();
    }

    /// <summary>Stops (or starts) the unit's services group by group.</summary>
    private static void SetUnit(SvcUnit unit, bool stop)
    {
        foreach (var g in ServiceGroups)
            SetServices(g.Xbox, BasicOptiCatalog.Group(g.Key).Where(n => unit.Names.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList(), stop);
    }

    /// <summary>The service groups behind a service row id; Stop names the Xbox group, which the
    /// Xbox tweaks switch.</summary>
    private static IEnumerable<(string Group, bool Stop)> SpecsOf(string id)
    {
        var unit = id.StartsWith("svc-", StringComparison.Ordinal) ? id[4..].Replace("-off", "").Replace("-on", "") : "";
        foreach (var g in ServiceGroups)
            if (unit == "all" || unit == g.Key) yield return (g.Key, g.Xbox);
    }

    // ---- result -------------------------------------------------------------------------------

    /// <summary>The picks plus, for every PRO group that was measured without a winner, its
    /// reference (first) row, so the profile gets that option off.</summary>
    internal static List<SeekPick> WithOffs(SeekView view)
    {
        var list = view.Picks.ToList();
        foreach (var g in ProGroups)
        {
            if (list.Any(p => p.Group == g)) continue;
            var r0 = view.Rows.FirstOrDefault(r => r.Group == g && r.State == SeekState.Done);
            if (r0 is not null) list.Add(new SeekPick { Group = g, Id = r0.Id, Title = r0.Title });
        }
        return list;
    }

    /// <summary>Writes the picked options into a PRO settings snapshot (the reverse of Cfg.From).</summary>
    private static void Fill(ProSettingsSnapshot s, List<SeekPick> picks)
    {
        foreach (var p in picks)
            switch (p.Id)
            {
                case "prio-normal": s.GamePriority = false; s.GamePriorityLevel = "Normal"; break;
                case "prio-above": s.GamePriority = true; s.GamePriorityLevel = "AboveNormal"; break;
                case "prio-high": s.GamePriority = true; s.GamePriorityLevel = "High"; break;
                case "timer-on": case "timer-off": s.KernelTimer = p.Id == "timer-on"; break;
                case "focus-on": case "focus-off": s.FocusAssist = p.Id == "focus-on"; break;
                case "shell-on": case "shell-off": s.ExplorerExe = p.Id == "shell-off"; break;
                case "cpumin-on": case "cpumin-off": s.CpuMinState = p.Id == "cpumin-on"; break;
                case "standby-on": case "standby-off": s.StandbyPurge = p.Id == "standby-on"; break;
                default: if (p.Id.StartsWith("cores-", StringComparison.Ordinal)) s.Affinity = p.Id != "cores-off"; break;
            }
    }

    /// <summary>Adds the processes the user chose in the suspend step to the snapshot's suspend list.</summary>
    private static void ApplySuspendList(ProSettingsSnapshot s, SeekView view)
    {
        if (view.SuspendChosen.Count == 0) return;
        s.SuspendList = true;
        foreach (var n in view.SuspendChosen)
            if (!s.SuspendProcesses.Contains(n, StringComparer.OrdinalIgnoreCase)) s.SuspendProcesses.Add(n);
    }

    /// <summary>Saves the kept service choice in Basic: Basic's run stops a group only while its switch
    /// is on, so a kept "off" row turns on the switch of every group it measured (BasicSvc&lt;Group&gt;;
    /// the Xbox group's is xboxServiceOff).</summary>
    private static void SaveServiceFlags(App app, SeekView view)
    {
        foreach (var s in view.Picks.Where(p => p.Group == "svc"))
            foreach (var spec in SpecsOf(s.Id))
                app.SettingUse(spec.Stop ? "xboxServiceOff" : "BasicSvc" + char.ToUpperInvariant(spec.Group[0]) + spec.Group[1..], true);
    }
}

internal static partial class ProSeekRunner
{
    private static readonly System.Text.Json.JsonSerializerOptions ViewJson = new() { IncludeFields = true };

    /// <summary>A snapshot of the run for the views; Running is true while a run holds its token.</summary>
    public static SeekView Read()
    {
        lock (Gate)
        {
            var v = System.Text.Json.JsonSerializer.Deserialize<SeekView>(System.Text.Json.JsonSerializer.Serialize(_view, ViewJson), ViewJson) ?? new SeekView();
            v.Running = _cts != null;
            return v;
        }
    }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder name, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
}

internal static partial class ProSeekRunner
{
    /// <summary>Options of the next run; <paramref name="seconds"/> is one step's sample length.</summary>
    public static void UseSetup(int seconds, bool plan, bool svc, bool pro, bool prio, bool timer, bool focus,
        bool cores, bool shell, bool suspend)
    {
        lock (Gate)
        {
            SampleSeconds = Math.Max(3, seconds);
            _optPlan = plan; _optSvc = svc; _optPro = pro; _optPrio = prio; _optTimer = timer;
            _optFocus = focus; _optCores = cores; _optShell = shell; _optSuspend = suspend;
        }
    }

    /// <summary>The options the Configurator adds: Game Mode, minimum processor state, standby
    /// cleanup and the full test (timer measured even where it cannot reach the game).</summary>
    public static void UseExtras(bool gameMode, bool cpumin, bool standby, bool full)
    {
        lock (Gate) { _optGameMode = gameMode; _optCpuMin = cpumin; _optStandby = standby; _fullTest = full; }
    }

    /// <summary>A finished run to check on another arena, or null for a normal search.</summary>
    public static void UseConfigurator(SeekView? check)
    {
        lock (Gate) _check = check;
    }

    /// <summary>Starts a run on the foreground game (<paramref name="source"/> null) or on the
    /// given source; a run in progress is left alone.</summary>
    public static void Start(ISeekSource? source = null)
    {
        CancellationTokenSource cts;
        lock (Gate)
        {
            if (_cts != null) return;
            _cts = cts = new CancellationTokenSource();
            _source = source;
            _reportPath = null;
            _view = new SeekView { Phase = "run", Running = true, Version = _view.Version + 1 };
        }
        LiveClear();
        int hold = HudMeasureHold.Arm();
        var t = new Thread(() => Run(cts, hold)) { IsBackground = true, Name = "ProSeek" };
        t.Start();
    }

    /// <summary>What the run changed in PRO, Basic and the power plan, captured before the run so a
    /// crash can be undone (see <see cref="RecoverAfterCrash"/>).</summary>
    public static (bool, bool, string) CaptureOrigin(App app)
    {
        var o = Origin.Capture(app);
        return (o.ProOn, o.BasicOn, o.Plan);
    }

    /// <summary>Puts PRO, Basic, the power plan and the shell back after a run the app did not finish.</summary>
    public static void RecoverAfterCrash(App app, bool proOn, bool basicOn, string plan)
    {
        var o = new Origin { ProOn = proOn, BasicOn = basicOn, Plan = plan ?? "", GameMode = SeekSysTweaks.CaptureGameMode() };
        _basicPaused = basicOn && !app.optimize;
        Rollback(app, o, null, "", 0);
    }

    /// <summary>Saves the last run's result ("profile", "new" or "basic") on a background thread;
    /// the outcome text lands in <see cref="SeekView.Applied"/>.</summary>
    public static void Apply(string mode) => ApplyFrom(Read(), mode);

    /// <summary>Saves a finished run's result; false when no finished run or no app is there.</summary>
    public static bool ApplyFrom(SeekView view, string mode)
    {
        if (view.Phase != "done" || Microsoft.UI.Xaml.Application.Current is not App app) return false;
        lock (Gate) { _view.Applied = ""; _view.Version++; }
        var t = new Thread(() =>
        {
            string text;
            try { text = ApplyCore(app, view, mode); }
            catch (Exception ex) { text = ex.Message; CrashProbe.Line("[ProSeek] apply: " + ex.Message); }
            lock (Gate) { _view.Applied = text; _view.Version++; }
            RewriteHistory();
        }) { IsBackground = true, Name = "ProSeekApply" };
        t.Start();
        return true;
    }

    /// <summary>Drops the shown result; the saved report stays in the history.</summary>
    public static void Discard()
    {
        ReleaseMeasureHold();
        lock (Gate) { if (_cts != null) return; _view = new SeekView { Version = _view.Version + 1 }; }
    }

    /// <summary>The suspend step is over: the chosen list is part of the result, and the measure
    /// hold kept for it is released.</summary>
    public static void SettleSuspend()
    {
        lock (Gate) { _view.SuspendGate = 2; _view.SuspendReady = false; _view.Version++; }
        RewriteHistory();
        ReleaseMeasureHold();
    }

    /// <summary>Releases the measure hold a finished run kept for the suspend step.</summary>
    public static void ReleaseMeasureHold()
    {
        int hold;
        lock (Gate) { hold = _suspendHold; _suspendHold = 0; }
        if (hold != 0) HudMeasureHold.Release(hold);
    }
}

internal static partial class ProSeekRunner
{
    /// <summary>The run as text: game, before and after, every row with its numbers and notes, the
    /// kept options and the advice for this PC.</summary>
    public static string BuildReport(SeekView view)
    {
        var cul = CultureInfo.CurrentCulture;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Loc("seek_report_title", "FPS test") + ": " + (string.IsNullOrWhiteSpace(view.Game) ? "-" : view.Game));
        if (view.BeforeAvg > 0 && view.AfterAvg > 0)
            sb.AppendLine(string.Format(cul, Loc("seek_report_result", "Before {0:0} fps (1% low {1:0}), after {2:0} fps (1% low {3:0}), {4}."),
                view.BeforeAvg, view.BeforeLow, view.AfterAvg, view.AfterLow, Pct((view.AfterAvg - view.BeforeAvg) / view.BeforeAvg * 100)));
        sb.AppendLine();
        foreach (var r in view.Rows)
        {
            var nums = r.State == SeekState.Done ? string.Format(cul, "{0:0.0} fps, 1% {1:0.0}", r.Avg, r.Low)
                : r.State == SeekState.Skipped ? Loc("seek_report_skipped", "skipped") : "-";
            sb.AppendLine($"{r.Title}: {nums}");
            foreach (var line in new[] { r.Detail, r.Warn, r.Limits })
                if (!string.IsNullOrWhiteSpace(line)) sb.AppendLine("    " + line);
        }
        sb.AppendLine();
        if (view.Picks.Count > 0)
            sb.AppendLine(Loc("seek_report_kept", "Kept") + ": " + string.Join(", ", view.Picks.Select(p => $"{p.Title} ({Pct(p.Gain * 100)})")));
        AppendAdvice(sb, view, HwProfile.Current);
        return sb.ToString();
    }
}
