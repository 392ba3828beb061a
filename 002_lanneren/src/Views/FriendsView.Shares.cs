/*
 * Accepts friends' shares, previews incoming PRO profiles, handles the bio-sharing and privacy
 * checkboxes, refreshes the user's own presence and sends reports. AcceptShareAsync branches on
 * the share kind. A settings request is answered by sending the user's own settings to a sender
 * still on the friend list. Any other kind first fetches its payload by id, then imports it
 * through FriendsShareCodec or ImportSettingsAsync and acknowledges the share with AckAsync only
 * once the import succeeds. The checkbox handlers do nothing while _rendering is set, and
 * ReportAsync repeats the report call while the server asks for a captcha.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Services;
using Newtonsoft.Json.Linq;

namespace lanneren.Views;

public sealed partial class FriendsView : UserControl
{
    // przyjęcie udostępnienia: prośba o ustawienia, celownik, ustawienia albo profil PRO
    private async Task AcceptShareAsync(ShareItem s)
    {
        var app = AppNow;
        if (app == null) return;
        // A "request" carries no payload to fetch; it only needs a reply, and only if the sender
        // is still in the current friends snapshot.
        if (s.Kind == "request")
        {
            var friend = FriendsSync.Current?.Friends.FirstOrDefault(f => f.Pid == s.FromPid);
            if (friend == null)
            {
                ShowNotice(L("friends_request_not_friend", "Ta osoba nie jest już na twojej liście znajomych. Możesz odrzucić prośbę."), false);
                return;
            }
            await SendSettingsAsync(friend, s);
            return;
        }

        // Every other kind fetches its payload from the server by share id before anything is
        // imported.
        var r = await FriendsApi.CallAsync("friends_share_get", new Dictionary<string, string> { ["id"] = s.Id });
        if (!r.Ok || !r.Root.TryGetProperty("share", out var share))
        {
            ShowNotice(ErrText(r.Error), false);
            // On failure the share list is marked as not loaded (-1) and an immediate sync is
            // requested, alongside the error notice.
            _sharesLoadedFor = -1;
            FriendsSync.RequestNow();
            return;
        }
        var payload = FriendsSnapshot.Str(share, "payload");
        switch (s.Kind)
        {
            case "xh":
                // Without PRO the method returns before AckAsync, so the share is not
                // acknowledged, which the notice presents as waiting on the list.
                if (!LicenseAccessGate.HasProCatalog(app))
                {
                    ShowNotice(L("friends_import_xh_need_pro", "Celownik działa w nakładce, która jest częścią PRO. Udostępnienie poczeka na liście."), false);
                    return;
                }
                if (!await ConfirmAsync(
                        string.Format(L("friends_import_xh", "{0} udostępnił celownik „{1}”. Ustawić go? Twój obecny celownik zostanie zapisany w presetach."), s.FromNick, s.Title),
                        L("friends_import_apply", "Ustaw"), false, "\uE7B5"))
                    return;
                // The preset label joins the sender's nick and the share title and is clipped to
                // 40 characters.
                if (FriendsShareCodec.ImportCrosshair(app, payload, ClipText(s.FromNick + ": " + s.Title, 40)))
                {
                    // The share is acknowledged only after a successful import; a failed import
                    // leaves it unacknowledged.
                    await AckAsync(s.Id, "imported");
                    ShowNotice(L("friends_import_ok", "Gotowe."), true);
                }
                else
                    ShowNotice(L("friends_import_bad", "Nie udało się wczytać - plik jest uszkodzony albo z innej wersji."), false);
                break;
            case "settings":
                await ImportSettingsAsync(app, s, payload);
                break;
            case "pro":
                if (!LicenseAccessGate.HasProCatalog(app))
                {
                    ShowNotice(ErrText("need_pro"), false);
                    return;
                }
                // Cancelling the preview, or a payload that cannot be read, returns without
                // importing or acknowledging.
                if (!await PreviewProProfileAsync(app, s, payload)) return;
                if (FriendsShareCodec.ImportProProfile(payload, s.FromNick, out _))
                {
                    await AckAsync(s.Id, "imported");
                    ShowNotice(L("friends_import_pro_ok", "Profil dodany. Znajdziesz go w profilach PRO."), true);
                }
                else
                    ShowNotice(L("friends_import_bad", "Nie udało się wczytać - plik jest uszkodzony albo z innej wersji."), false);
                break;
        }
    }

    // podgląd profilu PRO obok obecnych ustawień; true = dodać
    private static async Task<bool> PreviewProProfileAsync(App app, ShareItem s, string payload)
    {
        ProSettingsSnapshot? incoming = null;
        try
        {
            // The payload must be a JSON object with a "settings" object; parse errors are
            // swallowed, and a null result makes the preview return false with no notice.
            if (JObject.Parse(payload)["settings"] is JObject o) incoming = o.ToObject<ProSettingsSnapshot>();
        }
        catch { }
        if (incoming == null) return false;

        ProSettingsSnapshot? current = null;
        // If the current settings cannot be captured, the preview is still built, with current
        // left null.
        try { current = ProSettingsSnapshot.CaptureFromApp(app); } catch { }

        var dlg = new FriendDialogWindow(620, 720);
        dlg.SetIconHeader("\uE945",
            string.IsNullOrWhiteSpace(s.Title) ? L("friends_kind_pro", "Profil PRO") : s.Title,
            string.Format(L("friends_share_from", "Od: {0}"), s.FromNick),
            L("friends_kind_pro", "Profil PRO"));
        dlg.SetBody(FriendProfilePreview.Build(incoming, current, s.FromNick, s.Title));
        dlg.AddButton("cancel", L("friends_cancel", "Anuluj"), FriendDialogWindow.Look.Secondary, null, null, false);
        dlg.AddButton("add", L("friends_import_add", "Dodaj profil"), FriendDialogWindow.Look.Primary, "\uE710", null, false);
        // Only the "add" button yields true; any other result of the modal counts as declining.
        return await dlg.ShowModalAsync() == "add";
    }

    private async void BioShare_Toggled(object sender, RoutedEventArgs e)
    {
        // _rendering suppresses the handler while the checkbox is changed during rendering, so
        // redraws do not send server calls.
        if (_rendering || sender is not CheckBox box) return;
        var on = box.IsChecked.GetValueOrDefault();
        // The checkbox stays disabled during the request, which blocks repeated toggles before the
        // server answers.
        box.IsEnabled = false;
        var ok = await FriendsBios.SetShareAsync(on);
        box.IsEnabled = true;
        if (!ok)
        {
            // On failure the checkbox is set back to its previous state, so the UI matches the
            // server.
            box.IsChecked = !on;
            ShowNotice(ErrText("unavailable"), false);
            return;
        }
        // Enabling sharing without PawnIo installed starts the install prompt without awaiting it.
        if (on && !PawnIoInstaller.IsInstalled()) _ = PawnIoInstaller.PromptIfMissingAsync(FriendCardContent.PawnWhy());
    }

    // bit prywatności z Tag pola
    private async void Privacy_Toggled(object sender, RoutedEventArgs e)
    {
        if (_rendering) return;
        var snap = FriendsSync.Current;
        if (snap == null || sender is not CheckBox box) return;
        // Tag holds the decimal value of one privacy bit, e.g. Tag "8" with privacy 5 checked
        // gives 5 | 8 = 13, and unchecking from 13 gives 13 & ~8 = 5.
        var bit = int.Parse((string)box.Tag);
        var privacy = box.IsChecked.GetValueOrDefault() ? snap.Me.Privacy | bit : snap.Me.Privacy & ~bit;
        var r = await RunAsync("friends_set_privacy", null,
            new Dictionary<string, string> { ["privacy"] = privacy.ToString() }, null);
        // A successful change of bit 8 forces the next card upload.
        if (r.Ok && bit == 8) FriendsCardBuilder.ForceNextUpload();
    }

    private async Task RefreshMeStateAsync()
    {
        try
        {
            var snap = FriendsSync.Current;
            // Detection runs on the thread pool against the snapshot read before the await; the
            // snapshot is read again afterwards because it may have been replaced.
            var v = await Task.Run(() => FriendsPresence.Detect(snap));
            _meState = v.State;
            _meGame = v.Game;
            var cur = FriendsSync.Current;
            if (cur != null) RenderSideMe(cur);
        }
        catch { }
    }

    // zgłoszenie osoby lub udostępnienia; ponawia z obrazkiem, jeśli serwer wymagał captchy
    private async Task ReportAsync(string pid, string? shareId)
    {
        var note = new TextBox
        {
            PlaceholderText = L("friends_report_prompt", "Co jest nie tak? (opcjonalnie)"),
            MaxLength = 500,
            AcceptsReturn = true,
            Height = 110,
            TextWrapping = TextWrapping.Wrap
        };
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(Muted(L("friends_report_body", "Zgłoszenie trafi do zespołu LanneRen. Osoba zgłaszana nie dowie się, kto zgłosił.")));
        body.Children.Add(note);

        var dlg = new FriendDialogWindow(500, 380);
        dlg.SetIconHeader("\uE7C1", L("friends_report", "Zgłoś"), null, null);
        dlg.SetBody(body);
        dlg.AddButton("cancel", L("friends_cancel", "Anuluj"), FriendDialogWindow.Look.Secondary, null, null, false);
        dlg.AddButton("send", L("friends_report_send", "Wyślij zgłoszenie"), FriendDialogWindow.Look.Primary, "\uE724", null, false);
        if (await dlg.ShowModalAsync() != "send") return;

        // The reason is "share" when a share id is given, otherwise "other"; pid is always sent.
        var fields = new Dictionary<string, string>
        {
            ["reason"] = shareId != null ? "share" : "other",
            ["note"] = note.Text ?? ""
        };
        if (shareId != null) fields["share_id"] = shareId;
        fields["pid"] = pid;

        var retry = false;
        // At most four calls are made. Success and errors other than a captcha end the loop; a
        // captcha error shows the image prompt and adds its answer to the next call.
        for (int i = 0; i < 4; i++)
        {
            var r = await FriendsApi.CallAsync("friends_report", fields);
            if (r.Ok)
            {
                ShowNotice(L("friends_report_ok", "Dzięki, sprawdzimy to."), true);
                FriendsSync.RequestNow();
                return;
            }
            if (r.Error is not ("captcha_required" or "captcha_invalid"))
            {
                ShowNotice(r.Error == "limit"
                    ? L("friends_report_limit", "Za dużo zgłoszeń w krótkim czasie. Spróbuj później.")
                    : ErrText(r.Error), false);
                return;
            }
            // The second argument is true once an answer has already been sent or the server
            // reported it invalid.
            var ans = await CaptchaPrompt.AskAsync(r.Root, retry || r.Error == "captcha_invalid");
            if (ans == null) return;                         // zrezygnował z obrazka
            // The prompt returns a pair: Item1 is the captcha token and Item2 the user's answer.
            fields["captcha_token"] = ans.Value.Item1;
            fields["captcha_answer"] = ans.Value.Item2;
            retry = true;
        }
    }
}
