/*
 * Builds the "Friends" side rail from a FriendsSnapshot: your own card on top, then the friends
 * list, filtered and split into collapsible sections. StartSocial subscribes OnSyncChanged to
 * FriendsProfiles and FriendsGameCatalog and starts background refreshes; StopSocial removes those
 * subscriptions. RenderSocial redraws the rail in a fixed order: self card, then list, then
 * selection. Collapse state lives in SideCollapsed, keyed "g:<game key>" or "s:<section>". A
 * header tap toggles its key and redraws only the list from _lastSnap.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Engine.Windows;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace lanneren.Views;

/// <summary>
/// "Znajomi" — lewy rail (ja + lista znajomych z filtrem), prawa kolumna (prosba / podglad / zaproszenia).
/// </summary>
public sealed partial class FriendsView : UserControl
{
    private string? _selectedPid;
    private string? _selectedBodyFor;
    private bool _busy;
    private bool _rendering;
    private const double MainPanelStackWidth = 820;   // prawa kolumna pod lista przy ciasnym oknie
    private bool? _stacked;
    private DispatcherQueueTimer? _noticeTimer;
    private bool _biosShareAsked;

    /// <summary>
    /// Looks up a brush in the application resources by key and casts it to Brush.
    /// </summary>
    private static Brush SwRes(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];
    /// <summary>Wielka litera na poczatku.</summary>
    private static string Cap(string? s) => string.IsNullOrEmpty(s) ? s! : char.ToUpper(s[0]) + s[1..];

    /// <summary>Wlacz modul spolecznosci: subskrypcje zrodel (FriendsProfiles/FriendsGameCatalog)
    /// i odswiezenie danych.</summary>
    private void StartSocial()
    {
        // Pair each StartSocial with one StopSocial. Calling StartSocial twice without a Stop adds
        // a second subscription, so OnSyncChanged runs twice per event.
        FriendsProfiles.Changed += OnSyncChanged;
        FriendsGameCatalog.Loaded += OnSyncChanged;
        FriendsGameCatalog.EnsureLoaded();
        // The refresh tasks are not awaited; results arrive later through the Changed/Loaded
        // events.
        _ = FriendsProfiles.RefreshAsync();
        _ = RefreshMeStateAsync();
    }

    /// <summary>Wyłącz modul spolecznosci: tylko od-subskrybuj.</summary>
    private void StopSocial()
    {
        FriendsProfiles.Changed -= OnSyncChanged;
        FriendsGameCatalog.Loaded -= OnSyncChanged;
    }

    /// <summary>Wlasny stan z rejestru (lanneren_wlasny_stan/_gra).</summary>
    private async System.Threading.Tasks.Task RefreshMyPresenceAsync()
    {
        try
        {
            // The registry is read on the thread pool. A missing key yields two nulls rather than
            // an exception.
            var (kind, game) = await System.Threading.Tasks.Task.Run(() =>
            {
                using var reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\LanneRen");
                return (reg?.GetValue("lanneren_wlasny_stan") as string, reg?.GetValue("lanneren_wlasny_stan_gra") as string);
            });
            // A blank state becomes "". Any exception resets both values to "".
            _meState = string.IsNullOrWhiteSpace(kind) ? "" : kind!;
            _meGame = game ?? "";
        }
        catch { _meState = ""; _meGame = ""; }
    }

    private void RenderSocial(FriendsSnapshot snap)
    {
        // Each render also starts a profile refresh, passing a 30-second span.
        _ = FriendsProfiles.RefreshAsync(TimeSpan.FromSeconds(30));
        RenderSideMe(snap);
        RenderSideList(snap);
        RenderSelected(snap);
    }

    /// <summary>Ja na gorze panelu (avatar + nick + badge + status wlasny).</summary>
    private void RenderSideMe(FriendsSnapshot snap)
    {
        var me = snap.Me;
        // Nick falls back from the snapshot to AppNow?.username, then to "". A blank result shows
        // the localized "(no nick)" text.
        string nick = me.Nick ?? AppNow?.username ?? "";
        if (string.IsNullOrWhiteSpace(nick)) nick = L("friends_no_nick", "(bez nicku)");
        var (stateText, stateBrush) = FriendsListWindow.StateText(_meState, _meGame);

        SideMeNick.Text = nick;
        FriendBadges.SetBadges(SideMeBadge, me.Verified, me.Og, 15, false);
        SideMeState.Text = stateText;
        SideMeState.Foreground = stateBrush;
        var prof = FriendsProfiles.Me;
        // The custom status is wrapped in Polish quotes and hidden entirely when blank.
        SideMeCustom.Text = string.IsNullOrWhiteSpace(prof.Status) ? "" : $"„{prof.Status}”";
        SideMeCustom.Visibility = string.IsNullOrWhiteSpace(prof.Status) ? Visibility.Collapsed : Visibility.Visible;
        SideMeAvatar.Children.Clear();
        // The avatar is rebuilt on every render. A pending avatar takes precedence over the
        // current one.
        SideMeAvatar.Children.Add(FriendAvatar.Build(nick, stateBrush, 52, "me", prof.AvatarPending ?? prof.Avatar));
    }

    private void RenderSideList(FriendsSnapshot snap)
    {
        SideList.Children.Clear();
        // Licznik na naglowku liczy wszystkich poza offline.
        int onlineCount = snap.Friends.Count(f => f.State != "offline");
        SideHeader.Text = $"{L("friends_list", "Znajomi").ToUpperInvariant()}  {onlineCount}/{snap.Friends.Count}";

        var friends = snap.Friends.Where(f => Like(f.Nick, f.Pid)).ToList();
        // The list was already cleared above, so an early return leaves only the message. The
        // message distinguishes having no friends from having no search match.
        if (snap.Friends.Count == 0 || friends.Count == 0)
        {
            SideEmpty.Text = snap.Friends.Count == 0
                ? L("friends_empty", "Nie masz jeszcze znajomych.")
                : L("friendswin_no_match", "Nikt nie pasuje do wyszukiwania.");
            SideEmpty.Visibility = Visibility.Visible;
            return;
        }
        SideEmpty.Visibility = Visibility.Collapsed;

        // Próg 2 graczy na grę: poniżej wpadają do sekcji „Inne gry".
        var ingame = friends.Where(f => f.State == "ingame").ToList();
        // Only in-game friends with a game are grouped, by catalog key. For example, three playing
        // A, two playing B and one playing C give sections A(3) then B(2); the C player goes to
        // "Other games". OrderByDescending is stable, so groups of equal size keep first-seen
        // order.
        var gameGroups = ingame.Where(f => !string.IsNullOrWhiteSpace(f.Game))
            .GroupBy(f => FriendsGameCatalog.Key(f.Game!))
            .Where(g => g.Count() >= 2)
            .OrderByDescending(g => g.Count())
            .ToList();
        // Pids of grouped players are compared ordinally. Every in-game friend not in this set
        // lands in "other", including those with no game.
        var grouped = new HashSet<string>(gameGroups.SelectMany(g => g).Select(f => f.Pid), StringComparer.Ordinal);
        var other = ingame.Where(f => !grouped.Contains(f.Pid)).ToList();
        var online = friends.Where(f => f.State is "online" or "tray").ToList();
        // Any state other than ingame, online or tray falls into offline.
        var offline = friends.Where(f => f.State is not ("ingame" or "online" or "tray")).ToList();

        foreach (var g in gameGroups)
        {
            // The section title and icon come from the game of the group's first member.
            var info = FriendsGameCatalog.Find(g.First().Game);
            var key = "g:" + g.Key;
            SideSection(key, info.Name, g.Count(), FriendsListWindow.GameIcon(info, 20));
            // A collapsed section still draws its header; only its rows are skipped.
            if (SideCollapsed.Contains(key)) continue;
            foreach (var f in g)
                SideList.Children.Add(SideRow(f, Cap(L("friends_state_ingame", "w grze")), showGame: false));
        }
        // Sekcja „Inne gry" pod grupami gier.
        SideGroup("s:other", L("friendswin_other_games", "Inne gry"), other, showGame: true);
        SideGroup("s:online", Cap(L("friends_state_online", "online")), online, false);
        SideGroup("s:offline", Cap(L("friends_state_offline", "offline")), offline, false);
    }

    /// <summary>Zwijana sekcja z wierszami znajomych.</summary>
    private void SideGroup(string key, string title, List<FriendEntry> list, bool showGame)
    {
        // An empty list draws no header at all, so the section disappears instead of showing 0.
        if (list.Count == 0) return;
        SideSection(key, title, list.Count, null);
        if (SideCollapsed.Contains(key)) return;
        foreach (var f in list)
            SideList.Children.Add(SideRow(f, f.State switch
            {
                "ingame" when !string.IsNullOrWhiteSpace(f.Game) => FriendsGameCatalog.Find(f.Game).Name,
                "ingame" => Cap(L("friends_state_ingame", "w grze")),
                "online" => Cap(L("friends_state_online", "online")),
                "tray" => Cap(L("friends_state_tray", "online (w trayu)")),
                _ => Cap(L("friends_state_offline", "offline"))
            }, showGame));
    }

    /// <summary>Naglowek zwijanej sekcji: strzalka (zwiniety ChevronRight / rozwiniety ChevronDown)
    /// → ikona gry (o ile) → tytul + licznik po prawej. Klik = zwin/rozwin.</summary>
    private void SideSection(string key, string title, int count, UIElement? icon)
    {
        // open is true when the key is in SideCollapsed, meaning the section is collapsed; this
        // selects the collapsed glyph below.
        bool open = SideCollapsed.Contains(key);
        // A transparent background, rather than none, makes the whole row hit-testable for Tapped.
        var headRow = new Grid { Padding = new Thickness(14, 8, 14, 4), ColumnSpacing = 8, Background = new SolidColorBrush(Colors.Transparent) };
        headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // strzalka
        headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // ikona gry
        headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });  // tytul
        headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // licznik → skrajna prawa
        var arrow = new FontIcon { Glyph = open ? "\uE76C" : "\uE70D", FontFamily = SideIconFont, FontSize = 9, Foreground = SwRes("SwDimBrush"), VerticalAlignment = VerticalAlignment.Center };
        headRow.Children.Add(arrow);
        // The icon is added only if it is a FrameworkElement, in column 1. Column 1 is Auto-width,
        // so it takes no space when absent.
        if (icon is FrameworkElement fe) { Grid.SetColumn(fe, 1); headRow.Children.Add(fe); }
        var head = new TextBlock
        {
            Text = title,
            Foreground = icon != null ? SwRes("SwFgBrush") : SwRes("SwMutedBrush"),
            FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources[icon != null ? "SwFontSemiBold" : "SwFontBold"],
            FontSize = icon != null ? 13.5 : 12, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(head, 2);
        headRow.Children.Add(head);
        var countTb = new TextBlock { Text = count.ToString(), Foreground = SwRes("SwDimBrush"), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(countTb, 3);
        headRow.Children.Add(countTb);
        lanneren.Core.UiCursor.Hand(headRow);
        headRow.Tapped += (_, _) =>
        {
            // Toggling only edits the set. The redraw rebuilds every row, including this header.
            if (SideCollapsed.Contains(key)) SideCollapsed.Remove(key); else SideCollapsed.Add(key);
            // Without a stored snapshot, the toggle is remembered but not shown until the next
            // render.
            if (_lastSnap != null) RenderSideList(_lastSnap);
        };
        SideList.Children.Add(headRow);
    }
}
