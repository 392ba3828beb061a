using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using lanneren.Core;

namespace lanneren.Services;

internal static class OverlayColorPick
{
    // Click-open palette bound straight to a live overlay colour: the chosen colour applies to
    // the HUD as it's dragged and is saved through OverlayPrefs (OverlayXh* keys).
    public static void Show(FrameworkElement anchor, string slot, Action? after = null)
    {
        // Returns quietly when the app isn't the running App or no anchor is given, so callers
        // need no guard.
        if (Application.Current is not App app || anchor is null) return;
        string key = Key(slot);
        // Each slot has its own fallback when the stored value won't normalize; the dot falls back
        // to the current fill colour.
        string current = key switch
        {
            "OverlayXhOutlineColor" => OverlayPrefs.NormalizeColor(app.OverlayXhOutlineColor, "#08080A"),
            "OverlayXhDotColor" => OverlayPrefs.NormalizeColor(app.OverlayXhDotColor, app.OverlayXhColor),
            _ => OverlayPrefs.NormalizeColor(app.OverlayXhColor, "#2FEA15"),
        };
        var picker = new ColorPicker
        {
            ColorSpectrumShape = ColorSpectrumShape.Box,
            IsAlphaEnabled = false,
            IsMoreButtonVisible = true,
            IsColorChannelTextInputVisible = true,
            IsHexInputVisible = true,
            Width = 268,
            Color = FromHex(current),
        };
        // Fires on every drag step, so each step saves and restyles the HUD at once; there is no
        // cancel that restores the old colour.
        picker.ColorChanged += (_, e) =>
        {
            OverlayPrefs.SaveString(app, key, ToHex(e.NewColor));
            OverlayHudService.RefreshLook();
            after?.Invoke();
        };
        // A light-dismiss flyout, so closing it keeps whatever was last saved.
        new Flyout { Content = picker, Placement = FlyoutPlacementMode.Bottom }.ShowAt(anchor);
    }

    // Click-to-edit palette for a theme editor role. Unlike the overlay variant it
    // doesn't persist anything itself: it reports each change to `chosen`, and "Done"
    // just closes the dialog.
    public static async void Show(FrameworkElement anchor, Windows.UI.Color current, Action<Windows.UI.Color> chosen)
    {
        // The dialog needs a XamlRoot to show, and a null callback would make every change
        // pointless.
        if (anchor?.XamlRoot is null || chosen is null) return;
        var picker = new ColorPicker
        {
            ColorSpectrumShape = ColorSpectrumShape.Box,
            IsAlphaEnabled = false,
            IsMoreButtonVisible = false,
            IsColorChannelTextInputVisible = true,
            IsHexInputVisible = true,
            MinWidth = 320,
            Color = current,
        };
        picker.ColorChanged += (_, e) => chosen(e.NewColor);
        var dialog = new ContentDialog
        {
            XamlRoot = anchor.XamlRoot,
            Content = picker,
            PrimaryButtonText = LangExtension.Get("settings_theme_picker_done", "Done"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // ShowAsync throws if another ContentDialog is already open on the same root; that case is
        // ignored and the picker simply doesn't appear.
        try { await dialog.ShowAsync(); } catch { }
    }

    // Overlay prefs key for a colour slot ("outline", "dot", anything else is the fill).
    public static string Key(string? slot)
    {
        // Null, blank casing or padding all map cleanly, e.g. " Outline " gives the outline key.
        var s = (slot ?? "fill").Trim().ToLowerInvariant();
        if (s == "outline") return "OverlayXhOutlineColor";
        if (s == "dot") return "OverlayXhDotColor";
        return "OverlayXhColor";
    }

    /// <summary>
    /// Alpha is dropped, e.g. (255, 47, 234, 21) becomes "#2FEA15".
    /// </summary>
    public static string ToHex(Windows.UI.Color c) => "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");

    /// <summary>
    /// Expects "#RRGGBB"; any short or non-hex input yields the default fill green rather than
    /// throwing.
    /// </summary>
    public static Windows.UI.Color FromHex(string hex)
    {
        try
        {
            byte r = Convert.ToByte(hex.Substring(1, 2), 16);
            byte g = Convert.ToByte(hex.Substring(3, 2), 16);
            byte b = Convert.ToByte(hex.Substring(5, 2), 16);
            return Windows.UI.Color.FromArgb(255, r, g, b);
        }
        catch { return Windows.UI.Color.FromArgb(255, 47, 234, 21); }
    }
}
