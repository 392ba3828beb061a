/*
 * Builds the screens of the BIOS Tune guide panel: the intro shown before any session, the
 * paused-session card, and the gate with its risk acknowledgements, plus the session bar, the
 * 11-stage stepper and a shared reset-photo card. Each Render method builds one card and appends
 * it to Root, reading diagnostics through _diag or Diag and progress through _session. Buttons and
 * checkboxes change _session or the _gate flags, then call Save() where progress must persist and
 * Render() to rebuild. Because of that rebuild, every control takes its initial state from those
 * fields rather than keeping its own.
 */
using CommunityToolkit.WinUI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using lanneren.Engine.Windows;
using lanneren.Services.BiosTune;
using System;
using System.Globalization;
using System.Linq;
using Windows.UI;

namespace lanneren.Views;

/// <summary>Prowadzenie po BIOS Tune w panelu: bramka i etapy 1-11.</summary>
public sealed partial class BiosTuneGuideView
{
    /// <summary>
    /// Intro card. Start stays disabled until readings are usable, while Demo and "Uzupełnij dane"
    /// always stay clickable, so a user without a supported setup can still see the flow or supply
    /// data.
    /// </summary>
    private void RenderIntro()
    {
        var diag = _diag;
        // Usable means all three conditions: a reading exists, the platform is supported, and
        // timings were read. For example, a supported AM5 reading with null Timings gives sane =
        // false, which disables Start and adds the missing-timings banner below.
        bool sane = diag != null && diag.Supported && diag.Timings != null;
        var card = Card(true);
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(Badges());
        stack.Children.Add(H1(T("bt_g_intro_title", "Przewodnik krok po kroku")));
        // Picks the lead text by platform: Intel and supported, AM4 DDR4 and supported, and
        // otherwise the default text. The default also covers a null diag or an unsupported
        // platform.
        stack.Children.Add(Lead(diag?.Platform == BiosTunePlatform.Intel && diag.Supported
            ? T("bt_g_intro_lead_intel", "Po kolei: procesor na ustawieniach Intela (na 13. i 14. gen najpierw mikrokod), profil XMP i Gear, Command Rate (DDR4), tRFC, drugorzędne, główne timingi według kości, tREFI według temperatury modułów i walidacja. Tylko pamięć: procesora nie podkręcamy. Po każdym kroku restart, sprawdzenie, czy BIOS przyjął zmiany, i test z pomiarem temperatur. Aplikacja niczego nie zapisuje w BIOS-ie.")
            : diag?.Platform == BiosTunePlatform.Am4Ddr4 && diag.Supported
            ? T("bt_g_intro_lead_am4_v2", "Po kolei: procesor na bezpiecznej bazie, profil XMP w 1:1, GDM i Command Rate, tRFC, drugo-, główne i trzeciorzędne timingi (według kości), walidacja, na końcu mocniejszy procesor i opcjonalnie FCLK. Kroki, które nie dotyczą Twojej kości, pomijam. Po każdym kroku restart, sprawdzenie, czy BIOS przyjął zmiany, i test z pomiarem temperatur i mocy. Aplikacja niczego nie zapisuje w BIOS-ie.")
            : T("bt_g_intro_lead_v2", "Po kolei: procesor na bezpiecznej bazie, profil EXPO, GDM i PDM, tRFC, drugorzędne, główne i trzeciorzędne timingi, tREFI według temperatury modułów, walidacja, na końcu mocniejszy procesor i opcjonalnie FCLK. Po każdym kroku restart, sprawdzenie, czy BIOS przyjął zmiany, i test z pomiarem temperatur i mocy. Aplikacja niczego nie zapisuje w BIOS-ie.")));
        if (!sane)
        {
            // Checked in order: no reading yet, then unsupported platform, then missing timings. A
            // null diag therefore always shows the waiting text, never the platform one.
            string msg = diag == null ? T("bt_g_intro_wait", "Czekam na odczyt zestawu.")
                : !diag.Supported ? T("bt_g_intro_platform3", "Prowadzenie działa dla AMD AM5 + DDR5, AM4 (Ryzen 3000/5000) + DDR4 i Intela 12.-14. gen (komputery stacjonarne, płyty pozwalające stroić pamięć). Możesz obejrzeć przebieg demo.")
                : T("bt_g_intro_timings", "Bez odczytu timingów (PawnIO) nie mogę sprawdzić, czy zmiany weszły. Możesz obejrzeć przebieg demo.");
            stack.Children.Add(Banner(msg, warn: true, bad: false, ok: false));
        }
        // The Intel preliminary banner appears only for a supported Intel reading, not for Intel
        // marked unsupported.
        if (diag?.Platform == BiosTunePlatform.Intel && diag.Supported)
            stack.Children.Add(Banner(T("bt_intel_prelim_banner", "Intel: wersja wstępna. Odczyt sprawdziliśmy na zrzutach od użytkowników, ale jeszcze nie na żywym komputerze z Intelem. Część nazw opcji w BIOS-ie jest „do sprawdzenia”. Idź wolniej niż zwykle i zapisuj profil przed każdą zmianą."), warn: true, bad: false, ok: false));
        stack.Children.Add(Banner(T("bt_g_gate_advice", "Podpowiedzi konfiguratora to tylko propozycje, nie gwarancja, że zadziałają na Twoim zestawie. Najlepiej skonsultuj plan z kimś, kto zna się na strojeniu pamięci i procesora. Jeśli zmieniasz sam, robisz to na własną odpowiedzialność."), warn: true, bad: false, ok: false));
        stack.Children.Add(PhotoResetCard());
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var btn = Button(T("bt_g_start", "Zacznij"), true, "BtGuideStart");
        // IsEnabled follows sane only; StartSession(false) for a real run is reachable from this
        // card only when the readings are usable.
        btn.IsEnabled = sane;
        btn.Click += (_, _) => StartSession(false);
        var demo = Button(T("bt_g_demo", "Przebieg demo"), false, "BtGuideDemo");
        demo.Click += (_, _) => StartSession(true);
        var ask = Button(T("bt_btn_ask", "Uzupełnij dane"), false, "BtGuideAsk");
        // With no handler attached, the null-conditional invoke does nothing.
        ask.Click += (_, _) => AskRequested?.Invoke(this, EventArgs.Empty);
        buttons.Children.Add(btn);
        buttons.Children.Add(demo);
        buttons.Children.Add(ask);
        stack.Children.Add(buttons);
        stack.Children.Add(Note(T("bt_g_demo_note", "Demo pokazuje cały przebieg na przykładowych danych: restart, odczyt i test są symulowane. Nic nie zmienia w BIOS-ie ani w systemie.")));
        card.Child = stack;
        Root.Children.Add(card);
    }

    /// <summary>
    /// Paused card. It dereferences _session with the null-forgiving operator, so it must be called
    /// only while a session exists.
    /// </summary>
    private void RenderPaused()
    {
        var card = Card(true);
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(H1(T("bt_g_paused_title", "Sesja wstrzymana")));
        // {0} is the current stage and {1} the fixed total of 11; stage 4, for example, reads
        // "etapie 4 z 11".
        stack.Children.Add(Lead(string.Format(CultureInfo.CurrentCulture, T("bt_g_paused_lead2", "Zatrzymałeś się na etapie {0} z {1}. Okno nie wyskakuje po starcie, dopóki nie wrócisz."), _session!.Step, 11)));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var back = Button(T("bt_g_resume", "Wróć do sesji"), true, "BtGuideResume");
        // Status goes back to "active" and is saved before the rebuild, so the stored session and
        // the redrawn view agree.
        back.Click += (_, _) => { _session!.Status = "active"; Save(); Render(); };
        var abort = Button(T("bt_g_abort", "Przerwij optymalizację"), false, "BtGuideAbort2");
        abort.Click += AbortClick;
        buttons.Children.Add(back);
        buttons.Children.Add(abort);
        stack.Children.Add(buttons);
        card.Child = stack;
        Root.Children.Add(card);
    }

    /// <summary>
    /// Session bar as a four-column grid: status dot, stretching text, then two auto-width button
    /// columns. In a demo the abort button is never added, so its auto column stays empty and takes
    /// no width.
    /// </summary>
    private FrameworkElement SessionBar()
    {
        var root = new Border
        {
            Background = Res("SwAccSoftBrush", Colors.DarkGreen),
            BorderBrush = Res("SwAccBrush", Colors.Green),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 9, 10, 9),
        };
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new Border
        {
            Width = 9, Height = 9, CornerRadius = new CornerRadius(5),
            Background = Res("SwAccBrush", Colors.Green), VerticalAlignment = VerticalAlignment.Center,
        });
        // The "DEMO · " prefix marks simulated sessions in the same text that BarText fills in.
        var statusText = new TextBlock
        {
            Text = (_session!.Demo ? "DEMO · " : "") + BarText(),
            FontSize = 12.5,
            FontFamily = Font("SwFontSemiBold"),
            Foreground = Res("SwFgBrush", Colors.White),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(statusText, 1);
        grid.Children.Add(statusText);
        // Both labels route to BackClick; only the caption differs between a demo and a real
        // session.
        var pause = Button(_session.Demo ? T("bt_g_demo_end", "Zakończ demo") : T("bt_g_later", "Dokończ później"), false, "BtGuideLater", small: true);
        pause.Click += BackClick;
        Grid.SetColumn(pause, 2);
        grid.Children.Add(pause);
        if (!_session.Demo)
        {
            var abort = Button(T("bt_g_abort", "Przerwij optymalizację"), false, "BtGuideAbort", small: true);
            abort.Foreground = new SolidColorBrush(RiskFg);
            abort.Click += AbortClick;
            Grid.SetColumn(abort, 3);
            grid.Children.Add(abort);
        }
        root.Child = grid;
        return root;
    }

    /// <summary>
    /// Stepper of 11 equal star columns, each with a thin bar and a label. The bar colour is chosen
    /// in priority order: done, then current, then skipped, then the default line colour.
    /// </summary>
    private FrameworkElement Stepper()
    {
        var card = Card(false);
        card.Padding = new Thickness(14, 12, 14, 12);
        var grid = new Grid { ColumnSpacing = 6 };
        // titles[i] holds the title of stage i + 1, since the range starts at 1 while the loop
        // index starts at 0.
        string[] titles = Enumerable.Range(1, 11).Select(n => BiosTuneStage.TitleFor(n, Diag)).ToArray();
        grid.ColumnSpacing = 4;
        for (int i = 0; i < 11; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int n = i + 1;
            // Only the last log entry for a stage counts. A stage logged "fail" and later "pass"
            // is therefore shown as done.
            var last = _session!.Log.LastOrDefault(e => e.Number == n);
            bool cur = n == _session.Step;
            // A step counts as done when its latest log entry is a pass or a kept own setting
            // ("better", which History also marks as finished), or when it lies before the current
            // step and has no log entry at all. A later "skip" entry shows grey only if the step is
            // neither done nor current.
            bool done = last?.Result is "pass" or "better" || (n < _session.Step && last == null);
            bool skipped = last?.Result == "skip";
            var col = new StackPanel { Spacing = 5 };
            col.Children.Add(new Border
            {
                Height = 4, CornerRadius = new CornerRadius(2),
                Background = done ? Res("SwAccBrush", Colors.Green)
                    : cur ? Res("SwAccHiBrush", Colors.LightGreen)
                    : skipped ? Res("SwDimBrush", Colors.Gray)
                    : Res("SwLineBrush", Colors.DimGray),
                Opacity = cur ? 0.75 : 1,
            });
            col.Children.Add(new TextBlock
            {
                Text = n + " " + titles[i],
                FontSize = 10,
                FontFamily = Font(cur ? "SwFontSemiBold" : "SwFontMedium"),
                Foreground = cur ? Res("SwFgBrush", Colors.White) : Res("SwDimBrush", Colors.Gray),
                TextWrapping = TextWrapping.WrapWholeWords,
                MaxLines = 2,
            });
            Grid.SetColumn(col, i);
            grid.Children.Add(col);
        }
        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Gate card. Acceptance needs the first three checkboxes; the fourth, the upload consent, is
    /// optional and only decides the stored setting.
    /// </summary>
    private void RenderGate()
    {
        var card = Card(true);
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(Badges());
        stack.Children.Add(H1(T("bt_g_gate_title", "Zanim zaczniesz")));
        // Only Intel gets the Intel lead and banner; any other platform, or a null Diag, gets the
        // AMD wording.
        bool intel = Diag?.Platform == BiosTunePlatform.Intel;
        stack.Children.Add(Lead(intel
            ? T("bt_g_gate_lead_intel", "Zmiany w BIOS-ie (XMP, Gear, timingi, napięcia) wychodzą poza specyfikację producenta. Niestabilna pamięć może uszkodzić pliki zapisywane w trakcie testów, a za wysokie napięcia mogą skrócić życie procesora i modułów. Intel i producenci nie odpowiadają za takie szkody.")
            : T("bt_g_gate_lead", "Zmiany w BIOS-ie (EXPO, timingi, napięcia, FCLK) wychodzą poza specyfikację producenta. Niestabilna pamięć może uszkodzić pliki zapisywane w trakcie testów, a za wysokie napięcia mogą skrócić życie procesora i modułów. AMD i producenci nie odpowiadają za takie szkody.")));
        if (intel) stack.Children.Add(Banner(T("bt_intel_prelim_banner", "Intel: wersja wstępna. Odczyt sprawdziliśmy na zrzutach od użytkowników, ale jeszcze nie na żywym komputerze z Intelem. Część nazw opcji w BIOS-ie jest „do sprawdzenia”. Idź wolniej niż zwykle i zapisuj profil przed każdą zmianą."), warn: true, bad: false, ok: false));
        stack.Children.Add(Banner(T("bt_g_gate_advice", "Podpowiedzi konfiguratora to tylko propozycje, nie gwarancja, że zadziałają na Twoim zestawie. Najlepiej skonsultuj plan z kimś, kto zna się na strojeniu pamięci i procesora. Jeśli zmieniasz sam, robisz to na własną odpowiedzialność."), warn: true, bad: false, ok: false));
        stack.Children.Add(PhotoResetCard());
        stack.Children.Add(Banner(T("bt_g_gate_beta2", "Konfigurator jest w wersji beta. Przebieg sesji (odczyty, wpisane wartości, wyniki testów) zapisuję na tym komputerze, widzisz go w Historii. Na serwer LanneRen wysyłam go tylko wtedy, gdy się na to zgodzisz (ostatnie pole, nieobowiązkowe). Zgodę zmienisz w każdej chwili w Ustawieniach."), warn: false, bad: false, ok: false));
        // Each Check receives the current flag value, so ticks survive the full rebuild that every
        // toggle triggers.
        stack.Children.Add(Check(T("bt_g_gate_1", "Rozumiem ryzyko i biorę za nie odpowiedzialność."), "BtGate1", v => _gate1 = v, _gate1));
        stack.Children.Add(Check(T("bt_g_gate_2b", "Mam na telefonie (albo na kartce) zdjęcie instrukcji resetu BIOS-u dla mojej płyty i zapisałem obecne ustawienia w profilu BIOS-u."), "BtGate2", v => _gate2 = v, _gate2));
        stack.Children.Add(Check(T("bt_g_gate_3", "Mam kopię ważnych plików i zamknąłem programy z niezapisaną pracą."), "BtGate3", v => _gate3 = v, _gate3));
        stack.Children.Add(Check(T("bt_g_gate_4_opt", "Opcjonalnie: zgadzam się na wysyłkę przebiegu sesji (zaszyfrowanego, bez plików i nazwy komputera) na serwer LanneRen, żeby poprawiać podpowiedzi konfiguratora. Bez tej zgody wszystko działa tak samo."), "BtGate4", v => _gate4 = v, _gate4));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var accept = Button(T("bt_g_gate_accept", "Akceptuję, zaczynamy"), true, "BtGateAccept");
        // Recomputed on each Render; ticking the third box, for example, re-renders and enables
        // the button if the first two are already ticked.
        accept.IsEnabled = _gate1 && _gate2 && _gate3;
        accept.Click += (_, _) =>
        {
            // In a demo the stored upload setting is left untouched, and only the log line and
            // screen change.
            if (!_session!.Demo)
            {
                // The previous setting is read before SetLogUpload overwrites it. A change from on
                // to off then starts WithdrawLogUploadAsync without awaiting it, while off to off
                // or a switch to on starts nothing.
                bool changed = BiosTuneStore.LoadSettings().LogUpload;
                BiosTuneStore.SetLogUpload(_gate4);
                if (changed && !_gate4) _ = WithdrawLogUploadAsync();
            }
            // The gate is logged under number 0, outside the 1-11 stage range used by the stepper.
            Log(0, "gate", "accepted · log_upload " + (_gate4 ? "on" : "off"));
            // An already finished baseline is not repeated; otherwise the session moves to the
            // baseline screen before any stage.
            _session!.Screen = _session.BaselineDone ? "step" : "baseline";
            Save();
            Render();
        };
        var reset = Button(T("bt_trouble_show", "Pokaż, jak zresetować BIOS"), false, "BtGateReset");
        // Without a reading, an empty board name is passed.
        reset.Click += (_, _) => BiosResetWindow.ShowFor(Diag?.Board ?? "");
        buttons.Children.Add(accept);
        buttons.Children.Add(reset);
        stack.Children.Add(buttons);
        card.Child = stack;
        Root.Children.Add(card);
    }

    /// <summary>
    /// Warning card shared by the intro and the gate, so the reset-photo advice and the reset
    /// button appear on both screens.
    /// </summary>
    private FrameworkElement PhotoResetCard()
    {
        var card = new Border
        {
            Background = Res("SwWarnSoftBrush", Colors.DarkOrange),
            BorderBrush = Res("SwWarnBrush", Colors.Orange),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 12, 16, 12),
        };
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = T("bt_g_photo_title", "Najpierw zrób zdjęcie telefonem: jak zresetować BIOS"),
            FontSize = 15, FontFamily = Font("SwFontBold"), Foreground = Res("SwFgBrush", Colors.White),
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock
        {
            Text = T("bt_g_photo_lead", "Gdy po zmianie komputer nie wystartuje, na ekranie nic nie zobaczysz, a ta instrukcja będzie potrzebna. Otwórz ją przyciskiem niżej i zrób zdjęcie telefonem: kroki resetu, miejsce przycisku Clear CMOS albo zworki na Twojej płycie. Zrób też zdjęcie ekranów BIOS-u z obecnymi ustawieniami."),
            FontSize = 13, Foreground = Res("SwFgBrush", Colors.White), TextWrapping = TextWrapping.Wrap, LineHeight = 19,
        });
        stack.Children.Add(new TextBlock
        {
            Text = T("bt_g_bitlocker", "Szyfrowanie dysku (BitLocker albo „Szyfrowanie urządzenia” w Windows 11 Home): zmiana TPM, Secure Boot albo aktualizacja BIOS-u może sprawić, że Windows poprosi o klucz odzyskiwania. Zapisz go przed zmianami: konto Microsoft → Urządzenia → Klucze odzyskiwania BitLocker, albo Panel sterowania → Szyfrowanie dysków funkcją BitLocker → Utwórz kopię zapasową klucza."),
            FontSize = 13, Foreground = Res("SwFgBrush", Colors.White), TextWrapping = TextWrapping.Wrap, LineHeight = 19,
        });
        var reset = Button(T("bt_trouble_show", "Pokaż, jak zresetować BIOS"), true, "BtGatePhotoReset", small: true);
        reset.Click += (_, _) => BiosResetWindow.ShowFor(Diag?.Board ?? "");
        stack.Children.Add(reset);
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Builds a wrapped checkbox with an automation id. Both Checked and Unchecked write through
    /// the setter and then call Render, which rebuilds the whole view, and the new checkbox reads
    /// its state back from value.
    /// </summary>
    private FrameworkElement Check(string text, string id, Action<bool> set, bool value)
    {
        var cb = new CheckBox
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13 },
            IsChecked = value,
        };
        AutomationProperties.SetAutomationId(cb, id);
        cb.Checked += (_, _) => { set(true); Render(); };
        cb.Unchecked += (_, _) => { set(false); Render(); };
        return cb;
    }

    /// <summary>
    /// Baseline screens, including a failed baseline, show a fixed text without stage numbers.
    /// Otherwise the format fills stage {0}, sub-step {1} of {2} from Micro, attempt {3} of 2, and
    /// the total {4} of 11.
    /// </summary>
    private string BarText()
    {
        if (_session!.Screen == "baseline" || _session.Screen == "baseline_fail")
            return T("bt_g_bar_base", "Sesja konfiguratora trwa · test obecnych ustawień");
        // Micro is only called when Diag exists; with no reading, up is null and the text falls
        // back to "krok 1 z 1".
        var up = Diag == null ? null : Micro();
        // The sub-step is shown 1-based: Index 2 with Count 5 reads "krok 3 z 5".
        return string.Format(CultureInfo.CurrentCulture, T("bt_g_bar3", "Sesja konfiguratora trwa · etap {0} z {4} · krok {1} z {2} · próba {3} z 2"), _session.Step, (up?.Index ?? 0) + 1, up?.Count ?? 1, _session.Attempt, 11);
    }

    /// <summary>
    /// The plan for a stage comes from BiosTuneRules.ForStep with the current diagnostics and
    /// session, so it can differ per platform and per session state.
    /// </summary>
    private BiosTuneStepPlan Plan(int step)
        => BiosTuneRules.ForStep(step, Diag, _session);
}
