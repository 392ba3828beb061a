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

// The other generations of the friends page's members: the levelled-rank rows (FriendCardBuilder.Profile,
// FriendsSocialModel, LanneRenCore.Entitlements) from FriendsView.AddFriend, the FriendsService/CrewManager/SmooCatalog
// share and card members from FriendsView.SendHelpers, and the ListSharesAsync/ClaimSharesAsync share loader from
// FriendsView.Lists. The page builds the generation of FriendsApi/FriendsSync (FriendsView.Social.cs joins it).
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

    /// <summary>Ack a share once it was delivered.</summary>
    private async Task AckAsync(string? id, string result)
    {
        // Only delivered shares with an id are acked; any other result or a null or empty id is a
        // no-op.
        if (string.IsNullOrEmpty(id) || result != FriendsResult.Delivered) return;
        var snap = FriendsSync.Current;
        if (snap is null) return;
        var s = snap.Shares.FirstOrDefault(x => x.Id == id);
        // Already-acked shares are skipped to avoid a repeat call; a failing ack is swallowed so
        // the caller's banner flow keeps going.
        if (s is not null && string.IsNullOrEmpty(s.AckedUtc))
            try { await FriendsService.Instance.AckShareAsync(id); }
            catch { }
    }

    /// <summary>Open a friend's incoming share: verify it, preview it, then confirm before
    /// anything changes — snapshot, apply, undo (Engine.Management.SettingsShareExport).</summary>
    private async Task OpenShareAsync(ShareItem s)
    {
        // The share passed in may be stale; it is re-read from the current snapshot by id so kind,
        // title and sender reflect the latest sync. With a snapshot but no matching id, current
        // becomes null and the share counts as gone; with no snapshot at all, the passed-in copy
        // is used as is.
        ShareItem? current = s;
        var snap = FriendsSync.Current;
        if (snap is not null)
            current = snap.Shares.FirstOrDefault(x => x.Id == s.Id) is FriendShareInfo fresh
                ? new(fresh.Id, fresh.Kind, fresh.Title, fresh.Summary, fresh.Sender.Pid, fresh.Sender.Nick)
                : null;
        if (current is null) { ShowBanner("That share isn't available any more."); return; }
        s = current;

        var app = App.ResolveMainWindow();
        if (app is null) { ShowBanner("Couldn't open that right now."); return; }
        var (blob, err) = await FriendsService.Instance.TryFetchShareBlobAsync(s.Id);
        if (blob is null) { ShowBanner("Couldn't load that share: " + err); return; }
        var payload = FriendsShareCodec.Decode(blob);
        if (payload is null) { ShowBanner("That share is damaged or from a newer version."); return; }

        // A pro profile gets its own preview first; when that returns false (payload not a valid
        // profile, or the preview threw) the same payload falls through to the generic settings
        // dialog below.
        if (s.Kind == FriendsShareCodec.KindProProfile)
            if (await PreviewProProfileAsync(app, s, payload)) return;

        var dlg = new ListsPasteDialog($"Incoming from {s.FromNick}",
            settingsMode: true, shareMode: true, app.MainRootElement) { PaneText = payload };
        // Closing the dialog acknowledges the share whether or not anything was applied, so a
        // previewed-then-cancelled share is still acked; the returned task is discarded and not
        // awaited.
        dlg.Closed += (_, _) => _ = FriendsService.Instance.AckShareAsync(s.Id);
        dlg.ApplyRequested += async (_, json) => await ImportSettingsAsync(app, s, json);
        dlg.ApplyOneRequested += async (_, kv) =>
        {
            var (key, value) = kv;
            // ApplyOne returning false means this single key can't be applied alone; nothing is
            // uploaded and the primary button stays enabled so the whole code can still be
            // applied.
            if (!Engine.Management.SettingsShareExport.ApplyOne(key, value))
            {
                ShowBanner("Couldn't apply "
                    + SmooCatalog.CatalogLabelOf(key + "=")
                    + " on its own here. Apply the whole code above instead.");
                return;
            }
            // Only after a successful change is the next profile upload forced, so the card
            // friends see picks up the new setting.
            FriendsCardBuilder.ForceNextUpload();
            ShowBanner(SmooCatalog.CatalogLabelOf(key + "=")
                + " applied. Everything else untouched. Saved in your config. "
                + "Undo: Settings → Appearance → ⚙ Undo friend-code import (bottom of the section).");
            // After one key is applied the primary button is disabled, so the full checklist isn't
            // applied on top of the single key from this dialog.
            dlg.IsPrimaryButtonEnabled = false;
        };
        await dlg.ShowAndXamlRootAsync();
    }

    /// <summary>One click on your own crest → the "My Friends profile" card in the same
    /// builder look as a friend's card (eye = what friends see; 💌 = open your Inbox).</summary>
    private async Task ShowMyCardAsync()
    {
        if (!FriendsService.IsReady) { ShowBanner("Friend codes are offline right now."); return; }
        _selectedPid = "__me__";                      // marks your own card as the open selection
        // Falls back to the last good snapshot, then to an empty one, so your own card still
        // renders while a sync is missing or failed.
        var snap = FriendsSync.Current ?? FriendsSync.LastGood ?? new FriendsSnapshot();
        await RenderSelectedAsync(snap, force: true);
    }

    /// <summary>Your own crest: with crew greetings on, pick one to send; otherwise open
    /// your own card.</summary>
    private async void MyCard_Click(object sender, RoutedEventArgs e)
    {
        var greetings = CrewManager.GreetingEnabled() ? SmooCatalog.Catalog.Colors.Greetings : [];
        if (greetings.Count == 0)                    // no greetings allowed → just the card
        {
            await ShowMyCardAsync();
            return;
        }
        // Greetings are shown ordered by descending Johnson, so index i in texts no longer matches
        // index i in greetings; the lookup below maps the pick back by comparing text ordinally.
        var texts = greetings.OrderByDescending(g => g.Johnson).Select(g => g.Text).ToArray();
        var pick = await CrewManager.GreetingPickerAsync(texts, (m) => ShowBanner(m));
        if (pick is null) return;
        string? text = null;
        for (var i = 0; i < texts.Length; i++)
            if (string.Equals(texts[i], pick, StringComparison.Ordinal)) { text = texts[i]; break; }
        // A pick that matches no shown text sends nothing.
        if (text is null) return;
        await SendGreetingAsync(CrewManager.GreetingMessage(text));
    }

    /// <summary>Apply an incoming settings share (or pro profile) and say what changed.</summary>
    private async Task ImportSettingsAsync(App app, ShareItem s, string json)
    {
        if (s.Kind == FriendsShareCodec.KindProProfile)
        {
            var outcome = SettingsProProfileExport.Import(json);
            // Only an accepted profile forces the next upload; a rejected one leaves the card as
            // it was and reports the reason.
            if (outcome.Accepted) { FriendsCardBuilder.ForceNextUpload(); ShowBanner(outcome.Message); }
            else ShowBanner("Couldn't import that profile: " + outcome.Message);
            return;
        }
        var result = await Engine.Management.SettingsShareExport.ApplyAsync(json);
        var skippedText = string.Join(", ", result.Skipped.Select(SmooCatalog.CatalogLabelOf));
        // Applied counts set keys; skipped keys are listed by their catalog label. With zero
        // applied the message says nothing was friend-changeable, even if some were skipped.
        ShowBanner(result.Applied > 0
            ? $"Applied {result.Applied}" + (result.Skipped.Count > 0 ? $", skipped {result.Skipped.Count} ({skippedText}) — not shared between accounts" : "")
              + ". Everything else untouched. Undo possible (Settings · Appearance)."
            : "Nothing in this checklist is something a friend can change.");
    }

        /// <summary>
        /// Loads the pending shares and, only when the visible list matches the count that
        /// triggered the load, claims them once per count. forCount is the share count the caller
        /// expects; 0 never claims.
        /// </summary>
        private async Task LoadSharesAsync(int forCount)
        {
            // Each call takes a new sequence number. A reply that comes back after a newer call
            // has started is dropped, so an older, slower response cannot overwrite a newer list.
            var my = ++_shareLoadSeq;
            var list = await FriendsApi.ListSharesAsync();
            if (my != _shareLoadSeq) return; // was stale
            if (list == null)
            {
                _shares.Clear();
                RenderShares();
                // Resetting to -1 means the next non-empty load with any count is treated as
                // unclaimed, so it can claim again once shares come back.
                _shownClaimedCount = -1;
                return;
            }
            _shares.Clear();
            _shares.AddRange(list);
            RenderShares();
            // Claims only while the page is visible, when the loaded list has exactly the count
            // the caller expected, and when that count is above zero and not already claimed. For
            // example, with forCount 3 and 3 shares loaded, it claims once and stores 3. A second
            // load with 3 does nothing; a later load with 4 claims again.
            if (Visibility == Visibility.Visible && _shares.Count == forCount && forCount > 0 && _shownClaimedCount != forCount)
            {
                _shownClaimedCount = forCount;
                // Fire-and-forget: the result is not awaited, so a failed claim does not block or
                // alter the rendered list.
                _ = FriendsApi.ClaimSharesAsync();
            }
        }

}
