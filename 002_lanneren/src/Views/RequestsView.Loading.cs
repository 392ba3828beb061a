/*
 * Loads and pages the request list from RequestsApi, opens a request in the detail overlay, and
 * handles admin deletes, follow toggling and similar-title suggestions. LoadAsync and
 * RefreshSimilarAsync each raise a sequence counter before awaiting and drop the response if a
 * newer call has started since, so only the latest result reaches the UI. Paging state in _offset,
 * _more and _loading is shared between calls: a full reload resets it, and an append continues
 * from the number of items already held. RefreshMeAsync starts a full reload when ApplyMe changes
 * _meDisplay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class RequestsView : UserControl
{

    private async Task DeleteCommentAsync(int cid)
    {
        // The admin comment operation runs only after the user confirms; a declined dialog leaves
        // everything unchanged.
        if (await ConfirmAsync(L("req_admin_delete_comment_confirm", "Usunąć ten komentarz?"), L("req_admin_delete_comment", "Usuń")))
        {
            await AdminCommentOpAsync("comment_delete", cid);
        }
    }

    private async Task RemoveItemAsync(int id)
    {
        if (!await ConfirmAsync(L("req_admin_delete_confirm", "Usunąć to zgłoszenie? Zniknie dla wszystkich. Przywrócić je można w SOOAD."), L("req_admin_delete", "Usuń zgłoszenie")))
        {
            return;
        }
        FriendsResult result = await RequestsApi.AdminAsync("delete", new Dictionary<string, string>
        {
            ["id"] = id.ToString(CultureInfo.InvariantCulture)
        });
        if (!result.Ok)
        {
            await ShowMessageAsync(ErrorText(result.Error));
            return;
        }
        // If the deleted request is the one open in detail, the overlays are closed so it does not
        // stay visible; the list is then reloaded from offset zero.
        if (_detail != null && _detail.Id == id)
        {
            CloseOverlays();
        }
        await LoadAsync();
    }

    private async void ToggleFollow()
    {
        if (_detail == null)
        {
            return;
        }
        // The opposite of the current state is sent, and _following is only flipped and
        // re-rendered after the server reports success, so a failed call leaves the button as it
        // was.
        bool follow = !_following;
        FriendsResult result = await RequestsApi.FollowAsync(_detail.Id, follow);
        if (!result.Ok)
        {
            await ShowMessageAsync(ErrorText(result.Error));
            return;
        }
        _following = follow;
        RenderFollow();
    }

    /// <summary>
    /// With append true, the next page of 30 is fetched from _offset; such a call is ignored while
    /// a load is running or after the server reported no more items.
    /// </summary>
    private async Task LoadAsync(bool append = false)
    {
        if (append && (_loading || !_more))
        {
            return;
        }
        // The newest call owns the UI: if a reload starts while an older call is awaiting, the
        // older call returns at the sequence check without touching any state, including _loading.
        int seq = ++_loadSeq;
        _loading = true;
        if (!append)
        {
            _offset = 0;
            _more = false;
            LoadingOverlay.Visibility = Visibility.Visible;
            EmptyState.Visibility = Visibility.Collapsed;
            ListEndText.Visibility = Visibility.Collapsed;
        }
        MoreLoading.Visibility = (append ? Visibility.Visible : Visibility.Collapsed);
        FriendsResult friendsResult;
        try
        {
            friendsResult = await RequestsApi.ListAsync(_cat, _sort, _status, _q, append ? _offset : 0, 30);
        }
        catch
        {
            // Any exception becomes a failed result, so it takes the same error path as a
            // server-side failure.
            friendsResult = FriendsResult.Fail("unavailable");
        }
        if (seq != _loadSeq)
        {
            return;
        }
        _loading = false;
        LoadingOverlay.Visibility = Visibility.Collapsed;
        MoreLoading.Visibility = Visibility.Collapsed;
        if (!friendsResult.Ok)
        {
            // A failed full reload empties the list, while a failed append keeps the items already
            // shown but stops further paging.
            if (!append)
            {
                _items.Clear();
            }
            _more = false;
            EmptyState.Visibility = ((_items.Count == 0) ? Visibility.Visible : Visibility.Collapsed);
            ShowBanner(ErrorText(friendsResult.Error), null);
            return;
        }
        _user = RequestsApi.Str(friendsResult.Root, "user");
        _admin = RequestsApi.Int(friendsResult.Root, "admin") == 1;
        ApplyMe(friendsResult.Root);
        _left = RequestsApi.Int(friendsResult.Root, "left");
        if (friendsResult.Root.TryGetProperty("counts", out JsonElement counts))
        {
            UpdateTabLabels(counts);
        }
        if (!append)
        {
            _items.Clear();
        }
        if (friendsResult.Root.TryGetProperty("items", out JsonElement items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in items.EnumerateArray())
            {
                RequestCard requestCard = RequestCard.From(item, InCatalog);
                // An id already in the list is skipped, which guards against the same request
                // showing up on two pages when the ordering shifts between requests.
                if (_items.All((RequestCard c) => c.Id != requestCard.Id))
                {
                    _items.Add(requestCard);
                }
            }
        }
        // The next offset is the count of items held, not the old offset plus 30. For example, 30
        // items followed by a page with one duplicate gives 59.
        _offset = _items.Count;
        _more = RequestsApi.Int(friendsResult.Root, "more") == 1;
        ListEndText.Visibility = ((!_more && _items.Count > 0) ? Visibility.Visible : Visibility.Collapsed);
        EmptyState.Visibility = (_items.Count == 0 ? Visibility.Visible : Visibility.Collapsed);
        if (!append)
        {
            // Only a full reload scrolls back to the top; appends keep the current scroll
            // position.
            _listScroll?.ChangeView(null, 0.0, null, disableAnimation: true);
        }
        UpdateBanner();
        // CheckNearEnd is queued at low priority, so it runs after the list and visibility updates
        // above have been processed.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, CheckNearEnd);
    }

    private async Task OpenRequestAsync(int id)
    {
        FriendsResult result = await RequestsApi.GetAsync(id);
        if (result.Ok && result.Root.TryGetProperty("item", out JsonElement item))
        {
            await OpenDetailAsync(RequestCard.From(item, InCatalog));
            return;
        }
        // This message is also shown when the call succeeds but has no "item" property.
        await ShowMessageAsync(ErrorText(result.Error));
    }

    private async Task OpenDetailAsync(RequestCard card)
    {
        // Every detail control is reset or hidden first, so nothing from the previously opened
        // request carries over while ReloadDetailAsync loads the new one.
        _detail = card;
        _detailProbe = "";
        _detailHidden = false;
        ComposeOverlay.Visibility = Visibility.Collapsed;
        DetailOverlay.Visibility = Visibility.Visible;
        DetailScroll.ChangeView(null, 0.0, null, disableAnimation: true);
        RenderDetailHeader(card);
        DetailBody.Text = card.Body;
        _comments.Clear();
        CommentsHeader.Text = L("req_comments", "Komentarze");
        NoComments.Visibility = Visibility.Collapsed;
        DetailAttachBox.Visibility = Visibility.Collapsed;
        DetailCopyLogBtn.Visibility = Visibility.Collapsed;
        DetailCopyLogBtn.Content = L("req_copy_log", "Kopiuj log");
        AdminBox.Visibility = Visibility.Collapsed;
        DetailHiddenChip.Visibility = Visibility.Collapsed;
        CommentBox.Text = "";
        _following = false;
        FollowBtn.Visibility = Visibility.Collapsed;
        ReportBtn.Visibility = Visibility.Collapsed;
        DetailReportsChip.Visibility = Visibility.Collapsed;
        // Commenting is enabled only when a user name was returned by the last list load.
        CommentBox.IsEnabled = !string.IsNullOrEmpty(_user);
        CommentSendBtn.IsEnabled = !string.IsNullOrEmpty(_user);
        CommentBox.PlaceholderText = (string.IsNullOrEmpty(_user) ? L("req_login_needed", "Zaloguj się, aby głosować, komentować i dodawać zgłoszenia.") : L("req_comment_ph", "Dodaj komentarz…"));
        await ReloadDetailAsync(card.Id);
    }

    private async Task RefreshMeAsync()
    {
        if (string.IsNullOrEmpty(_user))
        {
            return;
        }
        // The old display value is kept so that a full list reload runs only when the profile
        // actually changed it.
        string previousDisplay = _meDisplay;
        FriendsResult result = await RequestsApi.ProfileAsync();
        if (result.Ok)
        {
            ApplyMe(result.Root);
            if (previousDisplay != _meDisplay)
            {
                _ = LoadAsync();
            }
        }
    }

    private async Task RefreshSimilarAsync()
    {
        // Titles shorter than 3 characters, or a closed compose overlay, clear the suggestions.
        // Otherwise up to 5 top-ranked matches in the compose category are searched across all
        // statuses.
        int seq = ++_similarSeq;
        string text = (ComposeTitle.Text ?? "").Trim();
        if (text.Length < 3 || ComposeOverlay.Visibility != Visibility.Visible)
        {
            _similar.Clear();
            SimilarPanel.Visibility = Visibility.Collapsed;
            return;
        }
        FriendsResult friendsResult;
        try
        {
            friendsResult = await RequestsApi.ListAsync(_composeCat, "top", "all", text, 0, 5);
        }
        catch
        {
            // On an exception, the previous suggestions are left on screen unchanged.
            return;
        }
        // A reply from an older keystroke is discarded if a newer search has started, so
        // suggestions never lag behind the title.
        if (seq != _similarSeq)
        {
            return;
        }
        _similar.Clear();
        if (friendsResult.Ok && friendsResult.Root.TryGetProperty("items", out JsonElement items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in items.EnumerateArray())
            {
                _similar.Add(RequestCard.From(item, InCatalog));
            }
        }
        SimilarPanel.Visibility = ((_similar.Count > 0) ? Visibility.Visible : Visibility.Collapsed);
    }
}
