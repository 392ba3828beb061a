/*
 * Drives the request compose overlay and the overlay plumbing it shares with the detail view. It
 * resets and opens the form, adapts hints, labels and the daily-limit line to the chosen category,
 * and looks up typed game titles in the local catalog. It also turns server moderation reasons and
 * error codes into localized messages. Category changes and title edits refresh catalog matches at
 * once and restart the _similarDebounce timer. Both overlays close through CloseOverlays, which is
 * reached by Cancel, Escape or a tap on the backdrop; CloseOverlays also clears _detail and stops
 * the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.Views
{
    public sealed partial class RequestsView : UserControl
    {
        /// <summary>
        /// The sender's Tag carries the comment id and is unboxed as an int. Deletion runs only
        /// when the confirmation dialog returns true.
        /// </summary>
        private async void CommentDelete_Click(object sender, RoutedEventArgs e)
        {
            if (await ConfirmAsync(L("req_admin_comment_confirm", "Usunąć ten komentarz?"), L("btn_delete", "Usuń")))
                await DeleteCommentAsync((int)((FrameworkElement)sender).Tag);
        }

        private void CopyLog_Click(object sender, RoutedEventArgs e)
        {
            // With no probe text loaded there is nothing to copy. Any clipboard failure is
            // swallowed and leaves the button label unchanged, so "copied" appears only after
            // SetContent succeeds.
            if (string.IsNullOrEmpty(_detailProbe)) return;
            try
            {
                var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
                dp.SetText(_detailProbe);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
                DetailCopyLogBtn.Content = L("req_copied", "Skopiowano");
            }
            catch { }
        }

        private void NewRequest_Click(object sender, RoutedEventArgs e)
        {
            // Users who are not logged in get a message and the form stays closed.
            // ShowMessageAsync is started but not awaited.
            if (string.IsNullOrEmpty(_user)) { ShowMessageAsync(L("req_login_needed", "Zaloguj się, aby głosować, komentować i dodawać zgłoszenia.")); return; }
            DetailOverlay.Visibility = Visibility.Collapsed;
            _detail = null;
            ComposeTitle.Text = ""; ComposeBody.Text = "";
            _similar.Clear(); SimilarPanel.Visibility = Visibility.Collapsed; CatalogPanel.Visibility = Visibility.Collapsed;
            // The preselected category follows the list filter. When the filter is "all" it falls
            // back to "feature", so filtering by "bug" opens the form on the bug category.
            var cat = _cat != "all" ? _cat : "feature";
            // The radio button is matched by its string Tag. If no button matches, the category UI
            // is left as it was.
            var first = ComposeCats.Children.OfType<RadioButton>().FirstOrDefault(b => b.Tag is string t && t == cat);
            if (first != null)
            {
                // Checking applies the category only when it is not the current one (the button's Checked returns
                // for _composeCat, and a button already checked raises none), so the current one, "feature" on
                // the first open, is applied directly.
                bool current = cat == _composeCat;
                first.IsChecked = true;
                if (current) ApplyComposeCategory();
            }
            // The remaining-count line (or the PRO notice) was written by ApplyComposeCategory above.
            ComposeSendBtn.IsEnabled = true;
            ComposeOverlay.Visibility = Visibility.Visible;
            ComposeTitle.Focus(FocusState.Programmatic);
        }

        private void ApplyComposeCategory()
        {
            var cat = _composeCat;
            // Any category outside the four named ones gets the catch-all hint. The title
            // placeholder below likewise falls back to the generic one.
            ComposeCatHint.Text = cat switch
            {
                "game" => L("req_hint_game", "Gra, dla której mamy przygotować optymalizację. Wpisz samą nazwę gry."),
                "app" => L("req_hint_app", "Aplikacja, którą mamy dodać do listy optymalizacji. Wpisz samą nazwę."),
                "feature" => L("req_hint_feature", "Pomysł na nową funkcję albo usprawnienie w LanneRen."),
                "bug" => L("req_hint_bug", "Coś nie działa? Opisz krok po kroku, co zrobiłeś i co się stało."),
                _ => L("req_hint_other", "Wszystko inne: pytania, uwagi, opinie.")
            };
            ComposeTitle.PlaceholderText = cat switch
            {
                "game" => L("req_title_ph_game", "np. Marvel Rivals"),
                "app" => L("req_title_ph_app", "np. OBS Studio"),
                "bug" => L("req_title_ph_bug", "Krótko: co nie działa?"),
                _ => L("req_title_ph", "Krótki, konkretny tytuł")
            };
            // Categories accepted by IsLegacyCat get an optional-body label. Bugs get a
            // step-by-step label, and everything else gets the plain one.
            ComposeBodyLabel.Text = IsLegacyCat(cat)
                ? L("req_field_body_opt", "Opis (opcjonalnie)")
                : cat == "bug" ? L("req_field_body_bug", "Opis błędu: kroki, co się stało, czego oczekiwałeś")
                : L("req_field_body", "Opis");
            ComposeBody.PlaceholderText = cat == "bug"
                ? L("req_body_ph_bug", "1. Otwieram…\n2. Klikam…\n3. Aplikacja…")
                : L("req_body_ph", "Opisz, o co chodzi i dlaczego to ważne.");
            // The diagnostics checkbox and its team-only note appear only for bugs. The note
            // copies the checkbox's visibility so the two always show or hide together.
            AttachDiagChk.Visibility = cat == "bug" ? Visibility.Visible : Visibility.Collapsed;
            AttachTeamOnly.Visibility = AttachDiagChk.Visibility;
            AttachDiagChk.Content = Lf("req_attach_chk",
                "Dołącz wersję aplikacji ({0}) i log diagnostyczny (sw-v2-probe.log)",
                RequestsApi.AppVersion());
            // For IsLegacyCat categories without PRO, the PRO notice replaces the count. Admins
            // see an empty line, and everyone else sees the remaining daily count in _left.
            if (IsLegacyCat(cat) && !_hasPro) ComposeLeft.Text = L("req_pro_needed_short", "Dodawanie gier i aplikacji jest w PRO.");
            else ComposeLeft.Text = _admin ? "" : Lf("req_left_today", "Dziś możesz dodać jeszcze: {0}", _left);
            RefreshCatalogMatches();
            UpdateBodyCount();
            // Stopping before starting restarts the timer, so its interval counts from this change
            // and not from an earlier one.
            _similarDebounce.Stop();
            _similarDebounce.Start();
        }

        private void ComposeTitle_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshCatalogMatches();
            _similarDebounce.Stop();
            _similarDebounce.Start();
        }

        private void ComposeBody_TextChanged(object sender, TextChangedEventArgs e) => UpdateBodyCount();
        /// <summary>
        /// Shows the current length against 4000, e.g. 120 characters gives "120 / 4000". This only
        /// displays the figure and does not cut the text.
        /// </summary>
        private void UpdateBodyCount() { ComposeBodyCount.Text = $"{(ComposeBody.Text ?? "").Length} / 4000"; }

        private void RefreshCatalogMatches()
        {
            _catalogMatches.Clear();
            var q = (ComposeTitle.Text ?? "").Trim();
            // Catalog lookup runs only for the game category and for a trimmed title of at least
            // two characters. Otherwise the match list stays empty and the panel is hidden.
            if (_composeCat != "game" || q.Length < 2) { CatalogPanel.Visibility = Visibility.Collapsed; return; }
            // A trailing ".exe" is dropped case-insensitively, so typing "Rivals.exe" also
            // compares "Rivals". The reverse check (qExe contains c.Exe) catches typed text that
            // is longer than the stored exe name.
            var qExe = q.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? q[..^4] : q;
            // Matches are ordered by name, ignoring case, and capped at eight.
            foreach (var g in _catalog.Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                  || c.Exe.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                  || c.Exe.Contains(qExe, StringComparison.OrdinalIgnoreCase)
                                                  || qExe.Contains(c.Exe, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Take(8))
                _catalogMatches.Add(g);
            // The panel is hidden whenever nothing matched.
            CatalogPanel.Visibility = _catalogMatches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CatalogList_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Picking a catalog game closes both overlays, switches the shell to the games view
            // and opens the game there with its catalog data. If there is no main window shell
            // nothing happens, and any failure is swallowed.
            if (e.ClickedItem is not CatalogGameEntry g || string.IsNullOrWhiteSpace(g.Name)) return;
            CloseOverlays();
            try
            {
                var shell = App.ResolveMainWindow()?.AppShell;
                if (shell == null) return;
                shell.NavigateToOptimizeGames();
                shell.TryGetOptimizeGamesView()?.OpenGameFromSuggestion(g.Id, g.Name, g.Exe, g.ImageUrl, g.Function, g.PathRequired, g.PathSteam, g.ConfigCounter);
            }
            catch { }
        }

        private void SimilarList_ItemClick(object sender, ItemClickEventArgs e)
        {
            // The returned task is discarded, so the detail loads without blocking the click.
            if (e.ClickedItem is RequestCard r) _ = OpenDetailAsync(r);
        }

        private void ComposeCancel_Click(object sender, RoutedEventArgs e) => CloseOverlays();

        private void CloseOverlays()
        {
            DetailOverlay.Visibility = Visibility.Collapsed;
            ComposeOverlay.Visibility = Visibility.Collapsed;
            // _detail is cleared together with the overlays so no request stays current after
            // closing. Stopping the timer keeps a pending tick from firing after the form is gone.
            _detail = null;
            _similarDebounce.Stop();
        }

        private void Overlay_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Only a tap whose original source is the backdrop itself closes the overlays. Taps
            // that bubble up from child elements are ignored.
            if (ReferenceEquals(e.OriginalSource, sender)) CloseOverlays();
        }

        /// <summary>
        /// Marking taps inside a card as handled keeps them from bubbling up to the overlay's tap
        /// handler.
        /// </summary>
        private void Card_Tapped(object sender, TappedRoutedEventArgs e) => e.Handled = true;

        private void RootBorder_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Escape)
            {
                // Escape is consumed only when an overlay is open; otherwise it is left for other
                // handlers.
                if (DetailOverlay.Visibility == Visibility.Visible || ComposeOverlay.Visibility == Visibility.Visible)
                {
                    CloseOverlays();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// "profanity" and "hate" share one message. Any other reason that contains "link", in any
        /// case, gets the link message, and null or unknown reasons fall to the generic text.
        /// </summary>
        private static string ModerationText(string reason) => reason switch
        {
            "profanity" or "hate" => L("req_mod_profanity", "Usuń wulgaryzmy lub obraźliwe słowa."),
            "scam" => L("req_mod_scam", "Treść wygląda na oszustwo lub reklamę (darmowe skiny, nitro, krypto, zaproszenia na Discord)."),
            "personal" => L("req_mod_personal", "Usuń dane osobowe: e-mail, telefon, numer karty, hasło albo klucz licencji. Zgłoszenia są publiczne."),
            "spam" => L("req_mod_spam", "Treść wygląda na spam. Napisz ją normalnie, bez powtórzeń."),
            "too_long" => L("req_mod_too_long", "Tekst jest za długi."),
            "empty" => L("req_err_bad_input", "Sprawdź wpisane dane."),
            _ when reason != null && reason.Contains("link", StringComparison.OrdinalIgnoreCase) => L("req_mod_link", "Linki są dozwolone tylko do app-portal.example. Usuń pozostałe adresy."),
            _ => L("req_mod_other", "Tej treści nie można opublikować. Popraw ją i spróbuj ponownie.")
        };

        /// <summary>
        /// Error codes map to fixed messages, and a null or unknown code is reported as the server
        /// being unavailable. "need_pro" reuses the same PRO notice shown in the compose form.
        /// </summary>
        private static string ErrorText(string code) => code switch
        {
            "limit" => L("req_err_limit", "Osiągnięto dzienny limit. Spróbuj jutro."),
            "rate" => L("req_err_rate", "Za dużo głosów w krótkim czasie. Odczekaj chwilę."),
            "banned" => L("req_err_banned", "Twoje konto nie może dodawać zgłoszeń ani głosować."),
            "not_found" => L("req_err_not_found", "To zgłoszenie nie jest już dostępne."),
            "auth" => L("req_err_auth", "Zaloguj się ponownie, aby kontynuować."),
            "forbidden" => L("req_err_forbidden", "Brak uprawnień."),
            "bad_input" => L("req_err_bad_input", "Sprawdź wpisane dane."),
            "need_pro" => L("req_pro_needed_short", "Dodawanie gier i aplikacji jest w PRO."),
            _ => L("req_err_unavailable", "Serwer zgłoszeń jest chwilowo niedostępny. Spróbuj za moment.")
        };
    }
}
