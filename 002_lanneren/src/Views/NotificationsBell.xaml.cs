/*
 * Shows a bell with an unread badge and a flyout that lists friend-request alerts followed by
 * regular notifications from the current friends snapshot. Render runs on load and whenever
 * FriendsSync or RequestsNotify report a change. It sets the control's visibility, the badge and
 * the tray count, and refills the list only while the flyout is open. FillList rebuilds rows only
 * when a content stamp differs, or when the flyout has just opened. Hiding and mark-read call the
 * server through FriendsApi and then ask FriendsSync for a fresh snapshot; hides are applied first
 * through the local _hiddenLocal set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Models;
using lanneren.Services;

namespace lanneren.Views;

// Self-gates: only visible when logged in and a friends snapshot exists.
// Friend requests / share cards open inside the desktop app; everything else deep-links to the Pay web.
public sealed partial class NotificationsBell : UserControl
{
    /// <summary>
    /// Unread notifications left after local hides, plus unread request alerts. It is recomputed on
    /// every Render, is 0 whenever the bell is hidden, and guards MarkRead_Click.
    /// </summary>
    private int _unread;

    // Which nav item the host should open (e.g. Friends), plus the panel to scroll/flash.
    public static event Action<string, string>? OpenRequested;

    /// <summary>
    /// Lets other code route to a nav item through the same event; nothing happens if no host has
    /// subscribed.
    /// </summary>
    internal static void RequestOpen(string navName, string highlight) => OpenRequested?.Invoke(navName, highlight);

    // Dismissed between an acted "hide" and the next server confirmation/sync.
    private readonly HashSet<string> _hiddenLocal = new(StringComparer.Ordinal);
    // Content fingerprint of the last-filled list; lets FillList skip rebuilding an unchanged list.
    private string _listStamp = "";

    public NotificationsBell()
    {
        InitializeComponent();
        // Subscriptions live between Loaded and Unloaded. A static event keeps every subscribed
        // instance reachable, so an unloaded bell must not stay attached.
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a single subscription if Loaded fires more than once
            // for the same instance.
            FriendsSync.Changed -= OnChanged;
            FriendsSync.Changed += OnChanged;
            RequestsNotify.Changed -= OnChanged;
            RequestsNotify.Changed += OnChanged;
            Render();
        };
        Unloaded += (_, _) => { FriendsSync.Changed -= OnChanged; RequestsNotify.Changed -= OnChanged; };
    }

    private void OnChanged()
    {
        // Render touches UI elements, so it is queued onto this control's dispatcher instead of
        // running on whatever thread raised Changed; with no dispatcher the update is skipped.
        DispatcherQueue?.TryEnqueue(Render);
    }

    private static string L(string key, string fallback) => LangExtension.Get(key, fallback);

    /// <summary>
    /// Every count and list goes through this filter, so a locally dismissed entry leaves the
    /// badge, the stamp and the rows together.
    /// </summary>
    private IEnumerable<NotificationEntry> Visible(FriendsSnapshot snap) => snap.Notifications.Where(n => !_hiddenLocal.Contains(n.Id));

    private void Render()
    {
        var snap = FriendsSync.Current;
        // Visible only when the app reports a logged-in user and a snapshot exists; otherwise the
        // control collapses and the unread count drops to 0.
        var show = App.Current is App app && app.IsLoggedIn && snap != null;
        Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Example: 4 unread notifications, one of them hidden locally, plus RequestsNotify.Unread
        // = 2 gives 3 + 2 = 5.
        _unread = show ? Visible(snap!).Count(n => !n.Read) + RequestsNotify.Unread : 0;
        // The tray is updated before the early return, so logging out also pushes 0 to the tray.
        App.ResolveMainWindow()?.ShowTrayUnread(_unread);
        if (!show) return;

        Badge.Visibility = _unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Example: 12 shows "9+" and 7 shows "7"; at 0 the text is "0", but the badge is
        // collapsed.
        BadgeText.Text = _unread > 9 ? "9+" : _unread.ToString();
        MarkReadButton.IsEnabled = _unread > 0;
        MarkReadButton.Opacity = _unread > 0 ? 1 : 0.45;
        // A closed flyout is left stale on purpose; BellFlyout_Opened forces a full fill when it
        // is shown.
        if (BellFlyout.IsOpen) FillList(snap!);
    }

    // Whatever changes the rendered list: visible entries (id + read), local dismissals, lang, request alerts.
    private string Stamp(FriendsSnapshot snap)
    {
        // Example stamp: "a1r,b2u,|17u,|pl" means two notifications (one read), one unread request
        // alert and language pl. Any change to ids, read flags, hides or language changes the
        // string.
        var sb = new StringBuilder();
        foreach (var n in Visible(snap)) sb.Append(n.Id).Append(n.Read ? 'r' : 'u').Append(',');
        sb.Append('|');
        foreach (var it in RequestsNotify.Items) sb.Append(it.Id).Append(it.Read ? 'r' : 'u').Append(',');
        // Language is part of the stamp because the row texts are localized, so switching language
        // rebuilds the list.
        sb.Append('|').Append(FriendsApi.Lang());
        return sb.ToString();
    }

    // force = user just opened the flyout: always rebuild. _listStamp is updated only here,
    // so the live badge update (Render) can never stamp the list as fresh without filling it.
    private void FillList(FriendsSnapshot snap, bool force = false)
    {
        var stamp = Stamp(snap);
        // The Children check makes sure an empty panel is always filled, even when the stamp
        // matches.
        if (!force && stamp == _listStamp && ListPanel.Children.Count > 0) return;
        // The stamp is written before the rows are built; this is the only place it changes.
        _listStamp = stamp;
        ListPanel.Children.Clear();
        var items = Visible(snap).ToList();
        var reqs = RequestsNotify.Items;
        // Clear-all is offered when either source has rows, because ClearAll_Click hides both.
        ClearAllButton.Visibility = (items.Count + reqs.Count) > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Request alerts always come first, above the regular notifications.
        foreach (var n in reqs) ListPanel.Children.Add(RequestRow(n));
        // When only request alerts exist, the empty-state message is skipped, because the list is
        // not empty.
        if (items.Count == 0 && reqs.Count > 0) return;
        if (items.Count == 0)
        {
            // Reached only when both sources are empty.
            ListPanel.Children.Add(new TextBlock
            {
                Text = L("notif_empty", "Nie masz jeszcze powiadomień."),
                Foreground = Brush("SwMutedBrush"),
                FontSize = 13,
                Margin = new Thickness(8, 16, 8, 16),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            return;
        }
        foreach (var n in items) ListPanel.Children.Add(Row(n));
    }

    /// <summary>
    /// The cast assumes each key names a Brush in the application resources; a missing key or
    /// another type throws.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    private UIElement Row(NotificationEntry n)
    {
        // Tone "warn" gives the warning colour and "good" the accent; any other value falls back
        // to muted.
        var tone = NotificationFormat.Tone(n);
        var toneDot = new Ellipse
        {
            Width = 8,
            Height = 8,
            Margin = new Thickness(0, 6, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Fill = tone == "warn" ? Brush("SwWarnBrush") : tone == "good" ? Brush("SwAccBrush") : Brush("SwMutedBrush"),
        };

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            Text = NotificationFormat.Text(n),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Foreground = Brush(n.Read ? "SwMutedBrush" : "SwFgBrush"),
        });
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        meta.Children.Add(new TextBlock { Text = NotificationFormat.When(n.CreatedUtc), FontSize = 11, Foreground = Brush("SwDimBrush") });
        // The meta line pairs the relative time with the destination label that ActionLabel picks
        // for this kind.
        meta.Children.Add(new TextBlock { Text = "· " + ActionLabel(n), FontSize = 11, Foreground = Brush("SwAccHiBrush") });
        text.Children.Add(meta);

        var inner = new Grid { ColumnSpacing = 10 };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.Children.Add(toneDot);
        Grid.SetColumn(text, 1);
        inner.Children.Add(text);

        var go = new Button
        {
            Content = inner,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 8, 6, 8),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0),
            Background = n.Read ? new SolidColorBrush(Colors.Transparent) : Brush("SwPopupRowBrush"),
        };
        ToolTipService.SetToolTip(go, ActionLabel(n));
        // Clicking goes through Open, which closes the flyout and routes the entry without hiding
        // it.
        go.Click += (_, _) => Open(n);

        var hide = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 11 },
            Width = 28,
            Height = 28,
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Foreground = Brush("SwDimBrush"),
        };
        var removeTip = L("notif_remove", "Usuń powiadomienie");
        ToolTipService.SetToolTip(hide, removeTip);
        AutomationProperties.SetName(hide, removeTip);
        // Dismisses only this entry; the id goes through the same optimistic path that "all" uses.
        hide.Click += async (_, _) => await HideAsync(n.Id);

        var row = new Grid { ColumnSpacing = 2 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(go);
        Grid.SetColumn(hide, 1);
        row.Children.Add(hide);

        // BellActions may add extra controls for this entry. They get a callback that hides it and
        // a way to show errors in this flyout, and are stacked under the row; with null the plain
        // row is returned.
        var actions = FriendsPlanInvite.BellActions(n, () => HideAsync(n.Id), ShowError);
        if (actions != null) return new StackPanel { Children = { row, actions } };

        return row;
    }

    // Friend request / summary card: opens the request detail window.
    private UIElement RequestRow(RequestNotification n)
    {
        var kindDot = new Ellipse
        {
            Width = 8, Height = 8,
            Margin = new Thickness(0, 6, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Fill = Brush(n.Kind == "status" ? "SwAccBrush" : "SwMutedBrush"),
        };

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            Text = RequestsNotify.Text(n),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Foreground = Brush(n.Read ? "SwMutedBrush" : "SwFgBrush"),
        });
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        meta.Children.Add(new TextBlock { Text = NotificationFormat.When(n.CreatedUtc), FontSize = 11, Foreground = Brush("SwDimBrush") });
        meta.Children.Add(new TextBlock { Text = "· " + L("req_notif_open", "Otwórz zgłoszenie"), FontSize = 11, Foreground = Brush("SwAccHiBrush") });
        text.Children.Add(meta);

        var inner = new Grid { ColumnSpacing = 10 };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.Children.Add(kindDot);
        Grid.SetColumn(text, 1);
        inner.Children.Add(text);

        var go = new Button
        {
            Content = inner,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 8, 6, 8),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0),
            Background = n.Read ? new SolidColorBrush(Colors.Transparent) : Brush("SwPopupRowBrush"),
        };
        go.Click += (_, _) =>
        {
            // The flyout is closed before the request window opens, so it does not stay over the
            // new window.
            BellFlyout.Hide();
            RequestsWindow.OpenRequest(n.RequestId);
        };

        var hide = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 11 },
            Width = 28,
            Height = 28,
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Foreground = Brush("SwDimBrush"),
        };
        ToolTipService.SetToolTip(hide, L("notif_remove", "Usuń powiadomienie"));
        // Unlike regular rows, nothing is added to _hiddenLocal here, so the row only goes away
        // when the request list itself refreshes.
        hide.Click += async (_, _) => await RequestsNotify.HideAsync(n.Id.ToString());

        var row = new Grid { ColumnSpacing = 2 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(go);
        Grid.SetColumn(hide, 1);
        row.Children.Add(hide);
        return row;
    }

    // Row click affordance: label of where the row leads.
    private static string ActionLabel(NotificationEntry n) => n.Kind switch
    {
        "friend_invite" => L("notif_go_invite", "Pokaż zaproszenie"),
        "friend_accepted" => L("notif_go_friends", "Pokaż znajomych"),
        "share_received" => L("notif_go_share", "Pokaż udostępnienie"),
        _ => L("notif_go_pay", "Otwórz w Pay"),
    };

    // Opening an item never dismisses it.
    private void Open(NotificationEntry n)
    {
        BellFlyout.Hide();
        OpenEntry(n);
    }

    // Static so an entry can be routed without a bell instance. Flow/target mapping stays in one place (below).
    internal static void OpenEntry(NotificationEntry n)
    {
        // The three friend kinds raise OpenRequested with the Friends nav item and the panel to
        // highlight, then return; any other kind falls through to the web.
        switch (n.Kind)
        {
            case "friend_invite":
                OpenRequested?.Invoke("Menu_Friends", "IncomingCard");
                return;
            case "friend_accepted":
                OpenRequested?.Invoke("Menu_Friends", "FriendsList");
                return;
            case "share_received":
                OpenRequested?.Invoke("Menu_Friends", "SharesCard");
                return;
        }

        // A href that fails IsSafeHref is replaced with the account page and is never opened as
        // given.
        var href = NotificationFormat.IsSafeHref(n.Href) ? n.Href : "/my-account";
        var lang = FriendsApi.Lang();
        // Example: language "pl" and href "/orders" gives the Pay base plus "/pl/orders"; any
        // other language gets no prefix.
        var url = "https://pay.lanneren.com" + (lang == "pl" ? "/pl" : "") + href;
        new Functions().OpenBrowserSafe(url, TrayUrlBrowserMode.ReuseTab, null);
    }

    // Hide one notification or, with id "all", every one in the snapshot.
    // The rows disappear locally while the request is in flight and come back if it fails.
    private async Task HideAsync(string id)
    {
        var snap = FriendsSync.Current;
        if (snap == null) return;
        // "all" expands to every snapshot id, including ones already hidden, while the server
        // receives the literal "all". Request alerts are not included; they are hidden separately.
        var queued = id == "all" ? snap.Notifications.Select(n => n.Id).ToList() : new List<string> { id };
        // Ids are marked hidden before any await, so the re-render below drops them at once.
        foreach (var i in queued) _hiddenLocal.Add(i);

        ShowError(null);
        Render();
        // The stamp changed with the new hides, so this rebuilds the rows without force. It runs
        // even while the flyout is closed.
        FillList(snap);

        var r = await FriendsApi.CallAsync("friends_notify_hide", new Dictionary<string, string> { ["id"] = id });
        if (!r.Ok)
        {
            // Revert so the user can retry.
            CrashProbe.Line($"Bell hide {id} failed: {r.Error}");
            // Rolls back exactly the ids queued by this call, so they count and render again.
            foreach (var i in queued) _hiddenLocal.Remove(i);
            Render();
            if (BellFlyout.IsOpen)
            {
                var cur = FriendsSync.Current;
                // The snapshot is read again, because a sync during the await may have replaced
                // the one captured above.
                if (cur != null) FillList(cur);
            }
            ShowError(L("notif_err_hide", "Nie udało się usunąć powiadomienia. Spróbuj ponownie za chwilę."));
            return;
        }

        // On success the ids stay hidden locally, and a sync is requested so the server state
        // catches up.
        FriendsSync.RequestNow();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        BellFlyout.Hide();
        // Closes the flyout and asks the host to open Settings with the notifications category
        // highlighted.
        OpenRequested?.Invoke("Menu_Settings", "SetCat_Notify");
    }

    private async void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        // Friend requests have their own hide; HideAsync("all") covers the regular notifications.
        if (RequestsNotify.Items.Count > 0) RequestsNotify.HideAsync("all");
        // Only the regular hide is awaited, and only its failure shows an error; the request hide
        // starts without being awaited.
        await HideAsync("all");
    }

    // Belt-and-braces against any stale tooltip from the previous show.
    private void BellFlyout_Opening(object sender, object e)
        => ToolTipService.SetToolTip(BellButton, null);

    /// <summary>
    /// Brings back the bell's tooltip, which is removed while the flyout is showing.
    /// </summary>
    private void BellFlyout_Closed(object sender, object e)
        => ToolTipService.SetToolTip(BellButton, L("notif_title", "Powiadomienia"));

    private void BellFlyout_Opened(object sender, object e)
    {
        // Clears any error left from the last time the flyout was open before the list is rebuilt.
        ShowError(null);
        var snap = FriendsSync.Current;
        // Force makes the fill ignore the stamp, so opening always gives fresh rows and relative
        // times.
        if (snap != null) FillList(snap, force: true);
    }

    private async void MarkRead_Click(object sender, RoutedEventArgs e)
    {
        // Nothing to mark; this also blocks calls while the button looks faded.
        if (_unread == 0) return;
        // Disabled while the request is in flight so repeated clicks send one call.
        MarkReadButton.IsEnabled = false;
        ShowError(null);
        // Request alerts are marked read in parallel and are not awaited; only the notifications
        // call decides success.
        RequestsNotify.MarkReadAsync();
        var r = await FriendsApi.CallAsync("friends_notify_read", null);
        // On success the button stays disabled until a later Render recomputes _unread from the
        // refreshed snapshot.
        if (r.Ok) FriendsSync.RequestNow();
        else
        {
            CrashProbe.Line($"Bell mark read failed: {r.Error}");
            MarkReadButton.IsEnabled = true;
            ShowError(L("notif_err_read", "Nie udało się oznaczyć powiadomień. Spróbuj ponownie za chwilę."));
        }
    }

    private void ShowError(string? text)
    {
        // Null and empty text both collapse the error line, which is how callers clear it.
        ErrorText.Text = text ?? "";
        ErrorText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }
}
