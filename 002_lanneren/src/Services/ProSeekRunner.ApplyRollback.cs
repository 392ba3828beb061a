/*
 * Helpers for a seek run that applies candidate settings, waits for Windows to settle, restores
 * the starting state, writes the report and saves the winning picks. Shared static state (the
 * _view model guarded by Gate, _servicesTouched, _basicPaused, _svcRestoreWin/_svcRestoreXbox,
 * _proWhy, _live, _reportPath) links the steps. StartPro or HoldPro brings PRO up before PRO rows
 * are timed, and Push applies one candidate Cfg with the WaitPlan, WaitServicesQuiet and
 * WaitExplorer pollers used to let changes finish first. Rollback undoes everything in reverse
 * order, Finish publishes the result and saves history, and ApplyCore writes the chosen picks into
 * profiles and Basic settings afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Scripts.Basic;
using MeasureState = lanneren.Services.SeekState;

namespace lanneren.Services
{
    internal static partial class ProSeekRunner
    {
        /// <summary>
        /// Marks the row with this Id as Skipped under Gate and returns a copy, so the caller holds
        /// a snapshot that later edits to the shared row do not reach. With optOut left true the
        /// row is also marked NotWorking with the same reason. Avg and Low are zeroed so the row
        /// cannot rank, and Version is bumped so the view redraws. First throws if no row has this
        /// Id.
        /// </summary>
        private static SeekRow Fail(List<SeekRow> rows, string id, string detail, bool optOut = true)
        {
            lock (Gate) { var r = rows.First(row => row.Id == id); r.State = MeasureState.Skipped; r.Detail = detail;
                if (optOut) { r.Check = CheckResult.NotWorking; r.CheckWhy = detail; }
                r.Avg = r.Low = 0; _view!.Waiting = false; _view.Note = detail; _view.Version++; return r.Copy(); }
        }

        // A plan change is asynchronous, so asking powercfg right away can still return the old
        // plan. Wait a little instead of timing a row against the wrong plan.
        private static bool WaitPlan(string guid, CancellationTokenSource cts)
        {
            // Polls every 250 ms for at most 8 seconds, about 32 checks.
            var until = DateTime.UtcNow.AddSeconds(8);
            while (DateTime.UtcNow < until)
            {
                // Cancellation is turned into an exception so the whole run unwinds instead of
                // returning a false that callers would read as a failed plan switch.
                if (cts.IsCancellationRequested) throw new OperationCanceledException();
                if (ActivePlan().Equals(guid, StringComparison.OrdinalIgnoreCase)) return true;
                Thread.Sleep(250);
            }
            // One last check after the deadline, so a plan that became active during the final
            // sleep still counts as a success.
            return ActivePlan().Equals(guid, StringComparison.OrdinalIgnoreCase);
        }

        // Stopping/starting a service is asynchronous too. Measuring while the manager is still
        // busy would credit or blame the service for time it had not finished paying for.
        private static void WaitServicesQuiet(IReadOnlyList<string> names, CancellationTokenSource cts)
        {
            // Gives up after 12 seconds without any error, so measuring goes on even if a service
            // is still pending.
            var until = DateTime.UtcNow.AddSeconds(12);
            while (DateTime.UtcNow < until && AnyPending(names))
            {
                if (cts.IsCancellationRequested) throw new OperationCanceledException();
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// True as soon as any listed service is starting, stopping, continuing or pausing. A
        /// service that cannot be opened or queried is skipped by the empty catch and counts as
        /// quiet, and an empty list gives false.
        /// </summary>
        private static bool AnyPending(IReadOnlyList<string> names)
        {
            foreach (var n in names)
                try { using var s = new System.ServiceProcess.ServiceController(n); s.Refresh();
                    if (s.Status is System.ServiceProcess.ServiceControllerStatus.StartPending
                        or System.ServiceProcess.ServiceControllerStatus.StopPending
                        or System.ServiceProcess.ServiceControllerStatus.ContinuePending
                        or System.ServiceProcess.ServiceControllerStatus.PausePending) return true; }
                catch { }
            return false;
        }

        /// <summary>
        /// Collects the listed services that are in the given status right now, compared without
        /// regard to case. Names that fail to query are left out, and duplicates collapse into one
        /// entry.
        /// </summary>
        private static HashSet<string> NamesIn(IReadOnlyList<string> names, System.ServiceProcess.ServiceControllerStatus status)
        {
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in names)
                try { using var s = new System.ServiceProcess.ServiceController(n); s.Refresh();
                    if (s.Status == status) found.Add(n); }
                catch { }
            return found;
        }

        // Closing or opening explorer is not instant.
        private static void WaitExplorer(bool running, CancellationTokenSource cts)
        {
            // Waits up to 8 seconds, polling every 200 ms, for explorer to be present (running
            // true) or gone (running false). A timeout returns silently.
            var until = DateTime.UtcNow.AddSeconds(8);
            while (DateTime.UtcNow < until)
            {
                if (cts.IsCancellationRequested) throw new OperationCanceledException();
                if (ExplorerUp() == running) return;
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Any process named explorer counts. The Process objects are disposed in finally, so their
        /// handles are released even though only the count is read.
        /// </summary>
        private static bool ExplorerUp()
        {
            var procs = Process.GetProcessesByName("explorer");
            try { return procs.Length > 0; }
            finally { foreach (var p in procs) p.Dispose(); }
        }

        /// <summary>
        /// Like NamesIn but only counts. Because it walks the list rather than a set, a name listed
        /// twice is counted twice.
        /// </summary>
        private static int CountStatus(IReadOnlyList<string> names, System.ServiceProcess.ServiceControllerStatus status)
        {
            int n = 0;
            foreach (var name in names)
                try { using var s = new System.ServiceProcess.ServiceController(name); s.Refresh();
                    if (s.Status == status) n++; }
                catch { }
            return n;
        }

        // Remember that services were touched so everything is put back at the end.
        // Best effort: never let this throw into a run.
        private static void SetServices(bool xbox, IReadOnlyList<string> names, bool stop)
        {
            // An empty list returns before the flag is set, so a no-op call does not trigger
            // RestoreServices later.
            if (names.Count == 0) return;
            // The flag is set before the call, so services are restored at the end even when
            // stopping or starting throws partway through.
            _servicesTouched = true;
            try
            {
                // The xbox flag picks XboxServiceTweaks or ServiceTweaks, and stop picks Stop or
                // Start. Each async call is blocked on with GetAwaiter().GetResult().
                if (xbox) { if (stop) XboxServiceTweaks.StopSelectedAsync(names).GetAwaiter().GetResult(); else XboxServiceTweaks.StartSelectedAsync(names).GetAwaiter().GetResult(); }
                else { if (stop) ServiceTweaks.StopSelectedAsync(names).GetAwaiter().GetResult(); else ServiceTweaks.StartSelectedAsync(names).GetAwaiter().GetResult(); }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs only when SetServices touched something. It first calls StartSelectedAsync with an
        /// empty list on both tweak classes, then reapplies Basic's service optimization if Basic
        /// was on when the run began. The Xbox part is reapplied only when TurnOfXbox is set.
        /// Errors are swallowed, and _servicesTouched is not reset here.
        /// </summary>
        private static void RestoreServices(App app, Origin origin)
        {
            if (!_servicesTouched) return;
            try
            {
                ServiceTweaks.StartSelectedAsync(Array.Empty<string>()).GetAwaiter().GetResult();
                XboxServiceTweaks.StartSelectedAsync(Array.Empty<string>()).GetAwaiter().GetResult();
                // When Basic was off at the start, only the two start calls above take effect.
                if (!origin.BasicOn) return;
                var pc = new OptimizePC();
                pc.OptimizeWindowsServices(true).GetAwaiter().GetResult();
                if (app.TurnOfXbox) pc.XboxOptimizeServices(true).GetAwaiter().GetResult();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Every row from the one with this Id to the end that is still Pending becomes Skipped.
        /// Rows already Done or Skipped keep their state. Detail is replaced only when a non-empty
        /// text is given.
        /// </summary>
        private static void SkipFrom(List<SeekRow> rows, string id, string detail = "")
        {
            lock (Gate)
            {
                // An unknown Id gives -1, which Math.Max turns into 0, so every pending row is
                // skipped.
                var i = rows.FindIndex(r => r.Id == id);
                for (int k = Math.Max(0, i); k < rows.Count; k++)
                    if (rows[k].State == MeasureState.Pending) { rows[k].State = MeasureState.Skipped; if (detail.Length > 0) rows[k].Detail = detail; }
                _view!.Version++;
            }
        }

        // A final set that scored worse than the baseline does not go into the report.
        private static void Finish(SeekRow before, SeekRow after, List<SeekPick> picks, bool proTested)
        {
            // Worse means both rows finished, the baseline average is positive, and either the
            // average fell below 92% or the 1% low fell below 90% of a positive baseline low.
            // Example with a baseline of 100/50: 91/50 is worse (91 < 92), 95/44 is worse (44 <
            // 45), and 95/46 is kept.
            bool final = before.State == MeasureState.Done && after.State == MeasureState.Done
                && before.Avg > 0 && (after.Avg < before.Avg * 0.92
                    || (before.Low > 0 && after.Low < before.Low * 0.9));
            if (final)
            {
                CrashProbe.Line($"[ProSeek] final set worse than before ({before.Avg:0}/{before.Low:0} -> {after.Avg:0}/{after.Low:0}), no recommendation");
                // The view gets an empty pick list and PlanWins is cleared below, so the report
                // and the apply step have nothing to offer.
                picks = new List<SeekPick>();
            }
            lock (Gate)
            {
                if (final) _view!.PlanWins = false;
                _view!.Phase = "done"; _view.Waiting = false; _view.ProTested = proTested;
                _view.BeforeAvg = before.Avg; _view.BeforeLow = before.Low;
                _view.AfterAvg = after.Avg; _view.AfterLow = after.Low;
                // Progress 1 and Index -1 mark the run as complete with no row in focus. Waiting
                // and Note are cleared as well.
                _view.Picks = picks; _view.Progress = 1; _view.Index = -1; _view.Note = "";
                _view.SuspendGate = _optSuspend ? 1 : 2; _view.SuspendReady = false; _view.Version++;
            }
            // History is saved from here only when _source is null.
            if (_source == null) SaveHistory();
        }

        /// <summary>
        /// Keeps the returned path in _reportPath, so RewriteHistory can later update the same
        /// report. A failed save leaves _reportPath as it was.
        /// </summary>
        private static void SaveHistory()
        {
            try { _reportPath = SeekHistory.Save(Read()); }
            catch (Exception) { }
        }

        /// <summary>
        /// Overwrites the report saved earlier so one run leaves one file. If no path was ever
        /// stored, for example because the first save failed, it saves a new report instead. Errors
        /// are swallowed.
        /// </summary>
        private static void RewriteHistory()
        {
            try
            {
                if (string.IsNullOrEmpty(_reportPath)) _reportPath = SeekHistory.Save(Read());
                else SeekHistory.Rewrite(_reportPath!, Read());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes a heading and then one line per finding: hardware traits, a winning plan, kept
        /// picks, GPU/CPU/RAM limits read from the rows, hitches and stale game optimization.
        /// Hitches are reported when BeforeAvg is over 20 and BeforeLow is under 40% of it. For
        /// example, an average of 120 with a low of 40 (below 48) adds the hitch line, while a low
        /// of 50 does not. Each text comes from LangExtension.Get with an English fallback.
        /// </summary>
        private static void AppendAdvice(StringBuilder sb, SeekView view, HwProfile hw)
        {
            sb.AppendLine(LangExtension.Get("seek_report_advice", "What to set on this PC"));
            if (hw.LowRam) sb.AppendLine("- " + string.Format(LangExtension.Get("seek_advice_lowram",
                "This PC has {0} GB RAM. Keep the suspend list and do not leave browsers open while you play."), hw.RamGb));
            if (hw.WeakCpu) sb.AppendLine("- " + LangExtension.Get("seek_advice_weakcpu",
                "The processor is the tight part. Game priority and the Basic power plan matter more here than small services."));
            if (hw.IgpuOnly) sb.AppendLine("- " + LangExtension.Get("seek_advice_igpu",
                "Graphics are integrated. A GPU limit shows up sooner. Lower resolution and shadows in the game before changing more of Windows."));
            if (hw.BootHdd) sb.AppendLine("- " + LangExtension.Get("seek_advice_hdd",
                "Windows is on a hard drive. Do not scan the disk or run updates while you play."));
            if (hw.IsLeanForExplorer) sb.AppendLine("- " + LangExtension.Get("seek_advice_explorer",
                "On this PC, turning the shell off in PRO can matter more than on a fast PC."));
            if (view.PlanWins) sb.AppendLine("- " + LangExtension.Get("seek_advice_plan",
                "Turn the Basic power plan on. It beat the baseline in this test."));
            if (view.Picks.Count > 0)
                sb.AppendLine("- " + string.Format(LangExtension.Get("seek_advice_keep",
                    "In the PRO profile for this game, keep: {0}"), string.Join(", ", view.Picks.Select(p => p.Title))));

            // Each row's Limits is split on commas. A part starting with "GPU " or "CPU " counts
            // as a load limit if it holds '%' and as a heat limit if it holds '°'. Any part
            // starting with "RAM " flags RAM. For example, "GPU 99%, CPU 88°" sets gpuFull and
            // cpuTemp. The prefix test is ordinal and case-sensitive.
            bool gpuFull = false, cpuFull = false, gpuTemp = false, cpuTemp = false, ramFull = false;
            foreach (var r in view.Rows)
                foreach (var part in r.Limits.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    bool temp = part.Contains('°'), load = part.Contains('%');
                    if (part.StartsWith("GPU ", StringComparison.Ordinal)) { gpuFull |= load; gpuTemp |= temp; }
                    else if (part.StartsWith("CPU ", StringComparison.Ordinal)) { cpuFull |= load; cpuTemp |= temp; }
                    else if (part.StartsWith("RAM ", StringComparison.Ordinal)) ramFull = true;
                }
            if (gpuFull) sb.AppendLine("- " + LangExtension.Get("seek_advice_gpu_limit",
                "The GPU was full during the test. Extra detail or resolution will not add frames until the card has room."));
            if (cpuFull) sb.AppendLine("- " + LangExtension.Get("seek_advice_cpu_limit",
                "The CPU was full during the test. Keep the winning priority and do not add background programs."));
            if (cpuTemp) sb.AppendLine("- " + LangExtension.Get("seek_advice_cpu_temp",
                "The CPU was hot. That limit is temperature, not a switch in the app. Check cooling."));
            if (gpuTemp) sb.AppendLine("- " + LangExtension.Get("seek_advice_gpu_temp",
                "The GPU was hot. Check card temperatures before changing more PRO options."));
            if (ramFull) sb.AppendLine("- " + LangExtension.Get("seek_advice_ram_limit",
                "RAM was full. The suspend list and closed browsers help more than another toggle."));
            // 1% low far under the average points at hitches rather than a card limit.
            if (view.BeforeAvg > 20 && view.BeforeLow > 0 && view.BeforeLow < view.BeforeAvg * 0.4)
                sb.AppendLine("- " + LangExtension.Get("seek_advice_hitch",
                    "1% low sits well under the average. Look at hitches: Focus Assist, background services and the suspend list."));

            // Both Never and Stale kinds lead to the same advice.
            if (GameOptResolver.TryForExe(view.Game, out var kind) && kind is GameOptKind.Never or GameOptKind.Stale)
                sb.AppendLine("- " + LangExtension.Get("seek_advice_gameopt",
                    "Game optimization for this game is missing or old. Leave the game and run it from the game library."));
            // If no advice line was added, the builder still ends with the heading and a newline,
            // so the fallback line is written. The check uses the same localized heading text that
            // was appended above.
            if (sb.ToString().EndsWith(LangExtension.Get("seek_report_advice", "What to set on this PC") + Environment.NewLine, StringComparison.Ordinal))
                sb.AppendLine("- " + LangExtension.Get("seek_advice_ok",
                    "Hardware limits did not show up. Keep the options that beat the baseline."));
        }

        /// <summary>
        /// Undoes the run roughly in reverse: explorer back under PRO, the PRO state as it was,
        /// Basic resumed, then the plan, services, session tweaks and Game Mode. Everything sits in
        /// one try, so a failing step skips the steps after it. Only the final EnsureShell always
        /// runs.
        /// </summary>
        private static void Rollback(App app, Origin origin, Cfg? proCfg, string game, int pid)
        {
            try
            {
                if (proCfg != null && app.optimizeagressivepro)
                {
                    // The ShellOff change is made on a copy, so proCfg itself is not altered by
                    // the rollback.
                    var plain = proCfg.Copy();
                    plain.ShellOff = false;
                    Push(plain, game, pid);
                }
                // PRO that was off at the start is stopped. PRO that was on only has the seek hold
                // released and keeps running.
                if (!origin.ProOn) { StopPro(app, null); EnsureShell(); }
                else ReleaseHold(app);
                // Only start the engine again when it is not already running.
                if (origin.ProOn && !OptimizeRunner.HasActiveProEngine(app))
                    OptimizeRunner.OptimizePro_Run(true, true).GetAwaiter().GetResult();
                // The flag is cleared before the restart call, so if the restart throws, a later
                // rollback will not try to resume Basic again.
                if (_basicPaused && origin.BasicOn)
                {
                    _basicPaused = false;
                    OptimizeRunner.OptimizeBasic_Run(true).GetAwaiter().GetResult();
                }
                // The plan is restored only when a starting plan was recorded.
                if (!string.IsNullOrEmpty(origin.Plan)) SetPlan(origin.Plan);
                RestoreServices(app, origin);
                if (_svcRestoreWin || _svcRestoreXbox)
                {
                    var pc = new OptimizePC();
                    if (_svcRestoreWin) pc.OptimizeWindowsServices(true).GetAwaiter().GetResult();
                    if (_svcRestoreXbox) pc.XboxOptimizeServices(true).GetAwaiter().GetResult();
                    // Both flags are reset, so a second rollback does not reapply Basic's service
                    // setup.
                    _svcRestoreWin = _svcRestoreXbox = false;
                }
                // Session tweaks are exited only when PRO was off at the start. A PRO session the
                // user already had keeps its tweaks.
                if (!origin.ProOn) ProSessionTweaks.Exit();
                SeekSysTweaks.RestoreGameMode(origin.GameMode);
            }
            catch (Exception) { }
            EnsureShell(); // never leave the user without explorer
        }

        /// <summary>
        /// Acts only when the arena session id is non-empty, OptimizeRunner still has that session
        /// active, and its target process is alive. It then calls OptimizePro_Run for that session
        /// id. Failures are logged, not thrown.
        /// </summary>
        internal static async Task SettleAfterArenaAsync()
        {
            var id = FortniteBenchRunner.ArenaSessionId;
            bool mine = !string.IsNullOrEmpty(id)
                && OptimizeRunner.HasActiveSessionId(id!)
                && SessionTargetAlive(id!);
            if (mine)
                try { await OptimizeRunner.OptimizePro_Run(true, true, sessionId: id).ConfigureAwait(false); }
                catch (Exception ex) { CrashProbe.Line("[ProSeek] stopping the arena session: " + ex.Message); }
        }

        private static bool SessionTargetAlive(string id)
        {
            // The id must parse as a process id above 4, so ids 0 to 4 and non-numeric ids give
            // false.
            if (!int.TryParse(id, out int pid) || pid <= 4) return false;
            try
            {
                // GetProcessById throws for a process that no longer exists, which the catch turns
                // into false. A process whose name contains "Bench" in any case is also rejected.
                using var p = Process.GetProcessById(pid);
                return !p.HasExited
                    && p.ProcessName.IndexOf("Bench", StringComparison.OrdinalIgnoreCase) < 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Releases the hold first, then returns early when neither the engine nor the aggressive
        /// session is on. Otherwise it asks PRO to stop and polls every 200 ms for up to 20
        /// seconds, until both report off. A timeout continues silently.
        /// </summary>
        private static void StopPro(App app, CancellationTokenSource? cts)
        {
            ReleaseHold(app);
            if (!OptimizeRunner.HasActiveProEngine(app) && !app.optimizeagressivepro) return;
            OptimizeRunner.OptimizePro_Run(true, false).GetAwaiter().GetResult();
            // Despite its name, this holds the start time; the loop measures the seconds elapsed
            // since then.
            var until = DateTime.UtcNow;
            while ((DateTime.UtcNow - until).TotalSeconds < 20 &&
                (app.optimizeagressivepro || OptimizeRunner.HasActiveProEngine(app)))
            {
                if (cts?.IsCancellationRequested == true) throw new OperationCanceledException();
                // Progress notes are shown only when _source is set.
                if (_source != null)
                    Note(string.Format(CultureInfo.CurrentCulture, LangExtension.Get("seek_wait_pro_off",
                        "Turning the PRO session off and waiting until the system is back ({0} s, at most {1} s)..."),
                        (int)(DateTime.UtcNow - until).TotalSeconds, 20));
                Thread.Sleep(200);
            }
            // A 2.5 s settle pause, taken only when a token is given. Rollback passes null, so it
            // gets neither the pause nor cancellation.
            if (cts != null) Sleep(cts, 2500);
        }

        /// <summary>
        /// Returns true when the aggressive PRO session is on. On false, _proWhy holds the reason
        /// shown for the skipped rows. With _source set the work goes to HoldPro, which expects a
        /// non-null token.
        /// </summary>
        private static bool StartPro(App app, CancellationTokenSource? cts)
        {
            _proWhy = "";
            if (_source != null) return HoldPro(app, cts!);
            if (app.optimizeagressivepro || OptimizeRunner.HasActiveProEngine(app)) return true;
            if (!OptimizeRunner.CanRunProSession())
            {
                _proWhy = LangExtension.Get("seek_skip_pro_license", "No PRO license, so PRO options were not checked.");
                return false;
            }
            OptimizeRunner.OptimizePro_Run(true, true).GetAwaiter().GetResult();
            // The timeout reason is set before waiting, so every false return below already
            // carries it. A success clears it.
            _proWhy = string.Format(LangExtension.Get("seek_skip_pro_timeout",
                "PRO did not start on the game within {0} s, so PRO options were not checked."), 30);
            // Polls every 250 ms for up to 30 seconds.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < until)
            {
                if (cts!.IsCancellationRequested) throw new OperationCanceledException();
                if (app.optimizeagressivepro) { _proWhy = ""; return true; }
                Thread.Sleep(250);
            }
            // One last check after the deadline, so a session that came up during the final sleep
            // still counts.
            if (app.optimizeagressivepro) _proWhy = "";
            return app.optimizeagressivepro;
        }

        // Hold the PRO session on the arena's own process. The engine is started without
        // game detection when it is not running yet.
        private static bool HoldPro(App app, CancellationTokenSource cts)
        {
            // Without a license it returns false at once, with the license reason in _proWhy.
            if (!OptimizeRunner.CanRunProSession())
            {
                _proWhy = LangExtension.Get("seek_skip_pro_license", "No PRO license, so PRO options were not checked.");
                return false;
            }
            // SeekForce is set before anything else and is not reset in this method.
            OverlayManualProPrefs.SeekForce = true;
            var pro = app.optimizeProApp;
            // If the hold is already on this game process and the aggressive flag is set, no start
            // or wait is needed.
            if (pro != null && pro.ManualHold && pro.SessionOn(_gamePid) && app.optimizeagressivepro) return true;
            _proWhy = string.Format(LangExtension.Get("seek_skip_pro_timeout",
                "PRO did not start on the game within {0} s, so PRO options were not checked."), 30);
            // The engine is started only when app.optimizePro is off. A start error is only
            // traced, and HoldOnProcess below then decides the outcome.
            if (!app.optimizePro)
            {
                Note(LangExtension.Get("seek_wait_pro_engine", "Starting the PRO engine (without game detection)..."));
                try { OptimizeRunner.OptimizePro_Run(true).GetAwaiter().GetResult(); }
                catch (Exception ex) { Trace("silnik PRO: " + ex.Message); }
            }
            pro = app.optimizeProApp;
            // A null PRO app or a refused hold returns false, leaving the timeout reason in
            // _proWhy.
            if (pro == null || !pro.HoldOnProcess(_gamePid))
            {
                Trace("trzymanie PRO na arenie " + _gamePid + " nie weszlo");
                return false;
            }
            var until = DateTime.UtcNow;
            // Waits until the session is on for _gamePid and the aggressive flag is set, updating
            // the note every 250 ms with the elapsed seconds. After 30 seconds it gives up with
            // the timeout reason still in _proWhy.
            while (!pro.SessionOn(_gamePid) || !app.optimizeagressivepro)
            {
                if (cts.IsCancellationRequested) throw new OperationCanceledException();
                int sec = (int)(DateTime.UtcNow - until).TotalSeconds;
                if (sec >= 30) { Trace("sesja PRO nie weszla na arene w 30 s: " + LiveState()); return false; }
                Note(string.Format(CultureInfo.CurrentCulture, LangExtension.Get("seek_wait_pro_on",
                    "Turning on the aggressive PRO session on the arena process and waiting for it ({0} s, at most {1} s)..."),
                    sec, 30));
                Thread.Sleep(250);
            }
            Note(LangExtension.Get("seek_wait_pro_settle", "The PRO session is on the arena. Giving it a moment to settle..."));
            // A 1.5 s settle pause before the reason is cleared and success is reported.
            Sleep(cts, 1500);
            _proWhy = "";
            Trace("sesja PRO trzymana na arenie: " + LiveState());
            return true;
        }

        private static void ReleaseHold(App app)
        {
            // Only a manual hold is released. Errors are traced instead of thrown, so Rollback and
            // StopPro can call this without guarding it.
            try { var pro = app.optimizeProApp; if (pro != null && pro.ManualHold) pro.SetManualHold(false); }
            catch (Exception ex) { Trace("puszczenie PRO: " + ex.Message); }
        }

        /// <summary>
        /// Applies one candidate Cfg, in order: game priority, timer, focus, core affinity, minimum
        /// CPU, standby purge and shell state. Priority is set only when a game name is given.
        /// _live then holds what was last pushed.
        /// </summary>
        private static void Push(Cfg target, string game, int pid)
        {
            if (!string.IsNullOrWhiteSpace(game))
                ProSessionEnhancements.TrySetProcessPriority(game, ProSessionEnhancements.ParsePriorityLevel(target.Level));
            SetTimer(target.Timer);
            ProSessionEnhancements.SetFocus(target.Focus);
            ApplyCores(pid, target.Cores);
            ProSessionTweaks.SetMinCpu(target.CpuMin);
            // True when no purge was asked for; otherwise it is the result of the purge.
            _lastPurgeOk = !target.Standby || ProSessionTweaks.PurgeStandby();
            var pro = (Application.Current as App)?.optimizeProApp;
            // With a PRO app present, the shell switch goes through SeekShell. Without one,
            // explorer is killed or ensured directly.
            if (pro != null) pro.SeekShell(target.ShellOff); else if (target.ShellOff) KillShell(); else EnsureShell();
            _live = target.Copy();
        }

        /// <summary>
        /// Maps a core option id to two lists for Affinity, using n logical processors. Any unknown
        /// id passes null for both lists.
        /// </summary>
        private static void ApplyCores(int pid, string id)
        {
            int n = Environment.ProcessorCount;
            switch (id)
            {
                case "cores-saved":
                {
                    SavedCores(out var saved, out var rest);
                    Affinity(pid, saved, rest);
                } break;
                // The first list is every processor except 0. When n is 1, it is empty.
                case "cores-reserve": Affinity(pid, Enumerable.Range(1, n - 1).ToList(), null); break;
                case "cores-reserve2": Affinity(pid, null, Core0Threads()); break;
                // The upper half goes in the first list and the lower half in the second. For n =
                // 12, half = 6 gives 6..11 and 0..5. For an odd n = 7, half = 3 gives 3..6 (four
                // processors) and 0..2.
                case "cores-split":
                    int half = n / 2;
                    Affinity(pid, Enumerable.Range(half, n - half).ToList(), Enumerable.Range(0, half).ToList());
                    break;
                default: Affinity(pid, null, null); break;
            }
        }

        /// <summary>
        /// Saves the picks for mode "profile", "new" or "basic" and returns the joined status
        /// messages. Only "profile" and "new" write a PRO profile. All three can change Game Mode,
        /// the power plan setting and Basic's service flags.
        /// </summary>
        private static string ApplyCore(App app, SeekView view, string mode)
        {
            bool plan = view.PlanWins;
            var done = new List<string>();

            var picks = WithOffs(view);
            // Profiles are written only when there is at least one pick from WithOffs.
            if ((mode is "profile" or "new") && picks.Count > 0)
            {
                string game = view.Game;
                // The cores are remembered separately, for future PRO runs
                if (picks.Any(p => p.Group == "cores")) SaveCores(picks.First(p => p.Group == "cores").Id);
                if (mode == "new")
                {
                    // The new profile starts from a clone of whatever profile currently resolves
                    // for the game, or from a blank snapshot. It then gets the picks and the
                    // suspend list, and is bound to the normalized process name alone.
                    var norm = ProSettingsProfileStore.NormalizeProcess(game);
                    var snap = ProSettingsProfileStore.ResolveForProcess(game).Settings?.Clone() ?? new ProSettingsSnapshot();
                    Fill(snap, picks); ApplySuspendList(snap, view);
                    // One game must not end up in two profiles, or the previously assigned one keeps winning.
                    foreach (var other in ProSettingsProfileStore.GetAll().Where(p => !p.IsDefault && p.ProcessNames != null))
                        if (other.ProcessNames!.RemoveAll(n => n.Equals(norm, StringComparison.OrdinalIgnoreCase)) > 0)
                            ProSettingsProfileStore.Upsert(other);
                    string name = norm + " - " + LangExtension.Get("seek_profile_suffix", "finder");
                    var np = ProSettingsProfileStore.CreateCustom(name, snap);
                    np.ProcessNames = new List<string> { norm };
                    ProSettingsProfileStore.Upsert(np);
                    done.Add(string.Format(LangExtension.Get("seek_apply_new_done", "New PRO profile \"{0}\" saved."), name));
                }
                else
                {
                    var profile = ProSettingsProfileStore.ResolveForProcess(game);
                    // For the default profile the picks go into the app's own settings, which are
                    // persisted and then synced back into the default profile. Any other profile
                    // is edited and upserted, with empty settings created first if needed.
                    if (profile.IsDefault || profile.Id == "default")
                    {
                        var snap = ProSettingsSnapshot.CaptureFromApp(app); Fill(snap, picks);
                        ApplySuspendList(snap, view);
                        snap.ApplyToApp(app, persist: true);
                        ProSettingsProfileStore.SyncDefaultFromApp(app);
                    }
                    else
                    {
                        profile.Settings ??= new ProSettingsSnapshot();
                        Fill(profile.Settings!, picks); ApplySuspendList(profile.Settings!, view);
                        ProSettingsProfileStore.Upsert(profile);
                    }
                    done.Add(string.Format(LangExtension.Get("seek_apply_profile_done", "PRO profile \"{0}\" updated."), profile.Name));
                }
            }

            // Game Mode is a global Windows switch, so it is also offered from the Basic result.
            bool win = mode is "profile" or "new" or "basic";
            // Only the first "sys" pick is used. Its id "sys-gamemode-on" turns Game Mode on, and
            // any other "sys" id turns it off.
            var gm = view.Picks.FirstOrDefault(p => p.Group == "sys");
            if (win && gm != null)
            {
                bool on = gm.Id == "sys-gamemode-on";
                done.Add(SeekSysTweaks.SetGameMode(on)
                    ? LangExtension.Get(on ? "seek_apply_gamemode_on" : "seek_apply_gamemode_off", on ? "Game Mode is on." : "Game Mode is off.")
                    : LangExtension.Get("seek_gamemode_fail", "Game Mode did not switch."));
            }

            // A plan that lost is not kept. Leaving the LanneRen plan switched on would
            // start Basic with a setting it no longer wants.
            bool planLost = !plan && view.Rows.Any(r => r.Id == "plan" && r.State == MeasureState.Done);
            // Runs when the plan row was measured but did not win and Basic still has plan change
            // enabled. The setting is turned off, and the plan is switched off live only when
            // Basic is running with its plan active. Errors there are ignored.
            if (win && planLost && app.PowerPlanChange)
            {
                app.PowerPlanChange = false;
                app.SettingUse("ChangePowerPlan", false);
                // The plan is switched off right away only while Basic is running and the
                // LanneRen plan is the active one.
                if (app.optimize && OptimizePC.IsSmoothPlanActive())
                    try { new OptimizePC().PowerPlanChange(false).GetAwaiter().GetResult(); } catch { }
                done.Add(LangExtension.Get("seek_apply_plan_lost",
                    "The LanneRen power plan did not speed up the game on this PC, so Basic keeps your own plan."));
            }

            // These are the picks in the "svc" group; they and a winning plan are both stored as
            // Basic settings.
            var win1 = view.Picks.Where(p => p.Group == "svc").ToList();
            if (win && (plan || win1.Count > 0))
            {
                if (plan)
                {
                    // A winning plan is enabled in Basic and applied live only when Basic is
                    // running. The message says whether it is live now or starts with Basic.
                    app.PowerPlanChange = true; app.SettingUse("ChangePowerPlan", true);
                    if (app.optimize)
                        try { new OptimizePC().PowerPlanChange(true).GetAwaiter().GetResult(); } catch { }
                    done.Add(app.optimize
                        ? LangExtension.Get("seek_apply_plan_live", "Basic power plan is on.")
                        : LangExtension.Get("seek_apply_plan_saved", "Power plan is enabled in Basic. It starts with Basic optimization."));
                }
                if (win1.Count > 0)
                {
                    SaveServiceFlags(app, view);
                    done.Add(LangExtension.Get("seek_apply_svc_saved", "Service options are saved in Basic. They start with Basic optimization."));
                }
            }

            // With nothing done, only the "nothing saved" message is returned, without the
            // next-session note.
            if (done.Count == 0) return LangExtension.Get("seek_apply_none", "Nothing saved. Your settings stay as they were.");
            // The next-session note is added only when the aggressive PRO session is on and the
            // mode is not "basic".
            if (app.optimizeagressivepro && mode != "basic")
                done.Add(LangExtension.Get("seek_apply_next", "PRO uses it from the next game session."));
            return string.Join(" ", done);
        }
    }
}
