/*
 * Runs a settings wizard in the background: it measures on a benchmark arena, searches for the
 * best settings, keeps a history of results and applies a chosen one. Start claims a single run
 * slot under a lock, stores time estimates and hands off to RunAsync on a thread-pool task.
 * RunAsync can first create a restore point, then journals the original state, starts an arena
 * (falling back from the GPU arena to a CPU one), drives ProSeekRunner through RunSeekAsync and
 * can repeat the search on a second arena. Results go to a JSON history of at most 20 entries.
 * Static properties such as Phase, Note, Progress and EndUtc are shared state; every update raises
 * Changed, and UI work is queued through Ui.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Engine.Management;
using lanneren.Services.Bench;

namespace lanneren.Services.Config;

/// Kreator ustawień: pomiar na arenie benchmarku, szukanie najlepszych ustawień, historia wyników i ich zastosowanie.
internal static class Configurator
{
    /// <summary>
    /// Shared options for answers, history and serialized seek views; IncludeFields also writes
    /// public fields, and nulls are omitted. The journal uses default options instead.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, IncludeFields = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// Guards only the claiming and releasing of _cts; a non-null _cts is what makes Running true.
    /// </summary>
    private static readonly object Gate = new();
    private static CancellationTokenSource? _cts;
    public static string? MinBench;
    /// <summary>
    /// Reset at the start of each RunSeekAsync call; Track measures elapsed time from it.
    /// </summary>
    private static DateTime _seekStart;
    /// <summary>
    /// GPU-wait fraction of a frame at or above which StartArenaAsync retries an auto-level CPU
    /// arena one graphics level higher.
    /// </summary>
    private const double GpuBoundWait = 0.25;

    public static string Phase { get; private set; } = "idle";      // idle | prep | arena | run | need | done | stop | error
    public static string? Note { get; private set; }                 // potrzebny benchmark / komunikat
    public static string? Error { get; private set; }
    public static string Arena { get; private set; } = "";
    public static ConfigResult? Last { get; private set; }
    public static bool Running => _cts != null;
    /// Szacowany postęp 0..1 całego przebiegu (główna szukająca i opcjonalnie druga).
    public static double Progress { get; private set; }
    public static DateTime? EndUtc { get; private set; }
    /// Druga szukająca na innej grze.
    public static bool InSecond { get; private set; }
    /// Przebieg z testami PRO (rdzenie, timer itp.).
    public static bool ProRun { get; private set; }

    /// <summary>
    /// Seconds from Estimate, stored by Start: the main search alone, the main run with warm-up,
    /// and the second search. Track and the switch to the second arena use them for Progress and
    /// EndUtc.
    /// </summary>
    private static double _estMainSeek, _estMain, _estSecond;

    public static event Action? Changed;

    /// Oszacowanie czasu w sekundach: szukająca główna, całość z rozgrzewką i druga szukająca.
    public static (double mainSec, double mainWarm, double secondSec, string arena, string second) Estimate(ConfigDiagnosis d, ConfigAnswers a)
    {
        // Estimate has a side effect: it writes a.FreeUser.
        bool pro = d?.Pro ?? false;
        a.FreeUser = !pro;
        // A laptop counts as on battery unless the user says it is on AC and the diagnosis does
        // not report battery; in that case the power-plan step is not counted.
        bool laptop = d != null && d.Laptop && (!a.OnAc || d.OnBattery);
        bool proNow = pro && ConfigAnswers.ProTests.Any(a.Wants);
        int setupSteps = ProSeekRunner.CountSteps(!laptop && a.Wants("plan"),
            a.Wants("svc"), proNow, proNow && a.Wants("prio"),
            proNow && a.Wants("timer"), proNow && a.Wants("focus"),
            proNow && a.Wants("cores"), proNow && a.Wants("shell"),
            a.Wants("gamemode"), proNow && a.Wants("cpumin"),
            proNow && a.Wants("standby"), a.FullTest);
        int loops = a.Loops;
        string main = a.GameKind == "aaa" ? "arena-gpu" : EsportArena(a);
        string secondArena = main == "arena-gpu" ? EsportArena(a) : "arena-gpu";
        // Per-loop seconds by arena. For arena-gpu with 2 loops, step is 12 + 24 × 3.5 = 96 s;
        // with 6 setup steps, seekSteps gives 11, so the main search is 1056 s.
        static double loopSec(string ar) => ar == "arena-gpu" ? 24 : ar == "arena2" ? 20 : 10;
        static double warmSec(string ar) => ar == "arena-gpu" ? 80 : 45;
        static double seekSteps(int rows) => rows + 1 + 4;
        double step(string ar) => 12 + loopSec(ar) * (1.5 + loops);
        double seekMainEst = seekSteps(setupSteps) * step(main);
        // A restore point adds a flat 40 s to the main total.
        double autoBench = a.RestorePoint ? 40 : 0; // punkt przywracania
        string secondChoice = a.SecondMode;
        // "full" repeats every search step on the second arena; any other non-skip mode counts 6
        // steps. For example, the CPU arena with 2 loops gives 45 + 6 × 47 = 327 s.
        double secondEst = secondChoice == "skip" ? 0 : warmSec(secondArena)
            + (secondChoice == "full" ? seekSteps(setupSteps) : 6) * step(secondArena);
        // mainWarm adds 20 s, the restore-point time and the arena warm-up to the search. In the
        // example above, 20 + 0 + 80 + 1056 = 1156 s.
        return (seekMainEst, 20 + autoBench + warmSec(main) + seekMainEst, secondEst, main, secondArena);
    }
    /// <summary>
    /// Any value other than "arena2" selects the plain CPU arena.
    /// </summary>
    internal static string EsportArena(ConfigAnswers a) => (a.EsportArena == "arena2" ? "arena2" : "arena");
    /// <summary>
    /// An unknown id yields an empty name.
    /// </summary>
    internal static string ArenaName(string id) => id switch { "arena-gpu" => L("bench_arena_gpu"), "arena" => L("bench_arena_cpu"), "arena2" => L("bench_arena2"), _ => "" };

    private static string Dir => Path.Combine(lanneren.Core.AppPaths.Data, "config");
    private static string JournalPath => Path.Combine(Dir, "session.json");
    private static string HistoryPath => Path.Combine(Dir, "history.json");
    private static string AnswersPath => Path.Combine(Dir, "answers.json");

    // Zapamiętane odpowiedzi
    public static ConfigAnswers? LoadAnswers()
    {
        try
        {
            // A missing file yields null, and any read or parse failure is logged and also returns
            // null.
            var a = File.Exists(AnswersPath) ? JsonSerializer.Deserialize<ConfigAnswers>(File.ReadAllText(AnswersPath), Json) : null;
            // If the stored JSON has no Length property, it is derived from older fields: Second
            // "full" gives 4, Precise gives 3, otherwise 2.
            if (a != null && !File.ReadAllText(AnswersPath).Contains("\"Length\"", StringComparison.Ordinal))
                a.Length = a.Second == "full" ? 4 : a.Precise ? 3 : 2;
            return a;
        }
        catch (Exception ex) { Debug.WriteLine($"[Config] LoadAnswers: {ex.Message}"); return null; }
    }
    public static void SaveAnswers(ConfigAnswers a)
    {
        // Failures are only logged, so the caller never sees a save error.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(AnswersPath, JsonSerializer.Serialize(a, Json)); }
        catch (Exception ex) { Debug.WriteLine($"[Config] SaveAnswers: {ex.Message}"); }
    }

    /// Uruchamia kreator w tle; false, gdy trwa już pomiar albo benchmark jest niedostępny.
    public static bool Start(ConfigDiagnosis d, ConfigAnswers a)
    {
        // Creating _cts inside the lock means two concurrent calls cannot both pass. The call is
        // refused while a run, a search or a benchmark is active, or when the benchmark is not
        // live.
        lock (Gate) { if (_cts != null || ProSeekRunner.IsRunning || BenchController.Running || !d.BenchLive) return false; _cts = new(); }
        Error = "";
        Arena = "";
        var est = Estimate(d, a);
        _estMainSeek = est.mainSec; _estMain = est.mainWarm; _estSecond = est.secondSec;
        // ProRun uses only the diagnosis flag; RunAsync later also requires catalog access before
        // PRO tests actually run.
        Progress = 0; InSecond = false; ProRun = d.Pro && ConfigAnswers.ProTests.Any(a.Wants);
        // First end-time guess: full main run plus second search. Track refines it once the search
        // reports progress.
        EndUtc = DateTime.UtcNow.AddSeconds(est.mainWarm + est.secondSec);
        BenchController.QuietTray = true;
        Ui(Engine.Windows.ConfigRunWindow.Open);
        Set("prep", L("cfg_note_prep"));
        // The token source is captured here so RunAsync works with this run's instance.
        var cts = _cts;
        // Fire-and-forget: RunAsync catches its own failures and reports them through Phase and
        // Error.
        _ = Task.Run(() => RunAsync(d, a, cts));
        return true;
    }

    public static void Stop()
    {
        // Only signals the run to end; RunAsync does the cleanup, closes the window and records
        // the stopped result.
        try { _cts?.Cancel(); ProSeekRunner.Stop(); Ui(BenchController.Stop); }
        catch (Exception ex) { Debug.WriteLine($"[Config] Stop: {ex.Message}"); }
    }

    private static async Task RunAsync(ConfigDiagnosis d, ConfigAnswers a, CancellationTokenSource cts)
    {
        var opt = new ConfigResult { Pro = d.Pro, Answers = a, Cpu = d.Cpu, Gpu = d.Gpu };
        bool seeking = false;
        // KeepAwake and SeekForce are set here and always undone in the finally block.
        KeepAwake.Acquire();
        OverlayManualProPrefs.SeekForce = true;
        ProSeekRunner.LiveClear();
        Exception? fatal = null;
        try
        {
            try
            {
                // Without an App instance the run ends as an error with the message "app".
                if (App.Current is not App primary) throw new InvalidOperationException("app");
                if (a.RestorePoint)
                {
                    try
                    {
                        Set("prep", L("cfg_note_restore"));
                        // The restore point is created on the thread pool. The loop wakes each
                        // second to show elapsed seconds, but creation itself does not observe
                        // cancellation.
                        var rp = Task.Run(() => Engine.Management.RestorePointManager.CreateRestorePointDetailed() == Engine.Management.RestorePointManager.RestorePointResult.Created);
                        var rpStart = DateTime.UtcNow;
                        while (!rp.IsCompleted) { await Task.WhenAny(rp, Task.Delay(1000)).ConfigureAwait(false); if (!rp.IsCompleted) Set("prep", string.Format(CultureInfo.CurrentCulture, L("cfg_note_restore_t"), (int)(DateTime.UtcNow - rpStart).TotalSeconds)); }
                        // True only when the manager reports the point as Created.
                        opt.RestorePoint = rp.Result;
                        await WaitRestoreQuietAsync(cts.Token).ConfigureAwait(false); // pomiar bez obciążenia tła Windows po punkcie przywracania
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { Debug.WriteLine($"[Config] restore: {ex.Message}"); }
                }
                cts.Token.ThrowIfCancellationRequested();

                // The original state is journaled before anything changes, so RecoverIfNeeded can
                // restore it after an interrupted run.
                var basic = ProSeekRunner.CaptureOrigin(primary);
                WriteJournal(basic.Item1, basic.Item2, basic.Item3);
                string arenaId = a.GameKind == "aaa" ? "arena-gpu" : EsportArena(a);
                var source = await StartArenaAsync(arenaId, a, cts.Token).ConfigureAwait(false);
                // If the GPU arena fails to start, the esport CPU arena is tried once in its
                // place.
                if (source == null && arenaId == "arena-gpu")
                {
                    Set("arena", L("cfg_note_gpu_fallback"));
                    arenaId = EsportArena(a);
                    source = await StartArenaAsync(arenaId, a, cts.Token).ConfigureAwait(false);
                }
                // The message "stop" on cancellation is recognized in the failure path below;
                // otherwise the arena's Error or "arena" is used.
                if (source == null) throw new InvalidOperationException(cts.IsCancellationRequested ? "stop" : (Error.Length > 0 ? Error : "arena"));

                opt.Arena = arenaId; Arena = arenaId;
                // The power-plan step runs only on a desktop, or on a laptop that is on AC and not
                // on battery.
                var steps = a.Wants("plan") && (!d.Laptop || (a.OnAc && !d.OnBattery));
                // PRO tests need both the diagnosed PRO flag and live catalog access; FreeUser is
                // overwritten to match.
                bool ctxPro = d.Pro && primary.HasProCatalogAccess();
                a.FreeUser = !ctxPro;
                bool px = ctxPro && ConfigAnswers.ProTests.Any(a.Wants);
                ProSeekRunner.UseSetup(a.Loops * 10, steps, a.Wants("svc"), px, px && a.Wants("prio"),
                    px && a.Wants("timer"), px && a.Wants("focus"), px && a.Wants("cores"), px && a.Wants("shell"), false);
                ProSeekRunner.UseExtras(a.Wants("gamemode"), px && a.Wants("cpumin"), px && a.Wants("standby"), a.FullTest);
                // The main search runs without a reference view; only a non-full second search is
                // given the main view.
                ProSeekRunner.UseConfigurator(null);
                // From here on, a failure must stop the runner and may save a partial view.
                seeking = true;
                var view = await RunSeekAsync(source, cts).ConfigureAwait(false);
                // Order matters: stop the arena, wait up to 10 s for its worker to go, wait up to
                // 60 s for the runner to go idle, then let the system settle.
                Ui(BenchController.Stop);
                await WaitArenaExitAsync().ConfigureAwait(false);
                await WaitSeekIdleAsync().ConfigureAwait(false);
                await ProSeekRunner.SettleAfterArenaAsync().ConfigureAwait(false);

                // Re-read after the runner is idle, so the phase reflects its final state.
                view = ProSeekRunner.Read();
                // The second arena runs only after a completed main search that was not cancelled.
                if (view.Phase == "done" && !cts.IsCancellationRequested && a.SecondMode != "skip")
                {
                    var second = arenaId == "arena-gpu" ? EsportArena(a) : "arena-gpu";
                    bool secondFull = a.SecondMode == "full";
                    InSecond = true;
                    // Progress jumps to the main share of the total. For example, 1156 / (1156 +
                    // 327) ≈ 0.78.
                    Progress = _estMain + _estSecond > 0 ? _estMain / (_estMain + _estSecond) : 1.0;
                    EndUtc = DateTime.UtcNow.AddSeconds(_estSecond);
                    Arena = second;
                    var src2 = await StartArenaAsync(second, a, cts.Token).ConfigureAwait(false);
                    // gdy druga arena nie wystartuje, zostaje wynik pierwszej
                    if (src2 == null) { Arena = arenaId; opt.Note2 = cts.IsCancellationRequested ? "" : L(second == "arena-gpu" ? "cfg_second_no_gpu" : "cfg_second_fail"); }
                    else
                    {
                        Arena = second;
                        // A "full" second run searches from scratch; otherwise it is given the
                        // main view.
                        ProSeekRunner.UseConfigurator(secondFull ? null : view);
                        var view2 = await RunSeekAsync(src2, cts).ConfigureAwait(false);
                        Ui(BenchController.Stop);
                        await WaitArenaExitAsync().ConfigureAwait(false);
                        await WaitSeekIdleAsync().ConfigureAwait(false);
                        var read2 = ProSeekRunner.Read();
                        // The second result is kept only when its search completed; the first
                        // result stands otherwise.
                        if (read2.Phase == "done") { opt.Arena2 = second; opt.View2Json = JsonSerializer.Serialize(read2, Json); }
                        Arena = arenaId;
                    }
                    ProSeekRunner.UseConfigurator(null);
                }

                opt.Phase = view.Phase;
                opt.ViewJson = JsonSerializer.Serialize(view, Json);
                opt.Report = ProSeekRunner.BuildReport(view);
                // Up to 8 background entries from the Consider group, only when the user asked for
                // suggestions; memory is appended when MemMb is positive.
                opt.Suggest = d.Background.Where(p => p.Group == BgGroup.Consider && a.SuggestBackground)
                    .Select(p => p.Title + (p.MemMb > 0 ? $" ({p.MemMb} MB)" : "")).Take(8).ToList();

                // przebieg domknięty: dziennik stanu nie jest już potrzebny
                ClearJournal();
                // A completed run always enters history. A stopped or failed one goes through
                // SavePartial, which keeps it only if something was measured, and the runner's
                // phase becomes the note.
                if (view.Phase == "done") { AddHistory(opt); Last = opt; Set("done", ""); }
                else { opt.Phase = cts.IsCancellationRequested ? "stop" : "error"; SavePartial(opt); Last = opt; Set(cts.IsCancellationRequested ? "stop" : "error", view.Phase); }
            }
            catch (Exception ex) { fatal = ex; }

            if (fatal != null)
            {
                // A run counts as stopped on cancellation, on OperationCanceledException, or on
                // the "stop" message thrown when the arena did not start after a cancel.
                bool stop = cts.IsCancellationRequested || fatal is OperationCanceledException || fatal.Message == "stop";
                if (seeking) ProSeekRunner.Stop();
                Ui(BenchController.Stop);
                await WaitSeekIdleAsync().ConfigureAwait(false);
                await WaitArenaExitAsync().ConfigureAwait(false);
                if (!seeking) RecoverIfNeeded();
                ClearJournal();
                // A stop leaves Error empty so the UI does not show it as a failure.
                Error = stop ? "" : fatal.Message;
                opt.Phase = stop ? "stop" : "error";
                if (seeking)
                {
                    // Partial measurements are saved only when no view was stored yet and at least
                    // one non-base row was measured.
                    try { var v = ProSeekRunner.Read(); if (string.IsNullOrEmpty(opt.ViewJson) && Measured(v)) { opt.ViewJson = JsonSerializer.Serialize(v, Json); opt.Report = ProSeekRunner.BuildReport(v); } }
                    catch (Exception ex) { Debug.WriteLine($"[Config] partial read: {ex.Message}"); }
                }
                SavePartial(opt);
                Last = opt;
                Set(stop ? "stop" : "error", Error);
            }
        }
        finally
        {
            // Cleanup runs on success, stop and failure alike; releasing _cts under the lock makes
            // Running false again.
            OverlayManualProPrefs.SeekForce = false;
            KeepAwake.Release();
            ProSeekRunner.UseConfigurator(null);
            lock (Gate) _cts = null;
            BenchController.QuietTray = false;
            await ProSeekRunner.SettleAfterArenaAsync().ConfigureAwait(false);
            Ui(Engine.Windows.ConfigRunWindow.CloseIt);
            Ui(BenchController.HideTrayForConfig);
            // Raised last so listeners see the final Phase, Last and Running values.
            Changed?.Invoke();
        }
    }

    /// Czeka, aż procesy punktu przywracania ucichną (3 sprawdzenia z rzędu), najwyżej 120 s.
    private static async Task WaitRestoreQuietAsync(CancellationToken ct)
    {
        // The case-variant names collapse under the case-insensitive Distinct in
        // ProcessesCpuTicks.
        var names = new[] { "SrTasks", "VSSVC", "srtasks", "rstrui" };
        var start = DateTime.UtcNow;
        var prev = ProcessesCpuTicks(names);
        int quiet = 0;
        while ((DateTime.UtcNow - start).TotalSeconds < 120)
        {
            // Cancellation surfaces here as an exception that RunAsync rethrows.
            await Task.Delay(1000, ct).ConfigureAwait(false);
            long now = ProcessesCpuTicks(names);
            // Ticks are 100 ns, so 10000 ticks make 1 ms. For example, 150000 ticks in one second
            // is 15 ms and counts as quiet.
            double cpu = (now - prev) / 10000.0; // ms czasu procesora w przedziale 1 s
            prev = now;
            // Three quiet seconds in a row end the wait; one busy second resets the count. A
            // process exiting between samples makes the difference negative, which also counts as
            // quiet.
            quiet = cpu < 20 ? quiet + 1 : 0;      // poniżej ~2 % jednego rdzenia
            if (quiet >= 3) break;
            Set("prep", string.Format(CultureInfo.CurrentCulture, L("cfg_note_restore_w"), (int)(DateTime.UtcNow - start).TotalSeconds, 120));
        }
        ProSeekRunner.TraceLine($"punkt przywracania: tlo Windows spokojne po {(DateTime.UtcNow - start).TotalSeconds:0} s");
        Set("prep", L("cfg_note_restore_done"));
    }
    private static long ProcessesCpuTicks(string[] names)
    {
        // Sums processor time over every running process with a matching name; processes that
        // cannot be read add nothing, and each is disposed.
        long t = 0;
        foreach (var n in names.Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var p in Process.GetProcessesByName(n))
            {
                try { t += p.TotalProcessorTime.Ticks; }
                catch { }
                finally { p.Dispose(); }
            }
        return t;
    }

    /// Start areny; przy automatycznym poziomie grafiki areny CPU podnosi go, gdy karta graficzna ogranicza klatkę.
    private static async Task<ArenaSeekSource?> StartArenaAsync(string arena, ConfigAnswers a, CancellationToken ct)
    {
        // Levels are clamped to 0..3; 0 means auto, which starts at level 1.
        int gfxLevel = Math.Clamp(a.GfxLevel, 0, 3);
        bool auto = gfxLevel == 0;
        if (auto) gfxLevel = 1;
        for (;;)
        {
            var try1 = await StartArenaOnceAsync(arena, a, gfxLevel, ct).ConfigureAwait(false);
            // The first start result is kept on failure, for the GPU arena, for a fixed level, at
            // level 3 or after cancellation.
            if (try1 == null || arena == "arena-gpu" || !auto || gfxLevel >= 3 || ct.IsCancellationRequested) return try1;
            // Example: at level 1 the GPU blocks 40% of the frame, so the arena is restarted at
            // level 2; if level 2 shows 10%, that source is returned.
            double wait = try1.GpuWait(2);
            if (wait < GpuBoundWait) return try1;
            ProSeekRunner.TraceLine($"arena: karta blokuje {wait * 100:0}% klatki na poziomie grafiki {gfxLevel}, start na poziomie {gfxLevel + 1}");
            try1.Dispose();
            Ui(BenchController.Stop);
            await WaitArenaExitAsync().ConfigureAwait(false);
            gfxLevel++;
        }
    }

    private static async Task<ArenaSeekSource?> StartArenaOnceAsync(string arena, ConfigAnswers a, int level, CancellationToken ct)
    {
        Set("arena", L(arena == "arena-gpu" ? "cfg_note_arena_gpu" : "cfg_note_arena_cpu"));
        var tcs = new TaskCompletionSource<string?>();
        // BenchController.StartAsync runs on the UI thread; a null result means success, and an
        // exception becomes an error text prefixed "start:".
        Ui(async () =>
        {
            try { tcs.TrySetResult(await BenchController.StartAsync(arena, 0, null, false, false, ConfigMonitor.AppMonitorId(), true, level, false)); }
            catch (Exception ex) { tcs.TrySetResult("start:" + ex.Message); }
        });
        var start = await tcs.Task.ConfigureAwait(false);
        if (start != null) { Error = start; return null; }
        if (BenchController.Worker is not { } w) return null;
        var source = new ArenaSeekSource(w, a.Loops);
        // Time limits for the first loop are 90, 75 or 60 s by arena, and for warm-up 48, 40 or 30
        // s.
        double waitSec = arena == "arena-gpu" ? 90.0 : arena == "arena2" ? 75.0 : 60.0;
        if (!source.WaitFirst(ct, TimeSpan.FromSeconds(waitSec), ArenaNote))
        { if (!ct.IsCancellationRequested) Error = w.IsRunning ? "noloops" : "exit"; source.Dispose(); Ui(BenchController.Stop); await WaitArenaExitAsync().ConfigureAwait(false); return null; }
        if (!source.Warm(ct, TimeSpan.FromSeconds(arena == "arena-gpu" ? 48.0 : arena == "arena2" ? 40.0 : 30.0), ArenaNote))
        { if (!ct.IsCancellationRequested) Error = w.IsRunning ? "noloops" : "exit"; source.Dispose(); Ui(BenchController.Stop); await WaitArenaExitAsync().ConfigureAwait(false); return null; }
        return source;
    }
    private static void ArenaNote(string text) => Set("arena", text);

    /// Prowadzi szukającą do końca: postęp i pasek w zasobniku; zatrzymuje ją po anulowaniu lub zamknięciu areny.
    private static async Task<SeekView> RunSeekAsync(ArenaSeekSource source, CancellationTokenSource cts)
    {
        Set("run", L("cfg_note_run"));
        _seekStart = DateTime.UtcNow;
        // The source is owned from here on and disposed when this method returns.
        ProSeekRunner.Start(source);
        try
        {
            while (true)
            {
                // Polls every 400 ms, updating progress, tray and listeners each time.
                await Task.Delay(400).ConfigureAwait(false);
                var v = ProSeekRunner.Read();
                Track(v);
                UpdateTray(v);
                Changed?.Invoke();
                // Returns only when the runner is no longer running and reports a terminal phase.
                if (!v.Running && v.Phase is "done" or "stop" or "need" or "error" or "idle") return v;
                if (!cts.IsCancellationRequested && BenchController.Worker != null) continue;
                // After cancellation or once the arena worker is gone, Stop is called on every
                // poll until the runner reports a terminal phase.
                ProSeekRunner.Stop();
            }
        }
        finally { source.Dispose(); }
    }

    /// Szacuje postęp całości i czas końca z postępu bieżącej szukającej.
    private static void Track(SeekView v)
    {
        try
        {
            double p = Math.Clamp(v.Progress, 0, 1);
            double totalAll = _estMain + _estSecond;
            double mainFrac = totalAll > 0 ? _estMain / totalAll : 1.0;
            double elapsed = (DateTime.UtcNow - _seekStart).TotalSeconds;
            double seekEst = InSecond ? _estSecond : _estMainSeek;
            // Below 4% progress the estimate is used; after that the remaining time is
            // extrapolated from elapsed time. Example: 300 s at p = 0.5 leaves 300 s.
            double etaSec = p > 0.04 ? elapsed * (1 - p) / p : Math.Max(0.0, seekEst - elapsed);
            if (!InSecond)
            {
                // w trakcie głównej doliczamy drugą, skalowaną tempem głównej
                double adj = p > 0.04 && _estMainSeek > 0 ? Math.Clamp(elapsed / p / _estMainSeek, 0.5, 3.0) : 1.0;
                etaSec += _estSecond * adj;
            }
            // The main search fills the first mainFrac of the bar and the second search fills the
            // rest.
            Progress = InSecond ? mainFrac + (1 - mainFrac) * p : mainFrac * p;
            // Ten seconds are added for stopping and settling.
            EndUtc = DateTime.UtcNow.AddSeconds(etaSec + 10);
        }
        catch { }
    }

    private static async Task WaitArenaExitAsync()
    {
        // Waits at most 100 × 100 ms = 10 s for the arena worker to disappear.
        for (int i = 0; i < 100 && BenchController.Worker != null; i++)
            await Task.Delay(100).ConfigureAwait(false);
    }
    private static async Task WaitSeekIdleAsync()
    {
        // Waits at most 600 × 100 ms = 60 s for the runner to go idle.
        for (int i = 0; i < 600 && ProSeekRunner.IsRunning; i++)
            await Task.Delay(100).ConfigureAwait(false);
    }

    /// Postęp w zasobniku: bieżący wiersz i FPS.
    private static void UpdateTray(SeekView v)
    {
        try
        {
            // Uses the current row's title when the index is valid, otherwise the runner's note;
            // FPS is appended only when positive.
            string label = v.Index >= 0 && v.Index < v.Rows.Count ? v.Rows[v.Index].Title : v.Note;
            var text = v.Fps > 0 ? $"{label} · {v.Fps:0} FPS" : label;
            Ui(() => BenchController.ConfigProgress(L("cfg_title"), text, v.Progress));
        }
        catch { }
    }

    /// Stosuje wynik w trybie mode (bez dostępu PRO tylko basic) i zapisuje czas zastosowania.
    public static bool Apply(ConfigResult r, string mode)
    {
        try
        {
            var view = r.View();
            // There is nothing to apply without a stored view, and nothing is applied while a
            // search is running.
            if (view == null || ProSeekRunner.IsRunning) return false;
            bool proOk = false;
            try { proOk = (Microsoft.UI.Xaml.Application.Current as App)?.HasProCatalogAccess() == true; } catch { }
            // Without PRO catalog access every mode is reduced to "basic".
            if (mode != "basic" && !proOk) mode = "basic";
            bool started = ProSeekRunner.ApplyFrom(view, mode);
            if (started)
            {
                // Stored as local time in the short general format, then written back over the
                // history entry with the same Id.
                r.Applied = DateTime.Now.ToString("g");
                UpdateHistory(r);
            }
            return started;
        }
        catch (Exception ex) { Debug.WriteLine($"[Config] Apply: {ex.Message}"); return false; }
    }

    // Historia wyników
    public static List<ConfigResult> History()
    {
        try
        {
            if (!File.Exists(HistoryPath)) return new List<ConfigResult>();
            // A missing file, a null result or a parse failure all give an empty list, so the next
            // save overwrites whatever was there.
            return JsonSerializer.Deserialize<List<ConfigResult>>(File.ReadAllText(HistoryPath), Json) ?? new List<ConfigResult>();
        }
        catch (Exception ex) { Debug.WriteLine($"[Config] History: {ex.Message}"); return new(); }
    }
    /// <summary>
    /// True when any row other than "base" has State 2.
    /// </summary>
    internal static bool Measured(SeekView v) => v != null && v.Rows.Any(x => x.State == 2 && x.Id != "base");
    private static void SavePartial(ConfigResult r)
    {
        try
        {
            if (!Measured(r.View())) return;
            // An older entry with the same Id is replaced; the new one goes first and only the 20
            // newest are kept.
            var all = History().Where(x => x.Id != r.Id).ToList();
            all.Insert(0, r);
            SaveHistory(all.Take(20).ToList());
        }
        catch (Exception ex) { Debug.WriteLine($"[Config] partial: {ex.Message}"); }
    }
    public static ConfigResult? LastDone() => History().FirstOrDefault(x => x.Phase == "done");
    private static void AddHistory(ConfigResult r)
    {
        var all = History();
        all.Insert(0, r);
        SaveHistory(all.Take(20).ToList());
    }
    private static void UpdateHistory(ConfigResult r)
    {
        var all = History();
        int i = all.FindIndex(x => x.Id == r.Id);
        // An unknown Id leaves the list unchanged, but it is still rewritten.
        if (i >= 0) all[i] = r;
        SaveHistory(all);
    }
    public static void RemoveHistory(string id)
    {
        SaveHistory(History().Where(x => x.Id != id).ToList());
        Changed?.Invoke();
    }
    private static void SaveHistory(List<ConfigResult> all)
    {
        try { Directory.CreateDirectory(Dir); File.WriteAllText(HistoryPath, JsonSerializer.Serialize(all, Json)); }
        catch (Exception ex) { Debug.WriteLine($"[Config] save: {ex.Message}"); }
    }

    // Dziennik stanu wyjściowego (odtwarzanie po przerwanym przebiegu)
    private sealed class Journal
    {
        public DateTime AtUtc { get; set; }
        public bool ProOn { get; set; }
        public bool BasicOn { get; set; }
        public string Plan { get; set; } = "";
    }
    private static void WriteJournal(bool proOn, bool basicOn, string plan)
    {
        try { Directory.CreateDirectory(Dir); File.WriteAllText(JournalPath, JsonSerializer.Serialize(new Journal { AtUtc = DateTime.UtcNow, ProOn = proOn, BasicOn = basicOn, Plan = plan })); }
        catch (Exception ex) { Debug.WriteLine($"[Config] journal write: {ex.Message}"); }
    }
    private static void ClearJournal()
    {
        try { if (File.Exists(JournalPath)) File.Delete(JournalPath); } catch { }
    }
    /// Po przerwanym przebiegu przywraca stan zapisany w dzienniku i usuwa dziennik.
    public static void RecoverIfNeeded()
    {
        try
        {
            if (!File.Exists(JournalPath) || Running) return;
            if (Microsoft.UI.Xaml.Application.Current is not App app) return;
            // The journal is deleted after a recovery attempt even when it deserializes to null; a
            // read or parse exception leaves it on disk.
            var j = JsonSerializer.Deserialize<Journal>(File.ReadAllText(JournalPath));
            if (j != null) ProSeekRunner.RecoverAfterCrash(app, j.ProOn, j.BasicOn, j.Plan);
            ClearJournal();
        }
        catch (Exception ex) { Debug.WriteLine($"[Config] RecoverIfNeeded: {ex.Message}"); }
    }

    private static void Set(string phase, string? note)
    {
        // Changed is raised on whichever thread calls Set, often the background run task.
        Phase = phase; Note = note;
        ProSeekRunner.LiveLog(note);
        Changed?.Invoke();
    }
    /// <summary>
    /// Queues the action on the UI dispatcher without waiting for it to run.
    /// </summary>
    private static void Ui(Action a) => lanneren.Core.Compat.UiDispatcher.Enqueue(a, null);
    private static string L(string key) => lanneren.Core.LangExtension.Get(key, null);
}
