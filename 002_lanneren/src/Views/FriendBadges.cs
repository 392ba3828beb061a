/*
 * Builds the small badge elements shown beside a friend: a blue verified mark, an OG pill and a
 * PRO pill. Verified and Og each build one new element per call and give it the same localized
 * text as tooltip and accessible name. Row, AddTo and SetBadges put them in a fixed order:
 * verified, then OG, then PRO (Row only). AddTo only appends, while SetBadges clears its host
 * first and hides it when nothing was added.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views;

/// Wspólny wiersz odznak znajomego: weryfikacja, inicjał OG i PRO.
internal static class FriendBadges {
    /// <summary>
    /// Path geometry on a 24x24 canvas, spliced into the XAML string parsed in Verified.
    /// </summary>
    const string Rosette = "M23 12l-2.44-2.79.34-3.69-3.61-.82-1.89-3.2L12 2.96 8.6 1.54 6.71 4.74 3.1 5.55l.34 3.7L1 12l2.44 2.79-.34 3.7 3.61.82L8.6 22.5l3.4-1.47 3.4 1.46 1.89-3.19 3.61-.82-.34-3.69L23 12z";
    const string Check = "M10.09 16.72l-3.8-3.81 1.48-1.48 2.32 2.33 5.85-5.87 1.48 1.48-7.33 7.35z";

    public static FrameworkElement Verified(double size = 16) {
        // Each call parses a new Viewbox, so no element is shared between parents; the Viewbox
        // scales the 24x24 canvas to the requested size.
        var check = (Microsoft.UI.Xaml.Controls.Viewbox)Microsoft.UI.Xaml.Markup.XamlReader.Load("<Viewbox xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Canvas Width='24' Height='24'><Path Fill='#FF1D9BF0' Data='" + Rosette + "'/><Path Fill='#FFFFFFFF' Data='" + Check + "'/></Canvas></Viewbox>");
        check.Width = size;
        check.Height = size;
        check.VerticalAlignment = VerticalAlignment.Center;
        // The same text serves as both tooltip and automation name, so screen readers announce
        // what the tooltip shows.
        var label = Core.LangExtension.Get("friends_verified_badge", "Zweryfikowany partner LanneRen");
        ToolTipService.SetToolTip(check, label);
        AutomationProperties.SetName(check, label);
        return check;
    }

    public static FrameworkElement Og(double size = 16, bool muted = false) {
        // The gradient runs top to bottom, from StartPoint (0,0) to EndPoint (0,1).
        var background = new Microsoft.UI.Xaml.Media.LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
        background.GradientStops.Add(new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(0xFF, 0x4F, 0x5B, 0xFF), Offset = 0 });
        background.GradientStops.Add(new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(0xFF, 0x12, 0xB5, 0xFF), Offset = 1 });
        // Looked up on every call, even when muted is false.
        var muted0 = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SwMutedBrush"];
        // Every dimension scales with size. At size 16 the height is Math.Round(11.2) = 11, corner
        // radius and side padding are 3.2, and the font is 7.52. Muted gives an outline with no
        // fill; otherwise the gradient fill is used with no border.
        var badge = new Border {
            Background = muted ? null : background,
            BorderBrush = muted ? muted0 : null,
            BorderThickness = new(muted ? 1 : 0),
            Height = Math.Round(size * 0.7),
            CornerRadius = new(size * 0.2),
            Padding = new(size * 0.2, 0, size * 0.2, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.Child = new TextBlock {
            Text = "OG",
            FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SwFontSemiBold"],
            FontSize = size * 0.47,
            TextLineBounds = TextLineBounds.Tight,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = muted ? muted0 : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White)
        };
        var label = Core.LangExtension.Get("friends_og_badge", "Użytkownik OG (konto sprzed 2026)");
        ToolTipService.SetToolTip(badge, label);
        AutomationProperties.SetName(badge, label);
        return badge;
    }

    /// <summary>
    /// Takes no size; its look comes entirely from the SwBadgePro styles, so it does not follow the
    /// size argument used for the other badges.
    /// </summary>
    public static FrameworkElement Pro() => new Border {
        Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["SwBadgePro"],
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = "PRO", Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["SwBadgeProText"] }
    };

    /// Gotowy wiersz odznak (lub null, gdy żadna nie dotyczy), w porządku: weryfikacja → OG → PRO.
    public static FrameworkElement? Row(bool verified, bool og, bool pro, double size = 14) {
        // Returning null lets callers skip adding an empty panel.
        if (!verified && !og && !pro) return null;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // Size defaults to 14 here, not 16, so a Row OG badge is Math.Round(9.8) = 10 high.
        AddTo(row, verified, og, size);
        if (pro) row.Children.Add(Pro());
        return row;
    }

    /// Wypełnia wiersz odznak (<see cref="Panel"/>) — weryfikacja, a dalej OG; resztę elementu zostawia wywołującemu.
    public static void AddTo(Panel row, bool verified, bool og, double size = 16, bool muted = false) {
        // Appends without clearing, so calling twice on one panel duplicates the badges.
        if (verified) row.Children.Add(Verified(size));
        if (og) row.Children.Add(Og(size, muted));
    }

    /// Podmienia zawartość <paramref name="host"/> odznakami — weryfikacją i OG (w tym samym porządku co reszta
    /// UI) — i chowa go, gdy nie ma żadnej.
    public static void SetBadges(Panel host, bool verified, bool og, double size = 16, bool muted = false) {
        // Clearing first makes repeated calls replace the badges instead of adding to them.
        host.Children.Clear();
        AddTo(host, verified, og, size, muted);
        // Only a StackPanel is switched to horizontal layout with spacing 4; other panels keep
        // their own layout.
        if (host is StackPanel stack) {
            stack.Orientation = Orientation.Horizontal;
            stack.Spacing = 4;
        }
        // The host collapses when both flags are false and stays visible otherwise.
        host.Visibility = host.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
