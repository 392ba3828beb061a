/*
 * A WinUI control that guides the user through a manual BIOS tuning session one step at a time. It
 * clears and rebuilds its whole visual tree from session state on every Render. Enter and Bind
 * supply the hardware diagnosis, and Enter also picks up an active or paused session from
 * BiosTuneStore. Render then dispatches on the session's Status and Screen. While a phone link is
 * live, PhoneSync pushes a package to the phone only when its content key changes, and a 30-second
 * timer pulls phone events back. ApplyPhoneProgress turns those events into retries, skips or test
 * results on the current step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Services.BiosTune;
using lanneren.Services.Bench;
using lanneren.Services.Hardware;

namespace lanneren.Views;

/// <summary>
/// Przewodnik ręcznego BIOS-tune+. W BIOS-ie nie da się nic wpisać, więc cała
/// mądrość żyje tutaj: jeden krok naraz, twarde sprawdzenie pamięci po zmianie,
/// decyzja o blokadzie na końcu. Appka nie dotyka UEFI (zasada projektu).
/// </summary>
public sealed partial class BiosTuneGuideView : UserControl
{
    public event EventHandler? RestartToUefiRequested;
    public event EventHandler? RereadRequested;
    public event EventHandler? AskRequested;

    private BitmapImage? _phoneQr;
    private string _phoneUrl = "";
    private string _phoneError = "";
    private bool _phoneBusy;
    /// <summary>
    /// Key of the last package sent to the phone; PhoneSync compares the new key with it and skips
    /// sending when they are equal.
    /// </summary>
    private string _phoneSyncedKey = "";
    /// <summary>
    /// Set before a pull starts so that the poll timer and PhoneVerifyBanner never start a second
    /// pull while one is still running.
    /// </summary>
    private bool _phonePulling;
    private DispatcherTimer? _phonePoll;
    private readonly List<BiosPhoneEvent> _phoneEvents = new();
    /// <summary>
    /// The "sessionId:step.sub" key whose phone events are cached in _phoneEvents; when it differs
    /// from the current key, PhoneVerifyBanner starts a fresh pull.
    /// </summary>
    private string _phonePulledFor = "";
    /// <summary>
    /// Makes CheckEndedOnServerAsync query the server at most once for each instance of this view.
    /// </summary>
    private bool _endChecked;

    private BiosTuneDiagnosis? _diag;
    /// <summary>
    /// Sample diagnosis used instead of the scanned one whenever the session is a demo; see Diag.
    /// </summary>
    private BiosTuneDiagnosis? _demoDiag;
    private BiosTuneSessionData? _session;
    private DispatcherTimer? _testTimer;
    private DispatcherTimer? _runWatch;
    private int _runMinutes;
    private bool _runTimedOut;
    private double _testProgress;
    private string _testNote = "";
    private string _userNote = "";
    private string _panel = "";
    private string _panelKey = "";
    private readonly Dictionary<string, string> _betterValues = new();
    private string _betterReason = "";
    private string _aiQuestions = "";
    private string _aiAnswer = "";
    private string _aiError = "";
    private bool _aiBusy;
    private bool _gate1, _gate2, _gate3, _gate4;
    private bool _installing;
    private double _installFrac;
    private ProgressBar? _runBar;
    private TextBlock? _runText, _runErrors, _runLive;
    private ProgressBar? _dlBar;
    private TextBlock? _dlText;
    private CancellationTokenSource? _installCts;

    public BiosTuneGuideView()
    {
        InitializeComponent();
        // BenchController.Changed is static, so the handler is attached only while the view is
        // loaded; this keeps the static event from holding on to a detached view.
        Loaded += (_, _) => BenchController.Changed += OnBenchChanged;
        Unloaded += (_, _) => BenchController.Changed -= OnBenchChanged;
    }

    /// <summary>
    /// Looks up localized text through the string extension Get, passing the Polish text as the
    /// fallback.
    /// </summary>
    private static string T(string key, string fallback) => key.Get(fallback);

    /// <summary>
    /// Diagnoza dla przewodnika. W trybie demo zawsze z próbki, nigdy z prawdziwego skanu.
    /// </summary>
    private BiosTuneDiagnosis? Diag => _session?.Demo == true ? _demoDiag : _diag;

    /// <summary>
    /// Stores the diagnosis every time, but redraws only when the view is visible and there is no
    /// active session, or a real session is on the verify screen. On other active screens the
    /// user's current step is left untouched; for example, an active demo session on verify does
    /// not redraw.
    /// </summary>
    internal void Bind(BiosTuneDiagnosis? d)
    {
        _diag = d;
        if (Visibility == Visibility.Visible &&
            (_session?.Status != "active" ||
             _session is { Demo: false, Screen: "verify" }))
            Render();
    }

    /// <summary>
    /// Wejście na kartę: świeża diagnoza (albo poprzednia, gdy nie ma nowej),
    /// aktywna (albo wstrzymana) sesja z magazynu i pełny render widoku.
    /// </summary>
    internal void Enter(BiosTuneDiagnosis d)
    {
        // A null argument keeps the previous diagnosis instead of wiping it.
        _diag = d ?? _diag;
        // A paused session does not come back at start, but the guide shows it, so it can be resumed.
        _session ??= BiosTuneStore.ActiveSession()
            ?? BiosTuneStore.LoadSessions().FirstOrDefault(x => !x.Demo && x.Status == "paused");
        Render();
        // Both calls run fire-and-forget; the first render does not wait for the server or the
        // rule data.
        _ = CheckEndedOnServerAsync();
        _ = BiosTuneRuleData.RefreshAsync();
    }

    /// <summary>
    /// Stops only the test timer; the phone poll and the run watch keep their state.
    /// </summary>
    public void Pause() { _testTimer?.Stop(); }

    private void Render()
    {
        Root.Children.Clear();
        // Finished or aborted sessions get the summary, and no session at all gets the intro;
        // neither path adds the session bar or syncs the phone.
        if (_session == null || _session.Status is "done" or "aborted")
        {
            if (_session?.Status is "done" or "aborted") RenderSummary();
            else RenderIntro();
            return;
        }
        if (_session.Status == "paused") { RenderPaused(); return; }

        Root.Children.Add(SessionBar());
        Root.Children.Add(Stepper());
        switch (_session.Screen)
        {
            case "gate":
                RenderGate();
                break;
            case "baseline":
                // For real sessions, when CheckTestResult returns true, Render stops here and
                // skips both RenderTest and PhoneSync; demo sessions always show the test screen.
                if (!_session.Demo && CheckTestResult()) return;
                RenderTest();
                break;
            case "baseline_fail":
                RenderBaselineFail();
                break;
            case "verify":
                RenderVerify();
                break;
            case "test":
                if (!_session.Demo && CheckTestResult()) return;
                RenderTest();
                break;
            case "decide":
                RenderDecide();
                break;
            default:
                RenderStep();
                break;
        }
        // Runs after every active-session render; PhoneSync itself decides whether anything needs
        // to be sent.
        PhoneSync();
    }

    /// <summary>
    /// True only for a non-demo session whose phone link expiry lies in the future; every phone
    /// send and poll depends on this.
    /// </summary>
    private bool PhoneLive => _session is { Demo: false } &&
                              _session.PhoneUntilUtc is { } until && until > DateTime.UtcNow;

    // Pakiet dla telefonu; klucz zmienia się tylko wtedy, gdy zmienia się treść.
    private object? PhonePkg(out string key)
    {
        // The key stays empty whenever no package is built, so a null package is never recorded as
        // sent.
        key = "";
        var d = Diag;
        if (d == null || _session == null) return null;
        var micro = Micro();
        if (micro == null) return null;
        var plan = Plan(_session.Step);
        var screen = _session.Screen;
        // Instruction lines go to the phone only on the step screen and only when the micro-step
        // actually changes something; other screens get an empty list.
        var why = screen == "step" && micro.HasChanges
            ? new List<string>
            {
                ProfileHint(d),
                T("bt_g_s_enter2", "Ustaw wartości z kart powyżej, wciśnij F10 i zapisz. Nic więcej nie zmieniaj."),
                T("bt_g_s_wait", "Pierwszy start trwa zwykle kilka minut, do 15 (trening pamięci). Nie wyłączaj komputera."),
                T("bt_g_s_back", "Po starcie Windows wrócę tu sam i sprawdzę, co weszło."),
            }
            : new List<string>();
        var reads = screen == "verify" ? BiosPhoneLink.VerifyRows(micro, d) : null;
        Dictionary<string, object?>? live = null;
        // Live test data is included only on the test or baseline screen while our own bench run
        // is going. Elapsed seconds are turned into minutes with one decimal, so 754 s becomes
        // 12.6, and a zero total is sent as null.
        if ((screen == "test" || screen == "baseline") && BenchController.LastStatus is { } st && OurTestRunning)
            live = new Dictionary<string, object?> { ["running"] = true, ["elapsedMin"] = Math.Round(st.Elapsed / 60.0, 1), ["totalMin"] = st.Total > 0 ? (object)Math.Round(st.Total / 60.0, 1) : null, ["errors"] = st.Errors.GetValueOrDefault() };
        var stepName = _session.Step + "." + _session.Sub;
        // Read-back values and whole elapsed minutes are part of the key, so a running test is
        // resent about once a minute or when its error count changes. For example, 12.6 min with 0
        // errors adds "13/0"; at 12.9 min the key is the same and nothing is sent.
        key = _session.Id + ":" + screen + ":" + stepName + ":" + string.Join(",", reads?.Select(r => r["read"]) ?? Enumerable.Empty<object?>()) + ":" +
              (live == null ? "" : ((double)live["elapsedMin"]!).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "/" + live["errors"]);
        return BiosPhoneLink.Pkg(plan, micro, d, screen, why, reads, live, PhonePlan(d), BiosResetGuide.PhoneMethods(d.Board), stepName, _session.Attempt);
    }

    /// <summary>
    /// Plan dla telefonu: bieżący krok z planu strony (od bieżącego mikro-kroku),
    /// kolejne kroki ze statycznych reguł (BiosTuneRules.ForStep, BiosTuneMicro.Split).
    /// </summary>
    private List<Dictionary<string, object?>> PhonePlan(BiosTuneDiagnosis d)
    {
        var list = new List<Dictionary<string, object?>>();
        var s = _session!;
        // Covers the current step through step 11 inclusive; a step with no plan throws and is
        // dropped by the catch below.
        for (int st = s.Step; st <= 11; st++)
        {
            try
            {
                // Bieżący krok tą samą drogą co strona (Plan, MicroList), żeby telefon
                // liczył te same zmiany co widz; kroki w przód ze statycznej reguły.
                var pl = st == s.Step ? Plan(st) : BiosTuneRules.ForStep(st, d, s);
                var seq = st == s.Step ? MicroList() : BiosTuneMicro.Split(pl);
                foreach (var m in seq)
                {
                    // Micro-steps of the current step with Index below Sub are already behind the
                    // user and are left out; for example, with Sub 2 the list starts at Index 2.
                    if (st == s.Step && m.Index < s.Sub) continue;
                    list.Add(BiosPhoneLink.PlanItem(pl, m));
                }
            }
            catch (Exception) { /* krok bez planu nie wchodzi na listę */ }
        }
        return list;
    }

    private void PhoneSync()
    {
        if (!PhoneLive) return;
        object? pkg;
        string key;
        // Any failure while building the package silently skips this sync; the next Render tries
        // again.
        try { pkg = PhonePkg(out key); } catch (Exception) { return; }
        // The poll timer is ensured even when nothing new is sent, so events keep coming back from
        // the phone while the content stays unchanged.
        EnsurePhonePoll();
        if (pkg == null || _phoneSyncedKey == key) return;
        _phoneSyncedKey = key;
        // Pakiet wysyłany tylko przy zmianie treści.
        BiosPhoneLink.StartHeartbeat(_session!.Id, _session.PhoneUntilUtc!.Value);
        _ = BiosPhoneLink.UpdateAsync(_session.Id, pkg);
    }

    private void EnsurePhonePoll()
    {
        // When the link is no longer live, the timer is only stopped; the instance is kept and is
        // not recreated by later calls.
        if (!PhoneLive) { _phonePoll?.Stop(); return; }
        if (_phonePoll != null) return;
        _phonePoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _phonePoll.Tick += (_, _) =>
        {
            if (!PhoneLive || _session == null || Visibility != Visibility.Visible) return;
            // Co 30 s, tylko gdy widok jest widoczny i nie trwa poprzednie pobranie:
            // nakładające się pobrania dublowałyby zdarzenia.
            if (!_phonePulling) { _phonePulling = true; _ = PullPhoneAsync(_session.Id + ":" + _session.Step + "." + _session.Sub); }
        };
        _phonePoll.Start();
    }

    private void ApplyPhoneProgress(IEnumerable<BiosPhoneEvent> events)
    {
        // Events are applied in Id order. The session is read again on each pass because an
        // earlier event may already have changed its screen or sub-step, and processing stops
        // entirely once the session is no longer active or not on a handled screen.
        foreach (var e in events.OrderBy(x => x.Id))
        {
            var s = _session;
            if (s == null || s.Status != "active" || s.Screen is not ("step" or "verify" or "test" or "decide" or "baseline")) return;
            bool baseline = s.Screen == "baseline";
            // Baseline events use the key "base"; all others must match the current "step.sub".
            // After a retry or skip changes the sub-step, later events for the old key are
            // ignored.
            if (e.Key != (baseline ? "base" : s.Step + "." + s.Sub)) continue;
            if (baseline && e.Kind != "manual_test") continue; // na baseline telefon zgłasza tylko wynik testu
            // A retry carries JSON with "key" and "to". It counts only when "to" has 1 to 24
            // characters and "key" names a change of the current micro-step. It then raises
            // Attempt, logs the old and new target, returns to the step screen, saves and redraws.
            if (e.Kind == "retry")
            {
                string key = "", to = "";
                try
                {
                    using var j = System.Text.Json.JsonDocument.Parse(e.Text);
                    key = j.RootElement.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
                    to = j.RootElement.TryGetProperty("to", out var t) ? t.GetString() ?? "" : "";
                }
                catch { continue; }
                var ch = Micro()?.Changes.FirstOrDefault(x => x.Key == key);
                if (ch == null || to.Length == 0 || to.Length > 24) continue;
                s.Attempt++;
                Log(s.Step, "retry", ch.Short + " " + ch.Target + " → " + to + " " + T("bt_g_phone_from", "(telefon)"));
                ch.Target = to;
                s.Screen = "step";
                Save();
                Render();
                continue;
            }
            // A skip is logged together with the current changes and then moves on through
            // NextMicro.
            if (e.Kind == "skip") { Log(s.Step, "skip", T("bt_g_phone_skip", "pominięty na telefonie"), CurrentChanges()); NextMicro(true); continue; }
            if (e.Kind == "manual_test")
            {
                // Śmieciowy wynik łapie się walidacją: nieczytelne zdarzenie jest pomijane, liczby są przycinane.
                double min = 0; long err = 0; string tool = "";
                try
                {
                    using var j = System.Text.Json.JsonDocument.Parse(e.Text);
                    // Minutes are clamped to 0..1440 and errors are floored at 0; for example, min
                    // 2000 becomes 1440 and err -5 becomes 0. Non-numeric values keep their
                    // defaults instead of failing.
                    if (j.RootElement.TryGetProperty("min", out var m) && m.TryGetDouble(out double mn)) min = Math.Clamp(mn, 0, 1440);
                    if (j.RootElement.TryGetProperty("err", out var er) && er.TryGetInt64(out var en)) err = Math.Max(0, en);
                    if (j.RootElement.TryGetProperty("tool", out var tl)) tool = (tl.GetString() ?? "").Trim();
                }
                catch { continue; }
                var msg = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    T("bt_g_phone_test", "wynik z telefonu: {0}, {1:0} min, błędy: {2}"), tool.Length > 0 ? tool[..Math.Min(tool.Length, 24)] : "?", min, err);
                // Only zero errors counts as passed; err 3 goes to Failed with the same message
                // and numbers.
                if (err == 0) Passed(msg, min, err);
                else Failed(msg, min, err);
            }
        }
    }

    private async Task CheckEndedOnServerAsync()
    {
        // Runs only for real sessions and only once; the flag is set before the await, so
        // concurrent calls cannot start a second fetch.
        if (_session == null || _session.Demo || _endChecked) return;
        _endChecked = true;
        var code = _session.Id;
        try
        {
            var (doc, _) = await BiosPhoneLink.FetchOrNullAsync(code, false);
            var s = _session;
            // Sesja mogła się zmienić w trakcie pobierania.
            if (doc == null || s == null || s.Id != code) return;
            var status = doc.RootElement.TryGetProperty("status", out var st) ? st.GetString() : null;
            // When the server reports the session finished or interrupted, the phone link stops
            // and the local session is dropped, so Render shows the intro. A tip then says whether
            // results were posted. A "posted" value that is not a boolean throws and ends in the
            // catch below.
            if (status is "finished" or "interrupted")
            {
                bool posted = doc.RootElement.TryGetProperty("posted", out var p) && p.GetBoolean();
                BiosPhoneLink.Stop();
                _session = null;
                Render();
                App.ShowTip(posted ? T("bt_g_srv_done", "Konfigurator dostał wyniki na serwer. Dzięki.") : T("bt_g_srv_stop", "Konfigurator skończył bez wysłania wyników."), TimeSpan.FromSeconds(6));
                return;
            }
            // Clearing the cache and its key makes the next PhoneVerifyBanner pull again. The
            // events from this same document are applied to the current step right away.
            _phoneEvents.Clear();
            _phonePulledFor = "";
            ApplyPhoneProgress(BiosPhoneLink.ParseEvents(doc));
        }
        catch (Exception ex) { Csv.Append(AppPaths.ErrorsCsv, "remote_session", ex.Message); }
    }

    /// <summary>
    /// "Kontynuuj na telefonie". W BIOS-ie aplikacji nie widać, więc krok pokazuje telefon.
    /// </summary>
    private Button PhoneButton()
    {
        var b = Button(T("bt_g_phone", "Kontynuuj na telefonie"), false, "BtStepPhone");
        // The button toggles the phone panel on and off, and each press redraws the view.
        b.Click += (_, _) => { _panel = _panel == "phone" ? "" : "phone"; Render(); };
        return b;
    }

    private FrameworkElement PhonePanel(BiosTuneStepPlan plan, BiosTuneMicroStep? micro, BiosTuneDiagnosis d)
    {
        var box = PanelBox();
        var s = new StackPanel { Spacing = 10 };
        s.Children.Add(H2(T("bt_g_phone_title", "Kontynuuj na telefonie")));
        s.Children.Add(Lead(T("bt_g_phone_lead",
            "W BIOS-ie aplikacji nie widać. Zeskanuj kod telefonem: zobaczysz ten krok, gdzie są opcje i co wpisać. " +
            "Co odhaczysz albo napiszesz na telefonie, wróci tu po restarcie.")));
        // Konfigurator na telefonie wymaga zalogowania.
        if (App.Current?.IsLoggedIn != true)
        {
            s.Children.Add(Banner(T("bt_g_phone_login", "Konfigurator na telefonie wymaga konta LanneRen (także przy trialu). Zaloguj się albo załóż darmowe konto: trial zostaje."), true, false, false));
            var ln = Button(T("bt_g_phone_login_btn", "Zaloguj się"), true, "BtPhoneLogin");
            ln.Click += LoginHandler();
            var lr = WrapButtons();
            lr.Children.Add(ln);
            s.Children.Add(lr);
            box.Child = s;
            return box;
        }
        // The QR image is shown only while the link is still live; an expired link hides an old
        // image even if it is still held in _phoneQr.
        if (_phoneQr != null && PhoneLive)
        {
            var img = new Image { Source = _phoneQr, Width = 220, Height = 220, HorizontalAlignment = HorizontalAlignment.Left };
            AutomationProperties.SetName(img, T("bt_g_phone_qr", "Kod QR do konfiguratora na telefonie"));
            s.Children.Add(img);
            s.Children.Add(Note(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                T("bt_g_phone_until", "Kod działa do {0:HH:mm}. Nie pokazuj go nikomu: daje dostęp do tego kroku."), _session!.PhoneUntilUtc!.Value.ToLocalTime())));
        }
        else if (PhoneLive)
            s.Children.Add(Note(T("bt_g_phone_live", "Telefon jest podłączony do tej sesji. Wygeneruj kod ponownie, jeśli chcesz go zeskanować jeszcze raz.")));
        if (_phoneError.Length > 0) s.Children.Add(Banner(_phoneError, true, false, false));

        var row = WrapButtons();
        var make = Button(_phoneBusy ? T("bt_g_phone_busy", "Tworzę kod...") : (PhoneLive && _phoneQr != null ? T("bt_g_phone_new", "Nowy kod") : T("bt_g_phone_make", "Pokaż kod QR")), _phoneQr == null, "BtPhoneQr");
        // The button is disabled while a code is being created, so a second request cannot be
        // started.
        make.IsEnabled = !_phoneBusy;
        make.Click += (_, _) => _ = StartPhoneLink();
        row.Children.Add(make);
        if (PhoneLive)
        {
            var stop = Button(T("bt_g_phone_stop", "Odłącz telefon"), false, "BtPhoneStop");
            stop.Click += PhoneCloseHandler();
            row.Children.Add(stop);
        }
        s.Children.Add(row);
        box.Child = s;
        return box;
    }

    /// <summary>
    /// Przycisk reaguje od razu: panel pokazuje "Tworzę kod...", a kod QR dochodzi po starcie sesji.
    /// </summary>
    private async Task PhoneOpenAsync(BiosTuneStepPlan plan, BiosTuneMicroStep? micro, BiosTuneDiagnosis d)
    {
        // Busy is set and the view redrawn before the await, so the panel shows the busy label and
        // a disabled button at once.
        _phoneBusy = true;
        Render();
        try
        {
            var r = await BiosPhoneLink.StartAsync(_session!, plan, micro, d);
            _phoneBusy = false;
            // With no image and no error, a generic render failure message is used; an error from
            // the result always overrides it.
            if (r.QrImage != null) _phoneQr = r.QrImage;
            else if (r.Error.Length == 0) _phoneError = T("bt_g_phone_qr_fail", "Nie udało się wyrenderować kodu QR.");
            if (r.Error.Length > 0) _phoneError = r.Error;
            Render();
        }
        // Panel nie może ugrzęznąć na "Tworzę kod...".
        catch (Exception ex)
        {
            _phoneBusy = false;
            _phoneError = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                T("bt_g_phone_start_fail", "Nie udało się uruchomić konfiguratora: {0}."), ex.Message);
            Csv.Append(AppPaths.ErrorsCsv, "remote_panel", ex.Message);
            Render();
        }
    }

    /// <returns>null, gdy z telefonu nie ma czego pokazać.</returns>
    private FrameworkElement? PhoneVerifyBanner()
    {
        // Requires only that the session was ever linked, not that the link is still live, so
        // events from an expired link still appear. Demo sessions never show phone events.
        if (_session == null || _session.Demo || !_session.PhoneUntilUtc.HasValue) return null;
        var key = _session.Id + ":" + _session.Step + "." + _session.Sub;
        // Starts a background pull for the current step and returns what is already cached; cached
        // events from another step can show until the pull finishes.
        if (_phonePulledFor != key && !_phonePulling) { _phonePulling = true; _ = PullPhoneAsync(key); }
        if (_phoneEvents.Count == 0) return null;
        var (done, notes, noboot, allset) = BiosPhoneLink.Summarize(_phoneEvents);
        var msgs = new List<string>();
        if (done.Count > 0)
        {
            // Pokazujemy nazwę opcji, jaką widać w BIOS-ie.
            var names = (Micro()?.Changes ?? new List<BiosTuneChange>()).GroupBy(c => c.Short, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Option, StringComparer.OrdinalIgnoreCase);
            msgs.Add(T("bt_g_phone_done", "Odhaczone na telefonie: ") + string.Join(", ", done.Select(k => names.TryGetValue(k, out var n) ? n : k)));
        }
        if (allset) msgs.Add(T("bt_g_phone_allset", "Na telefonie: „wszystko ustawione, zapisuję”."));
        if (notes.Count > 0) msgs.Add(T("bt_g_phone_notes", "Notatki z telefonu są w polu poniżej."));
        if (noboot) msgs.Add(T("bt_g_phone_noboot", "Na telefonie zgłoszono: komputer nie wystartował. Jeśli tak było, wybierz „Komputer nie wystartował”."));
        if (msgs.Count == 0) return null;
        return Banner(string.Join("\n", msgs), noboot, false, false);
    }

    /// <summary>
    /// Turns a flat JSON object into "name value" pairs, so {"a":"1","b":"2"} becomes "a 1, b 2".
    /// Invalid JSON or non-string values throw, and the raw text is returned instead.
    /// </summary>
    private static string PhotoText(string json)
    {
        try
        {
            using var j = System.Text.Json.JsonDocument.Parse(json);
            return string.Join(", ", j.RootElement.EnumerateObject().Select(p => p.Name + " " + p.Value.GetString()));
        }
        catch { return json; }
    }
}
