/*
 * Reads the accent, panel, card, foreground and line brushes from the app resources and passes
 * them to the zone overlay as its palette. It subscribes once to theme changes so the palette is
 * read again whenever the theme switches.
 */
using System;
using System.Drawing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;

namespace lanneren.Services.Zones;

/// Takes the overlay colours from the app's resource dictionary: the brushes the rest of the
/// window draws with, falling back to fixed colours where a brush is missing.
internal static class ZoneTheme
{
    /// <summary>
    /// Keeps repeat calls, including the ones the handler itself triggers, from adding another
    /// theme-change handler.
    /// </summary>
    private static bool _hooked;

    public static void Capture()
    {
        try
        {
            if (!_hooked)
            {
                RedesignThemeService.Changed += _ => Capture();
                _hooked = true;
            }

            ResourceDictionary res = Application.Current?.Resources;
            if (res == null)
                return;

            System.Drawing.Color GetColor(string key, System.Drawing.Color fallback)
            {
                if (res.TryGetValue(key, out object value) && value is SolidColorBrush brush)
                    return System.Drawing.Color.FromArgb(255, brush.Color.R, brush.Color.G, brush.Color.B);
                return fallback;
            }

            // Missing keys or non-solid brushes fall back one by one to the fixed colours, so the
            // palette is always complete.
            ZoneOverlay.SetPalette(new ZoneOverlay.Palette(
                GetColor("SwAccBrush", System.Drawing.Color.FromArgb(91, 214, 79)),
                GetColor("SwAccHiBrush", System.Drawing.Color.FromArgb(120, 230, 105)),
                GetColor("SwPanelBrush", System.Drawing.Color.FromArgb(14, 16, 22)),
                GetColor("SwCardBrush", System.Drawing.Color.FromArgb(24, 28, 36)),
                GetColor("SwFgBrush", System.Drawing.Color.FromArgb(240, 242, 245)),
                GetColor("SwLineBrush", System.Drawing.Color.FromArgb(70, 76, 88))));
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("Zones theme", ex);
        }
    }
}
