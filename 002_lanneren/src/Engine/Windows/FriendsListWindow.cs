/*
 * Runs the small friends window that opens beside the system tray: a header with your own avatar
 * and presence, a list of friends grouped by game and online state, and flyouts for status,
 * privacy, invites and adding friends. The constructor subscribes to the sync, plan, catalog and
 * profile change events and starts a 45-second poll. Every change flows into Render, which
 * rebuilds the whole list from FriendsSync.Current. A static _open keeps a single instance, and
 * the Closed handler undoes the subscriptions. A shared _busy flag keeps most server calls from
 * overlapping, and the MeNote line shows their results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using lanneren.Views;
using EngineUiCursor = lanneren.Core.UiCursor;
using Sw = Microsoft.UI.Xaml;
using Win = global::Windows;
using WinGraphics = global::Windows.Graphics;
using WinSystem = global::Windows.System;

namespace lanneren.Engine.Windows
{
    /// <summary>Okno z listą znajomych przy zasobniku: podgląd statusów, wyszukiwanie, zaproszenia, dodawanie i własny status.</summary>
    public sealed partial class FriendsListWindow : AppWindowBase
    {
        /// <summary>
        /// The single live instance used by ShowOrFocus and CurrentBounds. The Closed handler
        /// clears it only if it still points at this window, so an older window closing cannot wipe
        /// a newer one.
        /// </summary>
        static FriendsListWindow? _open;
        /// <summary>
        /// Builds the window, sizes it, docks it by the tray, hooks the data sources and renders
        /// once. The Render call here can close the window straight away when no user is logged in.
        /// ShowOrFocusOnUiThread checks _closed right after construction for that reason.
        /// </summary>
        public FriendsListWindow()
        {
            InitializeComponent();
            UseResizableViewerChrome();
            SetTitleBar(TitleBar);
            SetSize(340, 700);
            SetMinSize(300, 420);
            SetMaxWidth(520);
            // Lets the window be resized and minimized but not maximized. SetMaxWidth(520) above
            // caps the width anyway, so a maximized state would not fit.
            if (AppWindow.Presenter is OverlappedPresenter op)
            {
                op.IsResizable = true;
                op.IsMaximizable = false;
                op.IsMinimizable = true;
            }
            // Runs after SetSize, because PlaceNearTray reads AppWindow.Size to clamp the height
            // and to compute the bottom-right position.
            PlaceNearTray();
            ApplyTaskbarChrome(
                L("friendswin_title", "Znajomi") + " - LanneRen",
                "Assets/Images/LanneRen-Logo-bubble.ico");
            Title = L("friendswin_title", "Znajomi") + " - LanneRen";
            // The handler sits on the root content, so a KeyDown that bubbles up from any child
            // reaches it unless that child has marked the event handled.
            if (Content is FrameworkElement keyRoot)
            {
                // Escape zamyka okno.
                keyRoot.KeyDown += (_, e) =>
                {
                    if (e.Key == WinSystem.VirtualKey.Escape)
                    {
                        e.Handled = true;
                        Close();
                    }
                };
            }

            // All four sources funnel into the same OnSyncChanged re-render. The Closed handler
            // below removes each one again, so events stop reaching a closed window.
            FriendsSync.Changed += OnSyncChanged;
            FriendsPlanInvite.Changed += OnSyncChanged;
            FriendsPlanInvite.Prefetch();
            FriendsGameCatalog.Loaded += OnSyncChanged;
            FriendsProfiles.Changed += OnSyncChanged;
            FriendsSync.Start();
            FriendsSync.RequestNow();
            FriendsGameCatalog.EnsureLoaded();
            FriendsProfiles.RefreshAsync();

            // Repeats every 45 seconds for as long as the window lives. Each tick asks for a sync,
            // refreshes profiles that are older than 30 seconds (going by the argument passed),
            // and re-reads our own presence.
            _poll = DispatcherQueue.CreateTimer();
            _poll.Interval = TimeSpan.FromSeconds(45);
            _poll.IsRepeating = true;
            _poll.Tick += (_, _) =>
            {
                // Niewidoczne okno nie odpytuje serwera.
                if (!WindowAppWindow.IsReallyVisible(this)) return;
                FriendsSync.RequestNow();
                FriendsProfiles.RefreshAsync(TimeSpan.FromSeconds(30));
                _ = RefreshMyPresenceAsync();
            };
            _poll.Start();
            // Marks the window closed first. Async continuations and queued renders check _closed
            // before they touch any UI. After that it stops the poll and detaches every handler
            // that was attached in the constructor.
            Closed += (_, _) =>
            {
                _closed = true;
                _poll.Stop();
                FriendsSync.Changed -= OnSyncChanged;
                FriendsPlanInvite.Changed -= OnSyncChanged;
                FriendsGameCatalog.Loaded -= OnSyncChanged;
                FriendsProfiles.Changed -= OnSyncChanged;
                if (ReferenceEquals(_open, this)) _open = null;
            };
            // Render draws the list from whatever snapshot is cached now. The presence read then
            // runs off the UI thread and repaints only the header once it returns.
            Render();
            _ = RefreshMyPresenceAsync();
        }

        /// <summary>
        /// Can be called from any thread. It runs directly when already on the UI dispatcher and is
        /// queued there otherwise.
        /// </summary>
        public static void ShowOrFocus()
        {
            if (UiDispatcher.CheckAccess())
            {
                ShowOrFocusOnUiThread();
                return;
            }
            UiDispatcher.BeginInvoke(ShowOrFocusOnUiThread);
        }

        internal static void ShowOrFocusOnUiThread()
        {
            // If a window already exists, a minimized one is restored and then brought forward
            // instead of a second window being created. Errors during restore are swallowed, and
            // activation still goes ahead.
            if (_open is { } w)
            {
                try { if (w.AppWindow.Presenter is OverlappedPresenter op && op.State == OverlappedPresenterState.Minimized) op.Restore(); } catch { }
                w.ActivatePainted();
                return;
            }
            var win = new FriendsListWindow();
            // Construction closes the window at once when the user is logged out (see Render).
            // Such a window is neither registered in _open nor activated.
            if (win._closed) return;
            _open = win;
            win.ActivatePainted();
        }

        /// <summary>Granice okna listy znajomych na ekranie. Null, gdy okno jest zamknięte lub niewidoczne.</summary>
        internal static WinGraphics.RectInt32? CurrentBounds
        {
            get
            {
                // Any exception while reading the window yields null, so callers only ever get a
                // rectangle or null.
                try
                {
                    if (_open is not { } w || w._closed || !WindowAppWindow.IsReallyVisible(w)) return null;
                    var p = w.AppWindow.Position;
                    var s = w.AppWindow.Size;
                    return new WinGraphics.RectInt32(p.X, p.Y, s.Width, s.Height);
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Static, so collapsed sections stay collapsed when the window is closed and reopened in
        /// the same process. The keys are "g:" plus a catalog game key, or one of "s:other",
        /// "s:online" and "s:offline".
        /// </summary>
        static readonly HashSet<string> CollapsedSections = new(StringComparer.Ordinal);
        static string SectionOther = new string(new[]
        {
            unchecked((char)(2021526537u ^ 2021526650u)), unchecked((char)(1924221928u ^ 1924221906u)),
            unchecked((char)(920048630u ^ 920048537u)), unchecked((char)(954393703u ^ 954393619u)),
            unchecked((char)(1155006844u ^ 1155006740u)), unchecked((char)(455146239u ^ 455146138u)),
            unchecked((char)(510783772u ^ 510783854u)),
        });
        static string SectionOnline = new string(new[]
        {
            unchecked((char)(1349148371u ^ 1349148320u)), unchecked((char)(1243386023u ^ 1243386013u)),
            unchecked((char)(1705061161u ^ 1705061190u)), unchecked((char)(814445669u ^ 814445579u)),
            unchecked((char)(751363881u ^ 751363909u)), unchecked((char)(721796252u ^ 721796341u)),
            unchecked((char)(775461699u ^ 775461677u)), unchecked((char)(1769649031u ^ 1769649122u)),
        });
        static string SectionOffline = new string(new[]
        {
            unchecked((char)(666953120u ^ 666953171u)), unchecked((char)(1594214086u ^ 1594214140u)),
            unchecked((char)(2097343602u ^ 2097343517u)), unchecked((char)(743942599u ^ 743942561u)),
            unchecked((char)(305999008u ^ 305999046u)), unchecked((char)(38973301u ^ 38973209u)),
            unchecked((char)(279508582u ^ 279508495u)), unchecked((char)(1153791770u ^ 1153791860u)),
            unchecked((char)(1403839576u ^ 1403839549u)),
        });

        readonly DispatcherQueueTimer _poll;
        static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
        /// <summary>
        /// _busy is shared by privacy, status, preset, upload, invite-response and add calls. While
        /// one of them runs, the others return early. _closed becomes true in the Closed handler
        /// and is never reset.
        /// </summary>
        bool _busy, _closed;
        /// <summary>
        /// Holds the last nick|avatar|state-text combination that was drawn, so RenderMe rebuilds
        /// the avatar element only when one of those parts changes.
        /// </summary>
        string? _meAvatarKey;
        string _filter = "";
        /// <summary>
        /// Our own presence as last read by RefreshMyPresenceAsync. It starts at "online" with no
        /// game until the first read completes.
        /// </summary>
        string _meState = "online", _meGame = "";
        const int StatusMaxLength = 80;
        /// <summary>
        /// The avatar review decision that has already been announced in MeNote, so the same
        /// decision is not shown again on every render.
        /// </summary>
        AvatarDecision? _shownDecision;

        /// <summary>
        /// Options for how long a custom status lasts, in seconds. The array order is the combo-box
        /// order, so index 1 (14400 s, four hours) is the default in the editor. A ttl of 0 is sent
        /// for "no limit".
        /// </summary>
        static readonly (int ttl, string key, string fb)[] StatusDurations =
        {
            (3600, "friendswin_ttl_1h", "1 godzina"),
            (14400, "friendswin_ttl_4h", "4 godziny"),
            (86400, "friendswin_ttl_1d", "1 dzień"),
            (604800, "friendswin_ttl_7d", "7 dni"),
            (0, "friendswin_ttl_none", "Bez limitu"),
        };

        static string L(string key, string fallback) => LangExtension.Get(key, fallback);

        static Brush Res(string key) => (Brush)Application.Current.Resources[key];

        /// <summary>
        /// Docks the window to the bottom-right of the work area on the display nearest the cursor,
        /// 12 px from the edges. For example, with a 1920x1040 work area at 0,0 and a 340x700
        /// window, h stays 700 and the window moves to 1568,328. On a 600 px tall work area, h
        /// becomes 576 and the window is resized first. If any call throws, the window is centered
        /// instead.
        /// </summary>
        void PlaceNearTray()
        {
            try
            {
                var work = DisplayArea.GetFromPoint(TrayIconAnchorHelper.GetCursorScreenPoint(), DisplayAreaFallback.Nearest).WorkArea;
                var size = AppWindow.Size;
                const int margin = 12;
                int h = System.Math.Min(size.Height, work.Height - margin * 2);
                if (h != size.Height) AppWindow.Resize(new WinGraphics.SizeInt32(size.Width, h));
                AppWindow.Move(new WinGraphics.PointInt32(
                    work.X + work.Width - size.Width - margin,
                    work.Y + work.Height - h - margin));
            }
            catch { CenterOnScreen(); }
        }

        // --- dane / ekran --------------------------------------------------------

        void OnSyncChanged()
        {
            // Plans are prefetched on every change, even after close. Rendering is queued through
            // TryEnqueue on the window's dispatcher rather than run inline, so the handler works
            // whichever thread raises the event, and it is skipped once the window is closed.
            FriendsPlanInvite.Prefetch();
            if (!_closed) DispatcherQueue?.TryEnqueue(Render);
        }

        /// <summary>
        /// Takes the snapshot and the tray-idle flag on the UI thread, then runs
        /// FriendsPresence.Read on the thread pool. It resumes on the UI context to store state and
        /// game and to repaint the header. The _closed check covers a window that closed during the
        /// await, and any failure leaves the previous presence on screen.
        /// </summary>
        async System.Threading.Tasks.Task RefreshMyPresenceAsync()
        {
            try
            {
                var snap = FriendsSync.Current;
                var tray = TrayIdleService.IsIdle;
                var v = await System.Threading.Tasks.Task.Run(() => FriendsPresence.Read(tray, snap));
                if (_closed) return;
                _meState = v.State;
                _meGame = v.Game;
                RenderMe(FriendsSync.Current);
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the whole window body from the current snapshot. It runs after every sync,
        /// search keystroke or section toggle, and nothing from the previous list is kept.
        /// </summary>
        void Render()
        {
            if (_closed) return;
            // Once the app is no longer logged in, friend cards and this window both close, so no
            // friend data stays on screen after logout.
            if (Application.Current is not App app || !app.IsLoggedIn)
            {
                FriendCardWindow.CloseAll();
                Close();
                return;
            }
            var snap = FriendsSync.Current;
            var status = FriendsSync.Status;
            // The header and the top bar are refreshed before any early return, so the counts and
            // invite badge update even when the list shows an empty-state message.
            RenderMe(snap);
            RenderBar(snap);
            ListPanel.Children.Clear();

            // Empty-state priority: a ban wins, then "unavailable" or "auth", and anything else
            // with no snapshot counts as still loading. For example, a null snapshot with status
            // "auth" shows the unavailable text, not the loading one.
            if (snap == null || status == "banned" || snap.Me.Banned)
            {
                string reason = status == "banned" || snap?.Me.Banned == true
                    ? L("friends_banned_title", "Znajomi są wyłączeni dla tego konta.")
                    : status == "unavailable" || status == "auth"
                    ? L("friends_unavailable", "Znajomi są chwilowo niedostępni. Spróbuj za chwilę.")
                    : L("friends_loading", "Wczytuję znajomych…");
                ShowEmpty(reason);
                return;
            }

            if (snap.Friends.Count == 0)
            {
                ShowEmpty(L("friends_empty", "Nie masz jeszcze znajomych."));
                return;
            }

            // Matches the display nick (including the no-nick placeholder) as a case-insensitive
            // substring in the current culture. An empty filter keeps everyone.
            var all = snap.Friends.Where(f => _filter.Length == 0 || Nick(f.Nick).Contains(_filter, StringComparison.CurrentCultureIgnoreCase)).ToList();
            if (all.Count == 0)
            {
                ShowEmpty(L("friendswin_no_match", "Nikt nie pasuje do wyszukiwania."));
                return;
            }
            EmptyText.Visibility = Visibility.Collapsed;
            // The warning goes at the top of the list. Because it is a child of ListPanel, the
            // first section after it is drawn with a divider.
            if (snap.Stale || status == "unavailable")
                ListPanel.Children.Add(StaleNote());

            // Gry z co najmniej dwoma znajomymi dostają własną sekcję, reszta grających trafia do "Inne gry".
            var playing = all.Where(f => f.State == "ingame").ToList();
            // Game sections are keyed by the catalog key rather than the raw game string, sorted
            // by size and then by catalog name. For example, three friends in game A, two in B and
            // one in C give sections A(3) and B(2), and the C player goes to the "other games"
            // list. Friends in game without a game name never form a group.
            var groups = playing.Where(f => !string.IsNullOrWhiteSpace(f.Game))
                .GroupBy(f => FriendsGameCatalog.Key(f.Game)).Where(g => g.Count() >= 2)
                .OrderByDescending(g => g.Count()).ThenBy(g => FriendsGameCatalog.Find(g.First().Game).Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // The pids of grouped friends, so that each in-game friend appears either in a game
            // section or in the "other games" list, never in both.
            var grouped = new HashSet<string>(groups.SelectMany(g => g).Select(f => f.Pid), StringComparer.Ordinal);
            var other = playing.Where(f => !grouped.Contains(f.Pid)).ToList();
            // Friends in the tray count as online. Every state other than ingame, online or tray
            // ends up in the offline list.
            var online = all.Where(f => f.State is "online" or "tray").ToList();
            var offline = all.Where(f => f.State is not ("ingame" or "online" or "tray")).ToList();

            // Game sections have no divider, and their rows use showGame false, because the
            // section header already shows the game icon.
            foreach (var g in groups)
            {
                var info = FriendsGameCatalog.Find(g.First().Game);
                var key = "g:" + g.Key;
                AddSection(key, info.Name, g.Count(), GameIcon(info, 22));
                if (CollapsedSections.Contains(key)) continue;
                foreach (var f in g) ListPanel.Children.Add(FriendRow(f, Capitalize(L("friends_state_ingame", "w grze")), false));
            }
            AddList("s:other", L("friendswin_other_games", "Inne gry"), other, true);
            AddList("s:online", L("friends_state_online", "online"), online, false);
            AddList("s:offline", L("friends_state_offline", "offline"), offline, false);
        }

        /// <summary>
        /// Adds one titled section with its rows. An empty list adds nothing, and a collapsed
        /// section keeps its header but drops its rows.
        /// </summary>
        void AddList(string key, string title, List<FriendEntry> list, bool showGame)
        {
            if (list.Count == 0) return;
            // A divider appears only when something is already in the panel, so the first section
            // on screen never starts with a separator line.
            AddSection(key, Capitalize(title), list.Count, null, divider: ListPanel.Children.Count > 0);
            if (CollapsedSections.Contains(key)) return;
            foreach (var f in list)
            {
                // The subtitle under the nick follows the same state mapping as StateText, except
                // that an in-game row shows only the game name here.
                string sub = f.State switch
                {
                    "ingame" when !string.IsNullOrWhiteSpace(f.Game) => FriendsGameCatalog.Find(f.Game).Name,
                    "ingame" => Capitalize(L("friends_state_ingame", "w grze")),
                    "online" => Capitalize(L("friends_state_online", "online")),
                    "tray" => Capitalize(L("friends_state_tray", "online (w trayu)")),
                    _ => Capitalize(L("friends_state_offline", "offline")),
                };
                ListPanel.Children.Add(FriendRow(f, sub, showGame));
            }
        }

        /// <summary>
        /// Only sets and shows the message. Callers must already have cleared ListPanel, and the
        /// non-empty path in Render hides the text again.
        /// </summary>
        void ShowEmpty(string text)
        {
            EmptyText.Text = text;
            EmptyText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A warning banner that is built anew on each render, because a UIElement cannot sit in
        /// two places in the tree.
        /// </summary>
        static UIElement StaleNote() => new Border
        {
            Background = Res("SwWarnSoftBrush"),
            BorderBrush = Res("SwWarnBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = (CornerRadius)Application.Current.Resources["SwRadiusS"],
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(10, 4, 10, 6),
            Child = new TextBlock
            {
                Text = L("friends_stale", "Dane mogą być nieaktualne - nie ma połączenia z serwerem."),
                Foreground = Res("SwFgBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
            },
        };

        /// <summary>
        /// Repaints our own header from the snapshot, the cached presence (_meState/_meGame) and
        /// FriendsProfiles.Me. When the snapshot is null, the nick falls back to the app's username
        /// and then to a placeholder.
        /// </summary>
        void RenderMe(FriendsSnapshot? snap)
        {
            var me = snap?.Me.Nick ?? (Application.Current as App)?.username ?? "";
            if (string.IsNullOrWhiteSpace(me)) me = L("friends_no_nick", "(bez nicku)");
            MeNick.Text = me;
            FriendBadges.SetBadges(MeBadge, snap?.Me.Verified == true, snap?.Me.Og == true, 15);
            var (stateText, dot) = StateText(_meState, _meGame);
            MeStatus.Text = stateText;
            MeStatus.Foreground = dot;
            var profile = FriendsProfiles.Me;
            MeCustom.Text = string.IsNullOrWhiteSpace(profile.Status) ? "" : "„" + profile.Status + "”";
            MeCustom.Visibility = string.IsNullOrWhiteSpace(profile.Status) ? Visibility.Collapsed : Visibility.Visible;
            // A pending upload is preferred over the approved avatar, so we see our own new
            // picture while it is still under review.
            var sent = profile.AvatarPending ?? profile.Avatar;
            var decision = FriendsProfiles.RecentAvatarDecision;
            // Shows an approval or rejection note once for each decision that differs from the one
            // last shown. Rejection uses the warning colour.
            if (decision != null && decision != _shownDecision)
            {
                _shownDecision = decision;
                ShowNote(decision.Approved
                    ? L("acct2_avatar_approved", "Zdjęcie zaakceptowane. Widzą je już znajomi.")
                    : L("acct2_avatar_rejected", "Zdjęcie odrzucone przy sprawdzeniu. Wybierz inne albo avatar z galerii."), !decision.Approved);
            }
            // The avatar element is rebuilt only when the nick, the avatar value or the state text
            // changes. Because the state text is in the key, a presence change also redraws the
            // status dot colour.
            if (!string.Equals(_meAvatarKey, me + "|" + sent + "|" + stateText, StringComparison.Ordinal))
            {
                _meAvatarKey = me + "|" + sent + "|" + stateText;
                MeAvatarHost.Children.Clear();
                MeAvatarHost.Children.Add(FriendAvatar.Build(me, dot, 52, "me", sent));
            }
            ToolTipService.SetToolTip(MeAvatarButton, L("friendswin_avatar_change", "Zmień zdjęcie profilowe"));
        }

        void RenderBar(FriendsSnapshot? snap)
        {
            // The header shows friends whose state is anything but "offline" out of the total, for
            // example "3/10". With no snapshot or no friends, only the upper-cased label is shown.
            int onlineNow = snap?.Friends.Count(f => f.State != "offline") ?? 0;
            int total = snap?.Friends.Count ?? 0;
            FriendsHeader.Text = total > 0 ? $"{L("friends_list", "Znajomi").ToUpperInvariant()}  {onlineNow}/{total}" : L("friends_list", "Znajomi").ToUpperInvariant();
            int pend = snap?.Incoming.Count ?? 0;
            InvitesBadge.Visibility = pend > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The badge caps its text at "9+" for more than nine invites. With zero invites the
            // badge is hidden, even though its text is still set.
            InvitesBadgeText.Text = pend > 9 ? "9+" : pend.ToString();
            ToolTipService.SetToolTip(InvitesButton, pend > 0 ? $"{L("friends_incoming", "Zaproszenia")} ({pend})" : L("friends_incoming", "Zaproszenia"));
            ToolTipService.SetToolTip(SearchButton, L("friendswin_search", "Szukaj znajomych"));
            ToolTipService.SetToolTip(AddButton, L("friends_add", "Dodaj znajomego"));
        }

        /// <summary>
        /// Builds a clickable section header with four columns: arrow, optional icon, title and
        /// count. Tapping it toggles the key in CollapsedSections and re-renders the list.
        /// </summary>
        void AddSection(string key, string title, int count, UIElement? icon, bool divider = false)
        {
            var collapsed = CollapsedSections.Contains(key);
            var h = new Grid
            {
                Padding = new Thickness(12, 7, 12, 5), ColumnSpacing = 8,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Margin = new Thickness(0, divider ? 6 : 2, 0, 0),
            };
            // Column 1 stays empty (Auto, zero width) for sections without an icon, so the title
            // column index is the same for both header kinds.
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var arrow = new FontIcon
            {
                Glyph = collapsed ? "\uE76C" : "\uE70D",
                FontFamily = IconFont, FontSize = 10,
                Foreground = Res("SwDimBrush"), VerticalAlignment = VerticalAlignment.Center,
            };
            h.Children.Add(arrow);
            // Headers with an icon are game sections. They get a larger, full-colour semibold
            // title, while state sections use a smaller, muted bold label.
            if (icon is not null)
            {
                Grid.SetColumn((FrameworkElement)icon, 1);
                h.Children.Add(icon);
            }
            var label = new TextBlock
            {
                Text = title,
                Foreground = Res(icon is null ? "SwMutedBrush" : "SwFgBrush"),
                FontFamily = (FontFamily)Application.Current.Resources[icon is null ? "SwFontBold" : "SwFontSemiBold"],
                FontSize = icon is null ? 12.5 : 14,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(label, 2);
            h.Children.Add(label);
            var cnt = new TextBlock { Text = count.ToString(), Foreground = Res("SwDimBrush"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(cnt, 3);
            h.Children.Add(cnt);

            // The divider line and the header are wrapped together, so both are added as one child
            // of ListPanel.
            if (divider)
            {
                var wrap = new StackPanel();
                wrap.Children.Add(new Border
                {
                    Height = 1, Background = Res("SwLineBrush"), Margin = new Thickness(12, 0, 12, 0),
                });
                wrap.Children.Add(h);
                ListPanel.Children.Add(wrap);
            }
            else ListPanel.Children.Add(h);
            EngineUiCursor.Hand(h);
            // The transparent background set above makes the whole header row hit-testable, not
            // only its text. Handled stops the tap from bubbling further.
            h.Tapped += (_, e) =>
            {
                e.Handled = true;
                if (!CollapsedSections.Remove(key)) CollapsedSections.Add(key);
                Render();
            };
        }

        /// <summary>
        /// Builds one friend row with an optional game icon, avatar, nick with badges and chips,
        /// and a subtitle. Tapping opens the player card, and right-tapping opens a menu with card,
        /// send and plan actions.
        /// </summary>
        UIElement FriendRow(FriendEntry f, string sub, bool showGame)
        {
            var stateColor = StateText(f.State, f.Game).Item2;
            // Uses the same offline rule as Render. Offline rows are drawn at 62% opacity.
            bool offline = f.State is not ("ingame" or "online" or "tray");
            // Rows in the "other games" list start at 12 px and use a game column. Other rows have
            // no game cell, so 26 px of padding indents them under the section arrow instead.
            var row = new Grid
            {
                Padding = new Thickness(showGame ? 12 : 26, 5, 12, 5), ColumnSpacing = 10,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Opacity = offline ? 0.62 : 1.0,
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (showGame)
            {
                // Pusta komórka tej samej szerokości trzyma wyrównanie, gdy gry nie ma.
                UIElement gameCell = f.State == "ingame" && !string.IsNullOrWhiteSpace(f.Game)
                    ? GameIcon(FriendsGameCatalog.Find(f.Game), 20)
                    : new Border { Width = 20, Height = 20 };
                if (gameCell is FrameworkElement ge)
                {
                    ge.VerticalAlignment = VerticalAlignment.Center;
                    if (f.State == "ingame" && !string.IsNullOrWhiteSpace(f.Game))
                        ToolTipService.SetToolTip(ge, FriendsGameCatalog.Find(f.Game).Name);
                }
                row.Children.Add(gameCell);
            }
            var prof = FriendsProfiles.Of(f.Pid);
            var nick = Nick(f.Nick);
            var avatar = FriendAvatar.Build(nick, stateColor, 36, f.Pid, prof?.Avatar);
            // A custom status replaces the subtitle. The only exception is an in-game friend in
            // the "other games" list, where it is appended after the game name, for example "Game
            // · back soon".
            if (!string.IsNullOrWhiteSpace(prof?.Status)) sub = f.State == "ingame" && showGame
                ? sub + " · " + prof.Status
                : prof.Status;
            Grid.SetColumn(avatar, 1);
            row.Children.Add(avatar);
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            var nicky = new WrapPanel { Orientation = Orientation.Horizontal };
            nicky.Children.Add(new TextBlock
            {
                Text = nick, Foreground = Res(f.State == "ingame" ? "SwAccHiBrush" : "SwFgBrush"),
                FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
                FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 190,
            });
            FriendBadges.AddTo(nicky, f.Verified, f.Og, 15);
            if (f.Pro) nicky.Children.Add(new Border
            {
                Style = (Style)Application.Current.Resources["SwBadgePro"], VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "PRO", Style = (Style)Application.Current.Resources["SwBadgeProText"] },
            });
            var activePlan = FriendsPlanInvite.PlanFor(f.Pid);
            if (activePlan != null) nicky.Children.Add(FriendsPlanInvite.Chip(activePlan));
            // Applies one spacing to every child of the wrap panel, including the nick text
            // itself, so the badges and chips sit evenly after it.
            foreach (var chip in nicky.Children)
                if (chip is FrameworkElement fc) fc.Margin = new Thickness(0, 1, 6, 1);
            col.Children.Add(nicky);
            col.Children.Add(new TextBlock { Text = sub, Foreground = stateColor, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(col, 2);
            row.Children.Add(col);

            // The idle brush is the transparent background set at creation, which keeps the row
            // hit-testable once the hover ends. PointerCanceled also restores it.
            var hover = Res("SwRowBrush");
            Brush idle = row.Background;
            row.PointerEntered += (_, _) => row.Background = hover;
            row.PointerExited += (_, _) => row.Background = idle;
            row.PointerCanceled += (_, _) => row.Background = idle;
            // Klik otwiera kartę gracza, prawy przycisk - menu.
            EngineUiCursor.Hand(row);
            ToolTipService.SetToolTip(row, string.IsNullOrWhiteSpace(prof?.Status) ? L("friendswin_open_card", "Kliknij, aby otworzyć kartę gracza") : prof!.Status);
            row.Tapped += (_, e) =>
            {
                e.Handled = true;
                FriendCardWindow.ShowFor(f.Pid);
            };
            // A new context menu is built for each row on every render. The handlers capture f, so
            // they act on the entry from the snapshot that drew this row.
            var menu = new MenuFlyout();
            var card = new MenuFlyoutItem { Text = L("friends_card_kicker", "Karta gracza"), Icon = new FontIcon { Glyph = "\uE77B", FontFamily = IconFont } };
            card.Click += (_, _) => FriendCardWindow.ShowFor(f.Pid);
            menu.Items.Add(card);
            var send = new MenuFlyoutSubItem { Text = L("friends_send", "Wyślij…"), Icon = new FontIcon { Glyph = "\uE724", FontFamily = IconFont } };
            // The items of the menu built by FriendsSend are copied with ToList and re-added under
            // the submenu. Their results are shown in MeNote as normal notes.
            foreach (var i in FriendsSend.BuildMenu(f, text => ShowNote(text, false)).Items.ToList()) send.Items.Add(i);
            menu.Items.Add(send);
            var plan = FriendsPlanInvite.BuildItem(f, (t, ok) => ShowNote(t, !ok));
            menu.Items.Add(plan);
            // Each time the menu opens, the plan item is brought up to date for this friend and a
            // prefetch is started.
            menu.Opening += (_, _) => { FriendsPlanInvite.Sync(plan, f.Pid); FriendsPlanInvite.Prefetch(); };
            FlyoutBase.SetAttachedFlyout(row, menu);
            // The flyout opens at the pointer position within the row instead of at a fixed
            // anchor.
            row.RightTapped += (_, e) =>
            {
                e.Handled = true;
                menu.ShowAt(row, new FlyoutShowOptions { Position = e.GetPosition(row) });
            };
            return row;
        }

        /// <summary>
        /// Prefers a local icon path over a remote URL, and the chosen source must parse as an
        /// absolute URI. The bitmap is decoded at twice the display size (a 22 px icon decodes to
        /// 44 px wide). A missing source, an invalid URI or a failure falls back to a glyph at 75%
        /// of the size.
        /// </summary>
        internal static UIElement GameIcon(FriendsGameCatalog.GameInfo game, double size)
        {
            var source = game.IconPath ?? game.IconUrl;
            if (!string.IsNullOrEmpty(source) && Uri.TryCreate(source, UriKind.Absolute, out var uri))
            {
                try
                {
                    return new Border
                    {
                        Width = size, Height = size, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center,
                        Child = new Image
                        {
                            Source = new BitmapImage(uri) { DecodePixelWidth = (int)(size * 2) },
                            Stretch = Stretch.UniformToFill,
                        },
                    };
                }
                catch { }
            }
            return new FontIcon
            {
                Glyph = "\uE7FC", FontFamily = IconFont, FontSize = size * 0.75, Width = size,
                Foreground = Res("SwAccHiBrush"), VerticalAlignment = VerticalAlignment.Center,
            };
        }

        /// <summary>
        /// Maps a presence state to a label and a brush, used for our own header and for friend
        /// avatars and subtitles. For example, "ingame" with a game gives "W grze: " plus the
        /// catalog name in the accent brush. Any unknown state falls to the offline label and the
        /// dim brush.
        /// </summary>
        internal static (string, Brush) StateText(string state, string game) => state switch
        {
            "ingame" when !string.IsNullOrWhiteSpace(game) => (Capitalize(L("friends_state_ingame", "w grze")) + ": " + FriendsGameCatalog.Find(game).Name, Res("SwAccBrush")),
            "ingame" => (Capitalize(L("friends_state_ingame", "w grze")), Res("SwAccBrush")),
            "online" => (Capitalize(L("friends_state_online", "online")), Res("SwAccHiBrush")),
            "tray" => (Capitalize(L("friends_state_tray", "online (w trayu)")), Res("SwMutedBrush")),
            _ => (Capitalize(L("friends_state_offline", "offline")), Res("SwDimBrush")),
        };

        static string Nick(string nick) => !string.IsNullOrWhiteSpace(nick) ? nick : L("friends_no_nick", "(bez nicku)");

        /// <summary>
        /// Upper-cases only the first character with the current culture and leaves the rest as it
        /// is, for example "w grze" becomes "W grze". Null or empty input is returned unchanged.
        /// </summary>
        static string Capitalize(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

        /// <summary>
        /// Opens a deep link in the main window. Links that do not normalize are ignored. Without a
        /// main window, the link is stored in DeepLink.Pending instead of being raised.
        /// </summary>
        internal static void OpenInApp(string raw)
        {
            var link = DeepLink.Normalize(raw);
            if (link == null) return;
            var main = App.ResolveMainWindow();
            if (main == null)
            {
                DeepLink.Pending = link;
                return;
            }
            App.ShowMainWindowFromTray(main);
            DeepLink.Raise(link);
        }

        void OpenApp_Click(object sender, Sw.RoutedEventArgs e) => OpenInApp("friends");

        /// <summary>
        /// The custom title bar needs its own minimize button, which goes through the overlapped
        /// presenter.
        /// </summary>
        void Minimize_Click(object sender, Sw.RoutedEventArgs e)
        {
            if (AppWindow.Presenter is OverlappedPresenter op) op.Minimize();
        }

        void Close_Click(object sender, Sw.RoutedEventArgs e) => Close();

        // --- status --------------------------------------------------------------

        void StatusMenu_Opening(object sender, object e)
        {
            // The menu is rebuilt on every open, so the edit/clear labels and the privacy toggles
            // reflect the current profile and snapshot.
            StatusMenu.Items.Clear();
            var snap = FriendsSync.Current;
            StatusMenu.Items.Add(new MenuFlyoutItem { Text = L("friendswin_status_auto", "Status ustawia się sam: online, w trayu albo w grze."), IsEnabled = false });
            var edit = new MenuFlyoutItem
            {
                Text = string.IsNullOrWhiteSpace(FriendsProfiles.Me.Status) ? L("friendswin_status_set", "Ustaw własny status…") : L("friendswin_status_edit", "Zmień własny status…"),
                Icon = new FontIcon { Glyph = "\uE70F", FontFamily = IconFont },
            };
            // Queued on the dispatcher instead of called inline, so the status editor flyout opens
            // after this menu item's click handler has returned.
            edit.Click += (_, _) => DispatcherQueue.TryEnqueue(ShowStatusEditor);
            StatusMenu.Items.Add(edit);
            if (!string.IsNullOrWhiteSpace(FriendsProfiles.Me.Status))
            {
                var clear = new MenuFlyoutItem { Text = L("friendswin_status_clear", "Usuń własny status"), Icon = new FontIcon { Glyph = "\uE711", FontFamily = IconFont } };
                clear.Click += async (_, _) => await SaveStatusAsync("", 0, null);
                StatusMenu.Items.Add(clear);
            }
            StatusMenu.Items.Add(new MenuFlyoutSeparator());
            if (snap != null)
            {
                int privacy = snap.Me.Privacy;
                // Privacy bit 4 set means the game is shown to friends. Bit 32 works the other way
                // round: when it is set, invites are refused. That is why the invites toggle is
                // checked when the bit is clear and passes the negated value.
                var game = new ToggleMenuFlyoutItem { Text = L("friendswin_show_game", "Pokazuj znajomym, w co gram"), IsChecked = (privacy & 4) != 0 };
                game.Click += async (_, _) => await SetPrivacyBitAsync(4, game.IsChecked);
                StatusMenu.Items.Add(game);
                var invites = new ToggleMenuFlyoutItem { Text = L("friendswin_accept_invites", "Przyjmuj zaproszenia do znajomych"), IsChecked = (privacy & 32) == 0 };
                invites.Click += async (_, _) => await SetPrivacyBitAsync(32, !invites.IsChecked);
                StatusMenu.Items.Add(invites);
                StatusMenu.Items.Add(new MenuFlyoutSeparator());
            }
            var refresh = new MenuFlyoutItem { Text = L("friends_refresh", "Odśwież"), Icon = new FontIcon { Glyph = "\uE72C", FontFamily = IconFont } };
            refresh.Click += (_, _) =>
            {
                FriendsSync.RequestNow();
                _ = RefreshMyPresenceAsync();
            };
            StatusMenu.Items.Add(refresh);
            var openApp = new MenuFlyoutItem { Text = L("friendswin_open_app_menu", "Otwórz Znajomych w aplikacji"), Icon = new FontIcon { Glyph = "\uE8A7", FontFamily = IconFont } };
            openApp.Click += (_, _) => OpenInApp("friends");
            StatusMenu.Items.Add(openApp);
        }

        /// <summary>
        /// Sends the snapshot's privacy value with one bit set or cleared, then asks for a sync.
        /// The toggles read the new value from the next snapshot. Without a snapshot, or while
        /// another call runs, nothing is sent.
        /// </summary>
        async System.Threading.Tasks.Task SetPrivacyBitAsync(int bit, bool on)
        {
            if (_busy) return;
            var snap = FriendsSync.Current;
            if (snap == null) return;
            _busy = true;
            try
            {
                // For example, privacy 5 with bit 4 cleared sends 1, and privacy 5 with bit 32 set
                // sends 37.
                int privacy = on ? snap.Me.Privacy | bit : snap.Me.Privacy & ~bit;
                await FriendsApi.CallAsync("friends_set_privacy", new() { ["privacy"] = privacy.ToString() });
                FriendsSync.RequestNow();
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Builds the status editor flyout in code and anchors it to MeButton. It contains a text
        /// box limited to StatusMaxLength with a live counter, an expiry combo, and an inline error
        /// line that SaveStatusAsync fills in.
        /// </summary>
        void ShowStatusEditor()
        {
            var box = new TextBox
            {
                Style = (Style)Application.Current.Resources["SwInputBare"],
                MaxLength = StatusMaxLength,
                Text = FriendsProfiles.Me.Status ?? "",
                PlaceholderText = L("friendswin_status_placeholder", "np. gram w CS2, nie przeszkadzać"),
            };
            var counter = new TextBlock { FontSize = 11, Foreground = Res("SwDimBrush"), HorizontalAlignment = HorizontalAlignment.Right };
            void UpdateCounter() => counter.Text = $"{box.Text.Length}/{StatusMaxLength}";
            UpdateCounter();
            box.TextChanged += (_, _) => UpdateCounter();
            var ttl = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, MinWidth = 140 };
            foreach (var d in StatusDurations) ttl.Items.Add(new ComboBoxItem { Content = L(d.key, d.fb), Tag = d.ttl });
            // Index 1 of StatusDurations is four hours, so a newly opened editor defaults to that
            // expiry.
            ttl.SelectedIndex = 1;
            var error = new TextBlock { FontSize = 12, Foreground = Res("SwWarnBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            var save = new Button { Style = (Style)Application.Current.Resources["SwAccentButton"], Content = L("friendswin_save", "Zapisz") };
            var cancel = new Button { Style = (Style)Application.Current.Resources["SwGhostButton"], Content = L("friends_cancel", "Anuluj") };
            var panel = new StackPanel { Width = 300, Spacing = 8 };
            panel.Children.Add(new TextBlock
            {
                Text = L("friendswin_status_title", "Własny status"), Foreground = Res("SwFgBrush"),
                FontFamily = (FontFamily)Application.Current.Resources["SwFontBold"], FontSize = 14,
            });
            panel.Children.Add(new Border
            {
                Background = Res("SwBgBrush"), BorderBrush = Res("SwCtlLineBrush"), BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)Application.Current.Resources["SwRadiusS"],
                Padding = new Thickness(10, 5, 10, 5), Child = box,
            });
            panel.Children.Add(counter);
            var ttlRow = new Grid { ColumnSpacing = 8 };
            ttlRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ttlRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ttlRow.Children.Add(new TextBlock
            {
                Text = L("friendswin_status_ttl", "Wygaśnie po"), Foreground = Res("SwMutedBrush"),
                FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
            });
            Grid.SetColumn(ttl, 1);
            ttlRow.Children.Add(ttl);
            panel.Children.Add(ttlRow);
            panel.Children.Add(error);
            panel.Children.Add(new TextBlock
            {
                Text = L("friendswin_status_rules", "Bez wulgaryzmów, linków i danych kontaktowych. Status sprawdza serwer."),
                Style = (Style)Application.Current.Resources["SwDimText"], FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(cancel);
            buttons.Children.Add(save);
            panel.Children.Add(buttons);
            var flyout = new Flyout { Content = panel, Placement = FlyoutPlacementMode.Bottom };

            async System.Threading.Tasks.Task SaveAsync()
            {
                // The seconds come from the selected item's int Tag, and 0 is used when nothing is
                // selected. The save button is disabled during the call, and the flyout closes
                // only on success, so errors stay visible next to the input.
                int seconds = ttl.SelectedItem is ComboBoxItem { Tag: int s } ? s : 0;
                save.IsEnabled = false;
                try
                {
                    if (await SaveStatusAsync(box.Text, seconds, error)) flyout.Hide();
                }
                finally { save.IsEnabled = true; }
            }

            cancel.Click += (_, _) => flyout.Hide();
            save.Click += async (_, _) => await SaveAsync();
            // Enter saves from the text box and is marked handled, so it does not go any further.
            box.KeyDown += async (_, e) =>
            {
                if (e.Key != WinSystem.VirtualKey.Enter) return;
                e.Handled = true;
                await SaveAsync();
            };
            flyout.Opened += (_, _) => box.Focus(FocusState.Programmatic);
            flyout.ShowAt(MeButton);
        }

        /// <summary>
        /// Sends the trimmed text and ttl and returns true on success. On success it stores the
        /// server's text and expiry in our profile. On failure it maps the error code to a message
        /// and puts it in the inline error block, or in MeNote when none is given. It returns false
        /// without any message while another call is busy.
        /// </summary>
        async System.Threading.Tasks.Task<bool> SaveStatusAsync(string text, int ttlSeconds, TextBlock? error)
        {
            if (_busy) return false;
            _busy = true;
            try
            {
                var r = await FriendsApi.CallAsync("friends_status_set", new() { ["text"] = (text ?? "").Trim(), ["ttl"] = ttlSeconds.ToString() });
                if (r.Ok)
                {
                    string? status = null;
                    long exp = 0;
                    // When the reply has no status object, status stays null and exp 0, which
                    // clears the local status. The clear menu item relies on this by sending empty
                    // text.
                    if (r.Root.TryGetProperty("status", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        status = FriendsSnapshot.NullableStr(s, "t");
                        exp = (long)FriendsSnapshot.Num(s, "exp");
                    }
                    FriendsProfiles.SetMine(FriendsProfiles.Me with { Status = status, StatusExp = exp });
                    HideNote();
                    return true;
                }
                string message = r.Error switch
                {
                    "status_blocked" => StatusReasonText(FriendsSnapshot.Str(r.Root, "reason")),
                    "limit" => L("friendswin_status_limit", "Za dużo zmian statusu. Spróbuj za godzinę."),
                    "not_deployed" => L("friendswin_status_not_deployed", "Serwer jeszcze nie obsługuje własnych statusów. Ta funkcja ruszy po aktualizacji serwera."),
                    "unavailable" => L("friendswin_status_unavailable", "Brak połączenia z serwerem. Status nie został zapisany, spróbuj za chwilę."),
                    "auth" => L("friends_err_auth", "Zaloguj się ponownie w aplikacji."),
                    "too_big" or "bad_input" => L("friendswin_status_bad_input", "Serwer nie przyjął tego statusu. Skróć go i spróbuj ponownie."),
                    _ => string.Format(L("friendswin_status_error", "Nie udało się zapisać statusu (kod: {0})."), r.Error),
                };
                // The clear menu item passes no error block, so its failures end up in the header
                // note.
                if (error != null)
                {
                    error.Text = message;
                    error.Visibility = Visibility.Visible;
                }
                else ShowNote(message, true);
                return false;
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Turns the server's rejection reason into a user message. The too_long message takes
        /// StatusMaxLength (80) as its number, and unknown or missing reasons get a generic text.
        /// </summary>
        static string StatusReasonText(string? reason) => reason switch
        {
            "too_long" => string.Format(L("friendswin_status_too_long", "Status może mieć najwyżej {0} znaków."), StatusMaxLength),
            "personal" => L("friendswin_status_personal", "Nie podawaj w statusie e-maila, telefonu ani numerów kart."),
            "violence" => L("friendswin_status_violence", "Status zawiera groźby lub przemoc."),
            "profanity" => L("friendswin_status_profanity", "Status zawiera wulgaryzmy. Napisz go inaczej."),
            "self_harm" => L("friendswin_status_self_harm", "Status dotyczy samookaleczenia. Jeśli potrzebujesz pomocy, porozmawiaj z kimś bliskim."),
            "hate" => L("friendswin_status_hate", "Status zawiera obraźliwe treści."),
            "scam" => L("friendswin_status_scam", "Status wygląda na oszustwo lub reklamę (darmowe skiny, nitro, krypto, zaproszenia Discord)."),
            "link" => L("friendswin_status_link", "Linki w statusie są niedozwolone (poza lanneren.com, YouTube, Twitch i Kick)."),
            "spam" => L("friendswin_status_spam", "Status wygląda na spam (powtórzenia, same wielkie litery, ciąg emotek)."),
            "sexual" => L("friendswin_status_sexual", "Status zawiera treści seksualne."),
            "harassment" => L("friendswin_status_harassment", "Status wygląda na nękanie lub obrażanie innych."),
            "illicit" => L("friendswin_status_illicit", "Status zachęca do czegoś nielegalnego."),
            "empty" => L("friendswin_status_empty", "Status jest pusty."),
            _ => L("friendswin_status_blocked", "Tego statusu nie można ustawić."),
        };

        /// <summary>
        /// A single note line is shared by status, avatar, send and plan messages, so each new
        /// message replaces the previous one. The warn flag picks the warning brush instead of the
        /// accent brush.
        /// </summary>
        void ShowNote(string text, bool warn)
        {
            MeNote.Text = text;
            MeNote.Foreground = Res(warn ? "SwWarnBrush" : "SwAccHiBrush");
            MeNote.Visibility = Visibility.Visible;
        }

        void HideNote() => MeNote.Visibility = Visibility.Collapsed;

        // --- zdjęcie profilowe ---------------------------------------------------

        void MeAvatarButton_Click(object sender, Sw.RoutedEventArgs e) =>
            AvatarMenu.Show(MeAvatarButton, new AvatarMenu.Actions(PickAvatarAsync, SetPresetAsync, RemoveAvatarAsync));

        /// <summary>
        /// On success, both the approved and the pending avatar are cleared locally, so the header
        /// falls back to the default avatar on the next render.
        /// </summary>
        async System.Threading.Tasks.Task RemoveAvatarAsync()
        {
            var r = await FriendsApi.CallAsync("friends_avatar_remove", null);
            if (r.Ok) FriendsProfiles.SetMine(FriendsProfiles.Me with { Avatar = null, AvatarPending = null });
            else ShowNote(AvatarErrorText(r.Error, FriendsSnapshot.Str(r.Root, "reason")), true);
        }

        void ShowAvatarGallery() => AvatarGallery.Show(MeAvatarButton, FriendsProfiles.Me.Avatar, SetPresetAsync);

        /// <summary>
        /// Sets a gallery avatar and stores the server's "av" value, or "preset:" plus the id when
        /// the reply lacks it. Any pending upload is dropped. If another call is busy, a note says
        /// so instead of returning silently.
        /// </summary>
        async System.Threading.Tasks.Task SetPresetAsync(string id)
        {
            if (_busy)
            {
                ShowNote(L("friendswin_avatar_busy", "Poczekaj chwilę, poprzednia zmiana jeszcze się zapisuje."), true);
                return;
            }
            _busy = true;
            ShowNote(L("friendswin_avatar_saving", "Zapisuję avatar…"), false);
            try
            {
                var r = await FriendsApi.CallAsync("friends_avatar_set", new() { ["preset"] = id });
                if (r.Ok)
                {
                    FriendsProfiles.SetMine(FriendsProfiles.Me with { Avatar = FriendsSnapshot.NullableStr(r.Root, "av") ?? "preset:" + id, AvatarPending = null });
                    ShowNote(L("friendswin_avatar_preset_ok", "Avatar ustawiony. Znajomi zobaczą go przy najbliższym odświeżeniu listy."), false);
                }
                else ShowNote(AvatarErrorText(r.Error, FriendsSnapshot.Str(r.Root, "reason")), true);
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Opens the picker and cropper before _busy is set. A null image without failure means the
        /// user cancelled, and nothing happens.
        /// </summary>
        async System.Threading.Tasks.Task PickAvatarAsync()
        {
            if (_busy) return;
            var (image, failed) = await AvatarCropWindow.PickAndCropAsync(this);
            if (failed)
            {
                ShowNote(L("friendswin_avatar_bad", "Nie da się wczytać tego pliku. Wybierz PNG, JPG lub WEBP."), true);
                return;
            }
            if (image == null) return;
            _busy = true;
            ShowNote(L("friendswin_avatar_uploading", "Wysyłam i sprawdzam zdjęcie…"), false);
            try
            {
                var r = await FriendsApi.CallAsync("friends_avatar_set", new() { ["img"] = image });
                if (r.Ok)
                {
                    var pending = FriendsSnapshot.NullableStr(r.Root, "pending");
                    // A pending value of "0" from the server means nothing is waiting for review.
                    // It is stored as null, so the note is hidden instead of showing the review
                    // message.
                    if (pending == "0") pending = null;
                    FriendsProfiles.SetMine(FriendsProfiles.Me with { Avatar = FriendsSnapshot.NullableStr(r.Root, "av"), AvatarPending = pending });
                    if (pending != null) ShowNote(L("friendswin_avatar_review", "Zdjęcie wysłane. Pokażemy je znajomym, gdy przejdzie sprawdzenie."), false);
                    else HideNote();
                    return;
                }
                ShowNote(AvatarErrorText(r.Error, FriendsSnapshot.Str(r.Root, "reason")), true);
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Custom uploads need a login and an admin licence, or a pro licence type that is neither
        /// a trial nor a partner trial.
        /// </summary>
        internal static bool CanUploadAvatar()
        {
            if (Application.Current is not App app || !app.IsLoggedIn) return false;
            if (app.license_admin) return true;
            return App.IsProLicenseType(app.license_type) && !app.trialbool && !app.trialPartner;
        }

        /// <summary>
        /// Maps avatar error codes to messages. "limit" has two meanings: with reason "strikes" it
        /// is the lock after repeated rejections, and otherwise it is the daily change limit.
        /// </summary>
        internal static string AvatarErrorText(string? code, string reason) => code switch
        {
            "need_pro" => L("friendswin_avatar_need_pro", "Własne zdjęcie profilowe jest w PRO. Z galerii LanneRen możesz wybrać za darmo."),
            "avatar_rejected" => L("friendswin_avatar_rejected", "To zdjęcie zostało odrzucone: wygląda na nagość lub treść 18+. Wybierz inne."),
            "limit" => reason == "strikes"
                ? L("friendswin_avatar_locked", "Zbyt wiele odrzuconych zdjęć. Zmiana zdjęcia jest zablokowana na 24 godziny.")
                : L("friendswin_avatar_limit", "Własne zdjęcie można zmienić najwyżej 3 razy na dobę, łącznie w aplikacji i na stronie. Avatar z galerii możesz wybrać bez limitu."),
            "too_big" => L("friendswin_avatar_too_big", "Plik jest za duży."),
            "too_small" => L("friendswin_avatar_too_small", "Zdjęcie jest za małe (minimum 32×32 px)."),
            "bad_image" or "bad_format" => L("friendswin_avatar_bad", "Nie da się wczytać tego pliku. Wybierz PNG, JPG lub WEBP."),
            "not_deployed" => L("friendswin_avatar_not_deployed", "Serwer nie obsługuje jeszcze zdjęć profilowych. Spróbuj po aktualizacji."),
            "unavailable" => L("friends_unavailable", "Znajomi są chwilowo niedostępni. Spróbuj za chwilę."),
            "auth" => L("friends_err_auth", "Zaloguj się ponownie w aplikacji."),
            _ => L("friends_err_server", "Coś poszło nie tak. Spróbuj ponownie."),
        };

        // --- wyszukiwanie --------------------------------------------------------

        void Search_Click(object sender, Sw.RoutedEventArgs e)
        {
            // Hiding the search row with an active filter clears the box. That raises TextChanged
            // and re-renders the full list.
            bool show = SearchRow.Visibility != Visibility.Visible;
            SearchRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show) SearchBox.Focus(FocusState.Programmatic);
            else if (_filter.Length > 0) SearchBox.Text = "";
        }

        /// <summary>
        /// Filters on the trimmed text, so spaces alone count as no filter. Each keystroke
        /// re-renders the whole list.
        /// </summary>
        void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _filter = (SearchBox.Text ?? "").Trim();
            Render();
        }

        void SearchBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Escape najpierw czyści wpisany filtr.
            if (e.Key == WinSystem.VirtualKey.Escape && SearchBox.Text.Length > 0)
            {
                // Handling the event stops the bubbling KeyDown before it reaches the root handler
                // that closes the window. The first Escape clears the filter, and a second one
                // closes the window.
                e.Handled = true;
                SearchBox.Text = "";
            }
        }

        void InvitesFlyout_Opening(object sender, object e) => RenderInvites();

        /// <summary>
        /// Rebuilt on every flyout open from the current snapshot. It shows a title, then either a
        /// "no invites" line or one row per incoming invite, each with accept and decline buttons.
        /// </summary>
        void RenderInvites()
        {
            InvitesPanel.Children.Clear();
            var snap = FriendsSync.Current;
            InvitesPanel.Children.Add(new TextBlock
            {
                Text = L("friends_incoming", "Zaproszenia"), Foreground = Res("SwFgBrush"),
                FontFamily = (FontFamily)Application.Current.Resources["SwFontBold"], FontSize = 14,
            });
            if (snap == null || snap.Incoming.Count == 0)
            {
                InvitesPanel.Children.Add(new TextBlock
                {
                    Text = L("friendswin_no_invites", "Brak oczekujących zaproszeń."),
                    Style = (Style)Application.Current.Resources["SwMutedText"], FontSize = 12.5,
                });
                return;
            }
            // While we still have no nick, a warning is shown and accept is disabled below.
            // Decline stays available.
            if (snap.Me.NeedsNick)
                InvitesPanel.Children.Add(new TextBlock
                {
                    Text = L("friends_err_need_nick", "Najpierw wybierz nick."),
                    Foreground = Res("SwWarnBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
                });
            foreach (var p in snap.Incoming)
            {
                var grid = new Grid { ColumnSpacing = 6 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var nick = Nick(p.Nick);
                grid.Children.Add(FriendAvatar.Build(nick, Res("SwLineBrush"), 28, "", null));
                var nickLabel = new TextBlock
                {
                    Text = nick, Foreground = Res("SwFgBrush"), FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                };
                Grid.SetColumn(nickLabel, 1);
                grid.Children.Add(nickLabel);
                var acc = SmallButton("\uE8FB", L("friends_accept", "Akceptuj"), true);
                acc.IsEnabled = !snap.Me.NeedsNick;
                acc.Click += async (_, _) => await RespondAsync(p.Pid, true);
                Grid.SetColumn(acc, 2);
                grid.Children.Add(acc);
                var rej = SmallButton("\uE711", L("friends_decline", "Odrzuć"), false);
                rej.Click += async (_, _) => await RespondAsync(p.Pid, false);
                Grid.SetColumn(rej, 3);
                grid.Children.Add(rej);
                InvitesPanel.Children.Add(grid);
            }
        }

        /// <summary>
        /// The button shows only a glyph, so the tooltip text is also set as its automation name
        /// for screen readers.
        /// </summary>
        static Button SmallButton(string glyph, string tip, bool accent)
        {
            var b = new Button
            {
                Style = (Style)Application.Current.Resources[accent ? "SwAccentButton" : "SwGhostButton"],
                Padding = new Thickness(8, 4, 8, 4), MinWidth = 0,
                Content = new FontIcon { Glyph = glyph, FontFamily = IconFont, FontSize = 12 },
            };
            ToolTipService.SetToolTip(b, tip);
            AutomationProperties.SetName(b, tip);
            return b;
        }

        /// <summary>
        /// Answers one invite and asks for a sync. The flyout is hidden after the call whatever the
        /// result, but not when the call was skipped because another one was busy.
        /// </summary>
        async System.Threading.Tasks.Task RespondAsync(string pid, bool accept)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                await FriendsApi.ByPid("friends_respond", pid, new() { ["accept"] = accept ? "1" : "0" });
                FriendsSync.RequestNow();
            }
            finally { _busy = false; }
            InvitesFlyout.Hide();
        }

        // --- dodawanie -----------------------------------------------------------

        void AddFlyout_Opened(object sender, object e)
        {
            // Resets the previous result and fills in our code, or an ellipsis before the first
            // snapshot. The copy buttons stay disabled until a code or invite link exists. Focus
            // goes to the input.
            AddResult.Visibility = Visibility.Collapsed;
            var snap = FriendsSync.Current;
            var code = snap?.Me.Code ?? "";
            MyCodeText.Text = code.Length > 0 ? code : "…";
            CopyCodeButton.IsEnabled = code.Length > 0;
            CopyLinkButton.IsEnabled = !string.IsNullOrEmpty(snap?.Invite);
            CopyCodeLabel.Text = L("friends_copy", "Kopiuj");
            CopyLinkLabel.Text = L("friendswin_copy_link", "Skopiuj link zaproszenia");
            AddBox.Focus(FocusState.Programmatic);
        }

        void CopyCode_Click(object sender, Sw.RoutedEventArgs e)
        {
            if (FriendsSync.Current?.Me.Code is { Length: > 0 } code)
                CopyWithFeedback(code, CopyCodeLabel, L("friends_copy", "Kopiuj"));
        }

        void CopyLink_Click(object sender, Sw.RoutedEventArgs e)
        {
            if (FriendsSync.Current?.Invite is { Length: > 0 } invite)
                CopyWithFeedback(invite, CopyLinkLabel, L("friendswin_copy_link", "Skopiuj link zaproszenia"));
        }

        /// <summary>
        /// Puts the text on the clipboard and swaps the label to a "copied" text for 1.6 seconds.
        /// If the clipboard call throws, the method returns without any feedback. The one-shot
        /// timer stops itself and skips the restore once the window is closed.
        /// </summary>
        void CopyWithFeedback(string text, TextBlock label, string restore)
        {
            try
            {
                var package = new Win.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(text);
                Win.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            }
            catch { return; }
            label.Text = L("friendswin_copied", "Skopiowano ✓");
            var t = DispatcherQueue.CreateTimer();
            t.Interval = TimeSpan.FromSeconds(1.6);
            t.IsRepeating = false;
            t.Tick += (_, _) =>
            {
                t.Stop();
                if (!_closed) label.Text = restore;
            };
            t.Start();
        }

        void AddBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Enter reuses Add_Click with a fresh RoutedEventArgs, so typing and clicking take the
            // same path.
            if (e.Key == WinSystem.VirtualKey.Enter) { e.Handled = true; Add_Click(sender, new Sw.RoutedEventArgs()); }
        }

        /// <summary>
        /// An async void event handler: it sends either a code or a nick to friends_add, shows the
        /// result under the input, and asks for a sync whether or not the call succeeded. Empty
        /// input, or a call while another one is busy, does nothing.
        /// </summary>
        async void Add_Click(object sender, Sw.RoutedEventArgs e)
        {
            var text = (AddBox.Text ?? "").Trim();
            if (text.Length == 0 || _busy) return;
            _busy = true;
            try
            {
                // Counts as a code when the text contains an invite-link "/f/" path, or is two
                // groups of four letters or digits, optionally with an "sw" prefix and a space or
                // hyphen. For example, "abcd-1234" and "sw abcd1234" are sent as codes. "player"
                // is sent as a nick, and an eight-character alphanumeric nick such as "gamer123"
                // also matches as a code.
                bool isCode = text.Contains("/f/", StringComparison.OrdinalIgnoreCase)
                              || Regex.IsMatch(text, @"^(sw[\s-]?)?[a-z0-9]{4}[\s-]?[a-z0-9]{4}$", RegexOptions.IgnoreCase);
                var r = await FriendsApi.CallAsync("friends_add", isCode ? new() { ["code"] = text } : new() { ["nick"] = text });
                AddResult.Foreground = Res(r.Ok ? "SwAccHiBrush" : "SwWarnBrush");
                if (r.Ok)
                {
                    AddBox.Text = "";
                    // The state "accepted" in the reply means we are now friends. Any other
                    // successful reply is treated as a sent invitation, and the input is cleared
                    // in both cases.
                    AddResult.Text = FriendsSnapshot.Str(r.Root, "state") == "accepted"
                        ? L("friends_add_accepted", "Jesteście znajomymi.")
                        : L("friends_add_sent", "Zaproszenie wysłane.");
                }
                else AddResult.Text = AddError(r.Error);
                AddResult.Visibility = Visibility.Visible;
                FriendsSync.RequestNow();
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Maps friends_add error codes to messages. Unknown or missing codes fall back to the
        /// generic server error.
        /// </summary>
        static string AddError(string? code) => code switch
        {
            "not_found" => L("friends_err_not_found", "Nie ma osoby z takim kodem lub nickiem."),
            "self" => L("friends_err_self", "To twój własny kod."),
            "need_nick" => L("friends_err_need_nick", "Najpierw wybierz nick."),
            "already" => L("friends_err_already", "Już jesteście znajomymi albo zaproszenie czeka."),
            "full" => L("friends_err_full", "Lista znajomych jest pełna."),
            "limit" => L("friends_err_limit", "Dzienny limit wyczerpany. Spróbuj jutro."),
            "invites_off" => L("friends_err_invites_off", "Ta osoba nie przyjmuje zaproszeń do znajomych."),
            "auth" => L("friends_err_auth", "Zaloguj się ponownie w aplikacji."),
            "unavailable" => L("friends_unavailable", "Znajomi są chwilowo niedostępni. Spróbuj za chwilę."),
            _ => L("friends_err_server", "Coś poszło nie tak. Spróbuj ponownie."),
        };
    }
}
