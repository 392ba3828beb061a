/*
 * Builds the step screen of the guided BIOS tuning flow as a two-column grid. The left card shows
 * the current micro-step: what to change, how to do it, action buttons and one optional panel. The
 * right column shows the stage list, measurements, the last checked settings and the trouble card.
 * The micro-step list comes from MicroList, which splits the step plan once and freezes it in the
 * session so the Sub index keeps pointing at the same entry while the step stays the same. Most
 * button handlers change session fields or private panel state (_panel, _betterValues, _aiAnswer
 * and the like) and then call Render, so the screen is rebuilt from that state each time. The
 * panel state is reset in RenderStep whenever the step/sub key changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Windows.System;
using LibreHardwareMonitor.Hardware;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Services;
using lanneren.Services.BiosTune;

namespace lanneren.Views
{
    // BIOS Tune: tryb prowadzony krok po kroku. KARTY decyzyjne w DWÓCH
    // KOLUMNACH (po lewej co ustawić i jak, po prawej plan i pomiary).
    // Krok dzieli się na MIKROKROKI (jedno pokrętło naraz) z BiosTuneMicro;
    // podział jest zamrażany w sesji dla bieżącego kroku.
    public sealed partial class BiosTuneGuideView : UserControl
    {
        /// <summary>
        /// Returns the cached split when it was made for the current step. Otherwise it splits
        /// Plan(step), stores the result with FrozenStep and persists it through Save. Example: a
        /// split frozen for step 3 is replaced as soon as Step becomes 4. Without a diagnosis it
        /// returns an empty list and freezes nothing, so a later call can still split once Diag is
        /// available.
        /// </summary>
        private List<BiosTuneMicroStep> MicroList()
        {
            var s = _session;
            if (s.Frozen != null && s.FrozenStep == s.Step) return s.Frozen;
            if (Diag == null) return new List<BiosTuneMicroStep>();
            var list = BiosTuneMicro.Split(Plan(s.Step));
            s.Frozen = list; s.FrozenStep = s.Step; Save();
            return list;
        }
        private BiosTuneMicroStep Micro()
        {
            var list = MicroList();
            if (list.Count == 0) return null;
            // Sub is clamped so that a stale or out-of-range stored index still picks a real
            // entry; for example, Sub 5 with three micro-steps selects index 2.
            var i = Math.Clamp(_session.Sub, 0, list.Count - 1);
            return list[i];
        }
        /// <summary>
        /// The baseline screen always expects a RAM stress run. Otherwise the mode comes from the
        /// stage, using step 0 when there is no session.
        /// </summary>
        string ExpectedMode => _session?.Screen == "baseline" ? "stress-ram" : BiosTuneStage.TestMode(_session?.Step ?? 0);

        void RenderStep()
        {
            var d = Diag;
            // With no hardware reading yet, only a waiting banner is drawn and the rest of the
            // screen is skipped.
            if (d == null)
            {
                Root.Children.Add(Banner(T("bt_g_intro_wait", "Czekam na odczyt zestawu."), false, false, false));
                return;
            }
            var planS = Plan(_session.Step);
            var micro = Micro();
            // No micro-steps means there is nothing to do in this step. It is logged as skipped,
            // using the plan's own reason when the plan marks it as a skip and otherwise the
            // "already set" text, and NextStage moves on without drawing anything.
            if (micro == null)
            {
                Log(_session.Step, "skip", planS.Skip ? planS.Why : T("bt_g_already", "już ustawione w BIOS-ie"));
                NextStage();
                return;
            }
            // Captured once so that the panel toggles further down and the choice of which panel
            // to draw use the same value.
            var hasChanges = micro.HasChanges;
            var grid = TwoColumns(out var menu, out var right);
            // Lewa kolumna: co teraz ustawić i jak, plus wszystkie ustawienia z kroku
            var mainCard = Card(true);
            var main = new StackPanel { Spacing = 14 };
            main.Children.Add(Caps(StageCaps(planS.Number, planS.Title, micro)));
            var titleRow = new Grid { ColumnSpacing = 8 };
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleRow.Children.Add(new TextBlock
            {
                Text = BiosTuneMicro.Title(micro.Group),
                FontSize = 21,
                FontFamily = Font("SwFontBold"),
                Foreground = Res("SwFgBrush", Colors.White),
                TextWrapping = TextWrapping.Wrap,
            });
            // Znaczki z prawej: WERSJA WSTĘPNA (tylko Intel), ryzyko kroku
            // i szacunkowa długość testu.
            var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Top };
            // The preliminary-version chip appears only on Intel platforms; the risk and
            // test-length chips are always shown.
            if (Diag?.Platform == BiosTunePlatform.Intel)
                chips.Children.Add(Chip(T("bt_intel_badge_prelim", "WERSJA WSTĘPNA"), Res("SwWarnSoftBrush", Colors.DarkOrange), Res("SwWarnBrush", Colors.Orange)));
            chips.Children.Add(RiskChip(planS.Risk));
            chips.Children.Add(Chip(string.Format(CultureInfo.CurrentCulture, T("bt_g_test_min", "test {0} min"), micro.TestMinutes), Res("SwRowBrush", Colors.DimGray), Res("SwMutedBrush", Colors.Gray)));
            Grid.SetColumn(chips, 1);
            titleRow.Children.Add(chips);
            main.Children.Add(titleRow);
            main.Children.Add(MicroDots(micro.Index, micro.Count));
            main.Children.Add(new TextBlock
            {
                Text = BiosTuneMicro.Simple(micro.Group),
                FontSize = 14,
                Foreground = Res("SwFgBrush", Colors.White),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 21,
            });
            if (micro.HasChanges)
            {
                // Falls back to the vendor when the board name is blank or "?". If both are blank,
                // the heading is shown without the parenthesised name.
                var boardLine = string.IsNullOrWhiteSpace(d.Board) || d.Board == "?" ? d.Vendor : d.Board;
                main.Children.Add(Caps(string.IsNullOrWhiteSpace(boardLine) ? T("bt_g_todo", "CO ZMIENIĆ W BIOS-IE") : string.Format(CultureInfo.CurrentCulture, T("bt_g_todo_v", "CO ZMIENIĆ W BIOS-IE ({0})"), boardLine)));
                // Only changes whose Same flag is false get an action card, so settings already at
                // their target are not shown as work to do.
                foreach (var ch in micro.Changes.Where(c => !c.Same)) main.Children.Add(ActionCard(ch));
                main.Children.Add(Note(BiosMenuMap.SearchHint(d.Vendor)));
                // Jak to zrobić: numerowane kroki po kolei
                var howto = new StackPanel { Spacing = 7 };
                // The counter numbers the four rows 1 to 4; the last row uses n without
                // incrementing it because nothing follows.
                var n = 1;
                howto.Children.Add(NumRow(n++, ProfileHint(d)));
                howto.Children.Add(NumRow(n++, T("bt_g_s_enter2", "Ustaw wartości z kart powyżej, wciśnij F10 i zapisz. Nic więcej nie zmieniaj.")));
                howto.Children.Add(NumRow(n++, T("bt_g_s_wait", "Pierwszy start trwa zwykle kilka minut, do 15 (trening pamięci). Nie wyłączaj komputera.")));
                howto.Children.Add(NumRow(n, T("bt_g_s_back", "Po starcie Windows wrócę tu sam i sprawdzę, co weszło.")));
                main.Children.Add(Caps(T("bt_g_howto", "JAK TO ZROBIĆ")));
                main.Children.Add(howto);
            }
            else
            {
                main.Children.Add(Banner(T("bt_g_no_changes", "W tym kroku nic nie zmieniasz w BIOS-ie. Uruchom długi test."), false, false, false));
            }
            main.Children.Add(AdvancedBox(planS, micro));
            var actions = WrapButtons();
            // With changes, the user either restarts into the BIOS or confirms the change was made
            // and asks for a check. Without changes, the only primary action is going straight to
            // the test screen.
            if (micro.HasChanges)
            {
                var restart = Button(T("bt_g_restart", "Uruchom ponownie do BIOS-u"), true, "BtStepRestart");
                restart.Click += (_, _) => GoRestart();
                var verify = Button(T("bt_g_check", "Już zmieniłem, sprawdź"), false, "BtStepCheck");
                verify.Click += (_, _) => GoVerify();
                actions.Children.Add(restart);
                actions.Children.Add(verify);
            }
            else
            {
                var test = Button(T("bt_g_go_test", "Przejdź do testu"), true, "BtStepTest");
                // Switching Screen and saving before Render lets the test screen survive a restart
                // of the app.
                test.Click += (_, _) => { _session.Screen = "test"; Save(); Render(); };
                actions.Children.Add(test);
            }
            // Panele niżej są od klucza kroku: przy przeskoku żaden nie wisi
            // stary z danymi poprzedniego kroku.
            var pKey = _session.Step + "." + _session.Sub;
            if (_panelKey != pKey)
            {
                _panelKey = pKey; _panel = "";
                _betterValues.Clear(); _betterReason = "";
                _aiQuestions = ""; _aiAnswer = ""; _aiError = "";
            }
            // The "better" toggle exists only when there is something to change, because its panel
            // lists the changed settings. Pressing it again closes the panel.
            if (hasChanges)
            {
                var better = Button(T("bt_g_better", "Mam lepiej"), false, "BtStepBetter");
                better.Click += (_, _) => { _panel = _panel == "better" ? "" : "better"; Render(); };
                actions.Children.Add(better);
            }
            var ai = Button(T("bt_g_ai", "Analiza kroku z AI"), false, "BtStepAi");
            ai.Click += (_, _) => { _panel = _panel == "ai" ? "" : "ai"; Render(); };
            actions.Children.Add(ai);
            var skipMicro = Button(T("bt_g_skip_micro", "Pomiń ten krok"), false, "BtStepSkip");
            // Skipping records the current changes in the step log with an empty reason and then
            // advances one micro-step.
            skipMicro.Click += (_, _) =>
            {
                Log(_session.Step, "skip", "", CurrentChanges());
                NextMicro(true);
            };
            actions.Children.Add(skipMicro);
            // The phone button is hidden in demo sessions, and the phone panel below is guarded by
            // the same check.
            if (!_session.Demo)
            {
                var phone = PhoneButton();
                actions.Children.Add(phone);
            }
            main.Children.Add(actions);
            // At most one panel is drawn. A leftover "better" value on a micro-step without
            // changes draws nothing.
            if (_panel == "better" && hasChanges) main.Children.Add(BetterPanel(micro));
            else if (_panel == "ai") main.Children.Add(AiPanel(d, planS, micro));
            else if (_panel == "phone" && !_session.Demo) main.Children.Add(PhonePanel(planS, micro, d));
            mainCard.Child = main;
            menu.Children.Add(mainCard);
            // Prawa kolumna: plan kroków, pomiary, ostatnio sprawdzone ustawienia
            // i co robić przy problemach.
            right.Children.Add(StageList(planS, micro));
            var measure = MeasureCard();
            // MeasureCard can return null, in which case the right column simply has no
            // measurement card.
            if (measure != null) right.Children.Add(measure);
            right.Children.Add(LastGoodCard());
            right.Children.Add(TroubleCard());
            Root.Children.Add(grid);
        }

        // Panel "Mam lepiej": wpisujesz co masz naprawdę ustawione w BIOS-ie obok
        // tego, co proponujemy, plus dlaczego. Trafia to do dziennika kroku.
        private FrameworkElement BetterPanel(BiosTuneMicroStep micro)
        {
            var border = PanelBox();
            var col = new StackPanel { Spacing = 10 };
            col.Children.Add(H2(T("bt_g_better_title", "Masz lepsze ustawienie?")));
            col.Children.Add(Lead(T("bt_g_better_lead", "Wpisz, co masz w BIOS-ie (albo zostaw obecną wartość) i napisz krótko dlaczego, np. „przetestowane 8 h w TM5”. Zostawiamy Twoje ustawienie i idziemy dalej. Trafi to do historii i pomoże nam ulepszyć podpowiedzi.")));
            // One row is added per setting that differs from its target, pairing the proposed
            // value with an editable box.
            foreach (var c in micro.Changes.Where(x => !x.Same))
            {
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
                row.Children.Add(new TextBlock
                {
                    Text = c.Option + "  ·  " + string.Format(CultureInfo.CurrentCulture, T("bt_g_better_plan", "plan: {0}"), c.Target),
                    FontSize = 12.5,
                    Foreground = Res("SwFgBrush", Colors.White),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                });
                // The change's Short value is the key in _betterValues and in the box's automation
                // id. The box shows the value typed earlier if there is one, otherwise the current
                // BIOS value.
                var bk = c.Short;
                var box = new TextBox
                {
                    Text = _betterValues.TryGetValue(bk, out var bv) ? bv : c.Now,
                    PlaceholderText = c.Now,
                };
                // Each edit is stored immediately because every Render rebuilds this box. Without
                // this, typed values would disappear whenever another button re-renders the
                // screen. Boxes the user never touches produce no entry.
                box.TextChanged += (_, _) => _betterValues[bk] = box.Text;
                AutomationProperties.SetAutomationId(box, "BtBetter_" + bk);
                Grid.SetColumn(box, 1);
                row.Children.Add(box);
                col.Children.Add(row);
            }
            var reason = new TextBox
            {
                Text = _betterReason,
                PlaceholderText = T("bt_g_better_reason", "Dlaczego? (opcjonalnie)"),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 64,
            };
            // The reason is kept in a field for the same reason, so it survives re-renders.
            reason.TextChanged += (_, _) => _betterReason = reason.Text;
            AutomationProperties.SetAutomationId(reason, "BtBetterReason");
            col.Children.Add(reason);
            var row2 = WrapButtons();
            var save = Button(T("bt_g_better_save", "Zostaw moje i dalej"), true, "BtBetterSave");
            // Saving closes the panel and logs a "better" entry with the trimmed reason, the
            // current changes and the typed values joined as key=value pairs. For example, two
            // edited boxes give "a=30; b=36", while untouched boxes are left out. It then advances
            // to the next micro-step.
            save.Click += (_, _) =>
            {
                _panel = "";
                Log(_session.Step, "better", _betterReason.Trim(), CurrentChanges(), null, null, null, null,
                    string.Join("; ", _betterValues.Select(kv => kv.Key + "=" + kv.Value)));
                NextMicro(true);
            };
            var cancel = Button(T("bt_g_dl_cancel", "Anuluj"), false, "BtBetterCancel");
            // Cancel only closes the panel. The typed values stay in the fields until the step key
            // changes, so reopening the panel shows them again.
            cancel.Click += (_, _) => { _panel = ""; Render(); };
            row2.Children.Add(save);
            row2.Children.Add(cancel);
            col.Children.Add(row2);
            border.Child = col;
            return border;
        }

        // Panel "Analiza kroku z AI": pytanie do asystenta AI z kontekstem tego
        // kroku (sprzęt, plan, wcześniejsze próby) i opcjonalnymi pytaniami
        // użytkownika. Odpowiedź to podpowiedź, nie gwarancja.
        private Microsoft.UI.Xaml.FrameworkElement AiPanel(BiosTuneDiagnosis d, BiosTuneStepPlan plan, BiosTuneMicroStep micro)
        {
            var border = PanelBox();
            var col = new StackPanel { Spacing = 10 };
            col.Children.Add(H2(T("bt_g_ai_title", "Analiza tego kroku z AI")));
            col.Children.Add(Lead(T("bt_g_ai_lead", "AI dostanie opis Twojego sprzętu, plan tego kroku i wyniki wcześniejszych prób. Możesz dopisać własne pytania. Analiza zużywa jedną wiadomość z dziennego limitu czatu AI.")));
            // The question box is disabled while a request is running, so the question cannot
            // change mid-request.
            var q = new TextBox
            {
                Text = _aiQuestions,
                PlaceholderText = T("bt_g_ai_ph", "Twoje pytania (opcjonalnie), np. „czy przy moim chłodzeniu to bezpieczne?”"),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 64,
                IsEnabled = !_aiBusy,
            };
            q.TextChanged += (_, _) => _aiQuestions = q.Text;
            AutomationProperties.SetAutomationId(q, "BtAiQuestions");
            col.Children.Add(q);
            var row = WrapButtons();
            // The label reflects state: busy while waiting, "ask again" once an answer exists, and
            // otherwise the first-request text.
            var send = Button(_aiBusy ? T("bt_g_ai_busy", "Analizuję…")
                : _aiAnswer.Length > 0 ? T("bt_g_ai_again", "Zapytaj jeszcze raz")
                : T("bt_g_ai_send", "Zrób analizę"), true, "BtAiSend");
            // Sending is blocked while a request is pending and in demo sessions, which matches
            // the demo note added below.
            send.IsEnabled = !_aiBusy && !(_session?.Demo ?? false);
            send.Click += async (_, _) =>
            {
                // Busy is set and the old answer and error are cleared before awaiting, and Render
                // runs first so the progress bar and disabled controls appear at once. The handler
                // keeps using the d, plan and micro captured when this panel was built.
                _aiBusy = true; _aiError = ""; _aiAnswer = "";
                Render();
                try
                {
                    var ctx = BiosTuneAi.BuildPrompt(d, plan, micro, _session!, "");
                    // The prompt is the built step context followed by fixed instructions for a
                    // short three-part answer in Polish. The user's questions are appended, or the
                    // word "brak" when the box is blank.
                    var system =
                        $"{ctx}\n\nTo jest kontekst przygotowany przez autorski asystent BIOS Tune dla jednego etapu. " +
                        "Odpowiadaj po polsku, krótko i konkretnie, w formacie: 1) co robią te ustawienia, niezależnie od raportowanej pamięci DIMM; 2) czy proponowane wartości są bezpieczne w tej konfiguracji; 3) na co uważać podczas testu. " +
                        $"Dodatkowe pytanie użytkownika: {(string.IsNullOrWhiteSpace(_aiQuestions) ? "brak" : _aiQuestions.Trim())}";
                    // A failed reply is turned into an exception carrying its error text. The
                    // catch below then shows that text in the error banner, the same way as any
                    // other failure.
                    var reply = await BiosTuneAi.AskAsync(system); var raw = reply.Ok ? reply.Text : throw new InvalidOperationException(reply.Error);
                    _aiAnswer = raw.Trim();
                    // A successful but blank reply is treated as an error so the user is asked to
                    // try again instead of seeing an empty box.
                    if (string.IsNullOrWhiteSpace(_aiAnswer)) _aiError = T("bt_g_ai_empty", "AI nie zwróciło odpowiedzi. Spróbuj jeszcze raz.");
                }
                catch (Exception ex) { _aiError = ex.Message; }
                // Busy is cleared after both the success and the failure path, then the screen is
                // redrawn with either the answer or the error.
                _aiBusy = false;
                Render();
            };
            row.Children.Add(send);
            if ((_session?.Demo ?? false)) col.Children.Add(Note(T("bt_g_ai_demo", "W demo analiza AI jest wyłączona.")));
            col.Children.Add(row);
            if (_aiBusy) col.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 });
            if (_aiError.Length > 0) col.Children.Add(Banner(_aiError, true, false, false));
            // The answer text can be selected so it can be copied. The note under it says the plan
            // and its voltage limits take precedence over the AI.
            if (_aiAnswer.Length > 0)
            {
                var box = new Border
                {
                    Background = Res("SwCardBrush", Colors.Black),
                    BorderBrush = Res("SwTileBorderBrush", Colors.DimGray),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 10, 12, 10),
                    Child = new TextBlock
                    {
                        Text = _aiAnswer,
                        FontSize = 13,
                        Foreground = Res("SwFgBrush", Colors.White),
                        TextWrapping = TextWrapping.Wrap,
                        LineHeight = 20,
                        IsTextSelectionEnabled = true,
                    },
                };
                col.Children.Add(box);
                col.Children.Add(Note(T("bt_g_ai_note", "To podpowiedź AI, nie gwarancja. Wartości z planu i limity napięć są sprawdzone regułami; jeśli AI proponuje coś innego, kieruj się planem.")));
            }
            border.Child = col;
            return border;
        }

        /// <summary>
        /// The shared background, corner radius and padding used by the "better" and AI panels.
        /// </summary>
        private static Border PanelBox() => new Border
        {
            Background = new SolidColorBrush(InfoBg),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 14, 16, 14),
        };

        /// <summary>
        /// Renders one setting as a card: its name, a warning chip when the menu location is
        /// uncertain, the menu path, then the current value, an arrow and the target value, plus an
        /// optional note.
        /// </summary>
        FrameworkElement ActionCard(BiosTuneChange c)
        {
            var card = new Border
            {
                Background = Res("SwRowBrush", Colors.DimGray),
                BorderBrush = Res("SwTileBorderBrush", Colors.DimGray),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
            };
            var col = new StackPanel { Spacing = 8 };
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            nameRow.Children.Add(new TextBlock
            {
                Text = c.Option,
                FontSize = 15,
                FontFamily = Font("SwFontSemiBold"),
                Foreground = Res("SwFgBrush", Colors.White),
                VerticalAlignment = VerticalAlignment.Center,
            });
            // Sure being false marks the option name or location as one that needs checking, shown
            // as an orange chip.
            if (!c.Sure) nameRow.Children.Add(Chip(T("bt_menu_unsure", "do sprawdzenia"), Res("SwWarnSoftBrush", Colors.DarkOrange), Res("SwWarnBrush", Colors.Orange)));
            col.Children.Add(nameRow);
            // The path chips are added only when a menu path is known; otherwise the card goes
            // straight to the values.
            if (!string.IsNullOrWhiteSpace(c.Path)) col.Children.Add(PathChips(c.Path));
            var set = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
            set.Children.Add(Value(T("bt_g_now", "Teraz"), c.Now, false));
            set.Children.Add(new TextBlock { Text = "→", FontSize = 22, Foreground = Res("SwDimBrush", Colors.Gray), VerticalAlignment = VerticalAlignment.Bottom });
            set.Children.Add(Value(T("bt_g_set", "Ustaw"), c.Target, true));
            col.Children.Add(set);
            if (!string.IsNullOrWhiteSpace(c.Note)) col.Children.Add(Note(c.Note));
            card.Child = col;
            return card;
        }

        /// <summary>
        /// Label-over-value pair. The accented variant (the target) uses a larger bold green value,
        /// while the current value is smaller and muted.
        /// </summary>
        static FrameworkElement Value(string label, string value, bool accent) => new StackPanel
        {
            Spacing = 1,
            Children =
            {
                new TextBlock { Text = label, FontSize = 11, Foreground = Res("SwMutedBrush", Colors.Gray) },
                new TextBlock
                {
                    Text = value,
                    FontSize = accent ? 24 : 18,
                    FontFamily = Font(accent ? "SwFontBold" : "SwFontSemiBold"),
                    Foreground = accent ? Res("SwAccHiBrush", Colors.LightGreen) : Res("SwMutedBrush", Colors.Gray),
                },
            },
        };
    }
}
