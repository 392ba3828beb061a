/*
 * Builds the event handlers for a BIOS tuning guide view, covering the responsive layout, login
 * and phone-link buttons, "better values" entry, AI questions, post-restart readings, aborting,
 * and a check for sessions ended on the server. Most members are factories that return lambdas
 * capturing their arguments. Text-changed handlers only copy text into fields, and button handlers
 * later read those fields. After changing state the handlers usually call Save and then Render, so
 * the stored session and the UI agree. Many handlers dereference _session with !, so they assume a
 * session is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core.Compat;
using lanneren.Services.BiosTune;

namespace lanneren.Views
{
    public sealed partial class BiosTuneGuideView : UserControl
    {
        // ───────── układ: wąskie okno → panel boczny pod treścią ─────────
        private static SizeChangedEventHandler ResponsiveLayout(Grid grid, StackPanel r) => (_, e) =>
        {
            // Below 760 px the side column collapses and the panel moves under the content. For
            // example, at width 700 column 1 gets width 0 and the panel goes to column 0, row 1.
            // At 760 or more the panel sits in column 1 (width 280), row 0.
            bool narrow = e.NewSize.Width < 760;
            grid.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(280);
            grid.ColumnSpacing = narrow ? 0 : 12;
            Grid.SetColumn(r, narrow ? 0 : 1);
            Grid.SetRow(r, narrow ? 1 : 0);
        };

        private static RoutedEventHandler SpaceWrapItems(WrapPanel p) => (_, _) =>
        {
            // Gives every element child a right and bottom gap of 8, so wrapped rows and columns
            // are spaced evenly.
            foreach (var d in p.Children.OfType<FrameworkElement>())
                d.Margin = new Thickness(0, 0, 8, 8);
        };

        /// <summary>
        /// Compares case-insensitively, so "cl" matches a change whose Short is "CL".
        /// </summary>
        private static Func<BiosTuneChange, bool> ChangeByShort(string key) =>
            c => string.Equals(c.Short, key, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Falls back to the key when the name is missing or empty. For example, if names["x"] is
        /// "", the lookup returns "x".
        /// </summary>
        private static Func<string, string> NameOrKey(Dictionary<string, string> names) =>
            k => names.TryGetValue(k, out var a) && a.Length > 0 ? a : k;

        private static Func<BiosTuneStepLog, bool> LogByNumber(int n) => l => l.Number == n;

        private RoutedEventHandler SetAndRender(Action<bool> set, bool value) => (_, _) =>
        {
            set(value);
            // The setter runs first so the redraw sees the new value.
            Render();
        };

        // ───────── logowanie / telefon ─────────
        private RoutedEventHandler LoginHandler() => async (_, _) =>
        {
            // Stops if the user declines the trial warning.
            if (!await Engine.Windows.LoginTrialWarnDialog.ConfirmIfNeededAsync()) return;
            var login = new Engine.Windows.LoginWindow();
            // Queues Render on the view's dispatcher when the window closes, so the UI refreshes
            // on its own thread after login.
            login.Closed += (_, _) => DispatcherQueue.TryEnqueue(Render);
            login.ActivatePainted();
        };

        private RoutedEventHandler PhoneOpenHandler(BiosTuneStepPlan plan, BiosTuneMicroStep micro,
                                                    BiosTuneDiagnosis? d) =>
            async (_, _) => await PhoneOpenAsync(plan, micro, d);

        private RoutedEventHandler PhoneCloseHandler() => async (_, _) =>
        {
            // Takes the id before clearing local state. The UI is cleared, saved and redrawn
            // before the awaited server close, so it does not wait on the network.
            var id = _session!.Id;
            _session.PhoneUntilUtc = null;
            BiosPhoneLink.StopHeartbeat();
            _phoneQr = null;
            _phoneUrl = "";
            Save();
            Render();
            await BiosPhoneLink.CloseAsync(id);
        };

        // ───────── lepsze wartości ─────────
        private TextChangedEventHandler BetterReasonChanged(TextBox reason) =>
            (_, _) => _betterReason = reason.Text;

        private TextChangedEventHandler BetterValueChanged(string k, TextBox tb) =>
            (_, _) => _betterValues[k] = tb.Text;

        private RoutedEventHandler BetterSaveHandler(BiosTuneMicroStep micro, Func<BiosTuneChange, bool> shown) => (_, _) =>
        {
            // Logs only the shown changes, with From set to the target value. To is the user's
            // trimmed entry, or the current value if the entry is blank. For example, target
            // "6000" with entry " 6200 " gives To "6200".
            var changes = micro.Changes.Where(shown).Select(c => new BiosTuneLogChange {
                Short = c.Short, Option = c.Option, From = c.Target,
                To = _betterValues.TryGetValue(c.Short, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : c.Now
            }).ToList();
            Log(_session!.Step, "better", _betterReason.Trim(), changes);
            _panel = "";
            NextMicro(true);
        };

        private RoutedEventHandler BetterCancelHandler() => (_, _) =>
        {
            _panel = "";
            Render();
        };

        // ───────── AI ─────────
        private TextChangedEventHandler AiQuestionsChanged(TextBox q) =>
            (_, _) => _aiQuestions = q.Text;

        private RoutedEventHandler AskAiHandler(BiosTuneDiagnosis? d, BiosTuneStepPlan plan,
                                                BiosTuneMicroStep micro) => async (_, _) =>
        {
            // Marks the view busy and clears the old error, then redraws before the await so
            // progress is visible.
            _aiBusy = true;
            _aiError = "";
            Render();
            var reply = await BiosTuneAi.AskAsync(BiosTuneAi.BuildPrompt(d, plan, micro, _session, _aiQuestions));
            _aiBusy = false;
            if (reply.Ok) {
                _aiAnswer = reply.Text;
                var q = _aiQuestions.Trim();
                // Adds the "Q:" prefix only when a question was typed. The logged answer is cut to
                // 600 characters plus "…", while _aiAnswer keeps the full text.
                Log(_session!.Step, "ai", (q.Length > 0 ? "Q: " + q + " · " : "")
                    + (reply.Text.Length > 600 ? reply.Text.Substring(0, 600) + "…" : reply.Text));
                Save();
            } else _aiError = reply.Error;
            Render();
        };

        // ───────── odczyt po restarcie ─────────
        private static Func<BiosTuneLogChange, bool> NotPlanned(HashSet<string> planned) =>
            c => !planned.Contains(c.Short);

        private TextChangedEventHandler NoteChanged(TextBox note) =>
            (_, _) => _userNote = note.Text;

        private void LogRead(string result, List<BiosTuneLogChange> offPlan, Dictionary<string, string> snap)
        {
            // The note is trimmed into the log entry and then cleared, so the next reading starts
            // with an empty note.
            Log(_session!.Step, result, "", offPlan, null, null, null, snap, _userNote.Trim());
            _userNote = "";
        }

        private RoutedEventHandler ReadHandler(string result, string screen,
                                               List<BiosTuneLogChange> offPlan,
                                               Dictionary<string, string> snap) => (_, _) =>
        {
            // Logs the reading while the current step is still active, before the screen changes.
            LogRead(result, offPlan, snap);
            _session!.Screen = screen;
            Save();
            Render();
        };

        private RoutedEventHandler VerifyHandler() => (_, _) => GoVerify();

        private async Task AbortAsync()
        {
            var c = await Engine.Windows.OptimizeConfirmWindow.ShowYesNoAsync(
                T("bt_g_abort_q_title", "Przerwać optymalizację?"),
                T("bt_g_abort_q_body",
                  "Sesja trafi do Historii. Jeśli w BIOS-ie są niesprawdzone wartości, wróć do ostatnich dobrych albo wczytaj profil EXPO."));
            // Any choice other than Yes leaves the session untouched.
            if (c != Engine.Windows.OptimizePromptChoice.Yes) return;
            _session!.Status = "aborted";
            _session.FinishedUtc = DateTime.UtcNow;
            Log(_session.Step, "aborted", "");
            Save();
            Render();
        }

        /// <summary>Raz na wejście sprawdza, czy sesja nie została zakończona na serwerze
        /// — wtedy przerywa ją także tutaj.</summary>
        private async Task CheckServerAsync()
        {
            if (_session == null || _endChecked) return;
            var s = _session;
            // Demo sessions and sessions that are not active or paused are skipped, and these
            // skips do not set _endChecked.
            if (s.Demo || (s.Status != "active" && s.Status != "paused")) return;
            _endChecked = true;
            var app = Microsoft.UI.Xaml.Application.Current as App;
            // _endChecked is already set here, so a guest is not rechecked on this entry.
            if (app is null || !app.IsLoggedIn) return;     // guest — bez serwera
            var dead = await BiosPhoneLink.EndedOnServerAsync(s.Id);
            // Acts only on an explicit true. If another session was loaded during the await, the
            // result is ignored.
            if (dead != true || _session != s) return;
            s.Status = "aborted"; s.FinishedUtc = DateTime.UtcNow;
            s.PhoneUntilUtc = null;
            BiosPhoneLink.StopHeartbeat();
            Save(); Render();
        }
    }
}
