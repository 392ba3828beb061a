using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Services;

namespace lanneren.Views;

// The names the page's newer generation calls, onto the members that do the work, and the
// XAML handlers of the board actions (the older handlers are in RequestsView.Older.cs, out of the build).
public sealed partial class RequestsView : UserControl
{
    private Task ReloadDetailAsync(int id) => LoadDetailAsync(id);

    private Task RefreshProfileAsync() => RefreshMeAsync();

    /// <summary>A new filter starts the list from its first page.</summary>
    private void OffsetSync() => _offset = 0;

    /// <summary>The compose form follows the chosen category (hints, attachment, limit line).</summary>
    private void RefreshComposeGuard() => ApplyComposeCategory();

    private Task OpenByIdAsync(int id) => OpenRequestAsync(id);

    private void Follow_Click(object sender, RoutedEventArgs e) => ToggleFollow();

    private void CommentSend_Click(object sender, RoutedEventArgs e) => OnSendComment();

    private void ComposeSend_Click(object sender, RoutedEventArgs e) => OnSendCompose();

    private void AdminDelete_Click(object sender, RoutedEventArgs e) => DeleteOpenRequest();

    /// <summary>A team action on a comment ("comment_delete", "comment_hide", "comment_unhide"); the open request is read again after it.</summary>
    private async Task AdminCommentOpAsync(string op, int cid)
    {
        var r = await RequestsApi.AdminAsync(op, new Dictionary<string, string> { ["cid"] = cid.ToString(CultureInfo.InvariantCulture) });
        if (!r.Ok) { await ShowMessageAsync(ErrorText(r.Error)); return; }
        if (_detail != null) await ReloadDetailAsync(_detail.Id);
    }

    /// <summary>The context menus' team actions in the board's terms (AdminAsync ops and fields); delete and block ask first, as the page's own buttons do.</summary>
    private Task RequestsOpAsync(string op, int id, Dictionary<string, string>? extra)
    {
        string Get(string key) => extra != null && extra.TryGetValue(key, out var v) ? v : "";
        switch (op)
        {
            case "comment-hide": return AdminCommentOpAsync(Get("value") == "0" ? "comment_unhide" : "comment_hide", id);
            case "comment-delete": return DeleteCommentAsync(id);
            case "request-status": return AdminOpItem("status", id, new() { ["status"] = Get("status") });
            case "request-category": return AdminOpItem("category", id, new() { ["cat"] = Get("category") });
            case "request-pin": return AdminOpItem("pin", id, new());
            case "request-hide": return AdminOpItem(_items.FirstOrDefault(x => x.Id == id)?.Hidden == true ? "unhide" : "hide", id, new());
            case "request-unhide": return AdminOpItem("unhide", id, new());
            case "request-delete": return RemoveItemAsync(id);
            case "requests-block": return BanAuthor(Get("target") == "publisher" ? "request" : "comment", id);
            default: return AdminOpItem(op, id, extra ?? new());
        }
    }
    /// <summary>A titled question with a body; true only for the primary button (a second button
    /// text replaces "Cancel").</summary>
    private async Task<bool> YesNoAsync(string title, string body, string primary, string? secondary = null)
    {
        try
        {
            var dlg = new ContentDialog
            {
                Title = title,
                Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = primary,
                CloseButtonText = secondary ?? L("req_cancel", "Anuluj"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootBorder.XamlRoot
            };
            return await dlg.ShowAsync() == ContentDialogResult.Primary;
        }
        catch { return false; }
    }
}
