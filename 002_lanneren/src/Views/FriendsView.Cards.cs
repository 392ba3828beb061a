/*
 * Friends-panel actions that call the friends service and show player cards in a modal dialog.
 * RunAsync wraps one service call with a busy guard, a success or error notice and a sync request.
 * Both card openers fetch card JSON, turn each array element holding a "card" object into a named
 * device entry, fill a FriendDialogWindow and await it modally. On a friend's card, the dialog
 * callbacks record an apply count and a chosen setting key, and these are only acted on after the
 * dialog closes.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class FriendsView : UserControl
{
    private async Task<FriendsResult> RunAsync(string action, string? pid, Dictionary<string, string>? fields, string? okText)
    {
        // A second call made while one is running is refused with a "busy" failure rather than
        // queued; the finally block clears the flag even if the call throws.
        if (_busy) return FriendsResult.Fail("busy");
        _busy = true;
        try
        {
            // When the caller passes a dictionary, that same instance gets the "pid" entry.
            var data = fields ?? new Dictionary<string, string>();
            if (pid != null) data["pid"] = pid;
            var r = await FriendsApi.CallAsync(action, data);
            if (!r.Ok) ShowNotice(ErrText(r.Error), false);
            else if (okText != null) ShowNotice(okText, true);
            // A sync is requested after every completed call, whether it succeeded or failed.
            FriendsSync.RequestNow();
            return r;
        }
        finally
        {
            _busy = false;
        }
    }

    private async void SetNick_Click(object sender, RoutedEventArgs e)
    {
        var nick = (NickBox.Text ?? "").Trim();
        // A blank or whitespace-only nick makes no call at all.
        if (nick.Length == 0) return;
        await RunAsync("friends_set_nick", null, new Dictionary<string, string> { ["nick"] = nick },
            L("friends_nick_saved", "Nick zapisany."));
    }

    private async Task OpenFriendCardAsync(FriendEntry f)
    {
        var r = await FriendsApi.ByPid("friends_card_get", f.Pid);
        if (!r.Ok) { ShowNotice(ErrText(r.Error), false); return; }

        var privacy = FriendsSnapshot.Int(r.Root, "privacy");

        // Same flattening as my own card: one entry per computer they have.
        var cards = new List<(string Name, JsonElement Card)>();
        if (r.Root.TryGetProperty("cards", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            // The counter advances for every element, skipped ones included, so fallback names
            // follow array position: if element 2 has no card object and element 3 has no
            // deviceName, element 3 is named "Komputer 3".
            var i = 0;
            foreach (var c in arr.EnumerateArray())
            {
                i++;
                if (!c.TryGetProperty("card", out var card) || card.ValueKind != JsonValueKind.Object) continue;
                var name = FriendsSnapshot.Str(c, "deviceName");
                cards.Add((name.Length > 0 ? name : string.Format(L("friends_device_n", "Komputer {0}"), i), card.Clone()));
            }
        }
        // Cloning lets the element outlive the JsonDocument it was parsed from.
        var mine = JsonDocument.Parse(FriendsCardBuilder.BuildJson(false), default).RootElement.Clone();
        var nick = Nick(f.Nick);
        var theirPro = false;
        // The Pro flag is read from the first card only and counts only when app.pro is the JSON
        // literal true; the header also shows Pro when f.Pro is set.
        if (cards.Count > 0 && cards[0].Card.TryGetProperty("app", out var fapp)
                             && fapp.ValueKind == JsonValueKind.Object
                             && fapp.TryGetProperty("pro", out var fpro))
            theirPro = fpro.ValueKind == JsonValueKind.True;
        var restored = AppNow;
        var theirProGated = restored != null && Engine.ApiCrypto.LicenseAccessGate.HasProCatalog(restored);
        var (stateText, stateBrush) = StateLabel(f);

        var win = new Engine.Windows.FriendDialogWindow(780, 740);
        // applied and showKey are written by the callbacks while the dialog is open and read once
        // ShowModalAsync returns.
        var applied = 0;
        string? showKey = null;
        var actions = new FriendCardContent.Actions(
            async (fromKey, toKey) =>
            {
                var rr = await FriendsApi.CallAsync("friends_apply_setting", new Dictionary<string, string>
                {
                    ["pid"] = f.Pid, ["from"] = fromKey, ["to"] = toKey,
                });
                if (!rr.Ok) { ShowNotice(ErrText(rr.Error), false); return false; }
                // A single-setting apply adds one, while apply-all below overwrites the total: two
                // single applies followed by apply-all of 5 keys leaves 5.
                applied++;
                return true;
            },
            key => showKey = key,
            async (name, keys, _) =>
            {
                var rr = await FriendsApi.CallAsync("friends_apply_all", new Dictionary<string, string>
                {
                    ["pid"] = f.Pid, ["self"] = name, ["keys"] = string.Join(",", keys),
                });
                if (!rr.Ok) { ShowNotice(ErrText(rr.Error), false); return false; }
                applied = keys.Count;
                return true;
            });

        win.SetPerson(nick, stateText, stateBrush, f.Demo, theirPro || f.Pro, L("friends_card_kicker", "Karta gracza"), f.Verified);
        win.SetBody(FriendCardContent.Build(cards, privacy, nick, mine, theirProGated, actions, f.Pid));
        // keepOpen keeps the dialog up after the request is sent, so the user can still apply
        // settings.
        win.AddButton("request", L("friends_request_settings", "Poproś o ustawienia"), Engine.Windows.FriendDialogWindow.Look.Secondary, "\uE8BD",
            onClick: async () =>
            {
                var r2 = await FriendsApi.CallAsync("friends_request_card", new Dictionary<string, string>
                {
                    ["pid"] = f.Pid, ["message"] = L("friends_request_card_text", "Chcę zobaczyć twoje ustawienia."),
                });
                if (!r2.Ok) ShowNotice(ErrText(r2.Error), false);
                else ShowNotice(L("friends_request_card_sent", "Poprosiłaś znajomego o ustawienia."), true);
            }, keepOpen: true);
        win.AddButton("close", L("friends_close", "Zamknij"), Engine.Windows.FriendDialogWindow.Look.Primary);
        await win.ShowModalAsync();

        // The banner appears only if at least one apply succeeded.
        if (applied > 0)
            ShowNotice(string.Format(L("friends_diff_applied_banner", "Zmieniono ustawień: {0}. Zadziałają przy następnym włączeniu optymalizacji."), applied), true);

        if (showKey is { } k)
        {
            // The "show" arrow: leave Friends and put the option on screen.
            var entry = FriendsSettingCatalog.Find(k);
            // A key missing from the catalog is ignored, and no navigation happens if no main
            // window or shell resolves.
            if (entry != null)
                App.ResolveMainWindow()?.AppShell?.NavigateToOption(entry.Nav, entry.Highlight, entry.Pro, FriendsSettingCatalog.Title(k));
        }
    }

    private async Task OpenMyCardAsync()
    {
        // Own cards are flattened exactly like a friend's, including position-based fallback
        // names.
        var r = await FriendsApi.CallAsync("friends_my_cards");
        if (!r.Ok) { ShowNotice(ErrText(r.Error), false); return; }

        var cards = new List<(string Name, JsonElement Card)>();
        if (r.Root.TryGetProperty("cards", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            var i = 0;
            foreach (var c in arr.EnumerateArray())
            {
                i++;
                if (!c.TryGetProperty("card", out var card) || card.ValueKind != JsonValueKind.Object) continue;
                var name = FriendsSnapshot.Str(c, "deviceName");
                cards.Add((name.Length > 0 ? name : string.Format(L("friends_device_n", "Komputer {0}"), i), card.Clone()));
            }
        }

        var st = FriendsSync.Current;
        // Before the first sync Current may be null; the nick then comes from Nick(null) and
        // privacy falls back to 0.
        var nick = Nick(st?.Me.Nick);
        var restored = AppNow;
        var restoredPro = restored != null && Engine.ApiCrypto.LicenseAccessGate.HasProCatalog(restored);

        var win = new Engine.Windows.FriendDialogWindow(780, 720);
        // Own card passes no state brush and never shows the demo flag; Pro comes from the local
        // license check.
        win.SetPerson(nick, L("friends_my_card_sub", "Tak widzą cię znajomi"), null, false, restoredPro,
            L("friends_my_card_kicker", "Twoja karta gracza"));
        win.SetBody(FriendCardContent.BuildSelf(cards, st?.Me.Privacy ?? 0));
        win.AddButton("close", L("friends_close", "Zamknij"), Engine.Windows.FriendDialogWindow.Look.Primary);
        await win.ShowModalAsync();
    }
}
