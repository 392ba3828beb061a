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
    // The older generation of the requests page's members (RequestCard as a record with UserComments,
    // RequestsApi.GetRequestAsync/SendCommentAsync/FixedBalloon/AdminCommentOpAsync/DeleteRequestAsync/BanAsync/
    // ProbeLogAsync, ListAsync(...).Items, 4-argument CreateAsync, ProbeLog), moved out of RequestsView.ListHandlers.cs
    // and RequestsView.Compose.cs; the page builds the newer generation (RequestsView.Social.cs wires its handlers).
    public sealed partial class RequestsView : UserControl
    {
    private async void Follow_Click(object sender, RoutedEventArgs e)
    {
        // This button only follows; it does nothing while a follow is in flight or is already
        // active.
        if (_following || _followBusy || string.IsNullOrEmpty(_user) || _detail is null) return;
        _followBusy = true;
        try
        {
            await RequestsApi.FollowAsync(_detail.Id);
            // The follow state is read back from the server rather than set locally.
            var r = await RequestsApi.GetRequestAsync(_detail.Id);
            ApplyFollow(r);
            if (!string.IsNullOrEmpty(_followBanner)) await ShowMessageAsync(_followBanner);
        }
        catch { }
        finally { _followBusy = false; }
    }

    private async void CommentSend_Click(object sender, RoutedEventArgs e)
    {
        if (!CanWrite(_cat) || _detail == null || _busy) return;
        // The trimmed text is what is checked and sent; the raw text is kept so it can be restored
        // in the box if sending fails.
        string txt = CommentBox.Text.Trim(); var shown = CommentBox.Text;
        if (txt.Length == 0)
        {
            await ShowMessageAsync(L("req_comment_empty", "Wpisz treść komentarza."));
            return;
        }
        // Admins get a 5000-character limit, everyone else 2000, counted after trimming.
        int limit = _admin ? 5000 : 2000;
        if (txt.Length > limit)
        {
            await ShowMessageAsync(Lf("req_comment_long", "Komentarz jest za długi ({0} / {1} znaków).", txt.Length, limit));
            return;
        }
        // Only an explicit false answer ("fix characters") rewrites the box and stops without
        // sending; any other answer goes on to send.
        if (txt.IndexOfAny(new[] { '<', '>', '&' }) >= 0 &&
            await YesNoAsync(L("req_comment_tag_title", "Treść zawiera „<”. Zmieniamy je na inne symbole?"),
                L("req_comment_tag_body", "Kod strony stroi te znaki w olbrzymie pod swojego umysłu. „Napraw znaki” zmienia je jedynie w komentarzu (sprawozdanie wysyłane normalnie). Po naprawie nie wklejaj więcej w jednym cięciu, bo znaki wklejone uderzają powrotem i komentarz zostaje nienaprawiony!"),
                L("req_comment_tag_send", "Wyślij mimo to"), L("req_comment_tag_fix", "Napraw znaki")) == false)
        { CommentBox.Text = RequestsApi.FixedBalloon(CommentBox.Text); return; }

        string text = txt;
        // _busy is shared with admin operations, so a comment cannot be sent while one of them
        // runs.
        _busy = true;
        try
        {
            BusyRing.IsActive = true;
            var r = await RequestsApi.SendCommentAsync(_detail.Id, text);
            ApplyCommentResult(r);
        }
        catch { CommentBox.Text = shown; }
        finally { BusyRing.IsActive = false; _busy = false; }
    }

        private async Task AdminCommentOpAsync(string op, int cid)
        {
            try
            {
                bool ok = await RequestsApi.AdminCommentOpAsync(op, cid);
                if (ok)
                {
                    if (op == "delete") ShowMessageAsync(L("req_admin_comment_deleted", "Komentarz został usunięty."));
                    else if (op == "hidden") ShowMessageAsync(L("req_admin_comment_hidden", "Komentarz został ukryty."));
                    else if (op == "restored") ShowMessageAsync(L("req_admin_comment_restored", "Komentarz został przywrócony."));

                    if (op != "delete")
                        await OpenByIdAsync(_detail!.Id);
                    else
                        await OpenByIdAsync(_detail!.Id);
                }
            }
            catch { }
        }

        private async Task DeleteRequestAsync(int id)
        {
            var r = await RequestsApi.DeleteRequestAsync(id);
            if (r.Ok)
            {
                CloseOverlays();
                ShowMessageAsync(L("req_admin_deleted", "Zgłoszenie zostało usunięte."));
            }
        }

        private async void AdminDelete_Click(object sender, RoutedEventArgs e)
        {
            if (await ConfirmAsync(L("req_admin_delete", "Usunąć to zgłoszenie?"), L("btn_delete", "Usuń")))
                await DeleteRequestAsync(_detail!.Id);
        }

        private async Task BanAuthorAsync(string type, int id)
        {
            try
            {
                bool ok = await RequestsApi.BanAsync(type, id);
                if (!ok) return;
                if (type == "comment")
                {
                    var cid = id;
                    // The detail may already be closed while the ban call was pending, so the
                    // local update is skipped then, but the confirmation is still shown.
                    if (_detail != null)
                    {
                        var d = _detail;
                        d.UserComments.RemoveAll(c => c.Id == cid);
                        // This mirrors the comment-delete path; for a comment ban the id passed in
                        // is the comment id, so it is removed locally without reloading the
                        // request.
                        _detail = d with { UserComments = new List<RequestComment>(d.UserComments) };
                        FillDetail(_detail);
                    }
                    ShowMessageAsync(L("req_admin_ban_comment_done", "Komentarz usunięty, konto zbanowane."));
                }
                else
                {
                    // Banning from a request removes the request itself, so the overlays are
                    // closed instead of refreshing a detail that is gone.
                    CloseOverlays();
                    ShowMessageAsync(L("req_admin_ban_done", $"Konto zbanowane, zgłoszenie #{id} usunięte."));
                }
            }
            catch { }
        }

        private async Task CopyLogOfAsync(int id)
        {
            try
            {
                var probe = await RequestsApi.ProbeLogAsync(id);
                if (probe.HasPayload)
                {
                    var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
                    dp.SetText(probe.Text);
                    Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
                    ShowMessageAsync(L("req_copied", "Skopiowano") + $" (#{id})");
                }
                else
                {
                    ShowMessageAsync(L("req_log_missing", "Brak zapisanego logu dla tego zgłoszenia."));
                }
            }
            catch
            {
                // Any failure while fetching the log is reported the same way as a request without
                // a log.
                ShowMessageAsync(L("req_log_missing", "Brak zapisanego logu dla tego zgłoszenia."));
            }
        }

        private async void ComposeSend_Click(object sender, RoutedEventArgs e)
        {
            var cat = _composeCat;
            // Game and app requests need PRO; this is checked before any other validation.
            if (IsLegacyCat(cat) && !_hasPro) { ShowMessageAsync(L("req_pro_needed_short", "Dodawanie gier i aplikacji jest w PRO.")); return; }
            var title = (ComposeTitle.Text ?? "").Trim();
            var body = (ComposeBody.Text ?? "").Trim();
            if (title.Length < 3) { ShowMessageAsync(L("req_err_short_title", "Tytuł jest za krótki (min. 3 znaki).")); ComposeTitle.Focus(FocusState.Programmatic); return; }
            // Game and app requests may have an empty body; other categories need at least 10
            // characters after trimming.
            if (!IsLegacyCat(cat) && body.Length < 10)
            {
                ShowMessageAsync(L("req_err_short_desc", "Opis jest za krótki (min. 10 znaków)."));
                ComposeBody.Focus(FocusState.Programmatic);
                return;
            }
            // The counter is reset to the trimmed length, which can be shorter than what the
            // text-changed handler showed.
            ComposeBodyCount.Text = $"{body.Length} / 4000";
            string attach = "";
            // The diagnostic attachment is sent only when the checkbox is both visible, which
            // means the bug category, and checked. It always holds the app version, and the log is
            // appended only if the cleaned-up text is non-empty.
            if (AttachDiagChk.Visibility == Visibility.Visible && AttachDiagChk.IsChecked == true)
                attach = "v" + RequestsApi.AppVersion() + (ProbeLog.SanitizeForCopy(ProbeLog.Read()) is var p && !string.IsNullOrEmpty(p) ? "\n\n----- LOG -----\n" + p : "");
            // The button stays disabled during the call to prevent double submission, and every
            // failure path turns it back on.
            ComposeSendBtn.IsEnabled = false;
            try
            {
                var r = await RequestsApi.CreateAsync(cat, title, body, attach);
                if (r.Ok)
                {
                    CloseOverlays();
                    if (r.Id > 0) OpenByIdAsync(r.Id); // pokaż od razu swoje zgłoszenie
                }
                else if (r.Reason != "")
                {
                    ShowMessageAsync(ModerationText(r.Reason));
                    ComposeSendBtn.IsEnabled = true;
                }
                else
                {
                    ShowMessageAsync(ErrorText(r.Error));
                    ComposeSendBtn.IsEnabled = true;
                }
            }
            catch { ComposeSendBtn.IsEnabled = true; }
        }

        private async Task OpenByIdAsync(int id)
        {
            // The page already on screen is searched first to avoid a network round trip after
            // creating or moderating a request.
            List<RequestCard> pool = _lastPage?.Items ?? new List<RequestCard>();
            var found = pool.FirstOrDefault(x => x.Id == id);
            if (found == null)
            {
                // A failed lookup is swallowed on purpose, so the fallback card below is used
                // instead of leaving the user with nothing.
                try { var p = await RequestsApi.ListAsync("all", "new", "", 0, 60); pool = p.Items; found = pool.FirstOrDefault(x => x.Id == id); } catch { }
            }
            // When the id is in neither the current page nor the 60 newest requests, a placeholder
            // card is built from the compose form so the detail view still opens; it relies on the
            // compose fields not yet being cleared.
            OpenDetailAsync(found ?? new RequestCard(id, _composeCat, (ComposeTitle.Text ?? "").Trim(), "", "guest", "", null, null, null, 0, false, false, "visible", null, null, null, null, null));
        }

    }
}
