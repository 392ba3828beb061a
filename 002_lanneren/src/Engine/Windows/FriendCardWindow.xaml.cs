/*
 * Shows one card window per friend pid, tracked in the static Open dictionary: ShowFor creates the
 * window on the UI thread or brings an existing one forward. The constructor sizes and places the
 * window, subscribes to the static sync, profile and game-catalog events, draws the header from
 * the current friends snapshot and starts loading the friend's shared cards. Each data change
 * redraws the header, and the header closes the window once the user is logged out or the friend
 * is missing from a non-stale snapshot. The body lists the friend's per-device cards next to a
 * locally built card, with callbacks that apply settings. Remove and block go through a
 * confirmation bar. Closing unsubscribes the handlers and drops the entry from Open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Management;
using lanneren.Services;
using lanneren.Views;

namespace lanneren.Engine.Windows
{
    public sealed partial class FriendCardWindow : AppWindowBase
    {
        /// <summary>Jedno okno per znajomy. Kliknięcie awataru w liście przenosi na przód zamiast otwierać drugie.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, FriendCardWindow> Open = new(StringComparer.Ordinal);

        /// <summary>Jedno okno na osobę — drugi klik weźmie istniejące na przód.</summary>
        public static void ShowFor(string pid)
        {
            // An empty pid is ignored, so no window is ever keyed by an empty string.
            if (string.IsNullOrEmpty(pid)) return;
            // Off the UI thread the call re-posts itself and returns, so Open is only read and
            // written on the UI thread.
            if (!UiDispatcher.CheckAccess()) { UiDispatcher.BeginInvoke(() => ShowFor(pid)); return; }
            if (Open.TryGetValue(pid, out var existing))
            {
                // A minimized card is restored before activation, and any exception from the
                // presenter is swallowed so activation still runs.
                try { if (existing.AppWindow.Presenter is OverlappedPresenter op && op.State == OverlappedPresenterState.Minimized) op.Restore(); } catch { }
                existing.ActivatePainted();
                return;
            }
            var w = new FriendCardWindow(pid);
            // The constructor can close the window itself when RenderHeader finds the user logged
            // out or the friend gone. The Closed handler then sets _closed, so the window is
            // neither registered nor shown.
            if (w._closed) return;
            Open[pid] = w;
            w.ActivatePainted();
        }

        /// <summary>Zamyka wszystkie otwarte karty.</summary>
        public static void CloseAll()
        {
            // Close raises Closed, which removes the entry from Open, so the loop walks a copy to
            // avoid changing the dictionary while enumerating it.
            foreach (var w in Open.Values.ToList()) { try { w.Close(); } catch { } }
        }

        private static string L(string key, string fallback) => LangExtension.Get(key, fallback);

        /// <summary>Odwołania do zasobów tylko w handlerach — inicjalizator pola okna byłby wykonany na etapie InitializeComponent(), przed połączeniem kontrolek i bindingów.</summary>
        private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

        private readonly string _pid;
        /// <summary>
        /// _closed is set by the Closed handler and checked after every await and in event
        /// callbacks. _busy keeps one confirmed action running at a time.
        /// </summary>
        private bool _closed, _busy;
        /// <summary>Akcja potwierdzona paskiem (usunięcie · blokada).</summary>
        private Func<Task>? _confirm;

        private FriendCardWindow(string pid)
        {
            _pid = pid;
            InitializeComponent();
            UseResizableViewerChrome();
            SetTitleBar(TitleBar);
            SetSize(460, 660);
            SetMinSize(380, 420);
            if (AppWindow.Presenter is OverlappedPresenter op)
            {
                op.IsResizable = true; op.IsMaximizable = false; op.IsMinimizable = true;
            }
            Place();
            RemoveItem.Text = L("friends_remove", "Usuń ze znajomych");
            BlockItem.Text = L("friends_block", "Zablokuj");
            BarCancel.Content = L("friends_cancel", "Anuluj");
            // Esc zamyka kartę.
            if (Content is FrameworkElement content) content.KeyDown += (_, e) =>
            {
                if (e.Key != VirtualKey.Escape) return;
                e.Handled = true;
                Close();
            };

            // These are static events, so the Closed handler must unsubscribe all three. Otherwise
            // the publishers would keep calling into a closed window and keep it alive.
            FriendsSync.Changed += OnDataChanged;
            FriendsProfiles.Changed += OnDataChanged;
            FriendsGameCatalog.Loaded += OnDataChanged;
            // If the catalog is not ready yet, its Loaded event redraws the header so game names
            // and icons can resolve.
            FriendsGameCatalog.EnsureLoaded();
            Closed += (_, _) => { _closed = true; FriendsSync.Changed -= OnDataChanged; FriendsProfiles.Changed -= OnDataChanged; FriendsGameCatalog.Loaded -= OnDataChanged; Open.Remove(_pid); };

            // The header is drawn at once from the cached snapshot, and the body shows a loading
            // text until LoadCardAsync replaces it.
            RenderHeader();
            BodyHost.Content = Muted(L("friends_loading", "Wczytuję…"));
            _ = LoadCardAsync();
            // A profile refresh raises FriendsProfiles.Changed, which redraws the header with the
            // avatar and custom status.
            _ = FriendsProfiles.RefreshAsync(TimeSpan.FromSeconds(20));
        }

        private void Place()
        {
            try
            {
                var size = AppWindow.Size;
                var wa = DisplayArea.GetFromPoint(TrayIconAnchorHelper.GetCursorScreenPoint(), DisplayAreaFallback.Nearest).WorkArea;
                // The height is clamped to the work area minus 24 px, so a 660 px card on a 600 px
                // work area becomes 576 px tall.
                var h = Math.Min(size.Height, wa.Height - 24);
                if (h != size.Height) AppWindow.Resize(new global::Windows.Graphics.SizeInt32(size.Width, h));
                // Open.Count does not yet include this window, so the offset cycles 0, 24, … 120
                // px. With 7 cards open it is 24 * (7 % 6) = 24.
                var off = 24 * (Open.Count % 6);                     // kolejne karty odsuwane, żeby nie leżały idealnie jedna na drugiej
                // With no list window, the card sits in the bottom-right corner of the work area
                // with a 12 px margin, shifted by the offset.
                var x = wa.X + wa.Width - size.Width - 12 - off;
                var y = wa.Y + wa.Height - h - 12 - off;
                if (FriendsListWindow.CurrentBounds is { } lb)       // karta wyrasta z listy — lista po prawej → karta po lewej
                {
                    // With the list open, the card goes to its left with an 8 px gap, for example
                    // list X 1500 and width 460 with offset 0 gives x = 1032, never less than the
                    // work area's left edge plus 8.
                    x = Math.Max(wa.X + 8, lb.X - size.Width - 8 - off);
                    // The top aligns with the list top plus the offset, clamped so the card stays
                    // at least 8 px inside the top and bottom of the work area.
                    y = Math.Max(wa.Y + 8, Math.Min(lb.Y + off, wa.Y + wa.Height - h - 8));
                }
                AppWindow.Move(new global::Windows.Graphics.PointInt32(x, y));
            }
            catch { CenterOnScreen(); }
        }

        private FriendEntry? Friend
        {
            get
            {
                var snap = FriendsSync.Current;
                // Read fresh on every access from the current snapshot. It is null when there is
                // no snapshot or the pid is not in it.
                return snap == null ? null : snap.Friends.FirstOrDefault(f => f.Pid == _pid);
            }
        }

        private void OnDataChanged()
        { if (!_closed) DispatcherQueue?.TryEnqueue(RenderHeader); }

        private void RenderHeader()
        {
            if (_closed) return;
            if (Application.Current is not App app || !app.IsLoggedIn) { Close(); return; }
            var f = Friend;
            if (f == null)
            {
                // A missing friend closes the card only when the snapshot is not stale. With a
                // stale or null snapshot the header is left as it was.
                if (FriendsSync.Current is { Stale: false }) Close();    // ktoś zniknął z listy (usunięcie z innego miejsca)
                return;
            }
            var nick = string.IsNullOrWhiteSpace(f.Nick) ? L("friends_no_nick", "(bez nicku)") : f.Nick;
            NickText.Text = nick;
            Title = nick + " - LanneRen";

            while (NickRow.Children.Count > 1) NickRow.Children.RemoveAt(1);      // zostaje pierwszy element: TextBlock z nickiem
            FriendBadges.AddTo(NickRow, f.Verified, f.Og, 20);
            if (f.Pro) NickRow.Children.Add(new Border
            {
                Style = (Style)Application.Current.Resources["SwBadgePro"],
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "PRO", Style = (Style)Application.Current.Resources["SwBadgeProText"] },
            });

            var (stateLabel, stateBrush) = FriendsListWindow.StateText(f.State, f.Game);
            StateText.Text = stateLabel;
            StateText.Foreground = stateBrush;

            var prof = FriendsProfiles.Of(_pid);
            AvatarHost.Children.Clear();
            AvatarHost.Children.Add(FriendAvatar.Build(nick, stateBrush, 76, _pid, prof?.Avatar));

            // The game row shows only for the "ingame" state with a non-blank game id.
            if (f.State == "ingame" && !string.IsNullOrWhiteSpace(f.Game))
            {
                var game = FriendsGameCatalog.Find(f.Game);
                GameText.Text = game.Name;
                GameIconHost.Children.Clear();
                GameIconHost.Children.Add(FriendsListWindow.GameIcon(game, 20));
                GameRow.Visibility = Visibility.Visible;
            }
            else GameRow.Visibility = Visibility.Collapsed;

            if (!string.IsNullOrWhiteSpace(prof?.Status))
            {
                CustomStatusText.Text = "„" + prof!.Status + "”";
                CustomStatusBox.Visibility = Visibility.Visible;
            }
            else CustomStatusBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>cards.get + zbudowanie karty — lokalna karta poza wątkiem UI; renderowanie karty na UI.</summary>
        private async Task LoadCardAsync()
        {
            FriendsResult r;
            // If the request throws, the method returns and the loading placeholder stays.
            try { r = await FriendsApi.ByPid("friends_card_get", _pid); }
            catch { return; }
            // The window may have closed during the await, so nothing is written to its controls.
            if (_closed) return;
            if (!r.Ok)
            {
                // Only the "not_found" error means the friend has shared no card. Every other
                // error shows the temporary-unavailability text.
                BodyHost.Content = Muted(r.Error == "not_found"
                    ? L("friendscard_no_card", "Ten znajomy nie udostępnił jeszcze karty gracza.")
                    : L("friends_unavailable", "Znajomi są chwilowo niedostępni. Spróbuj za chwilę."));
                return;
            }

            var privacy = FriendsSnapshot.Int(r.Root, "privacy");
            var cards = new List<(string Device, JsonElement Card)>();
            if (r.Root.TryGetProperty("cards", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                // n counts every array element, including skipped ones, so an unnamed third
                // element is numbered 3 even if the second was skipped.
                int n = 0;
                foreach (var item in arr.EnumerateArray())
                {
                    n++;
                    if (!item.TryGetProperty("card", out var c) || c.ValueKind != JsonValueKind.Object) continue;
                    var name = FriendsSnapshot.Str(item, "deviceName");
                    // Clone detaches the card element from the response's JSON document so it
                    // stays usable later.
                    cards.Add((name.Length > 0 ? name : string.Format(L("friends_device_n", "Komputer {0}"), n), c.Clone()));
                }
            }

            // Lokalna karta — do porównania wartości.
            JsonElement mine;
            try
            {
                // The local card is built on the thread pool and cloned out of its parsed
                // document. On any failure an empty object is used, so the comparison still has a
                // value.
                var json = await Task.Run(() => FriendsCardBuilder.BuildJson());
                mine = JsonDocument.Parse(json).RootElement.Clone();
            }
            catch { mine = JsonDocument.Parse("{}").RootElement.Clone(); }
            if (_closed) return;

            var pro = Application.Current is App aa && aa.HasProCatalog();
            var friend = Friend;
            var nickLabel = friend != null && !string.IsNullOrWhiteSpace(friend.Nick) ? friend.Nick : L("friends_no_nick", "(bez nicku)");

            // Three callbacks: apply one setting value, open that setting in the main window, and
            // apply a list setting with a merge flag. A successful apply calls ForceNextUpload so
            // the user's own card is sent again.
            var actions = new FriendCardContent.Actions(
                (key, value) =>
                {
                    if (!SettingsShareExport.ApplyOne(key, value)) return Task.FromResult(false);
                    FriendsCardBuilder.ForceNextUpload();
                    return Task.FromResult(true);
                },
                key =>
                {
                    // Ustawienie z karty — otwiera odpowiednią opcję w oknie głównym.
                    var f = FriendsSettingCatalog.Find(key);
                    // Keys not found in the settings catalog are ignored, as is a missing main
                    // window.
                    if (f is null) return;
                    var mw = App.ResolveMainWindow();
                    if (mw is null) return;
                    App.ShowMainWindowFromTray(mw);
                    mw.AppShell?.NavigateToOption(f.Nav, f.Highlight, f.Pro, FriendsSettingCatalog.Title(key));
                },
                (key, items, merge) =>
                {
                    if (!SettingsShareExport.ApplyList(key, items, merge)) return Task.FromResult(false);
                    FriendsCardBuilder.ForceNextUpload();
                    return Task.FromResult(true);
                });

            try
            {
                // Building the content can throw, and any exception replaces the body with a
                // generic error text.
                BodyHost.Content = cards.Count == 0
                    ? Muted(L("friendscard_no_card", "Ten znajomy nie udostępnił jeszcze karty gracza."))
                    : FriendCardContent.Build(cards, privacy, nickLabel, mine, pro, actions, friend?.Pid ?? "");
            }
            catch { BodyHost.Content = Muted(L("friends_err_server", "Coś poszło nie tak. Spróbuj ponownie.")); }
        }

        private static TextBlock Muted(string text) => new()
        {
            Text = text,
            Foreground = Res("SwMutedBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        };

        private void OpenApp_Click(object sender, RoutedEventArgs e)
        {
            var f = Friend;
            if (f == null) return;
            var menu = FriendsSend.BuildMenu(f, text => FriendsToast.Show(L("friends_title", "Znajomi"), text), null);
            menu.ShowAt(OpenAppButton);
        }

        /// <summary>
        /// Remove and block do not act directly: they fill the confirmation bar, and the action
        /// runs only after BarConfirm_Click.
        /// </summary>
        private void Remove_Click(object sender, RoutedEventArgs e) => AskConfirm(
            L("friends_remove_confirm", "Usunąć tę osobę ze znajomych?"), L("friends_remove", "Usuń ze znajomych"),
            () => RunAndCloseAsync("friends_remove"));

        private void Block_Click(object sender, RoutedEventArgs e) => AskConfirm(
            L("friends_block_confirm", "Zablokować tę osobę? Nie będzie mogła cię zaprosić ani niczego ci wysłać."), L("friends_block", "Zablokuj"),
            () => RunAndCloseAsync("friends_block"));

        private void AskConfirm(string text, string confirm, Func<Task> action)
        {
            // The pending action lives in _confirm until it is confirmed, or until cancel or
            // ShowMessage clears it.
            _confirm = action;
            BarText.Text = text;
            BarText.Foreground = Res("SwFgBrush");
            BarConfirm.Content = confirm;
            BarConfirm.Visibility = Visibility.Visible;
            BarCancel.Visibility = Visibility.Visible;
            Bar.Visibility = Visibility.Visible;
        }

        private void ShowMessage(string text)
        {
            _confirm = null;
            BarText.Text = text;
            BarText.Foreground = Res("SwWarnBrush");
            BarConfirm.Visibility = Visibility.Collapsed;
            // ShowMessage turns the cancel button into a close button, and BarCancel_Click
            // restores the "Anuluj" label.
            BarCancel.Content = L("friends_close", "Zamknij");
            BarCancel.Visibility = Visibility.Visible;
            Bar.Visibility = Visibility.Visible;
        }

        private void BarCancel_Click(object sender, RoutedEventArgs e)
        {
            _confirm = null;
            Bar.Visibility = Visibility.Collapsed;
            BarCancel.Content = L("friends_cancel", "Anuluj");
        }

        private async void BarConfirm_Click(object sender, RoutedEventArgs e)
        {
            // The action is captured before the await, and the button is disabled, so a second
            // click cannot start it twice. The finally block re-enables the button even when the
            // action throws.
            if (_busy || _confirm == null) return;
            var action = _confirm;
            _busy = true;
            BarConfirm.IsEnabled = false;
            try { await action(); }
            finally { _busy = false; BarConfirm.IsEnabled = true; }
        }

        private async Task RunAndCloseAsync(string action)
        {
            FriendsResult r;
            try { r = await FriendsApi.ByPid(action, _pid); }
            catch { r = FriendsResult.Fail("network", ""); }
            // A sync is requested on success and failure alike, so the friends list catches up
            // with the server's state.
            FriendsSync.RequestNow();
            if (r.Ok) { Close(); return; }
            // "unavailable" and "auth" errors share the temporary-unavailability message, and
            // every other error gets the generic one.
            var key = r.Error is "unavailable" or "auth" ? "friends_unavailable" : "friends_err_server";
            ShowMessage(L(key, r.Error is "unavailable" or "auth" ? "Znajomi są chwilowo niedostępni. Spróbuj za chwilę." : "Coś poszło nie tak. Spróbuj ponownie."));
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        { if (AppWindow.Presenter is OverlappedPresenter op) op.Minimize(); }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
