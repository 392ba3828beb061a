using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Services.BiosTune;

namespace lanneren.Views;

/// <summary>A wizard that walks the user through tuning memory and processor settings in the BIOS,
/// one stage per step: measure → change → test → measure → commit.</summary>
public sealed partial class BiosTuneGuideView : UserControl
{
    /// <summary>The single place where a test panel is built.
    /// When the tool is missing it offers the download (the Benchmark tab's downloader, same folder,
    /// so the two tools share one download instead of arriving separately). Otherwise it offers to
    /// run the test from here: one click instead of downloading and opening a second window.</summary>
    private FrameworkElement TestPanel(int minutes)
    {
        var stack = new StackPanel { Spacing = 12 };
        // Clear every field this panel owns, so update code never writes into controls left over
        // from a previous build; only the running branch sets the run fields again.
        _runBar = null;
        _runText = null;
        _runErrors = null;
        _dlBar = null;
        _dlText = null;

        // Without support the manual result is the only way forward, so it opens already expanded.
        if (!lanneren.Services.Bench.BenchInstaller.Supported)
        {
            stack.Children.Add(Banner(T("bt_g_test_unsupported",
                "Test pamięci wymaga 64-bitowego Windows (x64)."), true, false, false));
            stack.Children.Add(ManualResult(open: true));
            return stack;
        }

        // While downloading, the download card is rebuilt too, so the progress bar keeps showing
        // after a rebuild.
        if (_installing || lanneren.Services.Bench.BenchInstaller.Installed == null)
        {
            stack.Children.Add(DownloadCard());
            stack.Children.Add(ManualResult(open: false));
            return stack;
        }

        // ── Running: replace the card with progress so the user knows not to change anything and that
        // the elapsed time is live. ─────────
        if (OurTestRunning)
        {
            // Called on every rebuild of the running card, so a page opened mid-test also gets the
            // timeout watch.
            StartRunWatch();
            var card = Card();
            var runStack = new StackPanel { Spacing = 10 };
            runStack.Children.Add(H2(T("bt_g_run_title", "Test trwa")));
            _runBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 10,
                Value = (lanneren.Services.Bench.BenchController.LastStatus?.Frac ?? 0) * 100,
                Foreground = Res("SwAccBrush", Colors.Green),
                IsIndeterminate = lanneren.Services.Bench.BenchController.LastStatus is not { Frac: >= 0 },
            };
            runStack.Children.Add(_runBar);
            _runText = new TextBlock
            {
                FontSize = 12.5,
                Foreground = Res("SwMutedBrush", Colors.Gray),
                TextWrapping = TextWrapping.Wrap,
            };
            _runErrors = new TextBlock
            {
                FontSize = 20,
                FontFamily = Font("SwFontBold"),
                Foreground = Res("SwFgBrush", Colors.White),
            };
            // Two columns: the count takes the entire width of the card when it is one line tall, and
            // "0" at the bottom of a wide window read as an empty corner of the page, not as a result.
            var runTop = new Grid { ColumnSpacing = 12 };
            runTop.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            runTop.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var errsBlock = new StackPanel { Spacing = 2 };
            errsBlock.Children.Add(new TextBlock
            {
                Text = T("bt_g_m_errors", "Błędy"),
                FontSize = 11,
                Foreground = Res("SwMutedBrush", Colors.Gray),
            });
            errsBlock.Children.Add(_runErrors);
            runTop.Children.Add(errsBlock);
            Grid.SetColumn(_runText, 1);
            _runText.VerticalAlignment = VerticalAlignment.Center;
            runTop.Children.Add(_runText);
            runStack.Children.Add(runTop);
            _runLive = new TextBlock
            {
                FontSize = 12.5,
                Foreground = Res("SwFgBrush", Colors.White),
                TextWrapping = TextWrapping.Wrap,
            };
            runStack.Children.Add(_runLive);
            // Fills the fields straight away, so a rebuilt card does not stay blank until the next
            // bench change.
            UpdateRun();
            runStack.Children.Add(Note(T("bt_g_run_note",
                "Możesz zostawić to okno. Nie pracuj w tym czasie na ważnych plikach. Wynik pojawi się tutaj sam.")));
            var stop = Button(T("bt_g_run_stop", "Zatrzymaj test"), false, "BtTestStop", false);
            stop.Click += (_, _) => lanneren.Services.Bench.BenchController.Stop();
            runStack.Children.Add(stop);
            card.Child = runStack;
            stack.Children.Add(card);
            return stack;
        }

        // The test belongs to the Benchmark tab, which serialises every run: starting both at once
        // makes the second silently do nothing and looks like the button is broken. Say so instead.
        if (lanneren.Services.Bench.BenchController.Running)
        {
            stack.Children.Add(Banner(T("bt_g_run_other",
                "W narzędziu Benchmark trwa inny test. Poczekaj, aż się skończy, albo go zatrzymaj."), true, false, false));
            var stopOther = Button(T("bt_g_run_stop_other", "Zatrzymaj tamten test"), false, "BtTestStopOther", false);
            stopOther.Click += (_, _) => lanneren.Services.Bench.BenchController.Stop();
            stack.Children.Add(stopOther);
            return stack;
        }

        if (_testNote.Length > 0) stack.Children.Add(Banner(_testNote, true, false, false));

        var steps = new StackPanel { Spacing = 7 };
        steps.Children.Add(NumRow(1, string.Format(System.Globalization.CultureInfo.CurrentCulture,
            // Which component the run exercises is decided by what the stage under test changes,
            // not by a constant: otherwise a CPU stage is told to test the RAM.
            ExpectedMode == "stress-cpu"
                ? T("bt_g_run_s1_cpu", "Kliknij „Uruchom test”. Procesor będzie sprawdzany przez {0} min, także każdy rdzeń osobno.")
                : T("bt_g_run_s1", "Kliknij „Uruchom test”. Pamięć będzie sprawdzana przez {0} min."), minutes)));
        steps.Children.Add(NumRow(2, T("bt_g_run_s_measure",
            "W trakcie mierzę temperaturę i moc procesora, zegar i temperaturę modułów. Po teście porównam to z poprzednim krokiem.")));
        steps.Children.Add(NumRow(3, T("bt_g_test_s2",
            "Nie używaj w tym czasie komputera do pracy z ważnymi plikami.")));
        steps.Children.Add(NumRow(4, T("bt_g_run_s3",
            "Wynik pojawi się tutaj. Zdany: idziemy dalej. Niezdany: zaproponuję, co poluzować.")));
        stack.Children.Add(steps);

        var wrap = WrapButtons();
        var run = Button(string.Format(System.Globalization.CultureInfo.CurrentCulture,
            T("bt_g_run", "Uruchom test ({0} min)"), minutes), true, "BtTestRun", false);
        run.Click += async (_, _) => await StartTestAsync(minutes);
        wrap.Children.Add(run);
        stack.Children.Add(wrap);
        // Shown for every platform other than Intel, including when diagnostics are unavailable.
        if (Diag?.Platform != BiosTunePlatform.Intel)
            stack.Children.Add(Note(T("bt_g_test_whea",
                "Po zmianie FCLK sprawdź też dziennik WHEA: niestabilny FCLK widać tam, a nie w teście.")));

        stack.Children.Add(ManualResult(open: false));
        return stack;
    }

    /// <summary>The card offered where the test tool is missing. One download, shared with the
    /// Benchmark tab.</summary>
    private FrameworkElement DownloadCard()
    {
        var card = new Border
        {
            Background = new SolidColorBrush(InfoBg),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 14, 16, 14),
        };
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(H2(T("bt_g_dl_title", "Do testu potrzebne jest narzędzie testów LanneRen")));
        stack.Children.Add(Lead(T("bt_g_dl_lead",
            "To ten sam program, którego używa zakładka Benchmark. Pobierasz go raz (ok. 45 MB), jest podpisany i sprawdzany przed każdym testem. Potem test uruchomisz jednym przyciskiem, tutaj.")));

        if (_installing)
        {
            _dlBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 8,
                Value = _installFrac * 100,
                Foreground = Res("SwAccBrush", Colors.Green),
                IsIndeterminate = _installFrac <= 0,
            };
            _dlText = new TextBlock
            {
                Text = T("bt_g_dl_progress", "Pobieram…"),
                FontSize = 12,
                Foreground = Res("SwMutedBrush", Colors.Gray),
            };
            stack.Children.Add(_dlBar);
            stack.Children.Add(_dlText);
            var cancel = Button(T("bt_g_dl_cancel", "Anuluj"), false, "BtToolCancel", true);
            // Cancelling leads to the catch for OperationCanceledException in InstallToolAsync,
            // which writes the note.
            cancel.Click += (_, _) => _installCts?.Cancel();
            stack.Children.Add(cancel);
        }
        else
        {
            if (_testNote.Length > 0) stack.Children.Add(Banner(_testNote, true, false, false));
            var go = Button(T("bt_g_dl_btn", "Pobierz narzędzie testów"), true, "BtToolDownload", false);
            go.Click += DownloadTool_Click;
            stack.Children.Add(go);
        }
        card.Child = stack;
        return card;
    }

    /// <summary>Option B: the user already ran a test with another program. They give the result by
    /// hand and the guide records it exactly like a test it ran itself.</summary>
    private FrameworkElement ManualResult(bool open)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(Note(T("bt_g_manual_note",
            "Jeśli testowałeś innym programem (np. TestMem5, Karhu), podaj wynik ręcznie. Każdy błąd albo zawieszenie to „niezdany”.")));
        var wrap = WrapButtons();
        var pass = Button(T("bt_g_pass", "Test zdany"), false, "BtTestPass", true);
        // Both buttons record the result through the same Passed and Failed paths as a finished
        // bench run, without minutes, error count or measurements.
        pass.Click += (_, _) => Passed(T("bt_g_pass_real", "zdany (wynik podany przez użytkownika)"));
        var fail = Button(T("bt_g_fail", "Test niezdany"), false, "BtTestFail", true);
        fail.Click += (_, _) => Failed(T("bt_g_fail_real", "niezdany (wynik podany przez użytkownika)"));
        wrap.Children.Add(pass);
        wrap.Children.Add(fail);
        stack.Children.Add(wrap);
        return new Expander
        {
            Header = new TextBlock
            {
                Text = T("bt_g_manual", "Dla zaawansowanych: wynik z innego programu"),
                FontSize = 12.5,
                FontFamily = Font("SwFontSemiBold"),
                Foreground = Res("SwMutedBrush", Colors.Gray),
            },
            Content = stack,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsExpanded = open,
        };
    }

    /// <summary>Downloads and stages the test tool. On success the page is rebuilt and the test panel
    /// changes to "uruchom".</summary>
    private async Task InstallToolAsync()
    {
        var cts = new CancellationTokenSource();
        _installCts = cts;
        _installing = true;
        Render();
        try
        {
            var report = new Progress<lanneren.Services.Bench.BenchDownloadStatus>(s =>
            {
                // Kept even when no bar is on screen, so a rebuilt card opens at the latest
                // fraction instead of starting from zero.
                _installFrac = s.Fraction ?? 0;
                // The page may have been rebuilt without the download card; progress is then only
                // stored.
                if (_dlBar == null || _dlText == null) return;
                var pct = s.Fraction is { } f ? $" ({f * 100:0}%)" : "";
                _dlText.Text = !string.IsNullOrWhiteSpace(s.Detail) ? $"{s.Text} · {s.Detail}{pct}"
                    : string.IsNullOrWhiteSpace(s.Text) ? T("bt_g_dl_progress", "Pobieram…") : s.Text + pct;
                _dlBar.IsIndeterminate = s.Fraction is null;
                if (s.Fraction is { } p) _dlBar.Value = p * 100;
            });
            // The DLL goes first, so its success alone can be reported as a partial install when
            // the executable fails.
            var dllOk = await lanneren.Services.Bench.DllInstaller.EnsureAsync(report: report, ct: cts.Token);
            var benchOk = await lanneren.Services.Bench.BenchInstaller.EnsureAsync(report: report, ct: cts.Token);
            _testNote = dllOk && benchOk
                ? T("bt_g_dl_ok", "Narzędzie zainstalowane. Teraz pamięć zostanie sprawdzona.")
                : dllOk
                    // The DLL can land while the executable fails: naming that makes a partial state recoverable.
                    ? T("bt_g_dl_partial", "Moduł testowy jest już zainstalowany. Dokończ instalację narzędzia testów przyciskiem poniżej.")
                    : T("bt_g_dl_fail", "Nie udało się pobrać narzędzia. Sprawdź połączenie i spróbuj ponownie, w razie potrzeby użyj zakładki Benchmark.");
        }
        catch (OperationCanceledException)
        {
            _testNote = T("bt_g_dl_cancel_note", "Pobieranie przerwane. Spróbuj ponownie.");
        }
        catch (Exception ex)
        {
            _testNote = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                T("bt_g_dl_error", "Nie udało się pobrać narzędzia ({0}). Sprawdź połączenie i spróbuj ponownie, w razie potrzeby użyj zakładki Benchmark."), ex.Message);
        }
        finally
        {
            // Done in finally, so a cancel or an exception still brings the download button back.
            _installing = false;
            _installCts = null;
            Render();
        }
    }

    /// <summary>Starts the bench directly for this stage. On success the result drives a pass/fail and
    /// <see cref="CheckTestResult"/> records it, same as any other finished test; on failure the card
    /// says what happened and leaves both the retry and the manual-result option in place.</summary>
    private async Task StartTestAsync(int minutes)
    {
        var startedUtc = DateTime.UtcNow;
        _runMinutes = minutes;
        // The start time is saved before the run, so a page restarted mid-test can still match the
        // result to this step and time the watch from it.
        _session!.TestStartedUtc = startedUtc;
        Save();
        _testNote = "";
        await lanneren.Services.Bench.BenchController.RunAsync(minutes, ExpectedMode, ExpectedMode == "stress-ram" ? RamProfile() : null);
        _runWatch?.Stop();
        // A timeout is reported only through _runTimedOut, set by the watch timer before it calls
        // Stop, so it stands in for an error when the bench itself recorded none.
        var err = lanneren.Services.Bench.BenchController.LastError ?? (_runTimedOut ? "timeout" : null);
        if (err != null)
        {
            // If the bench is still running, this run never really ended; the marker stays and
            // OnBenchChanged handles the outcome later.
            if (!lanneren.Services.Bench.BenchController.Running)
            {
                // Clearing the start marker keeps CheckTestResult from waiting on a run that
                // produced no result.
                _session.TestStartedUtc = null;
                Save();
                _testNote = _runTimedOut
                    ? T("bt_g_run_timeout", "Test nie zakończył się w czasie i został przerwany. Ten przebieg nie liczy się jako zdany ani niezdany. Uruchom test jeszcze raz.")
                    : err == "missing" ? T("bt_g_run_err_missing", "Brakuje narzędzia testów. Pobierz je ponownie.")
                    : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        T("bt_g_run_err", "Test się nie uruchomił ({0}). Spróbuj ponownie albo pobierz narzędzie jeszcze raz."), err);
                // Reset here so the next run does not inherit the timeout and report it again.
                _runTimedOut = false;
                Render();
            }
        }
    }

    /// <summary>Refreshes the progress, elapsed time, live readings and error count on the card from
    /// the bench's last status.</summary>
    private void UpdateRun()
    {
        var s = lanneren.Services.Bench.BenchController.LastStatus;
        if (_runBar != null && s is { } p)
        {
            // A negative Frac means the bench reports no fraction; the bar then shows
            // indeterminate progress and keeps its last value.
            _runBar.IsIndeterminate = p.Frac < 0;
            if (p.Frac >= 0) _runBar.Value = p.Frac * 100;
        }
        if (_runText != null && s is { } st)
        {
            // Without a known total, only the elapsed time is shown, not "x of 0:00".
            var time = st.Total > 0
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    T("bt_g_run_time", "{0} z {1}"), Mmss(st.Elapsed), Mmss(st.Total))
                : Mmss(st.Elapsed);
            _runText.Text = (string.IsNullOrWhiteSpace(st.Text) ? "" : st.Text + " · ") + time;
        }
        // Start it once, when the first card shows, so a restarted page resumes the meter instead
        // of appending a second sampling loop.
        if (OurTestRunning && !BiosTuneMeter.Running) BiosTuneMeter.Start();
        if (_runLive != null) _runLive.Text = LiveText();
        PhoneSync();
        if (_runErrors != null)
        {
            var errs = s?.Errors ?? 0;
            _runErrors.Text = errs.ToString(System.Globalization.CultureInfo.CurrentCulture);
            // Zero is expected most of the time; a red zero would teach the user to ignore red.
            _runErrors.Foreground = errs > 0
                ? new SolidColorBrush(RiskFg)
                : Res("SwFgBrush", Colors.White);
        }
    }

    /// <summary>Checks every 5 s while the test runs and stops it once it has run 150 s past its
    /// expected time, so a hung test cannot keep the step waiting forever.</summary>
    private void StartRunWatch()
    {
        // One timer is created and reused; rebuilding the panel only restarts it instead of adding
        // a second Tick handler.
        if (_runWatch == null)
        {
            _runWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _runWatch.Tick += (_, _) =>
            {
                try
                {
                    // The timer stops itself once our run is over, so it never outlives the test
                    // it watches.
                    if (!OurTestRunning) { _runWatch.Stop(); return; }
                    // The bench's own total is preferred; before its first status the requested
                    // minutes are used, so 10 minutes gives a 600 s limit and a stop after about
                    // 750 s.
                    var total = lanneren.Services.Bench.BenchController.LastStatus is { Total: > 0 } last
                        ? last.Total
                        : _runMinutes * 60d;
                    if (total > 0 && _session?.TestStartedUtc != null
                        && (DateTime.UtcNow - _session.TestStartedUtc.Value).TotalSeconds > total + 150)
                    {
                        _runTimedOut = true;
                        _runWatch.Stop();
                        lanneren.Services.Bench.BenchController.Stop();
                    }
                }
                catch (Exception)
                {
                }
            };
        }
        // StartRunWatch is called on every rebuild of the running card, so starting again only
        // when stopped keeps a single 5 s tick.
        if (!_runWatch.IsEnabled) _runWatch.Start();
    }

    private static string Mmss(double seconds)
    {
        // Negative elapsed values are clamped to 0:00; at an hour or more the format gains an hour
        // field, so 3725 s reads 1:02:05.
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return t.ToString(t.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Called when the bench state changes. Acts only while the active screen is waiting on a test:
    /// while this guide's test runs it refreshes the run card, otherwise it checks for a result.
    /// </summary>
    private void OnBenchChanged()
    {
        // Demo sessions and screens other than the test and baseline ones never react to the
        // bench, so a run started from the Benchmark tab cannot move this guide.
        if (_session is null || _session.Demo || _session.Screen is not ("test" or "baseline")) return;
        // The running test's time has to move: it is a separate branch, not a side effect, so that
        // rebuilding only happens once there is something new to show.
        if (OurTestRunning)
        {
            // If the card has not been built yet (the run started elsewhere or the page was not
            // built for a run), a full rebuild makes it; otherwise only the fields are updated.
            if (_runBar == null) Render(); else UpdateRun();
            return;
        }
        CheckTestResult();
    }

    /// <summary>Moves the step once the bench finishes one of this step's tests.
    /// Returns true when it moved, so the caller knows a rebuild has already happened.</summary>
    private bool CheckTestResult()
    {
        // Without a start marker this step launched no test, and while the bench runs there is no
        // final result yet.
        if (_session?.TestStartedUtc is not { } started || lanneren.Services.Bench.BenchController.Running)
            return false;
        var hist = lanneren.Services.Bench.BenchController.LastResult;
        // The 5 s slack allows for a result stamped slightly before the saved start time; an older
        // result, or one from a different mode, belongs to another run and is ignored.
        if (hist == null || hist.Mode != ExpectedMode || hist.AtUtc < started.AddSeconds(-5))
        {
            // No matching result: when the run ended with an error or timed out, clear the marker and
            // say so, otherwise the step shows a finished test and nothing to do next.
            var err = lanneren.Services.Bench.BenchController.LastError ?? (_runTimedOut ? "timeout" : null);
            if (err != null && !lanneren.Services.Bench.BenchController.Running)
            {
                _session.TestStartedUtc = null;
                Save();
                _testNote = _runTimedOut
                    ? T("bt_g_run_timeout", "Test nie zakończył się w czasie i został przerwany. Ten przebieg nie liczy się jako zdany ani niezdany. Uruchom test jeszcze raz.")
                    : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        T("bt_g_run_err", "Test się nie uruchomił ({0}). Spróbuj ponownie albo pobierz narzędzie jeszcze raz."), err);
                _runTimedOut = false;
                Render();
                return true;
            }
            return false;
        }
        // Cleared before Passed or Failed runs, so a second bench change cannot record the same
        // result twice.
        _session.TestStartedUtc = null;
        Save();
        // Vsoc rides along so the verdict can see a rail running at its safety cap.
        var whea = WheaOf(hist.ErrorLines);
        // Stopping the meter here ends the sampling loop that UpdateRun started, whatever the
        // verdict turns out to be.
        var meter = BiosTuneMeter.Stop(Diag?.Vsoc, whea);
        var detail = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            T("bt_g_run_detail", "{0:0.#} min, błędy: {1}"), hist.Minutes, hist.Errors);
        // Only the first two error lines are added, so the detail stays one readable line.
        if (hist.ErrorLines.Count > 0) detail += " · " + string.Join(" · ", hist.ErrorLines.Take(2));
        var measured = BiosTuneMeter.Summary(meter);
        if (measured.Length > 0) detail += " · " + measured;
        var verdict = hist.Verdict;
        // On the baseline screen the current settings are only being measured, so WHEA entries do
        // not turn its pass into a fail.
        if (verdict == "pass" && whea > 0 && _session.Screen != "baseline")
        {
            // A corrected hardware error during the test means the setting is at its edge, even when
            // the test itself found nothing.
            verdict = "fail";
            detail += " · " + T("bt_g_whea_fail", "wpisy WHEA w trakcie testu: sprzęt zgłosił poprawiony błąd, ustawienie jest na granicy");
        }
        // At step 8 a pass is not enough when the modules ran hotter than the chosen tREFI allows.
        if (verdict == "pass" && _session.Step == 8 && _session.Screen != "baseline"
            && meter?.DimmMax is { } mods
            && Micro()?.Changes.FirstOrDefault(c => c.Menu == "trefi") is { } refiC
            && uint.TryParse(refiC.Target, out var refi) && mods > BiosTuneStage.RefiLimit(refi))
        {
            verdict = "fail";
            detail += " · " + string.Format(System.Globalization.CultureInfo.CurrentCulture,
                T("bt_g_refi_hot", "moduły doszły do {0:0} °C, a tREFI {1} wymaga najwyżej {2:0} °C"),
                mods, refi, BiosTuneStage.RefiLimit(refi));
        }
        switch (verdict)
        {
            case "pass":
                Passed(T("bt_g_run_pass", "zdany: ") + detail, hist.Minutes, hist.Errors, meter);
                break;
            case "fail":
                Failed(T("bt_g_run_fail", "niezdany: ") + detail, hist.Minutes, hist.Errors, meter);
                break;
            // Any verdict other than "pass" or "fail" leaves the session untouched, apart from the
            // note, so the same step can be run again.
            default:
                // Stopped before the end: neither a pass nor a fail.
                _testNote = T("bt_g_run_stopped", "Test został przerwany przed końcem. Uruchom go jeszcze raz.");
                Render();
                break;
        }
        // True in every path that reaches here, because each one has already rebuilt the page.
        return true;
    }
}
