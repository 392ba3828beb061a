using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class FriendsView : UserControl
{
    /// <summary>Wiersz: nick / awatar / ranga, przycisk profilu, akcje.</summary>
    private Grid row(FriendEntry f)
    {
        var lv = FriendCardBuilder.Profile().Leveling;
        var grid = new Grid
        {
            ColumnSpacing = 10, Padding = new Thickness(12, 9, 10, 9),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(18, 255, 255, 255)),
            RowSpacing = 9,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // With leveling disabled, topmmr is passed as -1. Tier and movement are still computed
        // from maxmmr.
        var ava = FriendsAvatar.Control(f.nick, 28, topmmr: lv.enabled ? f.topmmr : -1, maxmmr: f.maxmmr, tier: lv.tier(f.maxmmr), movement: lv.movement(f.maxmmr));
        ava.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(ava);
        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(mid, 1);
        grid.Children.Add(mid);
        // A missing "friendBearer" gives an empty string, so the name row shows no bearer.
        var bearer = FriendsSnapshot.Str(f.raw, "friendBearer", "");
        mid.Children.Add(FriendCardBuilder.NameRow(f.displayed, bearer, warn: lv.showWarnings));
        if (!string.IsNullOrWhiteSpace(f.code))
            mid.Children.Add(new TextBlock { Text = "nr " + LanneRenCore.FormatFriendCode(f.code), FontSize = 11.5,
                Foreground = (Brush)Application.Current.Resources["SwMutedBrush"], Margin = new Thickness(2, 1, 0, 0) });
        if (lv.enabled)
        {
            var rk = FriendCardBuilder.RankText(lv, f.topmmr, f.maxmmr, showUnranked: true);
            var tier = lv.tier(f.maxmmr);
            var chips = new List<(string, string, string, string)>();
            if (!string.IsNullOrEmpty(rk.text))
                chips.Add((rk.text, tier?.barHex ?? "#94a3b8", "", string.IsNullOrEmpty(rk.tip) ? null : rk.tip));
            var lvl = FriendCardBuilder.LevelText(FriendsSnapshot.Int(f.raw, "prestige", 0), FriendsSnapshot.Int(f.raw, "level", 1));
            if (lvl != "") chips.Add((lvl, "#cbd5e1", "", null));
            var mark = FriendCardBuilder.MarkText(FriendsSnapshot.Str(f.raw, "friendStatus", ""));
            if (mark != null) chips.Add((mark.Value.text, "#94a3b8", "", null));
            // The plan chip appears only for a signed, valid entitlement. An expired plan keeps
            // its chip but turns red and says that the upgrades are inactive.
            var li = f.raw["license"] as LanneRenCore.Entitlements;
            if (li != null && li.IsValidSigned())
            {
                var venc = li.IsVenceu();
                chips.Add((FriendCardBuilder.PlanName(li) + (venc ? " (wygasl)" : ""),
                           venc ? "#f87171" : FriendCardBuilder.PlanColor(li), "",
                           venc ? "Plan wygasl - ulepszenia sa nieaktywne" : "Plan: " + FriendCardBuilder.PlanName(li)));
            }
            // The chips panel is added only when at least one chip exists, so no empty strip is
            // left under the name.
            if (chips.Count > 0)
                mid.Children.Add(FriendCardBuilder.ChipsPanel(chips, 11.5, new Thickness(2, 2, 0, 0)));
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        switch (f.Bucket)
        {
            case FriendsSocialModel.Bucket.Incoming:
                var acc = Small(L("friends_accept", "Przyjmij"), true);
                acc.Click += async (_, __) => await RunAsync("friends_respond", f.Pid, new() { ["accept"] = "1" });
                actions.Children.Add(acc);
                var decl = Small(L("friends_decline", "Odrzuc"), false);
                decl.Click += async (_, __) => await RunAsync("friends_respond", f.Pid, new() { ["accept"] = "0" });
                actions.Children.Add(decl);
                var blk = Small(L("friends_block", "Zablokuj"), false);
                // Accept and decline run at once. Block needs a confirmation because it also stops
                // invitations and anything being sent.
                blk.Click += (_, __) => ConfirmThenAsync(L("friends_block_confirm", "Zablokować tę osobę? Nie będzie mogła cię zaprosić ani niczego ci wysłać."),
                    L("friends_block", "Zablokuj"), () => RunAsync("friends_block", f.Pid));
                actions.Children.Add(blk);
                break;
            case FriendsSocialModel.Bucket.Outgoing:
                // This button carries only a status label and has no click handler.
                actions.Children.Add(Small(f.State == "awaiting" ? L("friends_waiting", "Czekam na odpowiedź") : L("friends_sent", "Wysłano"), false));
                var canc = Small(L("friends_cancel_request", "Anuluj"), false);
                canc.Click += async (_, __) => await RunAsync("friends_remove", f.Pid);
                actions.Children.Add(canc);
                break;
            case FriendsSocialModel.Bucket.Friend:
                var plan = FriendsPlanInvite.Button(f.Pid);
                actions.Children.Add(plan);
                // ── KAFELEK: LPM dwuklik otwiera wizytowkę, prawy przycisk menu znajomego ──
                grid.DoubleTapped += (_, e) => { e.Handled = true; _ = ShowCardAsync(f); };
                FriendsAvatar.WireCardView(ava, null, async (_, __) => await ShowCardAsync(f), "kliknij, by zobaczyc wizytowke", inside: grid);
                // The context menu is built in a factory, so its items are created fresh each time
                // it opens.
                WireItemMenu(grid, () => new List<MenuFlyoutItem>
                {
                    new MenuFlyoutItem { Text = L("friends_remove", "Usuń ze znajomych"), Icon = new FontIcon { Glyph = "\uE77A" },
                        Command = new FriendCommand(() => ConfirmThenAsync(L("friends_remove_confirm", "Usunąć tę osobę ze znajomych?"),
                            L("friends_remove", "Usuń ze znajomych"), () => RunAsync("friends_remove", f.Pid))) },
                    new MenuFlyoutItem { Text = L("friends_block", "Zablokuj"), Icon = new FontIcon { Glyph = "\uE8F8" },
                        Command = new FriendCommand(() => ConfirmThenAsync(L("friends_block_confirm", "Zablokować tę osobę? Nie będzie mogła cię zaprosić ani niczego ci wysłać."),
                            L("friends_block", "Zablokuj"), () => RunAsync("friends_block", f.Pid))) },
                    new MenuFlyoutItem { Text = L("friends_report", "Zgłoś"), Icon = new FontIcon { Glyph = "\uE7BA" },
                        Command = new FriendCommand(() => ReportAsync(f.Pid, null)) },
                    new MenuFlyoutItem { Text = L("fc_open", "Otwórz wizytówkę"), Icon = new FontIcon { Glyph = "\uE8A5" },
                        Command = new FriendCommand(() => ShowCardAsync(f)) },
                });
                // Sync runs after the button is in the tree, so it reflects the invite state for
                // this pid. Prefetch runs once per friend row.
                FriendsPlanInvite.Sync(plan, f.Pid);
                FriendsPlanInvite.Prefetch();
                break;
            case FriendsSocialModel.Bucket.Blocked:
                var unblk = Small(L("friends_unblock", "Odblokuj"), false);
                unblk.Click += async (_, __) => await RunAsync("friends_unblock", f.Pid);
                actions.Children.Add(unblk);
                break;
        }
        return grid;
    }

    /// <summary>Wiersz "udostepniono": znajomy, tytul gry, przyciski otworz i odrzuc.</summary>
    private Grid shareRow(ShareItem s)
    {
        var grid = new Grid
        {
            ColumnSpacing = 10, Padding = new Thickness(12, 9, 10, 9),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(18, 255, 255, 255)),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // If the sender is not in the friends list, the raw pid is shown instead of a nick.
        var nick = friends.FirstOrDefault(x => x.Pid == s.FromPid)?.displayed ?? s.FromPid;
        var head = new TextBlock
        {
            Text = $"{nick} · {s.GameTitle}" + (string.IsNullOrWhiteSpace(s.Steam) ? "" : "   SteamID " + s.Steam),
            FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(head);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        var open = Small(L("friends_game_open", "Otworz"), false);
        open.Click += async (_, __) => await OpenShareAsync(s);
        actions.Children.Add(open);
        var decl = Small(L("friends_share_declined", "Odrzuc"), false);
        decl.Click += async (_, __) =>
        {
            await AckAsync(s.Id, "declined");
        };
        actions.Children.Add(decl);
        return grid;
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        var text = (AddBox.Text ?? "").Trim();
        // Blank or whitespace-only input returns without sending any request.
        if (text.Length == 0) return;
        // Text counts as a friend code if it holds a "/f/" link or matches an optional "sw"
        // prefix, then 4 letters or digits, an optional space or hyphen, and 4 more.
        // "sw-ab12-cd34" and "AB12 CD34" are sent as code. Anything else, such as "janek", is sent
        // as nick. An 8-character alphanumeric nick also matches the pattern, so it is sent as a
        // code.
        var isCode = text.Contains("/f/", StringComparison.OrdinalIgnoreCase)
                     || Regex.IsMatch(text, "^(sw[\\s-]?)?[a-z0-9]{4}[\\s-]?[a-z0-9]{4}$", RegexOptions.IgnoreCase);
        var args = isCode
            ? new Dictionary<string, string> { ["code"] = text }
            : new Dictionary<string, string> { ["nick"] = text };
        var r = await RunAsync("friends_add", null, args);
        // The box is cleared only on success, so text that failed stays in the box for editing.
        if (r.Ok)
        {
            AddBox.Text = "";
            // The server's "state" decides the notice. "accepted" means the add completed the
            // friendship at once; any other value means an invitation is pending.
            ShowNotice(FriendsSnapshot.Str(r.Root, "state") == "accepted"
                ? L("friends_add_accepted", "Jesteście znajomymi.")
                : L("friends_add_sent", "Zaproszenie wysłane."), true);
        }
    }

    private async Task<bool> ConfirmAsync(string text, string? primary = null, string? glyph = null, bool danger = false)
    {
        var dlg = new FriendDialogWindow(480, 290);
        // The danger flag overrides any given glyph with the warning icon. Without a primary text,
        // the generic confirm title is used.
        dlg.SetIconHeader(danger ? "\uE7BA" : glyph, primary ?? L("friends_confirm_title", "Potwierdź"), null, null);
        dlg.SetBody(new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 20,
            Foreground = (Brush)Application.Current.Resources["SwMutedBrush"],
        });
        dlg.AddButton("cancel", L("friends_cancel", "Anuluj"), FriendDialogWindow.Look.Secondary, null, null, false);
        // Danger swaps only the button look. The result key stays "ok".
        dlg.AddButton("ok", primary ?? L("friends_yes", "Tak"), danger ? FriendDialogWindow.Look.Danger : FriendDialogWindow.Look.Primary, null, null, false);
        // Cancel, or closing the window any other way, gives a result other than "ok", so it
        // returns false.
        return await dlg.ShowModalAsync() == "ok";
    }
}
