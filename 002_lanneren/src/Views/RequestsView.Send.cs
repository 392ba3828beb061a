/*
 * Handles the send side of the requests view: admins hiding or unhiding comments, posting
 * comments, creating new requests, and copying an attached log. Each network call goes through
 * RequestsApi and returns a FriendsResult, and error codes are turned into message dialogs through
 * ErrorText or ModerationText. Comment and compose sends share the _busy flag, which drops a
 * second send while one is running and disables the matching button in the meantime. After a
 * success the code either updates local state (_comments, _items, _detail) or reloads the list and
 * opens the new request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Engine.Windows;
using lanneren.Services;
using Windows.ApplicationModel.DataTransfer;

namespace lanneren.Views;

public sealed partial class RequestsView
{
    /// <summary>
    /// Returns true only when the primary button is chosen. Any exception while showing the dialog
    /// yields false, so callers treat it as a decline.
    /// </summary>
    private async Task<bool> ConfirmAsync(string message, string primary)
    {
        try
        {
            var dlg = new ContentDialog
            {
                Title = "LanneRen",
                Content = message,
                PrimaryButtonText = primary,
                CloseButtonText = L("req_cancel", "Anuluj"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootBorder.XamlRoot
            };
            return await dlg.ShowAsync() == ContentDialogResult.Primary;
        }
        catch { return false; }
    }

    /// <summary>
    /// The action flips the current state: a hidden comment is unhidden and a visible one is
    /// hidden. On success the whole detail reloads rather than patching the one comment.
    /// </summary>
    private async void OnAdminToggle(object sender, RoutedEventArgs e)
    {
        if (!_admin || _detail == null) return;
        if ((sender as FrameworkElement)?.Tag is not RequestComment cm) return;
        var r = await RequestsApi.AdminAsync(cm.Hidden ? "comment_unhide" : "comment_hide", new Dictionary<string, string> { ["cid"] = cm.Id.ToString(CultureInfo.InvariantCulture) });
        if (!r.Ok) { await ShowMessageAsync(ErrorText(r.Error)); return; }
        // _detail is checked again because it may have been cleared during the await.
        if (_detail != null) await ReloadDetailAsync(_detail.Id);
    }

    private async void OnSendComment()
    {
        if (_detail == null || _busy) return;
        var text = (CommentBox.Text ?? "").Trim();
        // Text shorter than two characters after trimming is dropped silently, with no message.
        if (text.Length < 2) return;
        if (string.IsNullOrEmpty(_user)) { await ShowMessageAsync(L("req_login_needed", "Zaloguj się, aby głosować, komentować i dodawać zgłoszenia.")); return; }
        _busy = true; CommentSendBtn.IsEnabled = false;
        FriendsResult r;
        // Any exception becomes "unavailable", so the flag and button reset below always run.
        try { r = await RequestsApi.CommentAsync(_detail.Id, text); }
        catch { r = FriendsResult.Fail("unavailable"); }
        _busy = false; CommentSendBtn.IsEnabled = true;
        if (!r.Ok) { await ShowMessageAsync(r.Error == "moderation" ? ModerationText(RequestsApi.Str(r.Root, "reason")) : ErrorText(r.Error)); return; }
        _following = true; RenderFollow(); // komentowanie trwale subskrybuje
        CommentBox.Text = "";
        // The new comment is built from the server response. If the response has no comment, the
        // list stays unchanged but the count is still recomputed.
        if (r.Root.TryGetProperty("comment", out var cm)) _comments.Add(RequestComment.From(cm, _admin, true));
        if (_detail == null) return;
        // Only visible comments count. For example, five loaded comments with one hidden give 4,
        // and that value is copied to every list card with the same id.
        _detail.Comments = _comments.Count(x => !x.Hidden);
        Mirror(_detail);
        foreach (var it in _items.Where(x => x.Id == _detail.Id)) it.Comments = _detail.Comments;
        CommentsHeader.Text = Lf("req_comments_n", "Komentarze ({0})", _detail.Comments);
        NoComments.Visibility = Visibility.Collapsed;
        // Scrolls 400 past the current bottom so the appended comment comes into view.
        DetailScroll.ChangeView(null, DetailScroll.ScrollableHeight + 400, null);
    }

    private async void OnSendCompose()
    {
        if (_busy) return;
        var cat = _composeCat; var title = ComposeTitle.Text?.Trim() ?? ""; var body = ComposeBody.Text?.Trim() ?? "";
        // Legacy categories need Pro. Without it the purchase flow opens: "app" maps to app_vote
        // and every other category to game_vote.
        if (IsLegacyCat(cat) && !_hasPro) { TrialUpsellService.OpenPurchase(cat == "app" ? "app_vote" : "game_vote", true); return; }
        // The minimum title length is 2 for legacy categories and 6 otherwise. The 10-character
        // body minimum applies only to non-legacy categories.
        if (title.Length < (IsLegacyCat(cat) ? 2 : 6)) { await ShowMessageAsync(L("req_err_title", "Tytuł jest za krótki.")); return; }
        if (!IsLegacyCat(cat) && body.Length < 10) { await ShowMessageAsync(L("req_err_body", "Dodaj krótki opis (min. 10 znaków).")); return; }
        string? appVer = null;
        string? diag = null;
        // Diagnostics are attached only for "bug" with the box checked. The log tail is read on
        // the thread pool with 65536 as its argument.
        if (cat == "bug" && AttachDiagChk.IsChecked.GetValueOrDefault()) { appVer = RequestsApi.AppVersion(); diag = await Task.Run(() => RequestsApi.ProbeLogTail(64 * 1024)); }
        _busy = true; ComposeSendBtn.IsEnabled = false;
        FriendsResult r;
        try { r = await RequestsApi.CreateAsync(cat, title, body, appVer, diag); } catch { r = FriendsResult.Fail("unavailable"); }
        _busy = false; ComposeSendBtn.IsEnabled = true;
        if (r.Ok)
        {
            // After reloading, the request opens from its list card if present, otherwise by id.
            // An id of 0 opens nothing.
            var newId = RequestsApi.Int(r.Root, "id");
            ComposeOverlay.Visibility = Visibility.Collapsed;
            await LoadAsync(false);
            var card = _items.FirstOrDefault(x => x.Id == newId);
            if (card != null) await OpenDetailAsync(card);
            else if (newId > 0) await OpenByIdAsync(newId);
            return;
        }
        if (r.Error == "duplicate")
        {
            // The server returns the existing request's id, and the user is offered to open it
            // instead.
            var did = RequestsApi.Int(r.Root, "id");
            if (did > 0 && await ConfirmAsync(L("req_err_duplicate", "Takie zgłoszenie już istnieje. Otworzyć je, żeby zagłosować?"), L("req_open", "Otwórz"))) await OpenByIdAsync(did);
        }
        else if (r.Error == "need_pro") TrialUpsellService.OpenPurchase(cat == "app" ? "app_vote" : "game_vote", true);
        else if (r.Error == "moderation")
        {
            // Any field value other than "title" is reported as the description.
            var where = RequestsApi.Str(r.Root, "field") == "title" ? L("req_mod_in_title", "W tytule: ") : L("req_mod_in_body", "W opisie: ");
            await ShowMessageAsync(where + ModerationText(RequestsApi.Str(r.Root, "reason")));
        }
        else if (r.Error == "bad_input") await ShowMessageAsync(RequestsApi.Str(r.Root, "field") == "body" ? L("req_err_body", "Dodaj krótki opis (min. 10 znaków).") : L("req_err_title", "Tytuł jest za krótki."));
        else await ShowMessageAsync(ErrorText(r.Error));
    }

    /// <summary>Kopiuje probe-log załącznika do schowka.</summary>
    private async Task CopyProbeLog(int id)
    {
        var r = await RequestsApi.GetAsync(id);
        // A failed fetch, a missing "attach" object, or an empty "probe" all lead to the no-log
        // message.
        var probe = r.Ok && r.Root.TryGetProperty("attach", out var a) ? RequestsApi.Str(a, "probe") : "";
        if (string.IsNullOrEmpty(probe))
        {
            await ShowMessageAsync(L("req_ctx_no_log", "To zgłoszenie nie ma dołączonego logu."));
            return;
        }
        CopyText(probe);
    }
}
