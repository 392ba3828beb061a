/*
 * Builds the rows of the friends screen: incoming invitations, friends, outgoing invitations and
 * blocked people from a FriendsSnapshot, plus the shares held in the _shares field. Each Render
 * method clears its panel, shows or hides its card by count, and adds one Row per entry. That
 * row's buttons call RunAsync with an action name and the entry's Id, some only after a danger
 * confirmation through ConfirmThenAsync. The Button, MenuItem and Row helpers build the controls
 * in code, with styles from the app's or this control's resources. The click handlers below read
 * the add, nick and privacy inputs, choose which keys to send, and clear an input box only when
 * the result reports Ok.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Engine;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace lanneren.Views
{
    public sealed partial class FriendsView : UserControl
    {
        /// <summary>
        /// Fills the incoming-invitation panel. Accept is disabled while snap.Me.NeedsNick is true,
        /// so a user without a nick can still decline or block but not accept. Block asks for
        /// confirmation first and runs the "block" action only after a yes.
        /// </summary>
        private void RenderIncoming(FriendsSnapshot snap)
        {
            // Clearing first keeps repeated renders from stacking duplicate rows.
            IncomingList.Children.Clear();
            // The whole card collapses when there are no invitations, and the title shows the
            // count, e.g. three invitations give "(3)".
            IncomingCard.Visibility = snap.Incoming.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            IncomingTitle.Text = $"{L("friends_incoming", "Zaproszenia")} ({snap.Incoming.Count})";
            foreach (var p in snap.Incoming)
                IncomingList.Children.Add(Row(Nick(p.Nick), null, null, p.Demo, false, p.Verified,
                    Button(L("friends_accept", "Akceptuj"), accent: true, enabled: !snap.Me.NeedsNick,
                        click: async () => await RunAsync("accept", p.Id, okText: L("friends_ok_accepted", "Jesteście znajomymi.")), glyph: "\uE8FB"),
                    Button(L("friends_decline", "Odrzuć"), enabled: true,
                        click: async () => await RunAsync("decline", p.Id, okText: L("friends_ok_declined", "Zaproszenie odrzucone.")), glyph: "\uE711"),
                    Button(L("friends_block", "Zablokuj"),
                        click: () => ConfirmThenAsync(L("friends_block_confirm", "Zablokować tę osobę? Nie będzie mogła wysyłać Ci zaproszeń."),
                            L("friends_block", "Zablokuj"),
                            async () => await RunAsync("block", p.Id, okText: L("friends_ok_blocked", "Zablokowano."))), glyph: "\uE8F8")));
        }

        /// <summary>
        /// Each friend gets one row with a state dot and label from StateLabel, a card button, a
        /// send button whose flyout comes from BuildSendMenu, and a "more" flyout with remove,
        /// block and report. Unlike the other lists, friends pass f.Pro, so the PRO badge can show.
        /// An empty list shows the empty-state text instead of hiding the card.
        /// </summary>
        private void RenderFriends(FriendsSnapshot snap)
        {
            FriendsList.Children.Clear();
            FriendsTitle.Text = $"{L("friends_list", "Znajomi")} ({snap.Friends.Count})";
            FriendsEmpty.Visibility = snap.Friends.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The foreach variable is fresh on each pass, so each lambda below acts on its own
            // friend's Id.
            foreach (var f in snap.Friends)
            {
                var (label, brush) = StateLabel(f);
                // An icon-only button: empty text keeps the icon spacing at zero, and the tip
                // supplies the tooltip and automation name.
                var more = Button("", enabled: true, glyph: "\uE712", tip: L("friends_more", "Więcej"));
                var menu = new MenuFlyout();
                menu.Items.Add(MenuItem(L("friends_remove", "Usuń ze znajomych"),
                    click: () => ConfirmThenAsync(L("friends_remove_confirm", "Usunąć tę osobę ze znajomych?"),
                        L("friends_remove", "Usuń"),
                        async () => await RunAsync("remove", f.Id, okText: L("friends_ok_removed", "Usunięto ze znajomych.")))));
                menu.Items.Add(MenuItem(L("friends_block", "Zablokuj"),
                    click: () => ConfirmThenAsync(L("friends_block_confirm", "Zablokować tę osobę? Nie będzie mogła wysyłać Ci zaproszeń."),
                        L("friends_block", "Zablokuj"),
                        async () => await RunAsync("block", f.Id, okText: L("friends_ok_blocked", "Zablokowano.")))));
                // Report runs without a confirmation, unlike remove and block.
                menu.Items.Add(MenuItem(L("friends_report", "Zgłoś"),
                    click: () => ReportAsync(f.Id, null)));
                more.Flyout = menu;

                var send = Button(L("friends_send", "Wyślij…"), glyph: "\uE724");
                send.Flyout = BuildSendMenu(f);

                FriendsList.Children.Add(Row(Nick(f.Nick), label, brush, f.Demo, f.Pro, f.Verified,
                    Button(L("friends_card", "Karta"), enabled: true, click: async () => await ShowCardAsync(f), glyph: "\uE77B"),
                    send, more));
            }
        }

        /// <summary>
        /// Outgoing rows offer only cancel. The card is hidden when nothing is pending, and no
        /// title count is set here.
        /// </summary>
        private void RenderOutgoing(FriendsSnapshot snap)
        {
            OutgoingList.Children.Clear();
            OutgoingCard.Visibility = snap.Outgoing.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var p in snap.Outgoing)
                OutgoingList.Children.Add(Row(Nick(p.Nick), null, null, p.Demo, false, p.Verified,
                    Button(L("friends_cancel", "Anuluj"), enabled: true,
                        click: async () => await RunAsync("cancel", p.Id, okText: L("friends_ok_canceled", "Zaproszenie anulowane.")), glyph: "\uE711")));
        }

        /// <summary>
        /// Blocked people get a single unblock action, which runs without confirmation.
        /// </summary>
        private void RenderBlocked(FriendsSnapshot snap)
        {
            BlockedList.Children.Clear();
            BlockedCard.Visibility = snap.Blocked.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var p in snap.Blocked)
                BlockedList.Children.Add(Row(Nick(p.Nick), null, null, p.Demo, false, p.Verified,
                    Button(L("friends_unblock", "Odblokuj"), enabled: true,
                        click: async () => await RunAsync("unblock", p.Id, okText: L("friends_ok_unblocked", "Odblokowano.")), glyph: "\uE785")));
        }

        /// <summary>
        /// Renders pending shares from the _shares field rather than from a snapshot, so it must be
        /// called again whenever _shares changes.
        /// </summary>
        private void RenderShares()
        {
            SharesList.Children.Clear();
            SharesCard.Visibility = _shares.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var s in _shares)
            {
                // A request, or a share with a blank title, shows only the kind label. Otherwise
                // the title is appended, e.g. kind "xh" with title "Night" gives the xh label
                // followed by ": Night".
                string desc = s.Kind == "request" || string.IsNullOrWhiteSpace(s.Title)
                    ? KindLabel(s.Kind)
                    : KindLabel(s.Kind) + ": " + s.Title;
                // Uses the short Row overload, so shares never show PRO or verified badges, and
                // the null brush means no status dot. The sender nick is not passed through Nick,
                // so a blank nick stays blank.
                SharesList.Children.Add(Row(s.FromNick, desc, null, false,
                    Button(L("friends_share_open", "Otwórz"), accent: true, enabled: true,
                        click: async () => await OpenShareAsync(s), glyph: "\uE8A7"),
                    Button(L("friends_decline", "Odrzuć"), enabled: true,
                        click: async () => await HandleDeclineShareAsync(s), glyph: "\uE711")));
            }
        }

        // ---------- helpers

        private static string Nick(string nick) => string.IsNullOrWhiteSpace(nick) ? L("friends_no_nick", "(bez nicku)") : nick;

        /// <summary>
        /// Maps a friend's State to its label and to the brush used for the row's status dot.
        /// "ingame" appends the game name when one is present, e.g. Game "Chess" yields the in-game
        /// label plus ": Chess". Any other value, null included, falls through to offline.
        /// </summary>
        private static (string label, Brush brush) StateLabel(FriendEntry f)
        {
            switch (f.State)
            {
                case "ingame":
                    return (L("friends_state_ingame", "w grze") + (string.IsNullOrEmpty(f.Game) ? "" : ": " + f.Game), Theme("SwAccBrush"));
                case "online":
                    return (L("friends_state_online", "online"), Theme("SwAccHiBrush"));
                case "tray":
                    return (L("friends_state_tray", "online (w trayu)"), Theme("SwMutedBrush"));
                default:
                    return (L("friends_state_offline", "offline"), Theme("SwDimBrush"));
            }
        }

        /// <summary>
        /// Unknown kinds fall through and are shown as the raw kind string.
        /// </summary>
        private static string KindLabel(string kind) => kind switch
        {
            "request" => L("friends_kind_request", "Prośba o ustawienia"),
            "xh"      => L("friends_kind_xh", "Celownik"),
            "pro"     => L("friends_kind_pro", "Profil PRO"),
            "settings"=> L("friends_kind_settings", "Ustawienia"),
            _         => kind,
        };

        /// <summary>
        /// Builds a row action button; with a glyph, the content becomes an icon plus optional
        /// text, with 6 px spacing only when the text is non-empty. Text must not be null, since
        /// its Length is read. Accent buttons take the app-wide accent style and others take this
        /// control's small style. The tooltip and automation name come from tip, else from text,
        /// and an empty result sets neither. The click delegate is awaited inside an async void
        /// handler.
        /// </summary>
        private Button Button(string text, bool accent = false, bool enabled = true, Func<Task> click = null,
            string glyph = null, string tip = null)
        {
            object content = text;
            if (glyph != null)
            {
                var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = text.Length > 0 ? 6 : 0 };
                sp.Children.Add(new FontIcon { Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
                if (text.Length > 0)
                    sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
                content = sp;
            }
            var b = new Button { Content = content, IsEnabled = enabled,
                Style = accent ? (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwAccentButton"]
                               : (Style)Resources["FrSmallButton"] };
            var tipText = tip ?? text;
            if (tipText.Length > 0)
            {
                ToolTipService.SetToolTip(b, tipText);
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(b, tipText);
            }
            if (click != null) b.Click += async (_, __) => await click();
            return b;
        }

        /// <summary>
        /// Unlike Button, click is required here, because it is subscribed without a null check.
        /// </summary>
        private static MenuFlyoutItem MenuItem(string text, Func<Task> click, string glyph = null)
        {
            var item = new MenuFlyoutItem { Text = text };
            if (glyph != null) item.Icon = MenuGlyph(glyph);
            item.Click += async (_, __) => await click();
            return item;
        }

        // Generic list row: title (+ optional subtitle), then action buttons.
        private static Grid Row(string title, string sub, Brush subBrush, bool demo, params UIElement[] actions)
            => Row(title, sub, subBrush, demo, false, false, actions);

        /// <summary>
        /// Lays out two columns. The star column holds a horizontal stack of status dot, title,
        /// badges and subtitle, and the auto column on the right holds the actions. Long titles
        /// therefore trim with an ellipsis instead of pushing the buttons out. The dot appears only
        /// when subBrush is non-null, and the subtitle only when it is non-empty.
        /// </summary>
        private static Grid Row(string title, string sub, Brush subBrush, bool demo, bool pro, bool verified, params UIElement[] actions)
        {
            var g = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 4, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
            if (subBrush != null)
            {
                // status dot
                left.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 8, Height = 8, Fill = subBrush,
                    VerticalAlignment = VerticalAlignment.Center });
            }
            left.Children.Add(new TextBlock { Text = title, Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SwFgBrush"],
                FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            // Badge order is fixed: verified, then demo, then PRO, then the subtitle.
            if (verified) left.Children.Add(FriendBadges.Verified(17));
            if (demo)
            {
                var db = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1),
                    BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SwWarnBrush"],
                    Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SwWarnSoftBrush"],
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = "D", FontSize = 10.5, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                        Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SwWarnBrush"],
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                ToolTipService.SetToolTip(db, L("friends_demo_badge", "Konto demo"));
                left.Children.Add(db);
            }
            if (pro)
            {
                var pb = new Border { Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwBadgePro"],
                    Child = new TextBlock { Text = "PRO", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwBadgeProText"] } };
                ToolTipService.SetToolTip(pb, L("friends_pro_badge", "Ma LanneRen PRO"));
                left.Children.Add(pb);
            }
            if (!string.IsNullOrEmpty(sub))
                left.Children.Add(new TextBlock { Text = sub, Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SwMutedBrush"],
                    FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            g.Children.Add(left);

            var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            foreach (var a in actions) right.Children.Add(a);
            // Actions are added in the order passed, so callers control their left-to-right order.
            Grid.SetColumn(right, 1);
            g.Children.Add(right);
            return g;
        }

        /// <summary>
        /// Turns an error code from a result into user text. Any unknown or null code falls back to
        /// the generic server error message.
        /// </summary>
        internal static string ErrText(string code) => code switch
        {
            "auth"       => L("friends_err_auth", "Zaloguj się ponownie w aplikacji."),
            "not_found"  => L("friends_err_not_found", "Nie ma osoby z takim kodem lub nickiem."),
            "already"    => L("friends_err_already", "Już jesteście znajomymi albo zaproszenie czeka."),
            "full"       => L("friends_err_full", "Lista znajomych jest pełna."),
            "invites_off"=> L("friends_err_invites_off", "Ta osoba nie przyjmuje zaproszeń do znajomych."),
            "self"       => L("friends_err_self", "To twój własny kod."),
            "nick_taken" => L("friends_err_nick_taken", "Ten nick jest zajęty."),
            "nick_invalid"=>L("friends_err_nick_invalid", "Ten nick jest niedozwolony (3-24 znaki: litery, cyfry, _ . -)."),
            "nick_cooldown"=>L("friends_err_nick_cooldown", "Nick można zmienić raz na 30 dni."),
            "need_nick"  => L("friends_err_need_nick", "Najpierw wybierz nick."),
            "limit"      => L("friends_err_limit", "Dzienny limit wyczerpany. Spróbuj jutro."),
            "too_big"    => L("friends_err_too_big", "To jest za duże do wysłania."),
            "need_pro"   => L("friends_err_need_pro", "Ta funkcja wymaga PRO."),
            "banned"     => L("friends_banned_title", "Znajomi są wyłączeni dla tego konta."),
            "unavailable"=> L("friends_unavailable", "Znajomi są chwilowo niedostępni. Spróbuj za chwilę."),
            _            => L("friends_err_server", "Coś poszło nie tak. Spróbuj ponownie."),
        };

        /// <summary>
        /// Uses the dialog of FriendsSnapshot.Host when it is set. Otherwise it shows a popup on
        /// the main window's XamlRoot with the given or default confirm label. With neither
        /// available it returns false, so confirmed actions never run.
        /// </summary>
        private static async Task<bool> ConfirmAsync(string text, string primary = null, bool danger = false, string glyph = "\uE897")
        {
            var f = FriendsSnapshot.Host;
            if (f != null)
            {
                return await f.AskAsync(text, primary, danger, glyph);
            }
            var mw = App.ResolveMainWindow();
            if (mw != null)
            {
                return await Popups.ShowAsync(mw.Content?.XamlRoot, text,
                    primary ?? L("friends_yes", "Tak"), () => Task.FromResult(true),
                    glyph, danger);
            }
            return false;
        }

        /// <summary>
        /// Confirmations here are always shown as dangerous. The action runs only on a true answer,
        /// and a null action is skipped.
        /// </summary>
        private static async Task ConfirmThenAsync(string text, string primary, Func<Task> action)
        {
            if (await ConfirmAsync(text, primary, danger: true))
            {
                if (action != null) await action();
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => FriendsSync.RequestNow();

        /// <summary>
        /// Picks the Polish page when FriendsApi.Lang() returns "pl", else the default-language
        /// page, and opens it by reusing a browser tab.
        /// </summary>
        private void Web_Click(object sender, RoutedEventArgs e)
        {
            var url = FriendsApi.Lang() == "pl" ? "https://portal.example/pl/my-account/friends" : "https://portal.example/my-account/friends";
            new Functions().OpenBrowserSafe(url, Models.TrayUrlBrowserMode.ReuseTab, null);
        }

        /// <summary>
        /// Uses the same language switch as Web_Click, for the login page with a tracking
        /// parameter.
        /// </summary>
        private void Register_Click(object sender, RoutedEventArgs e)
        {
            var url = FriendsApi.Lang() == "pl" ? "https://portal.example/pl/login?utm_source=app_friends" : "https://portal.example/login?utm_source=app_friends";
            new Functions().OpenBrowserSafe(url, Models.TrayUrlBrowserMode.ReuseTab, null);
        }

        /// <summary>
        /// When a main window resolves, only the login dialog is shown, and the method then
        /// returns.
        /// </summary>
        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            var win = App.ResolveMainWindow();
            if (win != null)
            {
                await win.ShowLoginDialogAsync();
                return;
            }
            var mw = App.ResolveMainWindow();
            mw?.AppShell?.NavigateToAccount();
        }

        private void OpenAccountProfile_Click(object sender, RoutedEventArgs e)
        {
            var mw = App.ResolveMainWindow();
            mw?.AppShell?.NavigateToAccount();
        }

        /// <summary>
        /// Only the 3-character minimum is checked locally, and other nick rules come back as error
        /// results. The box is cleared only on success, so a rejected nick stays there for editing.
        /// </summary>
        private async void SaveNick_Click(object sender, RoutedEventArgs e)
        {
            var nick = (NickBox.Text ?? "").Trim();
            if (nick.Length < 3) { ShowNotice(L("friends_err_nick_invalid", "Ten nick jest niedozwolony (3-24 znaki: litery, cyfry, _ . -).")); return; }
            var r = await RunAsync("friends_set_nick", null, new Dictionary<string, string> { ["nick"] = nick },
                L("friends_nick_saved", "Nick zapisany."));
            if (r.Ok) NickBox.Text = "";
        }

        /// <summary>
        /// Replaces the clipboard content with plain text.
        /// </summary>
        private static void Copy(string text)
        {
            var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
            pkg.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
        }

        /// <summary>
        /// Does nothing when no snapshot has arrived yet.
        /// </summary>
        private void CopyCode_Click(object sender, RoutedEventArgs e)
        {
            var s = FriendsSync.Current;
            if (s == null) return;
            Copy(s.Me.Code);
            ShowNotice(L("friends_copied", "Skopiowano."), true);
        }

        private void CopyLink_Click(object sender, RoutedEventArgs e)
        {
            var s = FriendsSync.Current;
            // An empty invite link is treated as absent, so nothing is copied and no notice is
            // shown.
            if (s == null || string.IsNullOrEmpty(s.Invite)) return;
            Copy(s.Invite);
            ShowNotice(L("friends_link_copied", "Link zaproszenia skopiowany. Wyślij go znajomemu."), true);
        }

        private void AddBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // Handled is set so the box does not process Enter further, and then the add logic
            // runs as if the button had been clicked.
            if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; AddButton_Click(sender, new RoutedEventArgs()); }
        }

        /// <summary>
        /// Sends a friend request by nick or by code, chosen by the shape of the text. Input that
        /// is empty after trimming does nothing.
        /// </summary>
        private async void Add_Click(object sender, RoutedEventArgs e)
        {
            var target = (AddBox.Text ?? "").Trim();
            if (target.Length == 0) return;
            FriendsResult r;
            // A code holds a "/f/" link or is two groups of 4 letters or digits, optionally "sw"-prefixed
            // and split by a space or hyphen; anything else is a nick.
            if (!target.Contains("/f/", StringComparison.OrdinalIgnoreCase)
                && !Regex.IsMatch(target, "^(sw[\\s-]?)?[a-z0-9]{4}[\\s-]?[a-z0-9]{4}$", RegexOptions.IgnoreCase))
            {
                // E.g. "player_one" fails both tests and is sent as a nick. An 8-character nick
                // made of letters and digits, such as "gamer123", matches the code pattern and
                // takes the code route instead.
                r = await RunAsync("friends_add", null, new Dictionary<string, string> { ["nick"] = target },
                    L("friends_invite_sent", "Zaproszenie wysłane."));
            }
            else
            {
                // E.g. "SW-AB12 CD34", "ab12cd34" or any text containing "/f/" is sent unchanged
                // as the code, with prefix and separators included.
                r = await RunAsync("friends_add", null, new Dictionary<string, string> { ["code"] = target },
                    L("friends_invite_sent", "Zaproszenie wysłane."));
            }
            // The box is cleared only on success, so a failed attempt can be retried.
            if (r.Ok) AddBox.Text = "";
        }

        /// <summary>
        /// Reads the privacy controls by name; a checkbox or toggle that FindName does not find
        /// counts as off and is sent as "0". A share mode with no selected item or no Tag is sent
        /// as "off". Flags go as the strings "1" or "0".
        /// </summary>
        private async void Privacy_Click(object sender, RoutedEventArgs e)
        {
            bool incoming = FindName("PrAccept") is ToggleSwitch acc && acc.IsOn;
            var mode = (FindName("PrShare") as ComboBox)?.SelectedItem is ComboBoxItem it ? (it.Tag?.ToString() ?? "off") : "off";
            var r = await RunAsync("privacy", null, new Dictionary<string, string>
            {
                ["invites_on"]   = incoming ? "1" : "0",
                ["share"]        = mode,
                ["share_xh"]     = (FindName("PrXh") as CheckBox)?.IsChecked == true ? "1" : "0",
                ["share_settings"]=(FindName("PrSet") as CheckBox)?.IsChecked == true ? "1" : "0",
                ["share_pro"]    = (FindName("PrPro") as CheckBox)?.IsChecked == true ? "1" : "0",
            }, L("friends_privacy_saved", "Ustawienia prywatności zapisane."));
            // On success the privacy section is drawn again from the current snapshot, when there
            // is one.
            if (r.Ok && FriendsSync.Current is { } cur) RenderPrivacy(cur);
        }
    }
}
