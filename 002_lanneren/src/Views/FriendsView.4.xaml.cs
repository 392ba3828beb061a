using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using FontFamily  = Microsoft.UI.Xaml.Media.FontFamily;
using TextWrapping = Microsoft.UI.Xaml.TextWrapping;

namespace lanneren.Views;

/// <summary>
/// Friends & Trades — Discord-style central panel. Streamer profile (avatar, live Lit/Game
/// presence, nickname, a regenerable smoo-…-… friend code) on the left; the selected
/// friend's card opens on the right. A collapsible right side panel (Paladins-style) carries
/// the friend list + search (+ the signed-in smoo badge); one click on a row opens that
/// friend's card. Reads as one live tree off FriendsSnapshot, with every branch that needs
/// an account or a live link wearing a reason instead of dying silently.
/// </summary>
public sealed partial class FriendsView : UserControl
{
    /// <summary>Side-list section keys the user has collapsed (kept across re-renders).</summary>
    private static readonly HashSet<string> SideCollapsed = new(StringComparer.Ordinal);

    private static readonly FontFamily SideIconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>Muted body text in the card style.</summary>
    private static TextBlock Muted(string text) => new()
    {
        Text = text,
        Foreground = (Brush)Application.Current.Resources["SwMutedBrush"],
        FontSize = 13,
        LineHeight = 19,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>Fluent icon for a menu row.</summary>
    private static FontIcon MenuGlyph(string glyph) => new()
    {
        Glyph = glyph,
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
    };

    /// <summary>Send menu for one friend — FriendsSend builds it; banners and acks come
    /// back here.</summary>
    private MenuFlyout BuildSendMenu(FriendEntry f)
        => FriendsSend.BuildMenu(f, ShowBanner, AckAsync);

    /// <summary>Send one outgoing share: copy its stamped code, then fire the P2P send and
    /// say what happened.</summary>
    private Task<FriendsResult> SendAsync(FriendEntry f, FriendsShareCodec.Outgoing share)
        => FriendsSend.SendAsync(f, share, (m) => ShowBanner(m));

    /// <summary>Send a «⚙️ Send settings» checklist to one friend, optionally answering
    /// a share request.</summary>
    private Task SendSettingsAsync(FriendEntry f, ShareItem? request)
        => FriendsSend.SendSettingsAsync(f, request?.Id, ShowBanner, AckAsync);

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
            if (string.Equals(texts[i], pick, StringComparison.Ordinal)) { text = greetings[i].Text; break; }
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

    private sealed record ShareItem(string Id, string Kind, string Title, string Summary,
                             string FromPid, string FromNick);

    /// <summary>Bounded display helper — cuts the text to at most max characters.</summary>
    private static string ClipText(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>Scroll the selected friend's card to the top of the view.</summary>
    private void ScrollSelectedIntoView()
        => SelectedCard.StartBringIntoView(new BringIntoViewOptions
        {
            VerticalAlignmentRatio = 0,
            AnimationDesired = true
        });

    /// <summary>Brush from the app resources.</summary>
    internal static Brush ThemeBrush(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>Host window event: ask for a fresh sync and re-render on the UI thread.</summary>
    private void HostWindow_Event(object sender, WindowEventArgs args)
    {
        // The window event can arrive off the UI thread, so the sync request and re-render are
        // queued onto this control's dispatcher; when DispatcherQueue is null nothing runs.
        DispatcherQueue?.TryEnqueue(() =>
        {
            FriendsSync.RequestNow();
            Render();
        });
    }
}
