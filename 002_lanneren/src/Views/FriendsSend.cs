/*
 * Builds the friend context menu for sending shares and the modal dialog for choosing which
 * settings sections to send, and routes every share through one send call. BuildMenu checks once
 * whether the PRO catalog is available. It then either fills the crosshair and PRO-profile
 * submenus or shows disabled locked items, and every enabled entry ends in SendAsync. SendAsync
 * posts the share to the friends_share_send call, reports the outcome through notify and asks
 * FriendsSync to sync at once. SendSettingsAsync shows checkboxes in a FriendDialogWindow and
 * packs the checked section keys into a settings share; when it answers a friend's request, it
 * reports the outcome through ack with the request id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Services;

namespace lanneren.Views;

/// <summary>
/// Menu wysyłania udostępnień do znajomego (celownik, profil PRO, ustawienia,
/// prośba o ustawienia) oraz okno wyboru sekcji ustawień do wysłania.
/// </summary>
internal static class FriendsSend
{
    /// <summary>
    /// Every user-visible string goes through this, which passes the key and the Polish fallback
    /// text to Core.LangExtension.Get.
    /// </summary>
    private static string L(string key, string fallback) => Core.LangExtension.Get(key, fallback);
    /// <summary>
    /// A blank or whitespace-only nick is replaced by the localized no-nick label, so status
    /// messages and dialog headers never show an empty name.
    /// </summary>
    private static string Nick(string nick) => string.IsNullOrWhiteSpace(nick) ? L("friends_no_nick", "(bez nicku)") : nick;

    /// <summary>
    /// notify receives a one-line status after each send. ack is only forwarded by the settings
    /// entry, which passes a null request id, so ack is not called from this menu.
    /// </summary>
    public static MenuFlyout BuildMenu(FriendEntry f, Action<string> notify,
                                        Func<string, string, Task>? ack = null)
    {
        var fly = new MenuFlyout();
        var app = Application.Current as App;
        // The PRO check runs once per menu build. If the current Application is not an App, the
        // menu is built as non-PRO.
        bool pro = app is not null && Engine.ApiCrypto.LicenseAccessGate.HasProCatalog(app);

        // Celownik (PRO): bieżący celownik albo jeden z zapisanych presetów.
        if (pro && app is not null)
        {
            var xh = new MenuFlyoutSubItem { Text = L("friends_send_xh", "Celownik"), Icon = MenuGlyph("\uE7B5") };
            xh.Items.Add(MenuItem(L("friends_send_xh_current", "Mój aktualny celownik"), async () =>
            {
                // When TryCurrentCrosshair returns false, nothing is sent and notify is not
                // called.
                if (FriendsShareCodec.TryCurrentCrosshair(app, L("friends_kind_xh", "Celownik"),
                        out var out_)) await SendAsync(f, out_, notify);
            }));
            xh.Items.Add(new MenuFlyoutSeparator());
            var presets = OverlayXhPresetStore.All();
            // An empty preset store yields a single disabled hint item instead of presets.
            if (presets.Count == 0) xh.Items.Add(new MenuFlyoutItem { Text = L("friends_send_xh_none", "Brak zapisanych celowników (zapisz je w Nakładce)"), IsEnabled = false });
            // At most the first 20 presets are listed.
            foreach (var preset in presets.Take(20))
            {
                // A preset with a blank name is shown as "-" so the item still has visible text.
                xh.Items.Add(MenuItem(string.IsNullOrWhiteSpace(preset.Name) ? "-" : preset.Name, async () =>
                {
                    // Each lambda captures its own preset, because a C# foreach variable is fresh
                    // for every iteration.
                    if (FriendsShareCodec.TryCrosshair(preset, out var share)) await SendAsync(f, share, notify);
                }, "\uE734"));
            }
            fly.Items.Add(xh);
        }
        else fly.Items.Add(ProLocked(L("friends_send_xh", "Celownik"), "\uE7B5"));

        // Profil PRO.
        if (pro)
        {
            var profiles = Engine.Management.ProSettingsProfileStore.GetAll();
            var sub = new MenuFlyoutSubItem { Text = L("friends_send_pro", "Profil PRO"), Icon = MenuGlyph("\uE945") };
            if (profiles.Count == 0) sub.Items.Add(new MenuFlyoutItem { Text = L("friends_send_pro_none", "Brak profili PRO"), IsEnabled = false });
            // As with crosshairs, at most 20 profiles are offered. Each profile is encoded only
            // when its item is clicked, not when the menu is built.
            foreach (var p in profiles.Take(20))
            {
                sub.Items.Add(MenuItem(p.Name, async () =>
                    await SendAsync(f, FriendsShareCodec.ProProfile(p), notify)));
            }
            fly.Items.Add(sub);
        }
        else fly.Items.Add(ProLocked(L("friends_send_pro", "Profil PRO"), "\uE945"));

        // Ustawienia — okno z wyborem sekcji, które mają trafić do znajomego.
        fly.Items.Add(MenuItem(L("friends_send_settings", "Moje ustawienia…"),
            () => SendSettingsAsync(f, null, notify, ack), "\uE713"));

        // Wzajemność: poproś znajomego o jego ustawienia.
        fly.Items.Add(new MenuFlyoutSeparator());
        // A request carries no settings of its own; it goes out as its own share kind built by
        // FriendsShareCodec.Request.
        fly.Items.Add(MenuItem(L("friends_request_settings", "Poproś o ustawienia"),
            async () => await SendAsync(f,
                FriendsShareCodec.Request(L("friends_kind_request", "Prośba o ustawienia")), notify), "\uE8BD"));
        return fly;
    }

    // ───── Wysyłka ────────────────────────────────────────────────────

    public static async Task<FriendsResult> SendAsync(FriendEntry f, FriendsShareCodec.Outgoing share, Action<string> notify)
    {
        // The friend's Pid is the recipient, and the share's four fields are passed unchanged. The
        // result is returned so that the dialog's Send button can check Ok and Error.
        var res = await FriendsApi.CallAsync("friends_share_send", new Dictionary<string, string>
        {
            ["to"] = f.Pid, ["kind"] = share.Kind, ["title"] = share.Title,
            ["summary"] = share.Summary, ["payload"] = share.Payload
        });
        // notify is called on both success and failure; errors are turned into text by
        // FriendsView.ErrText.
        notify(res.Ok ? string.Format(L("friends_sent_to", "Wysłano do {0}."), Nick(f.Nick)) : FriendsView.ErrText(res.Error));
        // A sync is requested whatever the outcome of the call.
        FriendsSync.RequestNow();
        return res;
    }

    // ───── Wysyłka ustawień ───────────────────────────────────────────
    //
    // Otwiera modalne okno z wyborem sekcji do wysłania. Przy prośbie od
    // znajomego pozwala ją odrzucić albo odłożyć na później.

    public static async Task SendSettingsAsync(FriendEntry f, string? requestId, Action<string> notify,
                                               Func<string, string, Task>? ack)
    {
        string nick = Nick(f.Nick);
        // The list order sets the order of section keys in the payload. Basic starts checked,
        // while app, tray and system start unchecked. PRO starts checked only for PRO users, and
        // zones is forced unchecked even for them. Both PRO-gated boxes are disabled without PRO.
        var boxes = new List<(CheckBox Box, string Key)>
        {
            (Check(L("friends_sec_basic", "Optymalizacja Basic"), true), "basic"),
            (ProCheck(L("friends_sec_pro", "Ustawienia PRO")), "pro"),
            (Check(L("friends_sec_app", "Ustawienia aplikacji"), false), "app"),
            (Check(L("friends_sec_tray", "Tray"), false), "tray"),
            (Check(L("friends_sec_system", "Tweaki systemowe"), false), "system"),
            (Unchecked(ProCheck(L("friends_sec_zones", "Strefy okien (układy i skróty)"))), "zones")
        };
        // The error text stays collapsed until validation or sending fails; one block shows both
        // kinds of message.
        var error = new TextBlock
        {
            Visibility = Visibility.Collapsed, Foreground = (Brush)Application.Current.Resources["SwWarnBrush"],
            FontSize = 12.5, TextWrapping = TextWrapping.Wrap
        };

        var body = new StackPanel { Spacing = 12 };
        // The explanatory paragraph naming the friend is added only when answering a request.
        if (requestId != null)
            body.Children.Add(Muted(string.Format(L("friends_request_window_body",
                "{0} prosi o twoje ustawienia. Wybierz, co wysłać. Prośba poczeka, dopóki jej nie wyślesz albo nie odrzucisz."), nick)));

        var list = new StackPanel { Spacing = 2 };
        foreach (var (box, _) in boxes) list.Children.Add(box);
        body.Children.Add(new Border
        {
            Style = (Style)Application.Current.Resources["SwCard"], Padding = new Thickness(14, 8, 14, 8), Child = list
        });

        var note = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        note.Children.Add(new FontIcon
        {
            Glyph = "\uE72E", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 13,
            Foreground = (Brush)Application.Current.Resources["SwAccHiBrush"],
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0)
        });
        var noteText = Muted(L("friends_send_settings_body",
            "Login, hasło, HWID i PIN nigdy nie są wysyłane. Znajomy zobaczy podgląd i sam zdecyduje, co zastosować."));
        noteText.FontSize = 12;
        noteText.MaxWidth = 440;
        note.Children.Add(noteText);
        body.Children.Add(note);
        body.Children.Add(error);

        // Request mode uses a taller window (600 instead of 540) to make room for that extra
        // paragraph.
        var dlg = new Engine.Windows.FriendDialogWindow(560, requestId != null ? 600 : 540);
        dlg.SetPerson(nick,
            requestId != null ? L("friends_request_window_sub", "prosi o twoje ustawienia") : L("friends_send_settings_sub", "wyślij swoje ustawienia"),
            null, f.Demo, false,
            requestId != null ? L("friends_kind_request", "Prośba o ustawienia") : L("friends_send_settings_kicker", "Udostępnianie"),
            f.Verified);
        dlg.SetBody(body);

        // Decline calls ack with "declined" only when an ack callback was supplied. "Later" has no
        // action, so no ack is sent and the request stays unanswered.
        if (requestId != null)
        {
            dlg.AddButton("decline", L("friends_request_decline", "Odrzuć prośbę"),
                Engine.Windows.FriendDialogWindow.Look.Danger, "\uE711", async () =>
                {
                    if (ack != null) await ack(requestId, "declined");
                    return true;
                }, true);
            dlg.AddButton("later", L("friends_later", "Później"),
                Engine.Windows.FriendDialogWindow.Look.Secondary, null, null, false);
        }
        else dlg.AddButton("cancel", L("friends_cancel", "Anuluj"),
            Engine.Windows.FriendDialogWindow.Look.Secondary, null, null, false);

        dlg.AddButton("send", L("friends_send_button", "Wyślij"),
            Engine.Windows.FriendDialogWindow.Look.Primary, "\uE724", async () =>
            {
                // IsChecked is a nullable bool, so comparing it with true leaves out both
                // unchecked and indeterminate boxes.
                var sections = boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Key).ToList();
                // With nothing selected, the callback shows the message and returns false without
                // sending anything.
                if (sections.Count == 0)
                {
                    error.Text = L("settings_share_pick_one", "Zaznacz co najmniej jedną sekcję.");
                    error.Visibility = Visibility.Visible;
                    return false;
                }
                var res = await SendAsync(f, FriendsShareCodec.Settings(sections, L("friends_kind_settings", "Ustawienia")), notify);
                // A failed send shows the API error in the dialog and returns false.
                if (!res.Ok)
                {
                    error.Text = FriendsView.ErrText(res.Error);
                    error.Visibility = Visibility.Visible;
                    return false;
                }
                // "imported" is acknowledged only after a successful send and only in request
                // mode, so a failed send never marks the request as answered.
                if (requestId != null && ack != null) await ack(requestId, "imported");
                return true;
            }, false);

        // Awaiting keeps this method from completing until ShowModalAsync completes.
        await dlg.ShowModalAsync();
    }

    /// <summary>
    /// The click task is awaited inside an async event handler, so an exception from a send is not
    /// handed back to the code that built the menu.
    /// </summary>
    private static MenuFlyoutItem MenuItem(string text, Func<Task> click, string? glyph = null)
    {
        var item = new MenuFlyoutItem { Text = text };
        if (glyph != null) item.Icon = MenuGlyph(glyph);
        item.Click += async (_, _) => await click();
        return item;
    }

    private static FontIcon MenuGlyph(string glyph) => new()
    {
        Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
    };

    /// <summary>
    /// A locked item stays visible but disabled, with "PRO" shown in the accelerator-text slot and
    /// a tooltip, so the menu has the same entries for every user.
    /// </summary>
    private static MenuFlyoutItem ProLocked(string text, string glyph)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = MenuGlyph(glyph), IsEnabled = false,
            KeyboardAcceleratorTextOverride = "PRO" };
        ToolTipService.SetToolTip(item, L("friends_pro_only", "Dostępne w LanneRen PRO"));
        return item;
    }

    /// <summary>
    /// Without PRO, the label gets a PRO suffix and the box is created unchecked and disabled, so
    /// its key can never end up in the sections list.
    /// </summary>
    private static CheckBox ProCheck(string text)
    {
        bool pro = Application.Current is App a && Engine.ApiCrypto.LicenseAccessGate.HasProCatalog(a);
        var cb = Check(pro ? text : text + "  ·  PRO", pro);
        cb.IsEnabled = pro;
        if (!pro) ToolTipService.SetToolTip(cb, L("friends_pro_only", "Dostępne w LanneRen PRO"));
        return cb;
    }

    /// <summary>
    /// Used for zones so that the box starts unchecked even when ProCheck would have checked it.
    /// </summary>
    private static CheckBox Unchecked(CheckBox box) { box.IsChecked = false; return box; }

    /// <summary>
    /// All checkboxes share the SwChk style and a 34-pixel minimum height, which keeps the rows
    /// evenly spaced.
    /// </summary>
    private static CheckBox Check(string text, bool on) => new()
    {
        Content = text, IsChecked = on, Style = (Style)Application.Current.Resources["SwChk"],
        FontSize = 13, MinHeight = 34
    };

    /// <summary>
    /// Muted is used for the request paragraph and for the privacy note, which is then shrunk to
    /// font size 12 and a maximum width of 440.
    /// </summary>
    private static TextBlock Muted(string text) => new()
    {
        Text = text, Foreground = (Brush)Application.Current.Resources["SwMutedBrush"],
        FontSize = 13, LineHeight = 19, TextWrapping = TextWrapping.Wrap
    };
}
