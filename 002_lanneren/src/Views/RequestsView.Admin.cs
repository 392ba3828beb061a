/*
 * Admin and profile actions for the requests view. Each handler sends one named operation to
 * `RequestsApi.AdminAsync` (or `ProfileAsync`) with string parameters, numbers formatted in
 * invariant culture. On failure it shows `ErrorText` of the error and stops; on success it
 * refreshes the list and/or the open detail. The handlers share `_admin`, `_detail` and
 * `_detailHidden` with the rest of the view, and most return at once unless an admin has a detail
 * open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class RequestsView : UserControl {
    /// <summary>
    /// Toggles visibility of the open request, sending "unhide" when `_detailHidden` is set and
    /// "hide" otherwise; the detail reload is awaited while the list reload runs without being
    /// awaited.
    /// </summary>
    private async void AdminOp_Click(object sender, RoutedEventArgs e) {
        if (!_admin || _detail == null) return;
        // Copying the id before any await keeps every call in this handler aimed at the same
        // request.
        int id = _detail.Id;
        var r = await RequestsApi.AdminAsync(_detailHidden ? "unhide" : "hide",
            new Dictionary<string, string> { ["id"] = id.ToString(CultureInfo.InvariantCulture) });
        if (!r.Ok) {
            await ShowMessageAsync(ErrorText(r.Error));
            return;
        }

        await ReloadDetailAsync(id);
        _ = LoadAsync(false);
    }

    /// <summary>
    /// Adds "id" to the caller's dictionary, overwriting any existing key, so the passed dictionary
    /// is changed. After success the list is reloaded, and the detail only when that same request
    /// is shown in a visible overlay.
    /// </summary>
    private async Task AdminOpItem(string op, int id, Dictionary<string, string> extra) {
        extra["id"] = id.ToString(CultureInfo.InvariantCulture);
        var r = await RequestsApi.AdminAsync(op, extra);
        if (!r.Ok) {
            await ShowMessageAsync(ErrorText(r.Error));
            return;
        }

        await LoadAsync(false);
        if (_detail != null && _detail.Id == id && DetailOverlay.Visibility == Visibility.Visible) {
            await ReloadDetailAsync(id);
        }
    }

    private async void AdminSave_Click(object sender, RoutedEventArgs e) {
        if (!_admin || _detail == null) return;
        int id = _detail.Id;
        // Uses the `Tag` of the checked radio button, falling back to the current value when none
        // is checked or the tag is not a string; category is chosen the same way.
        string? st = AdminStatusTabs.Children.OfType<RadioButton>().FirstOrDefault(x => x.IsChecked == true)?.Tag as string ?? _detail.Status;
        string? cat = AdminCatTabs.Children.OfType<RadioButton>().FirstOrDefault(x => x.IsChecked == true)?.Tag as string ?? _detail.Cat;
        // Category is sent only when it changed; if that call fails the handler returns, so the
        // status call is skipped.
        if (cat != _detail.Cat) {
            var catR = await RequestsApi.AdminAsync("category",
                new Dictionary<string, string> { ["id"] = _detail.Id.ToString(CultureInfo.InvariantCulture), ["cat"] = cat });
            if (!catR.Ok) {
                await ShowMessageAsync(ErrorText(catR.Error));
                return;
            }
        }

        // Status is sent on every save, even when unchanged, with the note trimmed and null text
        // sent as empty.
        var r = await RequestsApi.AdminAsync("status", new Dictionary<string, string> {
            ["id"] = id.ToString(CultureInfo.InvariantCulture),
            ["status"] = st,
            ["note"] = (AdminNote.Text ?? "").Trim()
        });
        if (!r.Ok) {
            await ShowMessageAsync(ErrorText(r.Error));
            return;
        }

        await ReloadDetailAsync(id);
    }

    private async Task BanAuthor(string type, int id) {
        // Cancelling the confirmation sends nothing; otherwise one message reports either success
        // or the error.
        if (!await ConfirmAsync(L("req_ctx_ban_confirm", "Zablokować autora? Nie będzie mógł dodawać zgłoszeń, komentować ani głosować."),
                L("req_ctx_ban_short", "Zablokuj"))) return;
        var r = await RequestsApi.AdminAsync("ban", new Dictionary<string, string> { ["type"] = type, ["id"] = id.ToString(CultureInfo.InvariantCulture) });
        await ShowMessageAsync(r.Ok ? L("req_ctx_banned", "Autor zablokowany.") : ErrorText(r.Error));
    }

    private async void AnonChk_Click(object sender, RoutedEventArgs e) {
        bool anon = AnonChk.IsChecked == true;
        // The checkbox stays disabled while the request is pending; any exception is turned into a
        // failed result with "unavailable".
        AnonChk.IsEnabled = false;
        FriendsResult r;
        try {
            r = await RequestsApi.ProfileAsync(anon);
        } catch {
            r = FriendsResult.Fail("unavailable");
        }
        if (r.Ok) {
            ApplyMe(r.Root);
            _ = LoadAsync(false);
        } else {
            UpdateIdentity();
            await ShowMessageAsync(ErrorText(r.Error));
        }
    }

    private async void DeleteCommentItem_Click(object sender, RoutedEventArgs e) {
        if (!_admin || _detail == null) return;
        // The comment is taken from the sender's `Tag`; senders without one are ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not RequestComment c) return;
        if (!await ConfirmAsync(L("req_admin_delete_comment_confirm", "Usunąć ten komentarz?"),
                L("req_admin_delete_comment", "Usuń"))) return;
        var r = await RequestsApi.AdminAsync("comment_delete", new Dictionary<string, string> { ["cid"] = c.Id.ToString(CultureInfo.InvariantCulture) });
        if (!r.Ok) {
            await ShowMessageAsync(ErrorText(r.Error));
            return;
        }

        // `_detail` is checked again because it is read after several awaits.
        if (_detail != null) await ReloadDetailAsync(_detail.Id);
    }
}
