/*
 * Runs one benchmark process at a time and mirrors its progress and results into static state that
 * the UI reads. StartAsync verifies the install and captures hardware settings. It optionally
 * engages Pro, starts a BenchWorker, hides the main window and shows a tray toast. The worker's
 * Status, Loop, Result and Exited events are marshalled through Ui. There they update LastStatus,
 * LastResult, LastArena or LastError and raise Changed. Read and Parts turn a result message into
 * a history row. The Exited handler undoes every side effect of StartAsync and clears Worker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Windows;
using lanneren.Services.Config;
using LanneRen.Bench.Common;
using LanneRen.Bench.Shared;

namespace lanneren.Services.Bench;

public static partial class BenchController
{
    /// <summary>Running benchmark, or null.</summary>
    public static BenchWorker? Worker { get; private set; }
    /// <summary>
    /// Raised after each change to the static state, mostly from dispatcher callbacks, so listeners
    /// re-read the properties instead of receiving values.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// Mode, Minutes and RamProfile are recorded at start and read back by Read when building the
    /// history row; they keep their values after the run ends.
    /// </summary>
    public static string Mode { get; private set; } = "";
    public static int? Minutes { get; private set; }
    public static string RamProfile { get; private set; } = "";
    public static BenchStatus? LastStatus { get; private set; }
    /// <summary>Result of the last completed run.</summary>
    public static BenchHistoryRow LastResult { get; private set; }
    /// <summary>
    /// Holds a short key such as "start", "result", "arena_noloop" or "exit:&lt;code&gt;", or null
    /// when nothing failed.
    /// </summary>
    public static string LastError { get; private set; }
    /// <summary>Messages from the suite process (errors and crashes).</summary>
    public static string WorkerLog { get; private set; } = "";
    /// <summary>
    /// False once the Exited handler has set Worker to null, even if the process object still
    /// exists.
    /// </summary>
    public static bool Running => Worker?.IsRunning == true;
    /// <summary>
    /// Covers the awaits between the busy check and the Worker assignment, so a second StartAsync
    /// in that gap also returns "busy"; the finally block always clears it.
    /// </summary>
    private static bool _starting;

    /// <summary>
    /// Maps snake_case JSON names onto the result types, ignores name case and accepts NaN and
    /// Infinity as number values.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public static bool IsArena(string mode) => mode is "arena" or "arena2" or "arena-gpu";

    /// <summary>Polish chosen in the app.</summary>
    public static bool Polish =>
        (Microsoft.UI.Xaml.Application.Current as App) is { } a && AppLanguage.IsPolish(a.language);

    /// <summary>
    /// Starts the process as the active core. Null = OK, otherwise the result key.
    /// </summary>
    public static async Task<string> StartAsync(string mode, int? minutes, string ramProfile = null,
        bool usePro = false, bool arenaSummary = false, string monitor = null,
        bool configurator = false, int light = 1, bool keepWindow = false)
    {
        if (Running || _starting) return "busy";
        _starting = true;
        try {
        // Verify the installed copy against the installed manifest each start (a handful of small files).
        var verify = await Task.Run(() => BenchInstaller.VerifyForRunAsync());
        // A non-null verification result is a result key returned to the caller unchanged, and
        // nothing has been started yet.
        if (verify is not null) return verify;

        var exe = BenchInstaller.ExePath;
        Directory.CreateDirectory(BenchVault.RunsDir);
        // Captured before the process starts so history reflects the settings at launch; it is an
        // empty string when capture fails.
        var hw = await Task.Run(CaptureSettingsAsync);
        // Minutes 0 means unlimited and gives 86400 + 300 = 86700; null gives 1800; 10 minutes
        // gives 600 + 300 = 900.
        var seconds = minutes == 0 ? 86400 + 300 : minutes is null ? 1800 : minutes.Value * 60 + 300;

        // Engage Pro alongside the application, once per start.
        var (proOn, proOurs) = usePro && !mode.StartsWith("stress-", StringComparison.Ordinal)
            ? await EnterProAsync() : (false, false);

        BenchWorker w;
        try { w = BenchWorker.Start(exe, mode, minutes, BenchVault.RunsDir, Polish, seconds, ramProfile, monitor, configurator, light); }
        catch (Exception e)
        {
            // Start failed, so a hold this call took is released in the background before the
            // "start" key is returned.
            if (proOurs) _ = LeaveProAsync();
            LastError = e.Message; return "start";
        }
        Worker = w;
        // Paired with Release in the Exited handler, so every successful start takes exactly one
        // keep-awake count.
        KeepAwake.Acquire();
        // Moves the hold onto the new process id so Pro follows the benchmark process.
        if (proOurs) RetargetPro(w.ProcessId);
        Mode = mode; Minutes = minutes; RamProfile = ramProfile ?? "";
        // Clears the previous run's outcome so the UI shows no stale result while this run is
        // going.
        LastStatus = null; LastError = null; LastResult = null;
        LastArena = null;
        // Both locals are captured by the closures below and belong to this run only.
        var arenaLoops = new List<BenchLoop>();
        var stopAsked = false;
        if (arenaSummary)
        {
            var t0 = DateTime.UtcNow;
            // A null or zero minute count gives total 0. Progress is then -1, which is
            // indeterminate.
            var total = minutes is > 0 ? minutes.Value * 60.0 : 0;
            LastStatus = new BenchStatus(L("arena_wait"), total > 0 ? 0 : -1, 0, total);
            // Elapsed time counts from t0. For example, total 600 and 300 s elapsed give a
            // fraction of 0.5, capped at 1 when loops overrun.
            w.Loop += (lp) => Ui(() =>
            {
                arenaLoops.Add(lp);
                var el = (DateTime.UtcNow - t0).TotalSeconds;
                var st = new BenchStatus(
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        L("arena_loop_status"), lp.N, lp.Avg.ToString("0", System.Globalization.CultureInfo.CurrentCulture),
                        lp.Low1.ToString("0", System.Globalization.CultureInfo.CurrentCulture)),
                    total > 0 ? Math.Min(1, el / total) : -1, el, total);
                LastStatus = st;
                UpdateTray(st);
                Changed?.Invoke();
            });
            // Lets Stop mark an arena run as stopped by the user before the worker is told to
            // stop.
            _arenaStop = () => stopAsked = true;
        }
        if (!QuietTray && !keepWindow) ShowTray(mode, minutes);
        // Reset before minimizing so that only a minimize done by this run triggers a restore on
        // exit.
        _minimizedForTest = false;
        if (!keepWindow) MinimizeMainWindow();
        w.Status += (s) => Ui(() => { LastStatus = s; UpdateTray(s); Changed?.Invoke(); });
        // Read runs on the event's own thread, and only the state updates are queued onto the
        // dispatcher.
        w.Result += (r) =>
        {
            var row = Read(r);
            // A row from Read does not contain the launch settings or the Pro flag, so both are
            // added here.
            if (row is not null) { row.HwJson = hw; row.Pro = proOn; }
            Ui(() =>
            {
                if (row is not null) { BenchRanking.Mark(row); BenchVault.Add(row);
                    // A null row from Read, whether from empty, unparsable or failing data,
                    // becomes the "result" error key.
                    LastResult = row; BenchRanking.FlushAsync(); } else LastError = "result";
                Changed?.Invoke();
            });
        };
        w.Exited += (code, why) => Ui(() =>
        {
            // Released on every exit, including crashes and runs without a result.
            KeepAwake.Release();      // Allow sleep (count drops even without a result)
            WorkerLog = w.Log;
            if (arenaSummary)
            {
                _arenaStop = null;
                // The arena summary counts as stopped when the user asked for it or when the run
                // had no time limit.
                if (arenaLoops.Count > 0) LastArena = new ArenaRun(mode, minutes, arenaLoops,
                    DateTime.UtcNow, stopAsked || minutes is null);
                else if (LastError is null) LastError = "arena_noloop";
            }
            // Exit codes 0, 1 and 4 are not reported. Other codes are reported only when nothing
            // else explains the outcome.
            if (LastResult is null && LastArena is null && LastError is null
                && code != 0 && code != 1 && code != 4)
                LastError = "exit:" + code;
            Worker = null;
            if (proOurs) _ = LeaveProAsync();
            HideTray();
            if (_minimizedForTest) { _minimizedForTest = false; RestoreMainWindow(); }
            // Disposed last, after its Log has been copied into WorkerLog.
            w.Dispose();
            Changed?.Invoke();
        });
        Changed?.Invoke();
        return null;
        } finally { _starting = false; }
    }

    /// <summary>
    /// Does nothing when no run is active, because both references are then null.
    /// </summary>
    public static void Stop() { _arenaStop?.Invoke(); Worker?.Stop(); }

    // ── Pro alongside the benchmark, restored afterwards ─

    /// <summary>
    /// Follows our hold onto the benchmark process.
    /// </summary>
    private static void RetargetPro(int pid)
    {
        // Failures are only logged, and the benchmark continues without the retargeted hold.
        try { (Microsoft.UI.Xaml.Application.Current as App)?.optimizeProApp?.RetargetManualHold(pid); }
        catch (Exception e) { Debug.WriteLine("[BenchController] pro: " + e.Message); }
    }

    /// <summary>
    /// Engages Advanced Pro for the duration of the benchmark. Empty pair when the Pro catalog
    /// is not accessible or the hold fails; (true, false) when Pro is already holding (left to the user).
    /// </summary>
    private static async Task<(bool On, bool Ours)> EnterProAsync()
    {
        try
        {
            if ((Microsoft.UI.Xaml.Application.Current as App) is not { } app || !app.HasProCatalogAccess())
                return (false, false);
            // Pro that is already holding is reported as on, but it is not marked as ours and is
            // not released at the end.
            if (app.optimizeProApp?.ManualHold == true) return (true, false);   // left to the user
            if (!await OverlayHudService.ApplyManualHoldAsync(want: true)) return (false, false);
            // Wait up to 15 seconds for the mode to become active.
            var until = DateTime.UtcNow.AddSeconds(15);
            while (!app.optimizeagressivepro && DateTime.UtcNow < until)
                await Task.Delay(250);
            return (true, true);
        }
        catch (Exception e) { Debug.WriteLine("[BenchController] pro-on: " + e.Message); return (false, false); }
    }

    private static async Task LeaveProAsync()
    {
        // The continuation does not need the UI thread, since it only logs.
        try { await OverlayHudService.ApplyManualHoldAsync(want: false).ConfigureAwait(false); }
        catch (Exception e) { Debug.WriteLine("[BenchController] pro-off: " + e.Message); }
    }

    /// <summary>System and hardware state at run launch, for history.</summary>
    private static async Task<string> CaptureSettingsAsync()
    {
        try
        {
            // A reply that is not a JSON object still yields an empty object, so the curve data
            // below can be added.
            var o = JsonNode.Parse(await FriendsBios.GetMineAsync(false).ConfigureAwait(false)) as JsonObject ?? new JsonObject();
            try   // Curve Optimizer settings at start, if the methods are present
            {
                // Only cores with a Steps value are recorded. The inner catch keeps the other
                // settings when this data is unavailable.
                var cos = AmdSmuPowerReader.Snapshot.Curve.Where(c => c.Steps is not null).ToList();
                if (cos.Count > 0) o["co_cores"] = new JsonArray(cos.Select(c => (JsonNode)new JsonObject
                {
                    ["ccd"] = c.Ccd, ["core"] = c.Core, ["steps"] = c.Steps!.Value,
                }).ToArray());
            }
            catch { }
            return o.ToJsonString();
        }
        catch (Exception e) { Console.WriteLine("[BenchController] settings: " + e.Message); return ""; }
    }

    /// <summary>
    /// Clears every outcome, including arena, but keeps Worker and LastStatus as they are.
    /// </summary>
    public static void ClearResult() { LastResult = null; LastError = null; LastArena = null; Changed?.Invoke(); }
    /// <summary>
    /// Displays a stored history row as if it had just finished.
    /// </summary>
    public static void Show(BenchHistoryRow row) { LastResult = row; LastError = null; Changed?.Invoke(); }

    // ── Arena run summary ────────────────────────

    /// <summary>last finished arena summary.</summary>
    public sealed record ArenaRun(string Mode, int? Minutes,
        IReadOnlyList<BenchLoop> Loops, DateTime AtUtc, bool Stopped);
    public static ArenaRun LastArena { get; private set; }
    /// <summary>
    /// Set only for arena-summary runs and cleared when that run exits.
    /// </summary>
    private static Action _arenaStop;

    /// <summary>
    /// Every event handler goes through here so the static state is only changed on the
    /// dispatcher's thread.
    /// </summary>
    private static void Ui(Action a) => UiDispatcher.Enqueue(a);

    // ── Application tray toast during the benchmark ─

    private static string _trayTitle = "";
    /// <summary>
    /// Null whenever no toast is on screen; the tray update methods return early in that case.
    /// </summary>
    private static BenchTrayToast _tray;
    /// <summary>
    /// When set, no tray toast is shown for a run.
    /// </summary>
    public static bool QuietTray { get; set; }
    public static void ShowMainWindow() => RestoreMainWindow();
    /// <summary>
    /// Keys are prefixed with "bench_" and then looked up through the Get localisation extension.
    /// </summary>
    private static string L(string key) => ("bench_" + key).Get();

    /// <summary>
    /// Unknown modes are returned as they are, so a title always exists.
    /// </summary>
    public static string ModeTitle(string mode) => mode switch
    {
        "quick"   => L("quick_title"),
        "cpu"     => L("mode_cpu"),
        "ram"     => L("mode_ram"),
        "gpu"     => L("mode_gpu"),
        "stress-ram" => L("stress_title") + ": " + L("stress_ram"),
        "stress-cpu" => L("stress_title") + ": " + L("stress_cpu"),
        "stress-gpu" => L("stress_title") + ": " + L("stress_gpu"),
        "arena"   => L("arena_cpu"),
        "arena2"  => L("arena2"),
        "arena-gpu" => L("arena_gpu"),
        _ => mode,
    };

    /// <summary>
    /// Progress of adjusting the frequency limit, shown in the tray toast.
    /// </summary>
    public static void ConfigProgress(string title, string status, double frac)
    {
        // Does nothing without a toast. For example, frac 0.456 is shown as "46 %" and values
        // outside 0..1 are clamped.
        if (_tray is null) return;
        try
        {
            var f = Math.Clamp(frac, 0, 1);
            _tray.Update(title, f, ((int)Math.Round(f * 100)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " %", status, "");
        }
        catch { }
    }

    /// <summary>
    /// Hides the tray toast for adjusting the limit when no benchmark is running.
    /// </summary>
    public static void HideTrayForConfig()
    {
        // Leaves the toast alone while a benchmark owns it.
        if (Worker is null) HideTray();
    }

    private static void ShowTray(string mode, int? minutes)
    {
        try
        {
            // Dismisses any earlier toast so only one exists at a time.
            HideTray();
            var title = mode switch
            {
                "quick"   => L("quick_title"),
                "cpu"     => "CPU",
                "ram"     => "RAM",
                "gpu"     => L("mode_gpu"),
                "stress-ram" => L("tray_stress") + " RAM",
                "stress-cpu" => L("tray_stress") + " CPU",
                "stress-gpu" => L("tray_stress") + " GPU",
                _ => ModeTitle(mode),
            };
            _trayTitle = title;
            _tray = new BenchTrayToast();
            // Stop is called first, and then the toast switches to its stopping state if it still
            // exists.
            _tray.StopRequested += () => { Stop(); _tray?.SetStopping(); };
            _tray.ShowRequested += RestoreMainWindow;
            // Progress -1 shows an indeterminate bar until the first status arrives.
            _tray.Update(_trayTitle, -1, "", L("run_starting"), "");
            _tray.ShowNearTray();
        }
        catch (Exception e) { Console.WriteLine("[BenchController] tray: " + e.Message); _tray = null; }
    }

    private static void UpdateTray(BenchStatus s)
    {
        if (_tray is null) return;
        try
        {
            // A known total makes the bar and the percentage real; otherwise the run length is
            // unknown or unlimited.
            var sure = s.Total > 0;
            // For example, 75 s elapsed of 600 gives "1:15 / 10:00"; an unlimited run shows "1:15"
            // followed by the unlimited label.
            var head = TrayClock(s.Elapsed) + (!sure ? (Minutes == 0 ? "  ·  " + L("unlimited") : "") : " / " + TrayClock(s.Total));
            var pct = sure ? ((int)Math.Round(s.Frac * 100)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\u00A0%" : "";
            // In unlimited runs the bar fills once per minute, so 90 s elapsed gives 0.5; other
            // unknown totals stay indeterminate.
            var main = sure ? s.Frac : Minutes == 0 ? (s.Elapsed % 60) / 60.0 : -1;
            // A status that carries an error count shows that count, with a separate text for
            // zero; otherwise the worker's text is shown.
            var status = s.Errors is { } e ? (e == 0 ? L("run_no_errors")
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, L("run_errors"), e))
                : s.Text;
            _tray.Update(_trayTitle, main, pct, status, head, s.Errors);
        }
        catch { }
    }

    /// <summary>
    /// For example, 3725 s formats as "1:02:05" and 75 s as "1:15"; fractions of a second are
    /// truncated.
    /// </summary>
    private static string TrayClock(double sec)
        => sec >= 3600 ? $"{(int)sec / 3600}:{(int)sec % 3600 / 60:00}:{(int)sec % 60:00}" : $"{(int)sec / 60}:{(int)sec % 60:00}";

    /// <summary>
    /// Dismissal errors are swallowed, and the reference is cleared either way.
    /// </summary>
    private static void HideTray() { try { _tray?.SafeDismiss(); } catch { } _tray = null; }

    // The main window is minimized for the run and restored afterwards.
    private static bool _minimizedForTest;
    /// <summary>
    /// The flag is set only when this call actually minimized the window, so a window the user had
    /// already minimized is left minimized later.
    /// </summary>
    private static void MinimizeMainWindow()
    {
        try
        {
            if (App.ResolveMainWindow()?.AppWindow?.Presenter is OverlappedPresenter op
                && op.State != OverlappedPresenterState.Minimized)
            { op.Minimize(); _minimizedForTest = true; }
        }
        catch (Exception e) { Console.WriteLine("[BenchController] minimize: " + e.Message); }
    }
    private static void RestoreMainWindow()
    {
        try
        {
            if (App.ResolveMainWindow() is { } mw)
            {
                // Restores a minimized presenter before bringing the window back from the tray.
                if (mw.AppWindow?.Presenter is OverlappedPresenter op && op.State == OverlappedPresenterState.Minimized) op.Restore();
                App.ShowMainWindowFromTray(mw);
            }
        }
        catch (Exception e) { Console.WriteLine("[BenchController] restore: " + e.Message); }
    }

    /// <summary>Parses the suite result file.</summary>
    private static BenchHistoryRow Read(BenchResultMsg r)
    {
        // r already carries the kind, the cause and the contents.
        // The path is sent too, for history.
        var kind = r.Kind;
        var stopped = r.Stopped;
        var data = r.Data;
        var path = r.Path;
        try
        {
            // Empty data counts as no result, and the caller then reports "result".
            if (data.Length == 0) return null;

            // Mode, Minutes and RamProfile come from the controller state at parse time, which is
            // the run that produced this message.
            var row = new BenchHistoryRow
            {
                Id = Guid.NewGuid().ToString("N"), AtUtc = DateTime.UtcNow, Kind = kind,
                Mode = Mode, Minutes = Minutes ?? 0, Profile = RamProfile, Path = path,
                Version = BenchInstaller.Installed?.Version ?? "",
                // Set when the figures come from a suite other than the installed one.
                Untrusted = r.Untrusted,
                WinBuild = Environment.OSVersion.Version.Build.ToString(System.Globalization.CultureInfo.InvariantCulture),
                NruleVersion = LanneRen.Bench.Score.BenchSuite.Version,
            };

            // Full "bench" runs are deserialised into typed objects. Other kinds are read field by
            // field from loose JSON with defaults.
            if (kind == "bench")
            {
                var run = JsonSerializer.Deserialize<BenchRun>(data, Json);
                if (run is null) return null;
                // One formula for every run type.
                run.Score = LanneRen.Bench.Score.BenchScore.Compute(run.Parts);
                var s = run.Score;
                row.Suite = run.Suite;
                row.Provisional = run.Provisional;
                row.Cpu = run.Hw.Cpu.Name;
                row.Gpu = run.Hw.Gpu?.Name ?? "";
                // Trim removes the leading space left when the vendor is empty.
                row.Board = $"{run.Hw.Board.Vendor} {run.Hw.Board.Model} (BIOS {run.Hw.Board.Bios})".Trim();
                row.Overall = s.Overall; row.Gaming = s.Gaming; row.Tasks = s.Tasks;
                row.Gpu3d = s.Gpu3d; row.Cpu1t = s.Cpu1t; row.Cpuall = s.Cpuall; row.Ram = s.Ram;
                row.Browser = s.Browser; row.Esport = s.Esport; row.Aaa = s.Aaa; row.Gamecpu = s.Gamecpu;
                row.Arena = s.Arena;
                // The file's stop reason wins over the message's. Only an empty reason gives the
                // verdict "pass".
                row.Stopped = run.Stopped ?? stopped;
                row.Verdict = string.IsNullOrEmpty(row.Stopped) ? "pass" : "stopped";
                row.Parts = Parts(run, s);
                var v = run.Verdict;
                if (v is not null)
                {
                    // Lines carry a type prefix such as "weakest:", "throttle:" or "hint:" so they
                    // can be told apart later.
                    if (!string.IsNullOrEmpty(v.Weakest)) row.Lines.Add("weakest:" + v.Weakest);
                    row.Lines.AddRange(v.Throttle.Select(t => "throttle:" + t));
                    row.Lines.AddRange(v.Hints.Select(h => "hint:" + h));
                }
            }
            else
            {
                var root = JsonNode.Parse(data);
                if (root is null) return null;
                row.Verdict = (string)root["verdict"] ?? "";
                row.Errors = (long?)root["error_count"] ?? 0;
                row.Stopped = (string)root["stop_reason"] ?? "";
                row.Suite = (string)root["version"] ?? "";
                row.Cpu = (string)root["cpu"] ?? "";
                row.Gpu = (string)root["gpu"] ?? "";
                if (root["summary"] is JsonArray lines)
                    row.Lines.AddRange(lines.Select(x => (string)x ?? "").Where(x => x.Length > 0));
                if (root["errors"] is JsonArray errs)
                    foreach (var e in errs.Take(8)) row.ErrorLines.Add(ErrorLine(e));
                if (root["whea"] is JsonArray whea && whea.Count > 0)
                    row.ErrorLines.Add("WHEA: " + whea.Count);
            }
            return row;
        }
        catch (Exception e) { Console.WriteLine("[BenchController] read: " + e.Message); return null; }
    }

    // ── Breakdown of results by test group ─────────────────────────────

    private static double Med(IReadOnlyList<double> v) => v is { Count: > 0 } ? Stats.Median(v) : 0;
    /// <summary>
    /// Variation needs at least two samples; fewer give 0.
    /// </summary>
    private static double Cv(IReadOnlyList<double> v) => v is { Count: > 1 } ? Stats.CvPercent(v) : 0;

    /// <summary>
    /// The average of the per-kernel variation percentages, or 0 when there are no kernels.
    /// </summary>
    private static double KernelCv(CpuPart c)
        => c.Kernels.Count == 0 ? 0 : c.Kernels.Values.Average(k => Cv(k));

    /// <summary>
    /// Returns the rest of the first throttle entry that starts with the prefix; for example,
    /// "gpu_x" with who "gpu" gives "x", and a missing entry gives "".
    /// </summary>
    private static string Stop(string who, BenchRun r) =>
        r.Verdict?.Throttle?.FirstOrDefault(t => t.StartsWith(who + "_", StringComparison.Ordinal))
            is { } s ? s[(who.Length + 1)..] : "";

    /// <summary>
    /// A group row is added only when both its score and its raw part exist, so unrun groups are
    /// left out.
    /// </summary>
    private static List<BenchPartRow> Parts(BenchRun run, ScoreInfo s)
    {
        var p = run.Parts;
        var rows = new List<BenchPartRow>();

        if (s.Gpu3d is { } g3 && p.Gpu3d is { } gn)
            rows.Add(new BenchPartRow { Id = "gpu3d", Score = g3,
                Main = Med(gn.AvgFps), Second = Med(gn.Low1), Cv = Cv(gn.AvgFps),
                Throttle = Stop("gpu", run) });
        if (s.Cpu1t is { } c1 && p.Cpu1t is { } c1n)
            rows.Add(new BenchPartRow { Id = "cpu1t", Score = c1,
                Second = c1n.Core is { } core ? core : null, Cv = KernelCv(c1n) });
        if (s.Cpuall is { } ca && p.Cpuall is { } can)
            rows.Add(new BenchPartRow { Id = "cpuall", Score = ca,
                Main = can.Scaling, Cv = KernelCv(can), Throttle = Stop("cpu", run) });
        if (s.Ram is { } ram && p.Ram is { } rn)
            rows.Add(new BenchPartRow { Id = "ram", Score = ram,
                Main = Med(rn.ReadGbs), Second = Med(rn.LatNs), Cv = Cv(rn.ReadGbs) });
        if (s.Browser is { } br && p.Browser is { } bn)
            rows.Add(new BenchPartRow { Id = "browser", Score = br,
                Main = Med(bn.AvgFps), Second = Med(bn.JsMs), Cv = Cv(bn.AvgFps) });
        // A missing "48" entry gives null, which Med and Cv turn into 0.
        if (s.Gamecpu is { } gc && p.Gamecpu is { } gcn)
            rows.Add(new BenchPartRow { Id = "gamecpu", Score = gc,
                Main = Med(gcn.T8.GetValueOrDefault("48")), Second = Med(gcn.T1.GetValueOrDefault("48")),
                Cv = Cv(gcn.T8.GetValueOrDefault("48")) });
        if (s.Arena is { } ar && p.Arena is { } an)
            rows.Add(new BenchPartRow { Id = "arena", Score = ar, Main = an.AvgFps, Second = an.Low1 });

        return rows;
    }

    /// <summary>Localized description of an error from the result file.</summary>
    private static string ErrorLine(JsonNode e)
    {
        // The location is core, CCD and logical processor when "lp" is present, otherwise the
        // thread, otherwise nothing. The detail is appended only when there is no offset. For
        // example, offset 255 adds ", offset 0xFF".
        if (e is null) return "";
        var pl = Polish;
        var where = e["lp"] is not null ? (pl ? $"rdzeń {e["core"]} (CCD {e["ccd"]}), procesor logiczny {e["lp"]}" : $"core {e["core"]} (CCD {e["ccd"]}), logical processor {e["lp"]}")
                  : e["thread"] is not null ? (pl ? "wątek " : "thread ") + e["thread"] : "";
        var s = (string)e["test"] + (where.Length > 0 ? ", " + where : "");
        if (e["offset"] is { } off) s += (pl ? ", offset 0x" : ", offset 0x") + ((long)off).ToString("X");
        if (e["expected"] is not null) s += (pl ? ", oczekiwano " : ", expected ") + e["expected"] + (pl ? ", otrzymano " : ", got ") + e["actual"];
        var det = (string)e["detail"] ?? "";
        if (det.Length > 0 && e["offset"] is null) s += ". " + det;
        return s;
    }
}
