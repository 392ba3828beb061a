/*
 * Loads and acts on friend data inside the friends view: a friend's player card, the incoming
 * share list and a shared-settings import, plus handlers for the card button, login and code
 * reset. Requests go through FriendsApi, and results land in SelBody, in _shares or in a notice.
 * The card loader re-checks _selectedBodyFor after each await, so a reply for a friend who is no
 * longer selected is dropped. Share rendering is queued on the dispatcher after _shares has been
 * replaced.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace lanneren.Views
{
    public sealed partial class FriendsView : UserControl
    {
        // Destructive confirmation, then the action.
        private static async Task ConfirmDangerAsync(string text, string primary, Func<Task> action)
        {
            // If the dialog is declined, the action never runs. Any exception from the action
            // reaches the caller.
            if (!await ConfirmAsync(text, primary, true, "\uE897")) return;
            await action();
        }

        // Settings shared by a friend: validate, show the import dialog, apply and acknowledge.
        private async Task ImportSettingsShareAsync(string json, App app, ShareItem s)
        {
            // The payload is checked before any dialog opens, so a corrupt or incompatible payload
            // only produces a failure notice.
            if (!SettingsShareExport.TryGetPresentSections(json, out _, out _))
            {
                ShowNotice(L("friends_import_bad", "Nie udało się wczytać - plik jest uszkodzony albo z innej wersji."), false);
                return;
            }
            var dlg = new SettingsShareDialog();
            dlg.PrepareImport(json, true);
            // The dialog closes on its own schedule. The TaskCompletionSource turns its Closed
            // event into something awaitable, so the steps below wait for the user. TrySetResult
            // tolerates a second Closed event.
            var tcs = new TaskCompletionSource();
            dlg.Closed += (_, __) => tcs.TrySetResult();
            dlg.ActivatePainted();
            await tcs.Task.ConfigureAwait(true);
            // A cancelled or failed import stops here, without re-reading settings or
            // acknowledging the share.
            if (dlg.ImportResult == null || !dlg.ImportResult.Ok) return;
            // Settings are re-read so the imported values take effect before the share is
            // acknowledged as imported.
            app.ReadSettings();
            await AckAsync(s.Id, "imported");
            ShowNotice(SettingsShareDialog.ResultText(dlg.ImportResult, L("friends_import_settings_ok", "Ustawienia od znajomego zastosowane.")).Trim(), true);
        }

        // A friend's player card, one entry per device, compared against this PC's own card.
        private async Task LoadFriendCardAsync(FriendEntry f)
        {
            var pid = f.Pid;
            var res = await FriendsApi.ByPid("friends_card_get", pid, null);
            // The user may have selected another friend while the request ran, so a stale result
            // is discarded.
            if (_selectedBodyFor != pid) return;
            if (!res.Ok)
            {
                SelBody.Content = Muted(res.Error == "not_found"
                    ? L("friendscard_no_card", "Ten znajomy nie udostępnił jeszcze karty gracza.")
                    : ErrText(res.Error));
                return;
            }

            int privacy = FriendsSnapshot.Int(res.Root, "privacy");
            var cards = new List<(string, JsonElement)>();
            if (res.Root.TryGetProperty("cards", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                // n counts every entry, including those skipped for lacking a card object, so a
                // fallback label matches the entry's position. If the second entry has no card,
                // the third is labelled with 3.
                int n = 0;
                foreach (var entry in arr.EnumerateArray())
                {
                    n++;
                    if (entry.TryGetProperty("card", out var card) && card.ValueKind == JsonValueKind.Object)
                    {
                        string device = FriendsSnapshot.Str(entry, "deviceName");
                        // Clone lets the element outlive the response's JsonDocument.
                        cards.Add((device.Length > 0 ? device : string.Format(L("friends_device_n", "Komputer {0}"), n), card.Clone()));
                    }
                }
            }

            JsonElement mine;
            try
            {
                // This PC's card is built off the UI thread. If building or parsing fails, an
                // empty object is used so the friend's card still renders.
                var json = await Task.Run(() => FriendsCardBuilder.BuildJson(false));
                mine = JsonDocument.Parse(json).RootElement.Clone();
            }
            catch
            {
                mine = JsonDocument.Parse("{}").RootElement.Clone();
            }
            // Building this PC's card awaited again, so the selection is re-checked.
            if (_selectedBodyFor != pid) return;

            var app = AppNow;
            bool pro = app != null && LicenseAccessGate.HasProCatalog(app);
            var actions = new FriendCardContent.Actions(
                (key, value) =>
                {
                    // Reports false when ApplyOne rejects the value. On success it forces the next
                    // upload, so this PC's shared card reflects the change.
                    if (!SettingsShareExport.ApplyOne(key, value)) return Task.FromResult(false);
                    FriendsCardBuilder.ForceNextUpload();
                    return Task.FromResult(true);
                },
                key =>
                {
                    // Keys that are not in the catalog are ignored, and no navigation happens.
                    var info = FriendsSettingCatalog.Find(key);
                    if (info != null)
                        App.ResolveMainWindow()?.AppShell?.NavigateToOption(info.Nav, info.Highlight, info.Pro, FriendsSettingCatalog.Title(key));
                },
                null);
            try
            {
                // A reply whose array holds no usable card shows the same message as not_found.
                if (cards.Count == 0)
                    SelBody.Content = Muted(L("friendscard_no_card", "Ten znajomy nie udostępnił jeszcze karty gracza."));
                else
                    SelBody.Content = FriendCardContent.Build(cards, privacy, Nick(f.Nick), mine, pro, actions, f.Pid);
            }
            catch
            {
                SelBody.Content = Muted(L("friends_err_server", "Coś poszło nie tak. Spróbuj ponownie."));
            }
        }

        // Incoming shares; rendering happens on the UI thread.
        private async Task LoadSharesAsync(int forCount)
        {
            // This is recorded before the request, so a load that is still in progress already
            // counts for this value.
            _sharesLoadedFor = forCount;
            var res = await FriendsApi.CallAsync("friends_share_list", new Dictionary<string, string> { ["box"] = "in" });
            var list = new List<ShareItem>();
            // A failed call or a missing array still replaces _shares, with an empty list.
            if (res.Ok && res.Root.TryGetProperty("shares", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    item.TryGetProperty("peer", out var peer);
                    list.Add(new ShareItem(
                        FriendsSnapshot.Str(item, "id"),
                        FriendsSnapshot.Str(item, "kind"),
                        FriendsSnapshot.Str(item, "title"),
                        FriendsSnapshot.Str(item, "summary"),
                        FriendsSnapshot.Str(peer, "pid"),
                        Nick(FriendsSnapshot.NullableStr(peer, "nick"))));
                }
            }
            _shares = list;
            // When DispatcherQueue is null, nothing is rendered.
            DispatcherQueue?.TryEnqueue(RenderShares);
        }

        private async void Card_Click(object sender, RoutedEventArgs e) => await ShowMyCardAsync();
        private async void AuthGateAsync()
        {
            // Stops if the trial warning is declined. ConfigureAwait(true) keeps window creation
            // on the UI thread.
            if (!await LoginTrialWarnDialog.ConfirmIfNeededAsync().ConfigureAwait(true)) return;
            var win = new LoginWindow();
            win.Closed += HostWindow_Event;
            win.Activate();
        }

        private async void NewCode_Click(object sender, RoutedEventArgs e)
        {
            // Resetting the code invalidates old invite links, so the user must confirm first.
            if (!await ConfirmAsync(
                    L("friends_new_code_confirm", "Wygenerować nowy kod? Stary kod i stare linki zaproszenia przestaną działać."),
                    L("friends_new_code", "Nowy kod"), false, "\uE72C"))
                return;
            await RunAsync("friends_code_reset", null, null, null);
        }
    }
}
