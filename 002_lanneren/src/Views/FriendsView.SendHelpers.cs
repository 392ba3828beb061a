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
        => FriendsSend.BuildMenu(f, ShowNotice, AckAsync);

    /// <summary>Send one outgoing share: copy its stamped code, then fire the P2P send and
    /// say what happened.</summary>
    private Task<FriendsResult> SendAsync(FriendEntry f, FriendsShareCodec.Outgoing share)
        => FriendsSend.SendAsync(f, share, (m) => ShowNotice(m));

    /// <summary>Send a «⚙️ Send settings» checklist to one friend, optionally answering
    /// a share request.</summary>
    private Task SendSettingsAsync(FriendEntry f, ShareItem? request)
        => FriendsSend.SendSettingsAsync(f, request?.Id, ShowNotice, AckAsync);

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
