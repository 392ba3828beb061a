/*
 * Handles the list side of the request board. It fills the admin status and category tab rows and
 * builds a game catalog from the app's pipe-delimited game list. It also starts the next page load
 * when the list nears its end, shows the signed-in user's identity and the login or PRO banner,
 * and reacts to filter, search, card and vote clicks. Writes pass through shared guards: CanWrite
 * checks login and PRO for game and app categories, and AdminOpAsync uses the _busy flag so only
 * one admin operation runs at a time. Right-click menus for cards and comments are built with
 * NewMenu and MenuItem, and their status, category, pin, hide, block and delete actions all go
 * through AdminOpAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.Views;

/// <summary>
/// Sekcja „Zgłoszenia" — tablica zgłoszeń funkcji, błędów, gier i aplikacji z głosowaniem, obserwowaniem i komentarzami.
/// </summary>
public sealed partial class RequestsView : UserControl
{

    /// <summary>
    /// Rebuilds both admin tab rows from scratch. Clearing first keeps repeated calls from stacking
    /// duplicate buttons.
    /// </summary>
    private void BuildAdminStatusTabs()
    {
        AdminStatusTabs.Children.Clear();
        // Status tabs follow this fixed five-value order, the same list the card context menu
        // offers. Category tabs follow RequestsApi.BoardCategories, and each row passes its own
        // first argument to Seg.
        foreach (var s in new[] { "new", "planned", "progress", "done", "rejected" })
            AdminStatusTabs.Children.Add(Seg("ReqAdminStatus", s, StatusLabel(s)));
        AdminCatTabs.Children.Clear();
        foreach (var c in RequestsApi.BoardCategories) AdminCatTabs.Children.Add(Seg("ReqAdminCat", c, CatLabel(c)));
    }

    /// <summary>
    /// Each game list entry is split on '|' into positional fields: Id, Name, ImageUrl, Exe,
    /// Function, PathRequired, PathSteam and ConfigCounter. Missing trailing fields become empty
    /// strings. For example, "42|Foo" gives Id "42", Name "Foo" and every other field empty, while
    /// a single-field entry "Foo" uses "Foo" as both Id and Name.
    /// </summary>
    private void RebuildCatalog()
    {
        _catalog.Clear();
        // Any exception ends the rebuild quietly, and entries added before it stay in _catalog.
        try
        {
            // With no App instance or an empty list, the catalog stays empty because it was
            // cleared above.
            if (Application.Current is not App app || app.gamelist == null || app.gamelist.Length == 0) return;
            foreach (var raw in app.gamelist)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var f = raw.Split('|');
                var name = f.Length > 1 ? f[1] : f[0];
                // Entries whose name field is blank are skipped even when they carry an id.
                if (string.IsNullOrWhiteSpace(name)) continue;
                _catalog.Add(new CatalogGameEntry
                {
                    Id = f[0], Name = name, ImageUrl = (f.Length > 2 ? f[2] : "").Replace("\\", ""),
                    Exe = f.Length > 3 ? f[3] : "", Function = f.Length > 4 ? f[4] : "",
                    PathRequired = f.Length > 5 ? f[5] : "", PathSteam = f.Length > 6 ? f[6] : "",
                    ConfigCounter = f.Length > 7 ? f[7] : "",
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// A name counts as cataloged when it matches either an entry's Name or its Id, ignoring case.
    /// Blank input never matches.
    /// </summary>
    private bool InCatalog(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        return _catalog.Any(e =>
            string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e.Id, name, StringComparison.OrdinalIgnoreCase));
    }

    // =================== Ładowanie ===================

    private void RequestsList_Loaded(object sender, RoutedEventArgs e)
    {
        // Once the ScrollViewer has been found, later Loaded events return here so ViewChanged is
        // not subscribed twice. If the search found nothing, the next Loaded tries again.
        if (_listScroll is not null) return;
        // The list's own ScrollViewer sits inside its template, so it is found by searching the
        // visual tree.
        _listScroll = FindChild<ScrollViewer>(RequestsList);
        if (_listScroll is not null) _listScroll.ViewChanged += (_, _) => CheckNearEnd();
    }

    private void CheckNearEnd()
    {
        // No page is requested when there are no more pages, a load is already running, the
        // scroller is unknown or the view is hidden. This keeps bursts of ViewChanged events from
        // stacking loads.
        if (!_more || _loading || _listScroll is null || Visibility != Visibility.Visible) return;
        // Paging starts when the distance left to scroll is within the larger of 400 units and 1.5
        // viewports. Example: with a viewport of 600 the threshold is 900, so with
        // ScrollableHeight 3000 the next page loads once VerticalOffset reaches 2100.
        if (_listScroll.ScrollableHeight - _listScroll.VerticalOffset <= Math.Max(400.0, _listScroll.ViewportHeight * 1.5))
            _ = LoadAsync(append: true);
    }

    /// <summary>
    /// Depth-first, pre-order search: each child is tested before its descendants, and the first
    /// match in that order is returned. The result is null when nothing matches.
    /// </summary>
    private static T? FindChild<T>(DependencyObject root) where T : DependencyObject
    {
        var n = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var c = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (c is T t) return t;
            var f = FindChild<T>(c);
            if (f is not null) return f;
        }
        return default;
    }

    // =================== Tożsamość: swoje imię i nick ===================

    private void ApplyMe(JsonElement root)
    {
        // The response must be an object whose "me" is also an object. Otherwise the identity is
        // left unchanged, except that a signed-out user's identity bar and hint are hidden.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("me", out var me) || me.ValueKind != JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(_user)) { IdentityBar.Visibility = IdentityHint.Visibility = Visibility.Collapsed; }
            return;
        }
        _meNick = RequestsApi.Str(me, "nick");
        _meDisplay = RequestsApi.Str(me, "display");
        // Any anon value other than 1 leaves anonymous posting off.
        _meAnon = RequestsApi.Int(me, "anon") == 1;
        UpdateIdentity();
    }

    private void UpdateIdentity()
    {
        // Whether a nick exists decides several controls at once: the link text (change vs. set),
        // whether the anonymous checkbox is enabled, and whether the hint about how others see you
        // is shown.
        bool hasNick = !string.IsNullOrEmpty(_meNick);
        // The bar is shown unconditionally here; hiding it for signed-out users happens in
        // ApplyMe.
        IdentityBar.Visibility = Visibility.Visible;
        IdentityName.Text = _meDisplay;
        ChangeNickLink.Content = hasNick ? L("req_change_nick_account", "Zmień nick w Koncie") : L("req_set_nick_account", "Ustaw nick w Koncie");
        AnonChk.IsChecked = _meAnon;
        AnonChk.IsEnabled = hasNick;
        IdentityHint.Text = Lf("req_no_nick_hint", "Nie masz jeszcze nicku, więc inni widzą Cię jako {0}. Nick ustawisz w Znajomych.", _meDisplay);
        IdentityHint.Visibility = hasNick ? Visibility.Collapsed : Visibility.Visible;
        ComposeAs.Text = Lf("req_compose_as", "Podpiszesz się jako: {0}", _meDisplay);
    }

    private void ChangeNick_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set before navigating so this view can refresh the profile when it becomes
        // active again. Navigation errors are ignored.
        _refreshProfileOnActivate = true;
        try { App.ResolveMainWindow()?.AppShell?.NavigateToAccount(); } catch { }
    }

    private void UpdateBanner()
    {
        // Login is checked first, so a signed-out user sees the login message with no button even
        // in a game or app category. The PRO upsell with its buy button appears only for signed-in
        // users without PRO in a legacy category. Every other case hides the banner.
        if (string.IsNullOrEmpty(_user))
            ShowBanner(L("req_login_needed", "Zaloguj się, aby głosować, komentować i dodawać zgłoszenia."), null);
        else if (IsLegacyCat(_cat) && !_hasPro)
            ShowBanner(L("req_pro_needed", "Głosowanie na gry i aplikacje oraz ich dodawanie jest w wersji PRO. Funkcje i błędy możesz zgłaszać za darmo."), L("gamelist_5", "Kup PRO"));
        else InfoBanner.Visibility = Visibility.Collapsed;
    }

    private void ShowBanner(string text, string? button)
    {
        InfoBannerText.Text = text;
        // Passing null hides the button, and its content is also cleared.
        InfoBannerBtn.Content = button ?? "";
        InfoBannerBtn.Visibility = button is null ? Visibility.Collapsed : Visibility.Visible;
        InfoBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The app category maps to the "app_vote" purchase source; every other category maps to
    /// "game_vote".
    /// </summary>
    private void InfoBanner_Click(object sender, RoutedEventArgs e)
        => TrialUpsellService.OpenPurchase(_cat == "app" ? "app_vote" : "game_vote", arm: true);

    // =================== Filtry ===================

    private void Cat_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events that arrive while _ready is false do not start a load. A missing Tag
        // falls back to "all", and every category change reloads from the first page.
        if (sender is not RadioButton rb || !_ready) return;
        _cat = rb.Tag as string ?? "all";
        _ = LoadAsync(append: false);
    }

    private void Sort_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb || !_ready) return;
        // A missing Tag falls back to "hot"; changing the sort also reloads from the first page.
        _sort = rb.Tag as string ?? "hot";
        _ = LoadAsync(append: false);
    }

    private void Search_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        // Stop followed by Start restarts the timer's interval on every keystroke, so its Tick
        // fires only once typing pauses.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    // =================== Klik w kartę ===================

    // Karta otwiera szczegóły, głosy zmieniają tylko przyciski strzałek.
    private void RequestsList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Items that are not RequestCard are ignored, and the detail load runs without being
        // awaited.
        if (e.ClickedItem is RequestCard card) _ = OpenDetailAsync(card);
    }

    // =================== Głosowanie ===================

    // Głosy na gry i aplikacje wymagają PRO; zgłoszenia funkcji i błędów pozostają otwarte.
    private bool CanWrite(string cat)
    {
        // Returns false with feedback instead of throwing. Signed-out users get the login message,
        // which is not awaited. Signed-in users without PRO are sent to the purchase flow when the
        // category passed in is legacy. The check uses the cat argument, not the active filter
        // _cat.
        if (string.IsNullOrEmpty(_user))
        {
            ShowMessageAsync(L("req_login_needed", "Zaloguj się, aby głosować, komentować i dodawać zgłoszenia."));
            return false;
        }
        if (IsLegacyCat(cat) && !_hasPro)
        {
            TrialUpsellService.OpenPurchase(cat == "app" ? "app_vote" : "game_vote", arm: true);
            return false;
        }
        return true;
    }

    private void VoteUp_Click(object sender, RoutedEventArgs e)
    {
        // The card comes from the arrow button's Tag, so voting works without opening the card. +1
        // and -1 are the directions handed to VoteAsync.
        if ((sender as FrameworkElement)?.Tag is RequestCard card) _ = VoteAsync(card, 1);
    }

    private void VoteDown_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is RequestCard card) _ = VoteAsync(card, -1);
    }

    private void DetailVoteUp_Click(object sender, RoutedEventArgs e)
    {
        // _detail is null when no detail is open, and the click then does nothing.
        if (_detail != null) _ = VoteAsync(_detail, 1);
    }

    private void DetailVoteDown_Click(object sender, RoutedEventArgs e)
    {
        if (_detail != null) _ = VoteAsync(_detail, -1);
    }

    private void Mirror(RequestCard src)
    {
        // A vote result is copied to every list item with the same id, since several instances can
        // represent one request. It is also copied to the open detail card when that is a separate
        // object; the reference check avoids copying a card onto itself.
        foreach (var k in _items.Where(z => z.Id == src.Id)) k.CopyVotesFrom(src);
        if (_detail != null && _detail.Id == src.Id && !ReferenceEquals(_detail, src)) _detail.CopyVotesFrom(src);
        // The detail's vote controls are redrawn whenever the ids match, including when src is
        // _detail itself.
        if (_detail != null && _detail.Id == src.Id) RenderDetailVotes();
    }

    // ---------- detail view ----------

    private void RenderDetailHeader(RequestCard card)
    {
        // Copies the card's precomputed brushes and texts into the detail header. The vote area at
        // the end reads _detail, not the card argument.
        DetailCatChip.Background = card.CatBg;
        DetailCatText.Foreground = card.CatFg;
        DetailCatText.Text = card.CatLabel;
        DetailStatusChip.Background = card.StatusBg;
        DetailStatusText.Foreground = card.StatusFg;
        DetailStatusText.Text = card.StatusLabel;
        DetailTitle.Text = card.Title;
        DetailMeta.Text = card.MetaText;
        DetailBadges.Content = card.AuthorBadges;
        DetailNote.Text = card.Note;
        DetailNoteBox.Visibility = card.NoteVisibility;
        RenderDetailVotes();
    }

    private void RenderFollow()
    {
        // Signed-out users cannot follow, so the button is hidden. The label and icon reflect the
        // current _following value.
        FollowBtn.Visibility = string.IsNullOrEmpty(_user) ? Visibility.Collapsed : Visibility.Visible;
        FollowText.Text = _following ? L("req_following", "Obserwujesz") : L("req_follow", "Obserwuj");
        FollowIcon.Glyph = _following ? "\uE73E" : "\uEA8F";
        ToolTipService.SetToolTip(FollowBtn, L("req_follow_tip", "Powiadomienia o komentarzach, odpowiedziach zespołu i zmianie statusu."));
    }

    private void RenderDetailVotes()
    {
        if (_detail == null) return;
        DetailScore.Text = _detail.ScoreText;
        DetailScore.Foreground = _detail.ScoreBrush;
        DetailUpIcon.Foreground = _detail.UpBrush;
        DetailDownIcon.Foreground = _detail.DownBrush;
    }

    private void DetailBack_Click(object sender, RoutedEventArgs e) => CloseOverlays();

    // =================== Komentarze ===================

    private async void CommentHide_Click(object sender, RoutedEventArgs e)
    {
        // Only admins with an open detail can do this. The value sent is the inverse of the
        // comment's Hidden flag: "1" hides and "0" restores.
        if (!_admin || _detail == null || (sender as FrameworkElement)?.Tag is not RequestComment c) return;
        await AdminOpAsync("comment-hide", c.Id, new() { ["value"] = c.Hidden ? "0" : "1" });
        // _detail is checked again because the detail may have closed during the await. Reloading
        // shows the server's state of the comments.
        if (_detail != null) await ReloadDetailAsync(_detail.Id);
    }

    // Ukrycie i przywrócenie idą na serwer dopiero po potwierdzeniu.
    private async void AdminHide_Click(object sender, RoutedEventArgs e)
    {
        if (!_admin || _detail == null) return;
        // The id is captured before the dialog so the chosen request is used even if _detail
        // changes while the dialog is open; the direction follows the button's own label.
        var hide = !_detailHidden; var id = _detail.Id;
        // Cancelling the dialog returns without any server call.
        if (!await YesNoAsync(hide
                    ? Lf("req_admin_hide_title", "Ukryć zgłoszenie: „{0}”?", _detail.Title)
                    : Lf("req_admin_unhide_title", "Przywrócić zgłoszenie „{0}”?", _detail.Title),
                hide ? L("req_admin_hide_body", "Znika ono z tablicy dla wszystkich osób. Stan zgłoszenia pozostaje bez zmian.")
                     : L("req_admin_unhide_body", "Znów będzie widoczne dla wszystkich osób."),
                hide ? L("req_admin_hide", "Ukryj zgłoszenie") : L("req_admin_unhide", "Przywróć")))
            return;
        // "hide" itself (the board's op): "request-hide" toggles by the list row's flag, which may be stale.
        await AdminOpAsync(hide ? "hide" : "request-unhide", id, null);
        // The list is cleared and reloaded from offset zero so the board reflects the request's
        // new visibility.
        _items.Clear();
        _offset = 0;
        await LoadAsync(append: false);
    }

    // ---------- misc UI action ----------

    private void Card_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    { if (sender is Border b) b.BorderBrush = lanneren.Engine.Windows.RequestCard.Res("SwCtlLineBrush"); }
    /// <summary>
    /// Hover and exit swap the card border between two brushes looked up by resource key on each
    /// event.
    /// </summary>
    private void Card_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    { if (sender is Border b) b.BorderBrush = lanneren.Engine.Windows.RequestCard.Res("SwTileBorderBrush"); }

    /// <summary>
    /// Builds a new menu on each right-tap. Admins get status and category submenus with a check
    /// mark beside the current value, pin and hide items labeled by the card's current flags, and a
    /// log copy for bug cards. Everyone can copy the link. Admins can also copy the id, and
    /// signed-in non-admins can report other people's cards. Block and delete are marked as danger.
    /// </summary>
    private void Card_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not RequestCard card) return;
        // Marking the event handled stops it from bubbling to parent elements that might react to
        // the same right-tap.
        e.Handled = true;
        var menu = NewMenu();
        if (_admin)
        {
            var st = new MenuFlyoutSubItem { Text = L("req_ctx_status", "Zmień status"), Icon = new FontIcon { Glyph = "\uE8FB" } };
            foreach (var s in new[] { "new", "planned", "progress", "done", "rejected" })
                st.Items.Add(MenuItem(StatusLabel(s) + (card.Status == s ? "  ✓" : ""), "\uE73E", () => AdminOpAsync("request-status", card.Id, new() { ["status"] = s }), false));
            menu.Items.Add(st);
            var cat = new MenuFlyoutSubItem { Text = L("req_ctx_category", "Zmień kategorię"), Icon = new FontIcon { Glyph = "\uE8EC" } };
            foreach (var c in RequestsApi.BoardCategories)
                cat.Items.Add(MenuItem(CatLabel(c) + (card.Cat == c ? "  ✓" : ""), "\uE8EC", () => AdminOpAsync("request-category", card.Id, new() { ["category"] = c }), false));
            menu.Items.Add(cat);
            menu.Items.Add(MenuItem(card.Pinned ? L("req_ctx_unpin", "Odepnij") : L("req_ctx_pin", "Przypnij na górze"), card.Pinned ? "\uE77A" : "\uE718", () => AdminOpAsync("request-pin", card.Id, null), false));
            menu.Items.Add(MenuItem(card.Hidden ? L("req_admin_unhide", "Przywróć") : L("req_admin_hide", "Ukryj zgłoszenie"), card.Hidden ? "\uE7B3" : "\uED1A", () => AdminOpAsync("request-hide", card.Id, null), false));
            // Only bug cards offer the log copy; its task is discarded without being awaited.
            if (card.Cat == "bug") menu.Items.Add(MenuItem(L("req_copy_log", "Kopiuj log"), "\uE8C8", () => _ = CopyProbeLog(card.Id), false));
            menu.Items.Add(new MenuFlyoutSeparator());
        }
        menu.Items.Add(MenuItem(L("req_ctx_copy_link", "Kopiuj link"), "\uE71B", () => CopyText(LinkOf(card.Id)), false));
        // The id is copied in invariant digits so the text does not depend on the user's locale.
        if (_admin) menu.Items.Add(MenuItem(L("req_ctx_copy_id", "Kopiuj ID"), "\uE8C8", () => CopyText(card.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)), false));
        // Reporting is offered only to signed-in non-admins, and never on their own cards.
        if (!string.IsNullOrEmpty(_user) && !card.IsMine && !_admin)
            menu.Items.Add(MenuItem(L("req_report_title", "Zgłoś nadużycie"), "\uE7C1", () => ReportAsync("request", card.Id), false));
        if (_admin)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            // The card id with target "publisher" names the card's author; own cards get no block
            // item.
            if (!card.IsMine) menu.Items.Add(MenuItem(L("req_ctx_ban", "Zablokuj autora w zgłoszeniach"), "\uE8F8", () => AdminOpAsync("requests-block", card.Id, new() { ["target"] = "publisher" }), true));
            menu.Items.Add(MenuItem(L("req_admin_delete", "Usuń zgłoszenie"), "\uE74D", () => AdminOpAsync("request-delete", card.Id, null), true));
        }
        menu.ShowAt(fe, e.GetPosition(fe));
    }

    private void Comment_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
    {
        // Everyone can copy the comment body. Admins get hide or restore, block and delete, while
        // signed-in non-admins get a report item for other people's comments.
        if (sender is not FrameworkElement fe || fe.Tag is not RequestComment c) return;
        e.Handled = true;
        var menu = NewMenu();
        menu.Items.Add(MenuItem(L("req_ctx_copy_text", "Kopiuj treść"), "\uE8C8", () => CopyText(c.Body), false));
        if (_admin)
        {
            // This toggle works like CommentHide_Click: it sends the inverse of Hidden and then
            // reloads the open detail.
            menu.Items.Add(MenuItem(c.Hidden ? L("req_admin_unhide", "Przywróć") : L("req_admin_hide_comment", "Ukryj"), c.Hidden ? "\uE7B3" : "\uED1A", async () => { await AdminOpAsync("comment-hide", c.Id, new() { ["value"] = c.Hidden ? "0" : "1" }); if (_detail != null) await ReloadDetailAsync(_detail.Id); }, false));
            // The block names the comment (its id, "subscriber" as the target), so the board bans
            // that comment's author.
            if (!c.IsMine) menu.Items.Add(MenuItem(L("req_ctx_ban", "Zablokuj autora w zgłoszeniach"), "\uE8F8", () => AdminOpAsync("requests-block", c.Id, new() { ["target"] = "subscriber" }), true));
            // Delete always appears for admins, even on their own comments, unlike the block item
            // above.
            menu.Items.Add(MenuItem(L("req_admin_delete_comment", "Usuń"), "\uE74D", () => AdminOpAsync("comment-delete", c.Id, null), true));
        }
        else if (!string.IsNullOrEmpty(_user) && !c.IsMine) menu.Items.Add(MenuItem(L("req_report", "Zgłoś"), "\uE7C1", () => ReportAsync("comment", c.Id), false));
        menu.ShowAt(fe, e.GetPosition(fe));
    }

    /// <summary>
    /// Applies the shared flyout item style when that resource exists, and gives danger items a
    /// fixed opaque foreground. Exceptions thrown while onClick runs are swallowed so a failing
    /// action does not escape the Click event.
    /// </summary>
    private static MenuFlyoutItem MenuItem(string text, string glyph, Action onClick, bool danger = false)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
        var st = ResStyle("SwFlyoutItem"); if (st is not null) item.Style = st;
        if (danger) item.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0x8A, 0x8A));
        item.Click += (_, _) => { try { onClick(); } catch { } };
        return item;
    }

    private static MenuFlyout NewMenu()
    {
        // The presenter style is applied only when the resource exists; otherwise the default look
        // stays.
        var m = new MenuFlyout(); var st = ResStyle("SwFlyoutPresenter"); if (st is not null) m.MenuFlyoutPresenterStyle = st;
        return m;
    }

    private static Style? ResStyle(string key)
    {
        // Returns null when the lookup throws or the resource is not a Style, so callers keep the
        // default styling.
        try { return Application.Current.Resources[key] as Style; } catch { return null; }
    }

    private static void CopyText(string text)
    {
        try
        {
            // Text goes to the clipboard through a DataPackage, and any clipboard error is
            // ignored.
            var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
            dp.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
        }
        catch { }
    }

    /// <summary>
    /// Appends the id, formatted with the invariant culture, to a fixed custom-scheme prefix, so
    /// the link is the same in every locale.
    /// </summary>
    private static string LinkOf(int id) => "lanneren://requests/" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Gate for the admin changes in this view. Non-admin calls, and calls made while another admin
    /// operation runs, return at once without queuing, so a second click during a slow request is
    /// dropped. Errors only reach the debug output, and _busy is cleared in finally so a failed
    /// call does not block later operations.
    /// </summary>
    private async Task AdminOpAsync(string op, int id, Dictionary<string, string>? extra)
    {
        if (!_admin || _busy) return;
        _busy = true;
        try
        {
            await RequestsOpAsync(op, id, extra);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex);
        }
        finally { _busy = false; }
    }
}
