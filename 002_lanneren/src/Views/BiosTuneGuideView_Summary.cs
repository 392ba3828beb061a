/*
 * Runs the later phases of a BIOS tuning session: the card shown after a failed micro-step, the
 * card for an unstable baseline, the end summary, and the transitions between steps and stages.
 * Test outcomes enter through Passed or Failed. These append an entry via Log, then either move on
 * through NextMicro and NextStage or switch _session.Screen to "decide" or "baseline_fail". Each
 * transition changes _session fields, calls Save, then Render, so Render picks its card from the
 * updated Screen. Demo sessions simulate tests with a DispatcherTimer and render directly instead
 * of raising the restart and reread events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Engine.Windows;
using lanneren.Services.BiosTune;
using static lanneren.Services.BiosTune.BiosTuneUi;

namespace lanneren.Views;

public sealed partial class BiosTuneGuideView
{
    /// <summary>
    /// Mikro-krok nie przeszedł: ten sam etap, jeden stopień luzu (drabinka), powrót do ostatniej dobrej
    /// i pomiń. Po drugiej próbie już nie luzujemy.
    /// </summary>
    // ---- decyzja po nieudanym kroku --------------------------------------

    private void RenderDecide()
    {
        var diag = Diag;
        // With no diagnosis, both the plan and the micro-step below stay null, so only the "go
        // back" card can appear.
        var plan = diag == null ? null : Plan(_session.Step);
        var card = Card(hi: true);
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(Caps(string.Format(System.Globalization.CultureInfo.CurrentCulture,
            T("bt_g_attempt2", "ETAP {0} · PRÓBA {1} Z 2"), _session.Step, _session.Attempt)));
        stack.Children.Add(H1(T("bt_g_decide_title", "Test niezdany: co proponuję")));
        var last = _session.Log.LastOrDefault();
        if (last != null && !string.IsNullOrWhiteSpace(last.Detail))
            stack.Children.Add(Banner(last.Detail, true, false, true));
        stack.Children.Add(Lead(T("bt_g_decide_lead",
            "Tak wygląda zwykłe strojenie. Bez podnoszenia napięć: najpierw poluzujemy ostatnią zmianę o jeden stopień. Po 2 nieudanych próbach wracamy do ostatnich dobrych ustawień i pomijamy krok.")));
        var micro = diag == null ? null : Micro();
        if (_session.Step == 3) stack.Children.Add(Banner(T("bt_g_decide_gdm",
            "GDM i PDM off nie śmigają. Najpierw stabilizacja, bez niej dalsze etapy byłyby zgadywaniem: 1) jeśli moduły mają zapas temperatury (poniżej 50 °C), DRAM VDD i VDDQ +0,02 V; 2) dalej błędy: GDM z powrotem na Enabled, 1T zostaje (to też dobre ustawienie). Potem test jeszcze raz."), true));
        // A ladder descent past its first rung offers no loosening, only a return to the previous
        // rung's value, which already passed.
        bool ladderDown = micro?.Ladder.Length > 0 && micro.Rung > 0;
        // Loosening candidates come from the micro-step's changes, else the plan's, else nothing.
        // Only entries that actually change a value to an unsigned integer are kept.
        var loose = ladderDown ? new List<BiosTuneChange>()
            : ((IEnumerable<BiosTuneChange>?)micro?.Changes ?? plan?.Changes ?? Array.Empty<BiosTuneChange>())
              .Where(c => !c.Same && uint.TryParse(c.Target, out _)).ToList();
        // The micro-step's own Target is preferred when it is among the candidates; otherwise the
        // first candidate is used.
        var target = (ladderDown ? null : loose.FirstOrDefault(c => c == micro?.Target)) ?? loose.FirstOrDefault();
        // A "co" change with a negative integer target takes precedence over the timing candidate
        // when loosening.
        var backTarget = ladderDown ? null : micro?.Changes.FirstOrDefault(c => c.Menu == "co" && !c.Same && int.TryParse(c.Target, out var v) && v < 0);
        var columns = TwoColumns(out var left, out var right);
        // The loosen card appears only on the first attempt; from attempt 2 onward the only
        // remaining path is going back.
        if (target != null || backTarget != null) if (_session.Attempt < 2)
        {
            var loosenTarget = backTarget ?? target!;
            string newT;
            if (backTarget != null)
                newT = Math.Min(0, int.Parse(backTarget.Target, System.Globalization.CultureInfo.InvariantCulture) + 5).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else
            {
                var value = uint.Parse(target!.Target, System.Globalization.CultureInfo.InvariantCulture);
                // For trefi, loosening lowers the value by 8192 with a floor of 16000: 32768 gives
                // 24576, and 20000 gives 16000. Other timings rise by 4 from 32 upward and by 2
                // below that: 36 gives 40, and 20 gives 22.
                newT = (target.Menu == "trefi" ? Math.Max(16000u, value - 8192u) : value + (value >= 32u ? 4u : 2u))
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            var again = Card();
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(H2(string.Format(System.Globalization.CultureInfo.CurrentCulture, T("bt_g_loosen", "Poluzuj {0}"), loosenTarget.Short)));
            body.Children.Add(Lead(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                T("bt_g_loosen_d", "{0}: {1} → {2}. Reszta kroku zostaje. Restart i ten sam test."), loosenTarget.Option, loosenTarget.Target, newT)));
            var btn = Button(T("bt_g_loosen_btn", "Wybierz i pokaż instrukcję"), true, "BtDecideLoosen");
            // The proposal carries the chosen change and the computed value; the no-argument
            // overload below is used for the go-back path.
            btn.Click += async (_, _) => await ProposeValidatedAsync(loosenTarget, newT);
            body.Children.Add(btn);
            again.Child = body;
            left.Children.Add(again);
        }
        var back = Card();
        var backBody = new StackPanel { Spacing = 8 };
        backBody.Children.Add(H2(T("bt_g_back_title", "Wróć do ostatnich dobrych")));
        backBody.Children.Add(Lead(ladderDown ? T("bt_g_back_ladder",
            "Wpisz w BIOS-ie wartość z poprzedniego kroku (kolumna „Teraz”): ona przeszła test. Dalej w dół w tej opcji nie schodzimy, idziemy do następnej.") : T("bt_g_back_d2",
            "Wpisz w BIOS-ie wartość sprzed tego małego kroku (kolumna „Teraz”) albo wczytaj zapisany profil i przejdź do następnego kroku. Ten oznaczę jako pominięty.")));
        // The flag is true when going back is the only path left, after the second attempt or
        // during a ladder descent.
        var toBack = Button(T("bt_g_back_btn", "Wróć do ostatnich dobrych"), _session.Attempt >= 2 || ladderDown, "BtDecideBack");
        toBack.Click += async (_, _) => await ProposeValidatedAsync();
        backBody.Children.Add(toBack);
        back.Child = backBody;
        ((target != null || backTarget != null) && _session.Attempt < 2 ? right : left).Children.Add(back);
        stack.Children.Add(columns);
        var resetBtn = Button(T("bt_trouble_show", "Pokaż, jak zresetować BIOS"), false, "BtDecideReset");
        // Without a diagnosis the reset window receives an empty board name.
        resetBtn.Click += (_, _) => BiosResetWindow.ShowFor(Diag?.Board ?? "");
        stack.Children.Add(resetBtn);
        card.Child = stack;
        Root.Children.Add(card);
    }

    private void RenderSummary()
    {
        var session = _session;
        var card = Card(hi: true);
        var stack = new StackPanel { Spacing = 10 };
        // Any status other than "aborted" gets the normal finished heading.
        stack.Children.Add(H1(T(session.Status == "aborted" ? "bt_g_sum_aborted" : "bt_g_sum_done",
                                session.Status == "aborted" ? "Optymalizacja przerwana" : "Koniec przebiegu")));
        if (session.Demo)
            stack.Children.Add(Banner(T("bt_g_sum_demo",
                "To było demo: dane przykładowe, restart i test symulowane. Przebieg jest w Historii z oznaczeniem DEMO."), false));
        var passed = session.Log.Count(l => l.Result == "pass");
        var skipped = session.Log.Count(l => l.Result == "skip");
        // Entries with other results, such as "restart" or "better", are in none of the three
        // counts.
        var failed = session.Log.Count(l => l.Result is "fail" or "no_boot");
        stack.Children.Add(Lead(string.Format(System.Globalization.CultureInfo.CurrentCulture,
            T("bt_g_sum_counts", "Zdane kroki: {0} · pominięte: {1} · nieudane próby: {2}."), passed, skipped, failed)));
        // The Memory Context Restore note appears only after a real session that completed every
        // stage.
        if (!session.Demo && session.Status == "done")
            stack.Children.Add(Note(T("bt_g_sum_mcr", "Memory Context Restore jest opcjonalny: przy wyłączonym Power Down bywa niestabilny. Jeśli chcesz szybszego startu, włącz MCR razem z Power Down i sprawdź kilka zimnych startów. Po każdej aktualizacji BIOS-u zrób krótki test.")));

        var actions = WrapButtons();
        var history = Button(T("bt_g_sum_history", "Zobacz w Historii"), false, "BtSumHistory");
        history.Click += (_, _) => FindParent<BiosTunePanel>(this)?.ShowSub("history");
        var again = Button(T("bt_g_sum_new", "Nowa sesja"), true, "BtSumNew");
        // Clearing the session makes Render start over from the session-less screen.
        again.Click += (_, _) => { _session = null; Render(); };
        actions.Children.Add(again);
        actions.Children.Add(history);
        stack.Children.Add(actions);
        card.Child = stack;
        Root.Children.Add(card);
    }

    // ---- logika przebiegu -------------------------------------------------

    private void StartSession(bool demo)
    {
        // The demo diagnosis is built once and cached in _demoDiag.
        var diag = demo ? (_demoDiag ??= DemoDiagnosis()) : _diag;
        // A demo always starts at stage 5. Otherwise the session starts at the first stage not yet
        // Done, or at 1 when there is no diagnosis or every stage is done.
        var startStep = demo ? 5 : (diag?.Steps.FirstOrDefault(s => s.State != BiosTuneStepState.Done)?.Number ?? 1);
        _gate1 = _gate2 = _gate3 = false;
        // For real sessions the fourth gate is pre-ticked from the stored LogUpload setting; the
        // other gates always start unticked.
        _gate4 = !demo && BiosTuneStore.LoadSettings().LogUpload;
        _testProgress = 0;
        _userNote = _testNote = _panelKey = _phoneError = "";
        _session = new BiosTuneSessionData
        {
            Demo = demo,
            Step = startStep,
            PlanVersion = 2,
            RulesVersion = BiosTuneRuleData.Current.Version,
            Screen = "gate",
            Cpu = diag?.Cpu ?? "",
            Board = diag?.Board ?? "",
            Ram = diag == null ? "" : $"{diag.Ram} {diag.RamMeta}".Trim()
        };
        // The session is saved before the first render so that it exists on disk even if the app
        // closes at the gate screen.
        Save();
        Render();
    }

    private void GoRestart()
    {
        // Screen is set to "verify" and saved before the reboot, so that the restored session
        // resumes on the verification screen. The "restart" log entry records the changes in
        // effect at this point.
        _session.Screen = "verify";
        Log(_session.Step, "restart", "", CurrentChanges());
        Save();
        if (_session.Demo) Render();
        else RestartToUefiRequested?.Invoke(this, EventArgs.Empty);
    }

    private void GoVerify()
    {
        _session.Screen = "verify";
        Save();
        if (_session.Demo) Render();
        else RereadRequested?.Invoke(this, EventArgs.Empty);
    }

    private void StartDemoTest()
    {
        _testTimer?.Stop();
        // At 250 ms per tick and 0.04 progress per tick, a full simulated test takes 25 ticks,
        // about 6.25 s.
        _testTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _testTimer.Tick += (_, _) =>
        {
            // Leaving the test or baseline screen, or dropping the session, stops the timer on its
            // next tick.
            if (_session == null || _session.Screen is not ("test" or "baseline")) { _testTimer?.Stop(); return; }
            // demo: w etapie 7 awaria przy 62% postępu testu
            _testProgress = Math.Min(1.0, _testProgress + 0.04);
            // The demo's stage 7 fails at the 16th tick (0.64 ≥ 0.62), about 4 s in; the baseline
            // screen never takes this branch.
            if (_session.Screen == "test" && _session.Step == 7 && _testProgress >= 0.62)
            {
                _testTimer.Stop(); _testProgress = 0;
                Failed(T("bt_g_demo_fail", "3 błędy w 2:40 min, faza MirrorMove (odpowiednik TM5 #3). WHEA: 0. DIMM 52 °C. Zwykle tRDWR / tWRRD."), 2.7, 3);
                return;
            }
            if (_testProgress >= 1.0)
            {
                _testTimer.Stop(); _testProgress = 0;
                Passed(T("bt_g_demo_pass", "zdany · szybki benchmark: opóźnienie 68,4 → 64,9 ns (demo)"), DemoMinutes(), 0);
                return;
            }
            Render();
        };
        _testTimer.Start();
    }

    /// <summary>
    /// Baseline runs report the fixed baseline length; step tests report the micro-step's length,
    /// falling back to 5 minutes.
    /// </summary>
    private double DemoMinutes() => _session.Screen == "baseline"
        ? BiosTuneMicro.BaselineMinutes
        : (Diag == null ? 5 : Micro()?.TestMinutes ?? 5);

    // ---- wyniki i decyzja -------------------------------------------------

    private void Passed(string detail, double? minutes = null, long? errors = null, BiosTuneMeasure? measure = null)
    {
        // A baseline pass is logged as stage 0 without changes and opens the first micro-step of
        // the current stage.
        if (_session.Screen == "baseline")
        {
            _session.BaselineDone = true;
            Log(0, "pass", T("bt_g_base_log", "test obecnych ustawień: ") + detail, null, minutes, errors, measure);
            _session.Screen = "step"; _session.Sub = 0;
            Save(); Render();
            return;
        }
        Log(_session.Step, "pass", detail, CurrentChanges(), minutes, errors, measure);
        // A pass always advances to the next micro-step, or to the next stage after the last one.
        NextMicro(false);
    }

    private void Failed(string detail, double? minutes = null, long? errors = null, BiosTuneMeasure? measure = null)
    {
        if (_session.Screen == "baseline")
        {
            // obecne ustawienia niestabilne: nie ma czego stroić
            Log(0, "fail", T("bt_g_base_log", "test obecnych ustawień: ") + detail, null, minutes, errors, measure);
            // An unstable baseline blocks tuning; the session stays on this screen until the test
            // is repeated.
            _session.Screen = "baseline_fail";
            Save(); Render();
            return;
        }
        Log(_session.Step, "fail", detail, CurrentChanges(), minutes, errors, measure);
        // The "decide" screen renders RenderDecide, which reads this fail entry as the last item
        // in the log.
        _session.Screen = "decide";
        Save(); Render();
    }

    /// <summary>Zanim coś przyspieszamy, mamy stabilną bazę. Inaczej nie wiadomo, co powoduje błędy.</summary>
    private void RenderBaselineFail()
    {
        var card = Card(hi: true);
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(Caps(T("bt_g_base_caps", "KROK 0 · ZANIM COKOLWIEK ZMIENIMY")));
        stack.Children.Add(H1(T("bt_g_base_fail_title", "Obecne ustawienia nie są stabilne")));
        var last = _session.Log.LastOrDefault();
        if (last != null && !string.IsNullOrWhiteSpace(last.Detail))
            stack.Children.Add(Banner(last.Detail, true, false, true));
        stack.Children.Add(new TextBlock
        {
            Text = T("bt_g_base_fail_lead", "Zanim cokolwiek przyspieszymy, trzeba wrócić do stabilnej bazy. Inaczej nie wiadomo, co powoduje błędy."),
            FontSize = 14,
            Foreground = Res("SwFgBrush", Colors.White),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21
        });
        var steps = new StackPanel { Spacing = 7 };
        steps.Children.Add(NumRow(1, T("bt_g_base_fail_s1", "Wejdź do BIOS-u i wczytaj sam profil EXPO / XMP (bez ręcznych zmian). Jeśli były już błędy na samym profilu, wczytaj ustawienia domyślne.")));
        steps.Children.Add(NumRow(2, T("bt_g_base_fail_s2", "Zapisz (F10), uruchom Windows i powtórz test.")));
        steps.Children.Add(NumRow(3, T("bt_g_base_fail_s3", "Jeśli błędy są nawet na ustawieniach domyślnych, problem jest sprzętowy (moduł, slot, BIOS). Wtedy nie stroimy, tylko szukamy przyczyny.")));
        stack.Children.Add(steps);

        var actions = WrapButtons();
        var again = Button(T("bt_g_base_again", "Powtórz test"), true, "BtBaseAgain");
        // Repeating the test only returns to the baseline screen, with no reboot.
        again.Click += (_, _) => { _session.Screen = "baseline"; Save(); Render(); };
        var restart = Button(T("bt_g_restart", "Uruchom ponownie do BIOS-u"), false, "BtBaseRestart");
        restart.Click += (_, _) =>
        {
            // Screen is saved as "baseline" before the reboot, so the session resumes into the
            // baseline test.
            _session.Screen = "baseline";
            Save();
            if (_session.Demo) Render();
            else RestartToUefiRequested?.Invoke(this, EventArgs.Empty);
        };
        var reset = Button(T("bt_trouble_show", "Pokaż, jak zresetować BIOS"), false, "BtBaseReset");
        reset.Click += (_, _) => BiosResetWindow.ShowFor(Diag?.Board ?? "");
        actions.Children.Add(again);
        actions.Children.Add(restart);
        actions.Children.Add(reset);
        stack.Children.Add(actions);
        card.Child = stack;
        Root.Children.Add(card);
    }

    // ---- koniec przebiegu lub stosu etapów --------------------------------

    private void NextMicro(bool endLadder = false)
    {
        var session = _session;
        // Every new micro-step starts again at attempt 1.
        session.Attempt = 1;
        var list = MicroList();
        // With endLadder, the rest of the current ladder is skipped. For example, with Sub 2 and
        // entries 3 and 4 on the same ladder but entry 5 on another, next becomes 5.
        var started = endLadder && session.Sub < list.Count ? list[session.Sub].Ladder : "";
        var next = session.Sub + 1;
        if (started.Length > 0) while (next < list.Count && list[next].Ladder == started) next++;
        if (next < list.Count)
        {
            session.Sub = next; session.Screen = "step"; Save(); Render(); return;
        }
        // Past the last micro-step, control passes to the next stage.
        NextStage();
    }

    private void NextStage()
    {
        var session = _session;
        session.Attempt = 1; session.Sub = 0; session.Step++;
        // Frozen values belong to a single stage and are cleared on every stage change.
        session.Frozen = null; session.FrozenStep = 0;
        // etapy bez zmian do zrobienia pomijamy z wpisem w logu (poza demem)
        while (!session.Demo && session.Step <= 11)
        {
            var diag = Diag;
            if (diag == null) break;
            var stagePlan = BiosTuneRules.ForStep(session.Step, diag, session);
            // The loop stops at a missing plan or at a stage that still has micro-steps. Stages
            // with nothing to do get a "skip" entry, with the plan's reason when it is marked
            // Skip.
            if (stagePlan == null || BiosTuneMicro.Split(stagePlan).Count > 0) break;
            Log(session.Step, "skip", stagePlan.Skip ? stagePlan.Why : T("bt_g_already", "już ustawione w BIOS-ie"));
            session.Step++;
        }
        // A real run ends after stage 11 and a demo after stage 7. Step is clamped to 11 so that
        // it stays a valid stage number.
        if (session.Step > 11 || (session.Demo && session.Step > 7))
        {
            session.Status = "done"; session.FinishedUtc = DateTime.UtcNow;
            session.Step = Math.Min(session.Step, 11);
        }
        else session.Screen = "step";
        Save(); Render();
    }

    private void EndDemo()
    {
        // Stopping the timer first keeps a pending tick from calling Passed or Failed on the
        // aborted session.
        _testTimer?.Stop();
        _session.Status = "aborted";
        _session.FinishedUtc = DateTime.UtcNow;
        Save(); Render();
    }

    // ---- log --------------------------------------------------------------

    private void Log(int step, string result, string detail,
                     IEnumerable<BiosTuneLogChange>? changes = null, double? minutes = null,
                     long? errors = null, BiosTuneMeasure? measure = null,
                     Dictionary<string, string>? read = null, string userNote = "")
    {
        // Without a session there is no log to append to, so the entry is dropped.
        if (_session == null) return;
        // snapshot odczytu UEFI przy wpisach z werdyktem
        var verdicts = result is "pass" or "fail" or "better" or "no_boot";
        // A UEFI snapshot is attached only to verdict entries of real sessions, and only when the
        // caller supplied none.
        if (read == null && !_session.Demo && Diag != null && verdicts) read = BiosTuneRules.Snapshot(Diag);
        string title = "", micro = "";
        if (step >= 1 && step <= 11 && Diag != null)
        {
            title = BiosTuneStage.TitleFor(step, Diag);
            // The micro-step title is added only when the entry belongs to the current stage,
            // because Micro() describes only that stage.
            if (step == _session.Step) { var m = Micro(); if (m != null) micro = BiosTuneMicro.Title(m.Group); }
        }
        else if (step == 0) micro = T("bt_g_base_title", "Najpierw sprawdzamy to, co masz teraz");
        var changeList = changes?.ToList();
        // Sub is stored 1-based for stages and as 0 for the baseline. Empty change lists and empty
        // snapshots are stored as null.
        _session.Log.Add(new BiosTuneStepLog
        {
            Number = step,
            Sub = step >= 1 ? _session.Sub + 1 : 0,
            Title = title,
            MicroTitle = micro,
            Result = result,
            Detail = detail,
            Changes = changeList is { Count: > 0 } ? changeList : null,
            TestMinutes = minutes,
            TestErrors = errors,
            Measure = measure,
            Read = read is { Count: > 0 } ? read : null,
            UserNote = userNote
        });
    }
}
