/*
 * Lets a signed-in user report a request or a comment to the team, and refreshes the request
 * detail overlay from the server. ReportAsync collects a reason and an optional note in a dialog.
 * It then keeps resending through RequestsApi.ReportAsync, asking CaptchaPrompt for an answer
 * whenever the server replies captcha_required or captcha_invalid. The two click handlers supply
 * either the comment behind the clicked element or the open _detail. LoadDetailAsync fetches one
 * request and ignores the reply if the overlay has since closed or moved to another id; otherwise
 * it copies the fresh state into _detail, matching list tiles, _comments and the admin-only
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Engine.Windows;
using lanneren.Services;
using Windows.UI;

namespace lanneren.Views
{
    public sealed partial class RequestsView : UserControl
    {
        /// <summary>
        /// Zgłoszenie nadużycia (wpis albo komentarz), captcha w razie potrzeby.
        /// </summary>
        private async Task ReportAsync(string type, int id)
        {
            // Anonymous users only get a message; nothing is sent to the server.
            if (string.IsNullOrEmpty(_user))
            {
                await ShowMessageAsync(L("req_login_needed", "Zaloguj się, aby głosować, komentować i dodawać zgłoszenia."));
                return;
            }
            // Code is what the server receives and Name is what the user sees; array order is the
            // order of the radio buttons.
            var reasons = new (string Code, string Name)[]
            {
                ("spam", L("req_report_spam", "Spam")),
                ("scam", L("req_report_scam", "Oszustwo / scam")),
                ("offensive", L("req_report_offensive", "Obraźliwe treści")),
                ("personal", L("req_report_personal", "Dane osobowe")),
                ("other", L("req_report_other", "Inne")),
            };
            var box = new StackPanel { Spacing = 6, MinWidth = 340 };
            box.Children.Add(new TextBlock
            {
                Text = L("req_report_intro", "Co jest nie tak? Zespół LanneRen sprawdzi wpis. Po kilku zgłoszeniach wpis jest ukrywany do decyzji zespołu."),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
            var radios = new List<RadioButton>();
            foreach (var (code, name) in reasons)
            {
                // The shared GroupName makes the five buttons mutually exclusive, so at most one
                // reason can be checked.
                var r = new RadioButton { Content = name, Tag = code, GroupName = "ReqReportReason" };
                radios.Add(r);
                box.Children.Add(r);
            }
            var note = new TextBox
            {
                PlaceholderText = L("req_report_note_ph", "Dodatkowe informacje (opcjonalnie, widzi tylko zespół)"),
                MaxLength = 300,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 60,
                Margin = new Thickness(0, 6, 0, 0)
            };
            box.Children.Add(note);
            var dialog = new ContentDialog
            {
                Title = type == "comment" ? L("req_report_comment_title", "Zgłoś komentarz") : L("req_report_title", "Zgłoś nadużycie"),
                Content = box,
                PrimaryButtonText = L("req_report_send", "Zgłoś"),
                CloseButtonText = L("req_cancel", "Anuluj"),
                DefaultButton = ContentDialogButton.Primary,
                IsPrimaryButtonEnabled = false,
                XamlRoot = RootBorder.XamlRoot
            };
            // The send button starts disabled and is enabled by the first Checked event, so the
            // dialog cannot be confirmed without a reason.
            foreach (var r in radios) r.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = true;
            Microsoft.UI.Xaml.Controls.ContentDialogResult res;
            // An exception from ShowAsync ends the report silently, with nothing sent.
            try { res = await dialog.ShowAsync(); } catch { return; }
            if (res != ContentDialogResult.Primary) return;
            // The "other" fallback only applies if no radio is checked, which the disabled send
            // button normally prevents.
            var reason = radios.FirstOrDefault(x => x.IsChecked == true)?.Tag as string ?? "other";
            var noteText = (note.Text ?? "").Trim();

            // Both values are null on the first attempt and carry the latest captcha answer on
            // every retry.
            string probe = null, token = null;
            bool captchaSent = false;
            while (true)
            {
                var reply = await RequestsApi.ReportAsync(type, id, reason, noteText, probe, token);
                var cerr = reply.Error;
                if (!reply.Ok && (cerr == "captcha_required" || cerr == "captcha_invalid"))
                {
                    // The second argument becomes true once an answer has been sent or the server
                    // calls it invalid. A null answer ends the report without any message.
                    var ans = await CaptchaPrompt.AskAsync(reply.Root, captchaSent || cerr == "captcha_invalid");
                    if (ans == null) return;
                    probe = ans.Value.code; token = ans.Value.token;
                    captchaSent = true;
                    continue;
                }
                if (!reply.Ok)
                {
                    // bad_input is shown as the own-entry message and limit as the rate message;
                    // any other code goes through ErrorText.
                    string msg = cerr == "bad_input" ? L("req_report_own", "Nie możesz zgłosić własnego wpisu.") :
                        (cerr == "limit" ? L("req_report_limit", "Za dużo zgłoszeń w krótkim czasie. Spróbuj później.") : ErrorText(cerr));
                    await ShowMessageAsync(msg);
                    return;
                }
                // already == 1 means the server already held a report from this user, which still
                // counts as success.
                await ShowMessageAsync(RequestsApi.Int(reply.Root, "already") == 1
                    ? L("req_report_already", "Ten wpis już zgłosiłeś. Dziękujemy, zespół go sprawdzi.")
                    : L("req_report_thanks", "Dziękujemy. Zespół sprawdzi ten wpis."));
                // wpis ukryty przez autoukrycie - zniknął z listy / zostaje ukryty do decyzji zespołu
                if (RequestsApi.Int(reply.Root, "hidden") == 1 && _detail != null)
                {
                    // A hidden request closes the overlays and reloads the list without awaiting
                    // it; a hidden comment reloads only the open detail.
                    if (type == "request") { CloseOverlays(); LoadAsync(false); }
                    else await ReloadDetailAsync(_detail.Id);
                }
                return;
            }
        }

        private async void ReportComment_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag must hold the RequestComment; anything else is ignored.
            var c = (sender as FrameworkElement)?.Tag as RequestComment;
            if (c == null) return;
            await ReportAsync("comment", c.Id);
        }

        private async void ReportBtn_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no request detail is open.
            if (_detail != null) await ReportAsync("request", _detail.Id);
        }

        private async Task LoadDetailAsync(int id)
        {
            DetailLoading.IsActive = true;
            FriendsResult res;
            // Any exception is turned into an "unavailable" failure, so the spinner is still
            // cleared and an error can be shown.
            try { res = await RequestsApi.GetAsync(id); } catch { res = FriendsResult.Fail("unavailable"); }
            DetailLoading.IsActive = false;
            // Stale-reply guard: if the user closed the overlay or opened another request during
            // the await, even an error is dropped.
            if (_detail == null || _detail.Id != id || DetailOverlay.Visibility != Visibility.Visible) return;
            if (!res.Ok) { await ShowMessageAsync(ErrorText(res.Error)); return; }
            if (res.Root.TryGetProperty("item", out var it))
            {
                var fresh = RequestCard.From(it, InCatalog);
                // aktualny stan z serwera (inne osoby mogły głosować/komentować w międzyczasie),
                // i to samo do kafelka na liście
                _detail.UpdateFrom(fresh);
                Mirror(_detail);
                // Every list tile with the same id gets the same server state, keeping the list
                // consistent with the open detail.
                foreach (var x in _items.Where(x => x.Id == _detail.Id)) x.UpdateFrom(fresh);
                _detailHidden = RequestsApi.Int(it, "hidden") == 1;
                RenderDetailHeader(_detail);
                DetailBody.Text = string.IsNullOrWhiteSpace(_detail.Body) ? L("req_no_body", "Brak opisu.") : _detail.Body;
                DetailBody.Opacity = string.IsNullOrWhiteSpace(_detail.Body) ? 0.6 : 1;
            }

            _admin = RequestsApi.Int(res.Root, "admin") == 1;
            // Only fills an empty _user from the reply and never clears an existing one.
            if (string.IsNullOrEmpty(_user)) _user = RequestsApi.Str(res.Root, "user");
            ApplyMe(res.Root);
            _following = RequestsApi.Int(res.Root, "following") == 1;
            RenderFollow();
            // Users cannot report their own entries, and anonymous users and the team (who see the
            // reports) get no button at all, as in the card's menu.
            ReportBtn.Visibility = (!string.IsNullOrEmpty(_user) && !_detail.IsMine && !_admin) ? Visibility.Visible : Visibility.Collapsed;
            // With no item in the reply, the count is 0.
            int reports = res.Root.TryGetProperty("item", out var rit) ? RequestsApi.Int(rit, "reports") : 0;
            DetailReportsText.Text = Lf("req_reports_n", "Zgłoszenia nadużyć: {0}", reports);
            // The count chip is admin-only and also stays hidden at zero reports.
            DetailReportsChip.Visibility = (_admin && reports > 0) ? Visibility.Visible : Visibility.Collapsed;

            _comments.Clear();
            if (res.Root.TryGetProperty("comments", out var cm) && cm.ValueKind == JsonValueKind.Array)
                foreach (var c in cm.EnumerateArray()) _comments.Add(RequestComment.From(c, _admin, !string.IsNullOrEmpty(_user)));
            // The header counts only visible comments, while NoComments checks the full list. So
            // two hidden comments give "(0)" without the empty notice.
            CommentsHeader.Text = Lf("req_comments_n", "Komentarze ({0})", _comments.Count(c => !c.Hidden));
            NoComments.Visibility = _comments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Diagnostyka zgłoszenia
            _detailProbe = "";
            // _detailProbe is reset first, so a log from a previously opened request is never
            // carried over.
            if (res.Root.TryGetProperty("attach", out var at) && at.ValueKind == JsonValueKind.Object)
            {
                string av = RequestsApi.Str(at, "version");
                int plen = RequestsApi.Int(at, "probe_len");
                _detailProbe = RequestsApi.Str(at, "probe");
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(av)) parts.Add(Lf("req_attach_version", "Wersja aplikacji: {0}", av));
                // Whole kilobytes, never below 1: probe_len 500 gives 500/1024 = 0, raised to 1
                // KB; 3000 gives 2 KB.
                if (plen > 0) parts.Add(Lf("req_attach_log", "log diagnostyczny: {0} KB", Math.Max(1, plen / 1024)));
                DetailAttachText.Text = string.Join(" · ", parts);
                DetailAttachBox.Visibility = parts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                // The copy button needs both admin rights and a non-empty log.
                DetailCopyLogBtn.Visibility = (_admin && _detailProbe.Length > 0) ? Visibility.Visible : Visibility.Collapsed;
            }

            AdminBox.Visibility = _admin ? Visibility.Visible : Visibility.Collapsed;
            if (_admin)
            {
                // Checks the tab whose Tag equals the current status and unchecks the rest; the
                // category tabs below follow the same rule.
                foreach (var tab in AdminStatusTabs.Children.OfType<RadioButton>())
                    tab.IsChecked = (tab.Tag as string) == _detail.Status;
                foreach (var tab in AdminCatTabs.Children.OfType<RadioButton>())
                    tab.IsChecked = (tab.Tag as string) == _detail.Cat;
                AdminNote.Text = _detail.Note;
                // The button label shows the action that will happen next, based on the hidden
                // flag read above.
                AdminHideBtn.Content = _detailHidden
                    ? L("req_admin_unhide", "Przywróć")
                    : L("req_admin_hide", "Ukryj zgłoszenie");
            }
            DetailHiddenChip.Visibility = _detailHidden ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
