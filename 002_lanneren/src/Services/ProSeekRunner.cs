/*
 * Runs one full FPS comparison test for a detected game and blocks until it ends. It captures the
 * user's state in an Origin, turns existing optimizations off to start from zero, and measures a
 * baseline twice, or three times if the first reading looks skewed by warm-up. It then measures
 * the power plan, each service group off and on, Game Mode and each PRO option group, keeping a
 * change only when it beats the reference measured around it. When _check is set, it instead
 * replays an earlier pick set on the current arena. Helpers share state through the class's
 * fields: _view under Gate, plus _live, _noise, _groupLowDrift and the measurement counters.
 * Completed, cancelled and faulted runs hand the captured Origin to Rollback, and the finally
 * block gives up the cancellation source and hold only if this run still owns _cts.
 */
using System.ServiceProcess;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;

namespace lanneren.Services;

internal static partial class ProSeekRunner
{
    /// <summary>
    /// Worker body for one test. cts is disposed here on every exit, so the caller must not reuse
    /// it. hold is either released at the end or parked in _suspendHold when a suspend gate is
    /// pending.
    /// </summary>
    static void Run(CancellationTokenSource cts, int hold)
    {
        var app = Microsoft.UI.Xaml.Application.Current as App;
        // These locals live outside the try so the catch blocks can roll back with whatever was
        // captured before a failure; a null org means nothing was captured, and rollback is
        // skipped.
        var game = "";
        var pid = 0;
        Origin? org = null;
        Cfg? arena = null;
        try
        {
            if (app is null) return;
            _servicesTouched = false;
            // The Origin is captured before any setting changes, so Rollback can put back the
            // user's own state rather than an intermediate one.
            org = Origin.Capture(app);
            Note(LangExtension.Get("seek_note_find", "Looking for the game..."));
            // With no external source, the built-in FPS session service is prepared and used for
            // probing; otherwise the source finds the game itself.
            var src = _source;
            if (src is null) OverlayHudService.PrepareSeekRun();

            // Sleep returns false on cancellation; throwing here routes into the cancellation
            // handler, which rolls back using the Origin captured above.
            if (!Sleep(cts, 600)) throw new OperationCanceledException();
            // A failed find sets the "need" phase and returns before this method changes power,
            // service or PRO settings, so no rollback is needed on this path.
            if (!(src is null ? FpsSessionService.EnsureSeek() && FpsGameProbe.TryFind(out pid, out game, FpsFindMode.ForceForeground)
                : src.TryFind(out pid, out game))) { SetPhase("need"); return; }

            // Per-run measurement state is reset so that nothing from a previous test leaks into
            // this test's references, samples or progress.
            _gamePid = pid;
            _gameName = game;
            _finalRef = (0d, 0d);
            lock (Gate) { _view.BeforeIsPro = false; _view.BeforeAtEnd = false; _view.FromZero = false; }
            WatchMask(pid);
            _verifyLive = false;
            _quietRef = -1d;
            lock (Gate) _samples.Clear();
            // Starting noise levels are used until SetNoise derives a band from the two baseline
            // readings.
            _noise = 0.01;
            _lowNoise = 0.05;
            _measDone = 0;

            // Clear the trace first, then push queued lines.
            if (_check is null) { try { File.Delete(TracePath); } catch { } }
            // In a recheck, the trace file is not deleted, so recheck lines are appended after the
            // first run's trace.
            Trace(_check is null ? "=== test" : "=== sprawdzenie na drugiej arenie");
            // Lines queued before the run began are flushed under the same lock that guards the
            // queue, then cleared so they are not written twice.
            lock (PendingTrace) { foreach (var line in PendingTrace) Trace(line); PendingTrace.Clear(); }

            // The arena configuration comes from the profile resolved for this game's process; a
            // profile with no settings falls back to a default snapshot.
            arena = Cfg.From(ProSettingsProfileStore.ResolveForProcess(game).Settings ?? new ProSettingsSnapshot());
            // Game Mode is captured before it may be forced on below, so Rollback can restore the
            // user's value.
            org.GameMode = SeekSysTweaks.CaptureGameMode();
            _basicPaused = false;
            // Basic optimizations are paused only in a fresh test and only when they were on.
            // _basicPaused records that the pause succeeded; a failure is traced and the test goes
            // on from the current state.
            if (_check is null && org.BasicOn)
            {
                Note(LangExtension.Get("seek_note_zero", "Turning LanneRen optimizations off for the test, to start from zero..."));
                try { OptimizeRunner.OptimizeBasic_Run(false).GetAwaiter().GetResult(); _basicPaused = true; }
                catch (Exception e) { Trace("start od zera: wylaczenie Basic nieudane: " + e.Message); }
                Sleep(cts, 3000);
            }
            // ReadGameMode is compared with false, so Game Mode is switched on only when it is
            // known to be off; an unknown reading leaves it alone.
            if (_check is null && SeekSysTweaks.ReadGameMode() == false) SeekSysTweaks.SetGameMode(true);
            // Any leftover processor-minimum setting is reset on both listed plans before
            // measuring, and the result is traced.
            if (_check is null) Trace("start od zera, minimum procesora: " + ProSessionTweaks.ResetLeftoverMinCpu(new[]
                { Guid.Parse("381b4222-f694-41f0-9685-ff5bb260df2e"), Guid.Parse("5ccf1c47-24f8-4735-8805-5d4666b05446") }));
            // Both restore flags start false so that a recheck, or a test without services, never
            // restores services in Rollback.
            _svcRestoreWin = _svcRestoreXbox = false;
            if (_check is null && _optSvc)
            {
                try
                {
                    // A flag becomes true when any service in the non-Xbox or Xbox groups is off.
                    // The matching restore call then brings those services back to default, and
                    // each group is switched on and waited quiet. An exception stops the remaining
                    // groups, but the test continues.
                    _svcRestoreWin = ServiceGroups.Where(g => !g.Xbox).SelectMany(g => BasicOptiCatalog.Group(g.Key)).Any(SvcOff);
                    _svcRestoreXbox = ServiceGroups.Where(g => g.Xbox).SelectMany(g => BasicOptiCatalog.Group(g.Key)).Any(SvcOff);
                    var op = new OptimizePC();
                    if (_svcRestoreWin) op.OptimizeWindowsServices(false).GetAwaiter().GetResult();
                    if (_svcRestoreXbox) op.XboxOptimizeServices(false).GetAwaiter().GetResult();
                    foreach (var g in ServiceGroups)
                    {
                        var ns = BasicOptiCatalog.Group(g.Key);
                        SetServices(g.Xbox, ns, false);
                        WaitServicesQuiet(ns, cts);
                    }
                    if (_svcRestoreWin || _svcRestoreXbox)
                        Trace($"start od zera: uslugi do stanu domyslnego (Windows {_svcRestoreWin}, Xbox {_svcRestoreXbox})");
                }
                catch (Exception e) { Trace("start od zera: uslugi: " + e.Message); }
            }

            // The row list fixes which steps exist. The estimated measure count drives the
            // progress display.
            var rows = BuildRows();
            _measTotal = EstimateMeasures(rows);
            // Bumping Version under Gate tells readers of _view that the rows and phase changed
            // together.
            lock (Gate) { _view.Game = game; _view.Rows = rows; _view.Phase = "run"; _view.Version += 1; }

            Note(LangExtension.Get("seek_note_off", "Turning PRO and the Basic power plan off..."));
            StopPro(app, cts);
            // When the captured plan is the second GUID or empty, the first GUID becomes the
            // baseline plan, so the baseline never runs on that plan; any other captured plan is
            // kept as it is.
            var basePlan = org.Plan.Equals("5ccf1c47-24f8-4735-8805-5d4666b05446", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(org.Plan)
                ? "381b4222-f694-41f0-9685-ff5bb260df2e" : org.Plan;
            SetPlan(basePlan);
            EnsureShell();
            // _live is reset to neutral because PRO has just been stopped and no PRO option is
            // assumed to be applied.
            _live = Cfg.Neutral();
            Sleep(cts, 2500);

            // The game-optimization status is shown only as a detail on the base row; it never
            // blocks the test.
            if (GameOptResolver.TryForExe(game, out var opt))
            {
                var msg = opt == GameOptKind.Never ? LangExtension.Get("overlay_game_opt_never", "Exit the game and run game optimization.")
                    : opt == GameOptKind.Stale ? LangExtension.Get("overlay_game_opt_stale", "Game optimization is out of date. Exit the game and run it again.")
                    : LangExtension.Get("overlay_game_opt_ok", "Game optimization is done.");
                Detail(rows, "base", msg);
            }

            // First baseline reading; the plan step below is measured between this reading and the
            // second baseline.
            var baseRow = Sample(rows, "base", cts, null, out var baseP, null);
            if (_check is { } chk)
            {
                // RECHECK: validate that this option set actually beats stock on THIS arena.
                Arm(rows, "final", LangExtension.Get("seek_note_final", "Checking the best set together..."));
                // The earlier run's power-plan decision and service picks are applied first, so
                // the final row measures the whole kept set.
                ApplyKeptBasic(chk.PlanWins, basePlan, chk.Picks, cts);
                var proKeep = chk.Picks.Where(p => IsProGroup(p.Group)).ToList();
                // Short-circuiting means StartPro is attempted only when the earlier run tested
                // PRO and kept at least one PRO pick.
                var turnedPro = chk.ProTested && proKeep.Count > 0 && StartPro(app, cts);
                if (turnedPro)
                {
                    var a = arena.Copy();
                    foreach (var p in proKeep) a.Set(p.Id);
                    Push(a, game, pid);
                    // Turning the shell off needs Explorer to finish closing before measuring, or
                    // the reading would include the transition.
                    if (a.ShellOff) WaitExplorer(false, cts);
                }
                var checkRow = MeasureChecked(rows, "final", cts, baseRow, null);
                // Also measure the final set with only the Windows interface setting flipped.
                if (turnedPro && checkRow.State == SeekState.Done && rows.Any(r => r.Id == "shell-gpu"))
                {
                    // The negative set equals the kept set with only the shell setting flipped. It
                    // is measured with the final row as its reference, and then the kept set is
                    // pushed back and Explorer is waited on.
                    var a = arena.Copy();
                    foreach (var p in proKeep) a.Set(p.Id);
                    var negative = a.Copy();
                    negative.Set(a.ShellOff ? "shell-on" : "shell-off");
                    Arm(rows, "shell-gpu", LangExtension.Get("seek_note_shell_gpu", "Checking the Windows interface on this arena too..."));
                    SetRef(rows, "shell-gpu", checkRow, plottedRock: false);
                    Push(negative, game, pid);
                    WaitExplorer(!negative.ShellOff, cts);
                    MeasureChecked(rows, "shell-gpu", cts, baseRow, null);
                    Push(a, game, pid);
                    WaitExplorer(!a.ShellOff, cts);
                }
                lock (Gate) { _view.Check = true; _view.PlanWins = chk.PlanWins; }
                // When the final row did not finish, baseRow is passed as both the control and the
                // result, so the recheck reports no gain.
                Finish(baseRow, checkRow.State == SeekState.Done ? checkRow : baseRow,
                    chk.Picks.ToList(), chk.ProTested);
                // The arena is passed only when PRO was turned on, so PRO options are reverted
                // only when they were actually pushed.
                Rollback(app, org, turnedPro ? arena : null, game, pid);
                return;
            }
            var curRow = baseRow;
            var planWins = false;
            var planTested = _optPlan && rows.Any(r => r.Id == "plan");
            if (planTested)
            {
                Arm(rows, "plan", LangExtension.Get("seek_apply_plan", "Turning the Basic power plan on..."));
                SetRef(rows, "plan", baseRow, false);
                // A failed plan switch marks the row as failed with opt-out. Either way the
                // baseline plan is set back and waited on, so the second baseline does not run on
                // the test plan.
                if (!PlanOn(cts))
                    curRow = Fail(rows, "plan", LangExtension.Get("seek_apply_plan_fail", "The power plan did not switch."), optOut: true);
                else
                {
                    Detail(rows, "plan", LangExtension.Get("seek_apply_plan_ok", "Basic power plan is on."));
                    curRow = Sample(rows, "plan", cts, baseRow, out _, null);
                }
                SetPlan(basePlan);
                WaitPlan(basePlan, cts);
            }

            // Second baseline, then one noise band from both readings.
            var basePs = Last("base");
            baseRow = Sample(rows, "base", cts, null,
                out var baseP2, LangExtension.Get("seek_note_base2", "Measuring the starting point again to see how much the result moves by itself..."));
            // blockDrift is the relative gap between the second components over their mean; for
            // example, 100 and 80 give 20/90 ≈ 0.22, above 0.15. A zero in either reading gives 0.
            var blockDrift = basePs.Item2 > 0 && baseP2.Item2 > 0
                ? Math.Abs(basePs.Item2 - baseP2.Item2) / ((basePs.Item2 + baseP2.Item2) / 2) : 0d;
            // A third baseline is taken only when both first components are positive and the
            // readings differ by more than 1.5% by Drift or more than 15% by blockDrift.
            if (basePs.Item1 > 0 && baseP2.Item1 > 0 && (Drift(basePs, baseP2) > 0.015 || blockDrift > 0.15))
            {
                Trace($"baza: pierwszy pomiar odstaje ({basePs.Item1:0.0} / {basePs.Item2:0.0} kontra {baseP2.Item1:0.0} / {baseP2.Item2:0.0}), mierze trzeci raz");
                // The first, warm-up reading is discarded from the base row before it is measured
                // again.
                DropSample(rows, "base", 0);
                baseRow = Sample(rows, "base", cts, null, out var baseP3,
                    LangExtension.Get("seek_note_base3", "The first measurement was still warming up, so measuring the starting point once more..."));
                // A valid third reading shifts the pair to the second and third readings;
                // otherwise the original pair stays.
                if (baseP3.Item1 > 0) { basePs = baseP2; baseP2 = baseP3; }
            }
            SetNoise(rows, basePs, baseP2);

            // Judge the power plan against the two baseline readings.
            if (planTested && curRow.State == SeekState.Done)
            {
                // The plan reading sits in time between the two baseline readings, so their mean
                // is the fairer reference.
                var refStep = Mean(basePs, baseP2);
                _groupLowDrift = LowDrift(basePs, baseP2);
                Judge(rows, "plan", "base", refStep, Drift(basePs, baseP2));
                planWins = Beats(Get(rows, "plan"), RefOf(refStep));
                // The plan was switched back for the second baseline, so a winning plan must be
                // turned on again before the services step.
                if (planWins) PlanOn(cts);
            }

            lock (Gate) _view.PlanWins = planWins;
            // cur and curP carry the current reference row and reading forward; each kept change
            // replaces them.
            var cur = planWins ? Get(rows, "plan") : baseRow;
            var curP = planWins ? Last("plan") : baseP2;
            var picks = new List<SeekPick>();
            foreach (var unit in _optSvc ? SvcUnits() : new List<SvcUnit>())
            {
                if (cts.IsCancellationRequested) throw new OperationCanceledException();
                var names = unit.Names;
                var offId = $"svc-{unit.Key}-off";
                var onId = $"svc-{unit.Key}-on";
                // A unit whose services are absent, or that has no off row, has both its legs
                // skipped.
                if (names.Count == 0 || !rows.Any(r => r.Id == offId))
                {
                    MarkSkipped(rows, LangExtension.Get("seek_skip_svc_none", "These services are not in this Windows."), new[] { offId, onId });
                    continue;
                }
                // Leg 1: turn this group OFF and measure.
                Arm(rows, offId, LangExtension.Get("seek_apply_svc_off", "Stopping these services..."));
                SetRef(rows, offId, cur, false);
                // The stopped set is taken before stopping, so the code can tell whether SetUnit
                // changed anything.
                var wereStopped = NamesIn(names, ServiceControllerStatus.Stopped);
                SetUnit(unit, true);
                WaitServicesQuiet(names, cts);
                var stoppedCount = CountStatus(names, ServiceControllerStatus.Stopped);
                var nowStopped = NamesIn(names, ServiceControllerStatus.Stopped);
                // For example, if every service was already stopped, the set is unchanged and the
                // off leg fails without opt-out. If none stopped, it fails with opt-out. In both
                // cases the on leg is skipped, since there is nothing to compare.
                if (stoppedCount == 0 || nowStopped.SetEquals(wereStopped))
                {
                    var offRow = Fail(rows, offId, stoppedCount == 0
                        ? LangExtension.Get("seek_apply_svc_fail", "These services did not stop.")
                        : LangExtension.Get("seek_skip_svc_already_off", "These services were already off, so there was nothing to compare."), optOut: stoppedCount == 0);
                    MarkSkipped(rows, LangExtension.Get("seek_skip_svc_no_pair", "Not measured: there was no \"off\" state to compare with."), new[] { onId });
                    continue;
                }
                Detail(rows, offId, string.Format(LangExtension.Get("seek_apply_svc_n", "{0} of {1} services"), stoppedCount, names.Count));
                SetCheck(rows, offId, true, string.Format(LangExtension.Get("seek_ok_svc_off", "{0} of {1} services stopped"), stoppedCount, names.Count));
                var offRowDone = Sample(rows, offId, cts, baseRow, out var offP, null);

                // Leg 2: turn this group ON again and measure from the same reference.
                Arm(rows, onId, LangExtension.Get("seek_apply_svc_on", "Starting these services..."));
                // The on leg uses the same reference as the off leg, so both legs are compared
                // against one starting point.
                SetRef(rows, onId, cur, true);
                SetUnit(unit, false);
                WaitServicesQuiet(names, cts);
                var startedCount = CountStatus(names, ServiceControllerStatus.Running);
                // If no service started, the unit is abandoned and later units run with these
                // services as they are.
                if (startedCount == 0)
                {
                    Fail(rows, onId, LangExtension.Get("seek_apply_svc_fail_on", "These services did not start."), optOut: true);
                    continue;
                }
                Detail(rows, onId, string.Format(LangExtension.Get("seek_apply_svc_n", "{0} of {1} services"), startedCount, names.Count));
                SetCheck(rows, onId, true, string.Format(LangExtension.Get("seek_ok_svc_on", "{0} of {1} services running"), startedCount, names.Count));
                var onRow = Sample(rows, onId, cts, baseRow, out var onP, null);
                // Without both legs there is no judgement. The services are on at this point, so
                // cur moves to the on reading only when that reading succeeded.
                if (offRowDone.State != SeekState.Done || onRow.State != SeekState.Done)
                {
                    if (onRow.State == SeekState.Done) { cur = onRow; curP = onP; }
                    continue;
                }
                // The earlier reference and the on reading both have the services running and
                // bracket the off reading, so their mean is the reference.
                var refS = Mean(curP, onP);
                var drift = Drift(curP, onP);
                // When the two on-state readings drift apart beyond DriftMax, both legs are
                // measured again, and the reference becomes the mean of the two newer on readings.
                if (drift > DriftMax)
                {
                    SetUnit(unit, true); WaitServicesQuiet(names, cts);
                    Sample(rows, offId, cts, baseRow, out _, Again(offRowDone.Title));
                    SetUnit(unit, false); WaitServicesQuiet(names, cts);
                    Sample(rows, onId, cts, baseRow, out var onP2, Again(onRow.Title));
                    refS = Mean(onP, onP2);
                    drift = Drift(onP, onP2);
                    onP = onP2;
                }

                _groupLowDrift = LowDrift(curP, onP);
                Judge(rows, offId, onId, refS, drift);
                var offRow2 = Get(rows, offId);
                // The group was left on by the second leg, so a kept group must be stopped again
                // and waited quiet before the next unit is measured.
                if (Beats(offRow2, RefOf(refS)))   // keep: leave this group OFF
                {
                    picks.Add(new SeekPick { Group = "svc", Id = offId, Title = offRow2.Title,
                        Gain = refS.Avg > 0 ? offRow2.Avg / refS.Avg - 1 : 0 });
                    SetUnit(unit, true);
                    WaitServicesQuiet(names, cts);
                    cur = offRow2;
                    curP = Last(offId);
                }
                else                               // drop: leave this group ON
                {
                    cur = Get(rows, onId);
                    curP = onP;
                }
            }

            // Game Mode
            var smRow = rows.FirstOrDefault(r => r.Group == "sys");
            if (smRow is not null)
            {
                // Game Mode is measured on top of the current reference, and GameModeStep returns
                // the new reference pair.
                var (c, cp) = GameModeStep(rows, smRow.Id, cur, curP, picks, cts, baseRow);
                cur = c; curP = cp;
            }

            // PRO OPTIONS
            if (!_optPro)
            {
                // Without PRO, the final row compares the kept plan and services against the
                // baseline.
                SkipFrom(rows, "pro", LangExtension.Get("seek_skip_pro_off", "PRO options were not part of this test."));
                ApplyKeptBasic(planWins, basePlan, picks, cts);
                SetRef(rows, "final", baseRow, false);
                // Measure the starting state and the kept set alternately.
                bool needProControl = planWins || picks.Count > 0;
                // Both values default to baseRow, so with nothing kept Finish reports no change.
                var basicControl = baseRow; var basicFinal = baseRow;
                if (needProControl && rows.Any(r => r.Id == "final"))
                {
                    // Alternate switches between the kept set and the base set through the two
                    // callbacks, so that warm-up in one run does not decide the result.
                    var (c, f) = Alternate(rows, cts, baseRow, () => ApplyKeptBasic(planWins, basePlan, picks, cts), () => ApplyBaseBasic(basePlan, picks, cts));
                    var d = Get(rows, "final");
                    // The control replaces the baseline only when both alternated readings are
                    // positive.
                    if (c.Avg > 0 && f.Avg > 0) basicControl = RefOf(c);
                    basicFinal = d.State == SeekState.Done ? d : baseRow;
                }
                // Reference equality tells whether a fresh control reading replaced the first
                // baseline.
                lock (Gate) _view.BeforeAtEnd = !ReferenceEquals(basicControl, baseRow);
                Finish(basicControl, basicFinal, picks, proTested: false);
                Rollback(app, org, null, game, pid);
                return;
            }
            Note(LangExtension.Get("seek_note_pro", "Turning PRO on and waiting for the session on the game..."));
            // If PRO cannot start, every PRO row is skipped with _proWhy, and the result uses the
            // plan row when the plan won.
            if (!StartPro(app, cts))
            {
                SkipFrom(rows, "pro", _proWhy);
                Finish(baseRow, planWins ? Get(rows, "plan") : baseRow, picks, proTested: false);
                Rollback(app, org, null, game, pid);
                return;
            }
            _live = Cfg.Neutral();
            Note(LangExtension.Get("seek_wait_pro_zero", "PRO session is on. Setting every PRO option to off, so it starts from zero..."));
            // Every PRO option is pushed as neutral and given time to settle before _verifyLive
            // enables checking of the live state.
            Push(Cfg.Neutral(), game, pid);
            lock (Gate) _view.FromZero = true;
            Sleep(cts, 3000);
            _verifyLive = true;
            SetRef(rows, "pro", cur, false);
            var proRow = Sample(rows, "pro", cts, baseRow, out var proP, null);
            // Measure PRO once more, then the state without PRO again, so both readings
            // sit close in time.
            if (proRow.State == SeekState.Done && curP.Avg > 0 && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SW_CFG_ABLATE")))
            {
                var noPro = cur;
                Note(LangExtension.Get("seek_note_pro_ab", "Checking PRO against no PRO once more, one after the other, so time does not skew the result..."));
                proRow = Sample(rows, "pro", cts, baseRow, out proP, Again(proRow.Title));
                // PRO is stopped to measure the no-PRO state again under that row's id. If
                // restarting fails, later groups skip themselves through their own StartPro
                // checks.
                StopPro(app, cts);
                _verifyLive = false;
                EnsureShell();
                Sample(rows, noPro.Id, cts, baseRow, out var psb, Again(noPro.Title));
                if (StartPro(app, cts)) { _live = Cfg.Neutral(); Push(Cfg.Neutral(), game, pid); Sleep(cts, 3000); _verifyLive = true; }
                // The earlier and the fresh no-PRO readings are averaged and become the PRO row's
                // reference, keeping the no-PRO row's id.
                var fix = Mean(curP, psb);
                if (fix.Avg > 0)
                {
                    var rb = RefOf(fix); rb.Id = noPro.Id;
                    SetRef(rows, "pro", rb, false);
                }
                Trace($"pro na przemian: bez PRO {curP.Avg:0.0} / {psb.Avg:0.0} fps, z PRO {Get(rows, "pro").Avg:0.0} fps");
            }
            if (proRow.State == SeekState.Done) { cur = proRow; curP = proP; }
            // keep accumulates the configuration kept so far; each group is measured on top of it.
            var keep = Cfg.Neutral();

            // Each PRO group is measured on top of what the earlier groups kept.
            foreach (var group in ProGroups)
            {
                if (!GroupOn(group)) continue;
                var gRows = rows.Where(r => r.Group == group).ToList();
                if (gRows.Count == 0) continue;
                var ids = gRows.Select(r => r.Id).ToArray();
                if (cts.IsCancellationRequested) throw new OperationCanceledException();
                // With per-process timer resolution, a finer timer set by LanneRen
                // does not reach the game.
                if (group == "timer" && !_fullTest && TimerPerProcess())
                    { MarkSkipped(rows, LangExtension.Get("seek_skip_timer_win11", "On this Windows a finer timer set by LanneRen works only for LanneRen itself, not for the game, so it cannot add FPS."), ids); continue; }
                if (!StartPro(app, cts)) { MarkSkipped(rows, LangExtension.Get("seek_pro_down", "PRO is not in a session, so this option was not applied."), ids); continue; }
                if (!Applicable(gRows[0].Id, out var whyNa)) { MarkSkipped(rows, whyNa, ids); continue; }

                // This same state is the reference for every option in the group and is measured
                // again immediately after the row loop; each option is judged against both
                // readings, weighted by its position in the loop.
                var groupBase = keep.Copy();
                // The reference is the group's "-default" row when there is one, otherwise its
                // first row.
                var r0 = gRows.FirstOrDefault(r => r.Id == group + "-default") ?? gRows[0];
                groupBase.Set(r0.Id);
                var refId = r0.Id;
                Note(r0.Title);
                SetRef(rows, refId, cur, plottedRock: true);
                // If the reference cannot be applied or measured, the other rows are skipped and
                // keep is pushed again to undo a partial apply.
                if (!ApplyStep(rows, refId, groupBase, group, cts, game, pid) || Sample(rows, refId, cts, baseRow, out var refP, null).State != SeekState.Done)
                { MarkSkipped(rows, LangExtension.Get("seek_skip_ref_fail", "The current state of this option could not be measured, so it was not compared."), ids.Where(id => id != refId).ToArray()); Push(keep, game, pid); continue; }

                var done = new List<(SeekRow Row, Cfg After, int Order)>();
                var o = 0;
                // Each candidate is the group base with one option set, measured in order; o
                // records its position for the interpolation below.
                foreach (var row in gRows.Where(r => r.Id != refId))
                {
                    if (cts.IsCancellationRequested) throw new OperationCanceledException();
                    o++;
                    if (!StartPro(app, cts)) { Fail(rows, row.Id, LangExtension.Get("seek_pro_down", "PRO is not in a session, so this option was not applied."), true); continue; }
                    var t = groupBase.Copy();
                    t.Set(row.Id);
                    Note(row.Title);
                    // The candidate starts with the reference's first reading as its displayed
                    // reference, before judging replaces it.
                    SetRefValues(rows, row.Id, refId, refP);
                    if (ApplyStep(rows, row.Id, t, group, cts, game, pid) && Sample(rows, row.Id, cts, baseRow, out _, null).State == SeekState.Done)
                        done.Add((row, t, o));
                }

                // n counts the candidates plus the reference reading taken again after them.
                var n = o + 1;
                ApplyCfg(groupBase, group, cts, game, pid);
                Sample(rows, refId, cts, baseRow, out var refPostP, Again(r0.Title));
                // If the second reference reading failed, it is treated as equal to the first.
                if (refPostP.Avg <= 0) refPostP = refP;
                var refDrift = Drift(refP, refPostP);
                _groupLowDrift = LowDrift(refP, refPostP);
                SeekRow? winner = null; Cfg? winCfg = null; var winGain = 0d;
                foreach (var (row, after, order) in done)
                {
                    // The reference is interpolated by position; for example, with 3 candidates n
                    // is 4, the second has t 0.5, and references of 100 and 96 give 98.
                    var t = (double)order / n;
                    var refS = (Avg: refP.Avg + (refPostP.Avg - refP.Avg) * t,
                                Low: refP.Low + (refPostP.Low - refP.Low) * t);
                    Judge(rows, row.Id, refId, refS, refDrift);
                    var r = Get(rows, row.Id);
                    if (r.State != SeekState.Done || !Beats(r, RefOf(refS))) continue;
                    var gain = refS.Avg > 0 ? r.Avg / refS.Avg - 1 : 0;
                    // Only strict improvements replace the winner, so on equal gains the earlier
                    // candidate wins.
                    if (winner is null || gain > winGain) { winner = r; winCfg = after; winGain = gain; }
                }

                // If the reference drifted too much, measure the winner and the reference once
                // more and judge the winner against the newer pair of reference readings.
                if (winner is not null && winCfg is not null && refDrift > DriftMax)
                {
                    // The winner and the reference are measured again, and the winner is judged
                    // against the mean of the two later reference readings; if it fails, no option
                    // wins.
                    ApplyCfg(winCfg, group, cts, game, pid);
                    Sample(rows, winner.Id, cts, baseRow, out _, Again(winner.Title));
                    ApplyCfg(groupBase, group, cts, game, pid);
                    Sample(rows, refId, cts, baseRow, out var refPost2, Again(r0.Title));
                    if (refPost2.Avg > 0)
                    {
                        var refMid = Mean(refPostP, refPost2);
                        Judge(rows, winner.Id, refId, refMid, Drift(refPostP, refPost2));
                        var rw = Get(rows, winner.Id);
                        if (Beats(rw, RefOf(refMid))) winGain = refMid.Avg > 0 ? rw.Avg / refMid.Avg - 1 : 0; else winner = null;
                        // refPostP moves to the newest reading, so cur and curP fall back to the
                        // latest reference when there is no winner.
                        refPostP = refPost2;
                    }
                }

                // With no winner, the reference option is kept, and it was the last configuration
                // applied.
                keep = groupBase;
                if (winner is not null && winCfg is not null)
                {
                    keep = winCfg;
                    picks.Add(new SeekPick { Group = group, Id = winner.Id, Title = winner.Title, Gain = winGain });
                    // The winner is applied only when PRO is still in a session.
                    if (StartPro(app, cts)) ApplyCfg(keep, group, cts, game, pid);
                    cur = Get(rows, winner.Id);
                    curP = Last(winner.Id);
                }
                else
                {
                    cur = Get(rows, refId);
                    curP = refPostP;
                }
            }

            Note(LangExtension.Get("seek_note_final", "Checking the best set together..."));
            ApplyKeptBasic(planWins, basePlan, picks, cts);
            SeekRow proFinal;
            // If PRO dropped out of its session, the final row fails and the fallback chain below
            // picks the result.
            if (!StartPro(app, cts))
                proFinal = Fail(rows, "final", LangExtension.Get("seek_pro_down", "PRO is not in a session, so this option was not applied."), true);
            else if (!picks.Any(x => IsProGroup(x.Group)))
            {
                // The final set is compared against the PRO-on reading, with all kept options
                // applied.
                SetRef(rows, "final", Get(rows, "pro"), plottedRock: false);
                ApplyAll(keep, cts, game, pid);
                proFinal = Sample(rows, "final", cts, baseRow, out _, null);
            }
            else
            {
                SetRef(rows, "final", Get(rows, "pro"), plottedRock: false);
                ApplyAll(keep, cts, game, pid);
                proFinal = Sample(rows, "final", cts, baseRow, out _, null);
            }
            var proEnd = Get(rows, "pro");
            // The result falls back to the PRO row, and then to the baseline, when a later
            // measurement did not finish.
            var finalRow = proFinal.State == SeekState.Done ? proFinal
                : proEnd.State == SeekState.Done ? proEnd : baseRow;
            // Measure the starting state and the final set alternately, so the warmup of a
            // single run does not decide the result.
            var controlRow = baseRow;
            // Alternation runs only when the final row finished and something was kept; both
            // callbacks only wait for the PRO transition to settle.
            if (proFinal.State == SeekState.Done && (planWins || picks.Count > 0))
            {
                var final = Cfg.Neutral();
                foreach (var p in picks.Where(x => IsProGroup(x.Group))) final.Set(p.Id);
                var (control, _) = Alternate(rows, cts, baseRow,
                    () => ProTransitionSettle(cts),
                    () => ProTransitionSettle(cts));
                finalRow = Get(rows, "final");
                // A positive control reading replaces the first baseline as the starting point
                // that is reported.
                if (control.Avg > 0) controlRow = RefOf(control);
            }
            lock (Gate) { _view.BeforeIsPro = false; _view.BeforeAtEnd = !ReferenceEquals(controlRow, baseRow); }
            Finish(controlRow, finalRow, picks, proTested: true);
            // The arena is passed so PRO options are reverted along with the plan, services and
            // Game Mode.
            Rollback(app, org, arena, game, pid);
        }
        catch (OperationCanceledException)
        {
            // Restore the captured user and system state right away instead of leaving
            // the PC optimized until the next boot.
            if (app is not null && org is not null) Rollback(app, org, arena, game, pid);
            // The phase becomes "stop" only after rollback, so the UI does not show the test as
            // ended while settings are still being restored.
            SetPhase("stop");
        }
        catch (Exception ex)
        {
            if (app is not null && org is not null)
            { try { Rollback(app, org, arena, game, pid); } catch (Exception) { } }
            Fault(ex);
        }
        finally
        {
            var active = false;
            // Only the run that still owns _cts clears it; a newer run may already have replaced
            // it, and its session and holds must not be touched.
            lock (Gate) { active = ReferenceEquals(_cts, cts); if (active) _cts = null; }
            // The seek session is ended only when it came from the built-in service.
            if (active) { if (_source is null) FpsSessionService.EndSeek(); SeekMouseHold.Release(); }
            bool suspendHold;
            lock (Gate)
            {
                // When the test finished with a suspend gate pending, the hold is parked in
                // _suspendHold and flagged ready instead of being released.
                suspendHold = active && _view.Phase == "done" && _view.SuspendGate == 1;
                if (suspendHold) { _suspendHold = hold; _view.SuspendReady = true; }
                _view.Version += 1;
            }
            if (active && !suspendHold) HudMeasureHold.Release(hold);
            // Disposing here covers every exit path, including the early returns inside the try.
            cts.Dispose();
        }
    }
}
