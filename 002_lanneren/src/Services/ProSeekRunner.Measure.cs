using System.Diagnostics;
using System.Linq;
using lanneren.Core;
using lanneren.Engine;

namespace lanneren.Services
{
    internal static partial class ProSeekRunner
    {
        // Applies the basic optimization the test kept: the winning power plan, game mode and service groups
        private static void ApplyKeptBasic(bool planWins, string basePlan, System.Collections.Generic.List<SeekPick> picks, System.Threading.CancellationTokenSource cts)
        {
            // With a winning plan, OptimizePC switches the power plan and is blocked on
            // synchronously, and any exception from it is ignored. WaitPlan is still called with
            // the fixed plan id afterwards. Otherwise the pre-test plan is set and waited on
            // instead.
            if (planWins) { try { new OptimizePC().PowerPlanChange(true).GetAwaiter().GetResult(); } catch { } WaitPlan("5ccf1c47-24f8-4735-8805-5d4666b05446", cts); }
            else { SetPlan(basePlan); WaitPlan(basePlan, cts); }
            // Only the first pick in the "sys" group is used. Game mode is turned on when its id
            // is "sys-gamemode-on" and off for any other sys id.
            var sys = picks.FirstOrDefault(p => p.Group == "sys");
            if (sys != null) SeekSysTweaks.SetGameMode(sys.Id == "sys-gamemode-on");
            // ToList takes a snapshot of the service picks. One pick can expand to several specs
            // through SpecsOf. Each spec's service group is set and then waited on before the next
            // spec starts, so changes never overlap.
            foreach (var s in picks.Where(p => p.Group == "svc").ToList())
                foreach (var spec in SpecsOf(s.Id)) { var svcs = BasicOptiCatalog.Group(spec.Group); SetServices(spec.Stop, svcs, true); WaitServicesQuiet(svcs, cts); }
        }

        // Puts back the pre-test basic optimization
        private static void ApplyBaseBasic(string basePlan, System.Collections.Generic.List<SeekPick> picks, System.Threading.CancellationTokenSource cts)
        {
            // The pre-test plan is restored whether or not the plan was part of the picks.
            SetPlan(basePlan);
            WaitPlan(basePlan, cts);
            var sys = picks.FirstOrDefault(p => p.Group == "sys");
            // The game mode state is inverted compared with ApplyKeptBasic. A pick of
            // "sys-gamemode-on" means game mode was off before the test, so it is turned off here.
            if (sys != null) SeekSysTweaks.SetGameMode(sys.Id != "sys-gamemode-on");
            // Same loop as in ApplyKeptBasic, but SetServices gets false so each spec is undone.
            foreach (var s in picks.Where(p => p.Group == "svc").ToList())
                foreach (var spec in SpecsOf(s.Id)) { var svcs = BasicOptiCatalog.Group(spec.Group); SetServices(spec.Stop, svcs, false); WaitServicesQuiet(svcs, cts); }
        }

        // Interleaved base/final samples displayed as the table's base and final columns
        private static ((double Avg, double Low) Base, (double Avg, double Low) Final) Alternate(System.Collections.Generic.List<SeekRow> rows, System.Threading.CancellationTokenSource cts, SeekRow baseRow, System.Action applyAfter, System.Action applyBefore)
        {
            // Earlier "final" samples are cleared before the passes begin. Otherwise Sample would
            // keep averaging new results into old ones for that id.
            ClearSamples(rows, "final");
            var bases = new System.Collections.Generic.List<(double Avg, double Low)>();
            var finals = new System.Collections.Generic.List<(double Avg, double Low)>();
            // Two passes give the order after, before, after, before. This yields at most two
            // samples per side, so slow drift such as heat affects both columns about equally.
            for (int pass = 0; pass < 2; pass++)
            {
                if (cts.IsCancellationRequested) throw new System.OperationCanceledException();
                applyAfter();
                // Sample reports (0, 0) when it failed, so only samples with a positive average
                // are collected.
                Sample(rows, "final", cts, baseRow, out var fin, null); if (fin.Avg > 0) finals.Add(fin);
                applyBefore();
                Sample(rows, "base", cts, baseRow, out var b, LangExtension.Get("seek_note_before_end", "Measuring your settings from before the test again, for a fair comparison...")); if (b.Avg > 0) bases.Add(b);
            }
            // The system is left in the "after" state once the last "before" sample is taken.
            applyAfter();
            // Either list can be empty if every pass on that side failed.
            var bb = Oli(bases); var ff = Oli(finals);
            Trace($"koniec na zmiane: przed {bb.Avg:0.0} fps (1% {bb.Low:0.0}), po {ff.Avg:0.0} fps (1% {ff.Low:0.0})");
            return (bb, ff);
        }

        // Same as Measure, but repeats the step once when the average fell by 8% or more or the 1% low by 10% or more against the baseline
        private static SeekRow MeasureChecked(System.Collections.Generic.List<SeekRow> rows, string id, System.Threading.CancellationTokenSource cts, SeekRow baseline, string headline = null)
        {
            // The first measurement is always taken, and on most steps it is the only one.
            var first = Measure(rows, id, cts, headline);
            // A retest happens only when the first sample and the baseline both finished with
            // State 2 (a successful measurement) and BigDrop reports a drop. In every other case
            // the first result is returned as is.
            if (first.State != 2 || baseline == null || baseline.State != 2 || !BigDrop(first, baseline, out bool avgDown, out bool lowDown)) return first;
            string why = RetestReason(baseline, first, avgDown, lowDown);
            // Limits is saved here because the second Measure works on the same row object and may
            // overwrite it.
            string firstLimits = first.Limits;
            // The retest reason is appended to the step's detail and shown as the live note before
            // the second measurement starts.
            lock (Gate) { var mark = rows.First(r => r.Id == id); mark.Detail = string.IsNullOrWhiteSpace(mark.Detail) ? why : mark.Detail + " " + why; _view.Note = why; _view.Version++; }
            // The reason is passed as the headline, so the settle countdown shows why the step is
            // being repeated.
            var proof = Measure(rows, id, cts, why);
            lock (Gate)
            {
                var mark = rows.First(r => r.Id == id);
                string verdict = proof.State == 2
                    ? string.Format(LangExtension.Get("seek_retest_done", "Repeat without changing the option: {0} fps, 1% low {1}. First sample: {2} fps, 1% low {3}."), proof.Avg.ToString("0"), proof.Low.ToString("0"), first.Avg.ToString("0"), first.Low.ToString("0"))
                    : LangExtension.Get("seek_retest_fail", "The repeat had no sample. The first measurement stays.");
                // The row already holds the second sample, because Measure wrote it. When that
                // sample still shows a big drop, a "still" notice is placed in front of the
                // verdict.
                if (proof.State == 2 && BigDrop(proof, baseline, out bool avgDown2, out bool lowDown2))
                    verdict = LangExtension.Get("seek_retest_still", "The drop is still there after the repeat. The second sample stays.") + " " + verdict;
                mark.Detail = string.IsNullOrWhiteSpace(mark.Detail) ? verdict : mark.Detail + " " + verdict;
                // A failed repeat leaves the row at State 3 with zero values. The first sample's
                // numbers and limiters are therefore written back, and the row is marked
                // successful again.
                if (proof.State != 2) { mark.State = 2; mark.Avg = first.Avg; mark.Low = first.Low; mark.Limits = firstLimits; _view.Version++; return mark.Copy(); }
                _view.Version++;
                return mark.Copy();
            }
        }

        /// <summary>
        /// Returns the nearest earlier row that finished successfully with a positive average. An
        /// unknown id gives FindIndex -1, the loop never runs, and the result is null, as it is
        /// when no earlier row qualifies.
        /// </summary>
        private static SeekRow PreviousDone(System.Collections.Generic.List<SeekRow> rows, string id)
        {
            int i = rows.FindIndex(r => r.Id == id);
            for (int k = i - 1; k >= 0; k--) if (rows[k].State == 2 && rows[k].Avg > 0) return rows[k];
            return null;
        }

        // A big drop is a much lower average or a much lower 1% low against the reference sample
        private static bool BigDrop(SeekRow sample, SeekRow previous, out bool avgDown, out bool lowDown)
        {
            // Example: a previous average of 100 and a sample of 92 gives 92 <= 92, so the average
            // counts as down. A previous 1% low of 50 and a sample of 45 counts as down too. A
            // reference value of zero never counts as a drop.
            avgDown = previous.Avg > 0 && sample.Avg <= previous.Avg * 0.92;
            lowDown = previous.Low > 0 && sample.Low <= previous.Low * 0.90;
            return avgDown || lowDown;
        }

        /// <summary>
        /// This is only called after BigDrop found a drop against a successful baseline. The
        /// percentages are signed, so 100 to 90 fps gives -10.
        /// </summary>
        private static string RetestReason(SeekRow previous, SeekRow sample, bool avgDown, bool lowDown)
        {
            string avgPct = Pct((sample.Avg - previous.Avg) / previous.Avg * 100);
            // "-" replaces the 1% low percentage when the reference low is zero.
            string lowPct = previous.Low > 0 ? Pct((sample.Low - previous.Low) / previous.Low * 100) : "-";
            if (avgDown && lowDown) return string.Format(LangExtension.Get("seek_retest_both", "Large drop in average ({0} to {1} fps, {2}) and 1% low ({3} to {4}, {5}). Repeating this step without changing the option."),
                previous.Avg.ToString("0"), sample.Avg.ToString("0"), avgPct, previous.Low.ToString("0"), sample.Low.ToString("0"), lowPct);
            if (avgDown) return string.Format(LangExtension.Get("seek_retest_avg", "Large drop in average ({0} to {1} fps, {2}). Repeating this step without changing the option."),
                previous.Avg.ToString("0"), sample.Avg.ToString("0"), avgPct);
            // This message is used whenever the average did not drop, because a drop in the 1% low
            // is then the only remaining cause.
            return string.Format(LangExtension.Get("seek_retest_low", "Large drop in 1% low ({0} to {1}, {2}). Repeating this step without changing the option."),
                previous.Low.ToString("0"), sample.Low.ToString("0"), lowPct);
        }

        // `headline` (reserved for the remeasure message) is shown as the step's note until the settle ends
        private static SeekRow Measure(System.Collections.Generic.List<SeekRow> rows, string id, System.Threading.CancellationTokenSource cts, string headline = null)
        {
            // First throws when the id is not in the list, so callers must pass an existing step
            // id.
            var row = rows.First(r => r.Id == id);
            int index = rows.IndexOf(row);
            int settle = SettleFor(id);
            // With no external source, measurement relies on FpsSessionService, so its seek
            // session is set up here.
            if (_source == null) FpsSessionService.EnsureSeek();
            lock (Gate)
            {
                // State 1 marks the step as running. _stepEndUtc gives the view the end of the
                // settle period for its countdown.
                row.State = 1; _view.Index = index;
                _view.Note = string.IsNullOrWhiteSpace(headline) ? row.Title : headline;
                _view.Alert = ""; _view.StepFrac = 0; _view.Waiting = true; _view.Fps = 0; _view.Low = 0; _stepEndUtc = System.DateTime.UtcNow.AddMilliseconds(settle);
                _view.Version++;
            }
            var settleEnd = System.DateTime.UtcNow.AddMilliseconds(settle);
            string settleWhy = SettleWhy(id);
            // This flag is true when no headline was given. In that case the step's own settle
            // reason is shown with the countdown. Otherwise the headline is shown, followed by the
            // countdown.
            bool usingHeadline = string.IsNullOrWhiteSpace(headline);
            while (System.DateTime.UtcNow < settleEnd)
            {
                if (cts.IsCancellationRequested) throw new System.OperationCanceledException();
                // t runs from 0 to 1 over the settle period, and settling fills the first 30% of
                // this step's share of the progress. Example: settle 5000 ms with 2000 ms left
                // gives t = 0.6 and left = 2. With _measDone = 3 and MeasTotal = 10, progress is
                // (3 + 0.18) / 10 = 0.318.
                double t = 1 - (settleEnd - System.DateTime.UtcNow).TotalMilliseconds / settle;
                int left = (int)System.Math.Ceiling((settleEnd - System.DateTime.UtcNow).TotalSeconds);
                lock (Gate)
                {
                    _view.Progress = System.Math.Clamp((_measDone + 0.3 * t) / MeasTotal, 0, 1);
                    // The headline's trailing dots, ellipsis and spaces are trimmed so the
                    // countdown text reads on cleanly after it.
                    _view.Note = usingHeadline
                        ? string.Format(System.Globalization.CultureInfo.CurrentCulture, settleWhy, left)
                        : headline.TrimEnd('.', '…', ' ') + " " + string.Format(System.Globalization.CultureInfo.CurrentCulture, LangExtension.Get("seek_settle_left", "(starting in {0} s)"), left);
                }
                // The countdown changes only in its numbers, so LiveLog keeps replacing one line
                // instead of adding a new line every 100 ms.
                LiveLog(_view.Note);
                System.Threading.Thread.Sleep(100);
            }
            if (id == "base")
            {
                // The quiet level and the processor state are taken after each baseline settle
                _quietRef = OtherCpuPercent(cts, 3);
                _thermBase = Therm();
                if (_thermBase.Temp > 0 || _thermBase.Mhz > 0) Trace($"baza: procesor {_thermBase.Temp:0} C, {_thermBase.Mhz:0} MHz");
            }
            else
            {
                // Steps other than the baseline wait for background activity to calm down. A note
                // is added only when that wait lasted 2 s or more.
                double waited = WaitQuiet(cts, rows, id);
                if (waited >= 2)
                    lock (Gate) { string line = string.Format(LangExtension.Get("seek_quiet_waited", "Waited {0:0} s for the system to settle."), waited); row.Detail = string.IsNullOrWhiteSpace(row.Detail) ? line : row.Detail + " " + line; _view.Version++; }
            }
            lock (Gate) { _view.Note = row.Title; _view.Version++; } // wait note replaced
            if (_source != null) FocusArena(id);
            // _source is read once into a local, so the null check and the call use the same
            // instance.
            var live = _source;
            // With a source, MeasureSource does the sampling and the FpsSessionService loop below
            // is skipped.
            if (live != null) return MeasureSource(live, row, index, rows.Count, cts);
            var t0 = System.DateTime.UtcNow;
            var end = t0.AddMilliseconds(SampleSeconds * 1000);
            // Counts, for each limiter API, how many once-a-second polls reported it during this
            // step.
            var seen = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
            var lastLimitPoll = System.DateTime.UtcNow;
            lock (Gate) { _view.Waiting = false; _stepEndUtc = end; _view.Version++; }
            while (System.DateTime.UtcNow < end)
            {
                if (cts.IsCancellationRequested) throw new System.OperationCanceledException();
                double e = (System.DateTime.UtcNow - t0).TotalSeconds; double frac = e / SampleSeconds;
                double avg = 0, low = 0; int n;
                // Samples are read only after the first second. Before that, avg and low stay 0,
                // so the live display is not updated.
                if (e >= 1) FpsSessionService.TrySample(e, e, out avg, out low, out n);
                // Limiter hits are polled at most once per second, even though the loop runs every
                // 100 ms.
                if (System.DateTime.UtcNow >= lastLimitPoll)
                {
                    lastLimitPoll = System.DateTime.UtcNow.AddSeconds(1);
                    foreach (string api in FpsLimitTrace.Hits()) { seen.TryGetValue(api, out int c); seen[api] = c + 1; }
                }
                string limits = TopLimits(seen);
                lock (Gate)
                {
                    // Sampling fills the remaining 70% of this step's progress share, after the
                    // 30% used by the settle period.
                    _view.Progress = System.Math.Clamp((_measDone + 0.3 + 0.7 * frac) / MeasTotal, 0, 1);
                    // Readings below 5 fps, or a 1% low below 1, are not shown. The display keeps
                    // its last valid value instead.
                    if (avg >= 5) _view.Fps = avg; if (low >= 1) _view.Low = low;
                    // Version is bumped here only when the set of top limiters actually changed.
                    if (limits.Length > 0 && limits != row.Limits) { row.Limits = limits; _view.Version++; }
                }
                System.Threading.Thread.Sleep(100);
            }
            // Sampling covers at least 1 second, even if the window ended early.
            double dt = System.Math.Max(1, (System.DateTime.UtcNow - t0).TotalSeconds);
            FpsSessionService.TrySample(dt, dt, out double fAvg, out double fLow, out int nTot);
            lock (Gate)
            {
                // Example: 1800 frames at 60 fps with a 1% low of 40 passes. Only 90 frames fails,
                // and the row becomes State 3 with zero values.
                bool ok = nTot >= 100 && fAvg >= 5 && fLow >= 1;
                row.State = ok ? 2 : 3; row.Avg = ok ? fAvg : 0; row.Low = ok ? fLow : 0; row.Limits = TopLimits(seen);
                // _measDone advances on failure as well, so overall progress keeps moving toward
                // MeasTotal.
                _measDone++;
                _view.Progress = System.Math.Clamp(_measDone / MeasTotal, 0, 1);
                _view.Version++; return row.Copy();
            }
        }

        private static SeekRow MeasureSource(ISeekSource src, SeekRow row, int index, int count, System.Threading.CancellationTokenSource cts)
        {
            lock (Gate) { _view.Waiting = false; _view.Version++; }
            // The callback reports live fps, the 1% low and the fraction done. It updates the view
            // under Gate, and the fraction is clamped to 0..1.
            bool ok = src.Sample(cts.Token, (fps, low, frac) =>
            {
                lock (Gate)
                {
                    if (fps >= 1) _view.Fps = fps; if (low >= 1) _view.Low = low;
                    _view.Progress = System.Math.Clamp((_measDone + 0.3 + 0.7 * System.Math.Clamp(frac, 0, 1)) / MeasTotal, 0, 1);
                    _view.StepFrac = System.Math.Clamp(frac, 0, 1); _view.Version++;
                }
            }, out double avg, out double low);
            // Cancellation is checked only after the source returns, so a cancelled run throws
            // instead of recording a partial result.
            if (cts.IsCancellationRequested) throw new System.OperationCanceledException();
            lock (Gate)
            {
                // Uses the same thresholds as Measure, without a frame-count check. Limits is left
                // untouched on this path.
                ok = ok && avg >= 5 && low >= 1;
                row.State = ok ? 2 : 3; row.Avg = ok ? avg : 0; row.Low = ok ? low : 0;
                _measDone++; _view.Progress = System.Math.Clamp(_measDone / MeasTotal, 0, 1); _view.Version++; return row.Copy();
            }
        }

        // The three frame limiters hit most often during the step, by hit count
        private static string TopLimits(System.Collections.Generic.Dictionary<string, int> seen)
        {
            if (seen.Count == 0) return "";
            // The three limiters with the most hits are listed. OrderByDescending is stable, so
            // equal counts keep the dictionary's enumeration order.
            return string.Join(", ", seen.OrderByDescending(p => p.Value).Take(3).Select(p => p.Key));
        }

        /// <summary>
        /// Records which row a step is compared against. The reference values stay 0 unless that
        /// reference finished with State 2. An unknown id does nothing.
        /// </summary>
        private static void SetRef(System.Collections.Generic.List<SeekRow> rows, string id, SeekRow reference, bool plottedRock = false)
        {
            lock (Gate)
            {
                var r = rows.FirstOrDefault(x => x.Id == id); if (r == null) return;
                r.RefId = reference.Id; r.RefAvg = reference.State == 2 ? reference.Avg : 0; r.RefLow = reference.State == 2 ? reference.Low : 0; r.IsRef = plottedRock; _view.Version++;
            }
        }

        internal static SeekRow RefRow(SeekRow row, SeekRow baseRow)
        {
            // When a reference was stored, a State 2 row is rebuilt from the stored values.
            // Otherwise the baseline row is used.
            if (row.RefAvg > 0) return new SeekRow { Id = row.RefId, State = 2, Avg = row.RefAvg, Low = row.RefLow };
            return baseRow;
        }

        private static SeekRow Sample(System.Collections.Generic.List<SeekRow> rows, string id, System.Threading.CancellationTokenSource cts, SeekRow baseline, out (double Avg, double Low) last, string headline = null)
        {
            var row = new SeekRow { Id = id };
            // A step is measured at most twice. The second attempt happens only after the setting
            // changed during sampling or the background was busy.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // VerifyState returns null when the setting is in place, and otherwise a text
                // describing what is missing.
                var notApplied = VerifyState(id);
                bool wasUnconfirmed = notApplied != null;
                // The setting is checked up to 10 times, about once per second. On the fifth try
                // the settings are pushed again instead of only waiting.
                for (int t = 1; notApplied != null && t <= 10; t++)
                {
                    lock (Gate) { _view.Note = string.Format(System.Globalization.CultureInfo.CurrentCulture, LangExtension.Get("seek_check_wait", "Checking whether the setting applied (try {0} of 10)..."), t); _view.Version++; }
                    LiveLog(_view.Note);
                    // The fifth try pushes the settings again instead of only waiting
                    if (t == 5) Repush(cts); else Sleep(cts, 1000);
                    notApplied = VerifyState(id);
                }
                // If the setting is still not in place after 10 checks, the step is marked failed
                // and no measurement is taken.
                if (notApplied != null)
                {
                    Trace($"{id}: ustawienie nie weszlo przed pomiarem ({notApplied}; {LiveState()})");
                    AddDetail(rows, id, notApplied); SetCheck(rows, id, false, notApplied);
                    row = new SeekRow { Id = id, State = 3 };
                    break;
                }
                var okDetail = OkText(id);
                if (okDetail != null) SetCheck(rows, id, true, okDetail);
                if (GroupOf(id) == "cores") ReadCoreMasks(rows, id);
                // The "checking" notes replaced the step title, so the title is put back before
                // measuring.
                if (wasUnconfirmed)
                    lock (Gate) { _view.Note = rows.FirstOrDefault(r => r.Id == id)?.Title ?? ""; _view.Version++; }
                // The CPU ticks, start time and process snapshot are taken before measuring. They
                // let the background CPU and its likely causes be judged over the whole
                // measurement, including any retest.
                long cpu0 = OtherCpuTicks(); var wall0 = System.DateTime.UtcNow;
                var pidsBefore = Snap();
                row = MeasureChecked(rows, id, cts, baseline, headline);
                double otherNow = BackgroundPercent(cpu0, wall0);
                if (row.State == 2)
                {
                    // An unsteady arena result produces the first alert. The busy-background alert
                    // is raised only on the second attempt, and only when no arena alert was
                    // raised.
                    var arena = _source as lanneren.Services.Config.ArenaSeekSource;
                    if (arena != null && arena.LastUnsteady > 0)
                        Alert(rows, id, string.Format(System.Globalization.CultureInfo.CurrentCulture, LangExtension.Get("seek_alert_loops", "Arena loops kept jumping by {0}% even after waiting. {1}"), arena.LastUnsteady.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture), Causes(pidsBefore, wall0)));
                    else if (row.State == 2 && attempt == 1 && _quietRef >= 0 && otherNow > System.Math.Max(_quietRef + 5, _quietRef * 2))
                        Alert(rows, id, string.Format(System.Globalization.CultureInfo.CurrentCulture, LangExtension.Get("seek_alert_busy", "Background used {0:0}% of the CPU during the measurement (at the start {1:0}%). {2}"), otherNow, _quietRef, Causes(pidsBefore, wall0)));
                }

                string settled = row.State == 2 ? VerifyState(id) : null; // re-check after sampling
                // Example of the busy rule: _quietRef = 3 gives a limit of max(8, 6) = 8%.
                // _quietRef = 10 gives max(15, 20) = 20%. So 12% background counts as busy in the
                // first case only.
                bool busy = row.State == 2 && _quietRef >= 0 && otherNow > System.Math.Max(_quietRef + 5, _quietRef * 2);
                bool secondTry = attempt == 1;
                var thermEnd = Therm();
                Trace($"{id}: {row.Avg:0.0} fps, 1% {row.Low:0.0}, tlo {otherNow:0.0}% (baza {_quietRef:0.0}%), procesor {thermEnd.Temp:0} C {thermEnd.Mhz:0} MHz, ustawienie po: {(settled == null ? "ok" : settled + "; " + LiveState())}, podejscie {attempt + 1}");
                if (row.State != 2 || (settled == null && !busy)) break; // clean sample, or failed measurement
                // If the background is still busy on the second try but the setting held, the
                // sample is kept with a note instead of being thrown away.
                if (secondTry && settled == null)
                {
                    AddDetail(rows, id, string.Format(LangExtension.Get("seek_kept_busy", "Background programs were busy ({0:0}% of the CPU) also on the second try, so this measurement is less certain."), otherNow));
                    break;
                }
                string why = settled != null
                    ? LangExtension.Get("seek_reject_changed", "The setting changed during the measurement, so it was measured again.")
                    : string.Format(LangExtension.Get("seek_reject_busy", "Background programs used {0:0}% of the CPU during the measurement, so it was measured again."), otherNow);
                AddDetail(rows, id, why);
                // When the setting changed during sampling, it is pushed again. On the second try
                // the check is also marked failed, because the loop ends after this.
                if (settled != null)
                {
                    if (secondTry) SetCheck(rows, id, false, settled);
                    Repush(cts);
                }
                // The row is reset to failed. If this was the last attempt, the step ends failed;
                // otherwise the reason becomes the headline of the next measurement.
                row = new SeekRow { Id = id, State = 3 };
                headline = why;
            }
            // A failed step reports (0, 0), which Alternate drops by checking for a positive
            // average.
            last = row.State == 2 ? (row.Avg, row.Low) : default;
            lock (Gate)
            {
                var sampled = rows.First(r => r.Id == id);
                // _samples keeps every good sample per id across calls, and the shown row is their
                // mean. Example: 60/40 and then 64/44 gives 62/42 with Samples = 2.
                _samples.TryGetValue(id, out var buf);
                if (row.State == 2) { if (buf == null) _samples[id] = buf = new System.Collections.Generic.List<(double Avg, double Low)>(); buf.Add(last); }
                // A failed sample does not erase earlier good ones. The row shows the failure only
                // when the id has no good samples.
                if (buf != null && buf.Count > 0) { sampled.State = 2; sampled.Avg = buf.Average(x => x.Avg); sampled.Low = buf.Average(x => x.Low); sampled.Samples = buf.Count; }
                else if (row.State != 2) { sampled.State = 3; sampled.Avg = 0; sampled.Low = 0; }
                _view.Version++; return sampled.Copy();
            }
        }

        private static string TracePath => System.IO.Path.Combine(lanneren.Core.AppPaths.Data, "config", "seek-trace.txt");

        // Polls the game's core mask every 200 ms
        private static void WatchMask(int pid)
        {
            // Any earlier timer is disposed first, so only one watch runs at a time.
            _maskWatch?.Dispose();
            _maskSeen = -1;
            _maskWatch = new System.Threading.Timer(_ =>
            {
                // The pid is read again on each tick. The timer disposes itself once neither the
                // source nor _gamePid gives a positive pid.
                var p = _source?.Pid ?? _gamePid;
                if (p <= 0) { _maskWatch?.Dispose(); _maskWatch = null; return; }
                long mask = OurGameMask(p);
                // Only changes in the mask are acted on.
                if (mask == _maskSeen) return;
                _maskSeen = mask;
                Trace($"maska gry 0x{mask:X}");
                // The game threads are pinned again when the mask read gives -1, or when this code
                // last set the mask more than 1.5 s ago. A change seen soon after its own pin is
                // left alone.
                if (mask == -1 || System.Environment.TickCount64 - System.Threading.Volatile.Read(ref _ourMaskAt) > 1500) PinGameThreads(p);
                // Within 15 s of the game starting, a mask that includes all four lowest cores
                // triggers a repin. Example: 0xFF & 0xF = 0xF triggers it, while 0xF0 does not.
                if (mask > 0 && (mask & 0xF) == 0xF && System.DateTime.UtcNow - _gameStartUtc < System.TimeSpan.FromSeconds(15)) RepinFromLowCores(p);
            }, null, 0, 200);
        }

        internal static void TraceAffinity(int pid, long mask)
        {
            // Only records masks for the game this run is tracking, and only while a run is
            // active.
            if (!IsRunning || pid != _gamePid || pid <= 0) return;
            try
            {
                System.Threading.Volatile.Write(ref _ourMask, mask);
                System.Threading.Volatile.Write(ref _ourMaskAt, System.Environment.TickCount64);
                // Skips two stack frames and joins up to six callers as "Type.Method" with " < ",
                // so the trace shows which code path set the mask.
                var note = string.Join(" < ", new System.Diagnostics.StackTrace(2, false).GetFrames().Take(6).Select(f => f.GetMethod()).Where(m => m != null).Select(m => m.DeclaringType?.Name + "." + m.Name));
                Trace($"rdzenie gry -> 0x{mask:X} z: {note}");
            }
            catch { /* diagnostics only */ }
        }

        // Queues a timestamped line for the pending trace
        internal static void TraceLine(string line)
        {
            // PendingTrace is its own lock, so this can be called from any thread.
            lock (PendingTrace) PendingTrace.Add(System.DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " " + line);
        }

        internal static void LiveClear()
        {
            // Clearing the key makes sure the next line is appended, not merged with a line that
            // is gone.
            lock (_liveLog) { _liveLog.Clear(); _liveKey = ""; _liveVer++; }
        }

        // One line for the detail panel. A line that differs from the last one only in its numbers replaces it; at most 80 lines are kept.
        internal static void LiveLog(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            string line = System.DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "  " + text.Replace('\n', ' ').Trim();
            // Numbers, including decimals with a dot or comma, become "#". So "starting in 5 s"
            // and "starting in 4 s" share a key, and the second replaces the first.
            string key = System.Text.RegularExpressions.Regex.Replace(text, @"\d+([.,]\d+)?", "#");
            lock (_liveLog)
            {
                if (key == _liveKey && _liveLog.Count > 0) _liveLog[^1] = line;
                else { _liveLog.Add(line); _liveKey = key; if (_liveLog.Count > 80) _liveLog.RemoveAt(0); }
                // The version increases on every change, so readers can tell when the tail is
                // stale.
                _liveVer++;
            }
        }

        internal static (int Ver, string[] Lines) LiveTail(int n)
        {
            // Returns at most the last n lines together with the version they belong to. Asking
            // for more lines than exist returns all of them.
            lock (_liveLog) return (_liveVer, _liveLog.Skip(System.Math.Max(0, _liveLog.Count - n)).ToArray());
        }

        private static void Trace(string line)
        {
            if (!line.Contains(" z: ", System.StringComparison.Ordinal) && !line.StartsWith("maska gry", System.StringComparison.Ordinal)) LiveLog(line); // pin lines stay out of the detail panel
            // The directory is created before each append, and any file error is ignored, so
            // tracing never stops a measurement.
            try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(TracePath)); System.IO.File.AppendAllText(TracePath, System.DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " " + line + System.Environment.NewLine); } catch { }
        }

        private static void AddDetail(System.Collections.Generic.List<SeekRow> rows, string id, string line)
        {
            lock (Gate)
            {
                var r = rows.FirstOrDefault(x => x.Id == id);
                // A line already contained in the detail text is not added again.
                if (r == null || r.Detail.Contains(line, System.StringComparison.Ordinal)) return;
                r.Detail = string.IsNullOrWhiteSpace(r.Detail) ? line : r.Detail + " " + line;
                _view.Version++;
            }
        }

        // CPU % of other processes since `wall0`: ticks Δ over logical cores × wall Δ
        private static double BackgroundPercent(long ticks0, System.DateTime wall0)
        {
            // The divisor is wall-clock DateTime ticks times the number of logical cores. Example:
            // 2 s on 8 cores gives 1.6e8, and 1.6e7 other-process ticks in the same units gives
            // 10%.
            double secs = (System.DateTime.UtcNow - wall0).Ticks * (double)System.Environment.ProcessorCount;
            // The result is never negative, and it is 0 when no time has passed.
            return secs > 0 ? System.Math.Max(0, (OtherCpuTicks() - ticks0) / secs * 100) : 0;
        }
        private static void Repush(System.Threading.CancellationTokenSource cts)
        {
            // Nothing is pushed unless live verification is on.
            if (!_verifyLive) return;
            Push(_live, _gameName, _gamePid);
            // Waits for Explorer according to whether the shell should be running, then pauses 2 s
            // so the settings can take hold before the next check.
            WaitExplorer(!_live.ShellOff, cts); Sleep(cts, 2000);
        }
    }
}
