/*
 * Builds and shows a flyout of avatar options for the current user, anchored below the given
 * element. Show reads FriendsProfiles.Me to choose which rows appear and how they are labelled,
 * builds each option with Row, and wires clicks to the caller's Actions. The gallery row hands the
 * still-open flyout to AvatarGallery.Fill, while the upload and remove rows hide the flyout before
 * awaiting their action. Before showing, SuppressAnchorTip takes the anchor's tooltip away and
 * puts it back when the flyout closes.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Engine.Windows;

/// <summary>Menu "Zmień zdjęcie" jak w Messengerze: flyout na dole, wiersze tekstem.</summary>
internal static class AvatarMenu
{
    private const double Width = 300;

    private static string L(string key, string fallback) => LangExtension.Get(key, fallback);
    /// <summary>
    /// The cast throws if the resource stored under the key is not a Brush.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    public static void Show(FrameworkElement anchor, Actions actions)
    {
        var me = FriendsProfiles.Me;
        var flyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };

        var col = new StackPanel { Width = Width, Spacing = 2 };
        // The pending notice goes first, in the accent colour, only while a new photo awaits
        // checking.
        if (me.AvatarPending != null)
            col.Children.Add(Info(L("friendswin_avatar_pending",
                "Nowe zdjęcie czeka na sprawdzenie. Znajomi widzą na razie poprzednie."), true));

        col.Children.Add(Row("\uE8B9", L("friendswin_avatar_gallery", "Wybierz z galerii LanneRen…"),
            L("avmenu_gallery_sub", "Za darmo, bez sprawdzania"), true, () =>
            {
                // Does not hide the flyout; it reads FriendsProfiles.Me again at click time
                // instead of the captured snapshot, and passes the flyout, anchor and current
                // avatar with PickPreset.
                AvatarGallery.Fill(flyout, anchor, FriendsProfiles.Me.Avatar, actions.PickPreset);
                return Task.CompletedTask;
            }));

        // One check drives the title, the subtitle and whether the row is enabled at all.
        var pro = FriendsListWindow.CanUploadAvatar();
        // Title choice: not PRO gives the PRO label; PRO with a current or pending avatar gives
        // "change"; PRO with neither gives "set".
        col.Children.Add(Row("\uE722", !pro
            ? L("friendswin_avatar_upload_pro", "Własne zdjęcie (PRO)")
            : me.Avatar != null || me.AvatarPending != null
                ? L("friendswin_avatar_change", "Zmień zdjęcie profilowe…")
                : L("friendswin_avatar_set", "Ustaw zdjęcie profilowe…"),
            pro ? L("avmenu_own_sub", "Wybierz plik i dopasuj kadr")
                : L("avmenu_own_pro_sub", "Dostępne w PRO"), pro, async () =>
            {
                // Hidden before awaiting, so the menu is closed while the caller's action runs.
                flyout.Hide();
                await actions.PickOwn();
            }));

        // Same condition as the "change" title: removal is offered only when there is a current or
        // pending photo.
        if (me.Avatar != null || me.AvatarPending != null)
            col.Children.Add(Row("\uE74D", L("friendswin_avatar_remove", "Usuń zdjęcie"), null, true, async () =>
            {
                flyout.Hide();
                await actions.Remove();
            }));

        col.Children.Add(new Border { Height = 1, Background = Res("SwLineBrush"),
            Margin = new Thickness(4, 6, 4, 4) });
        col.Children.Add(Info(L("friendswin_avatar_rules",
            "PNG, JPG lub WEBP. Bez nagości i treści 18+: każde zdjęcie jest sprawdzane."), false));

        flyout.Content = col;
        // Called before ShowAt so the tooltip is gone and the Closed handler attached by the time
        // the flyout opens.
        SuppressAnchorTip(anchor, flyout);
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Chowa tooltip kotwicy na czas otwarcia flyoutu, żeby go nie zasłaniał.
    /// Po zamknięciu flyoutu tooltip wraca, o ile nikt w międzyczasie nie ustawił nowego.
    /// </summary>
    internal static void SuppressAnchorTip(FrameworkElement anchor, FlyoutBase flyout)
    {
        var tip = ToolTipService.GetToolTip(anchor);
        if (tip == null) return;
        // Only a ToolTip object can be open and needs closing; other tooltip content, such as
        // plain text, is just detached below.
        if (tip is ToolTip live) live.IsOpen = false;
        ToolTipService.SetToolTip(anchor, null);
        flyout.Closed += (_, _) =>
        {
            // Each call adds its own Closed handler to the flyout passed in.
            if (ToolTipService.GetToolTip(anchor) == null) ToolTipService.SetToolTip(anchor, tip);
        };
    }

    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Accent brush for the pending notice, muted brush for the rules text.
    /// </summary>
    private static TextBlock Info(string text, bool accent) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12,
        Foreground = Res(accent ? "SwAccHiBrush" : "SwMutedBrush"),
        Margin = new Thickness(10, 4, 10, 6)
    };

    /// <summary>
    /// With a null or empty sub only the title line is shown; a disabled row is dimmed to 0.55
    /// opacity and gets neither the hand cursor nor a Click handler.
    /// </summary>
    private static Button Row(string glyph, string title, string? sub, bool enabled, Func<Task> click)
    {
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Foreground = Res("SwFgBrush") });
        if (!string.IsNullOrEmpty(sub))
            text.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Foreground = Res("SwMutedBrush") });

        // Ikona po lewej, stała kolumna, tekst zawija w swojej: ikona nie porusza się raz
        // w prawo, drugi raz w lewo przy innej szerokości, i nie zbliża do prawej krawędzi.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new FontIcon { Glyph = glyph, FontFamily = IconFont, FontSize = 16,
            Foreground = Res("SwIconBrush"), VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var host = new Button
        {
            Style = (Style)Application.Current.Resources["SwGhostButton"],
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 8, 10, 8),
            IsEnabled = enabled, Opacity = enabled ? 1 : 0.55,
            Content = grid,
        };
        if (enabled)
        {
            // Każde wejście do UI dostaje kursor w łapkę, jak przyciski i karty w całym programie.
            UiCursor.Hand(host);
            // The click awaits the supplied function, so async actions run to completion from the
            // row's own handler.
            host.Click += async (_, _) => await click();
        }
        return host;
    }

    /// <summary>
    /// Callbacks Show wires to its rows; PickPreset receives a string value through
    /// AvatarGallery.Fill.
    /// </summary>
    public sealed record Actions(
        Func<Task> PickOwn,
        Func<string, Task> PickPreset,
        Func<Task> Remove);
}
