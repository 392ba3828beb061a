/*
 * Builds a new card control for an overlay pane name and applies the caller's margin, returning
 * null for any unmatched name.
 */
namespace lanneren.Views;

using Microsoft.UI.Xaml;

/// <summary>Centralized factory for in-app overlay pane cards.</summary>
internal static class OverlayModuleCards
{
    /// <summary>Creates the card for an overlay pane.</summary>
    public static FrameworkElement Create(string pane, Thickness margin)
    {
        // Matching is exact and case-sensitive; most cards accept both a Panel-suffixed and an
        // OverlayPane-prefixed name, while the Oc, ManualPro, ProStatus and Stream cards accept
        // one name each.
        FrameworkElement card = pane switch
        {
            "MusicPanel" or "OverlayPaneMusic" => new OverlayMusicCard(),
            "InputPanel" or "OverlayPaneInput" => new OverlayInputCard(),
            "PadPanel" or "OverlayPanePad" => new OverlayPadCard(),
            "ThermalPanel" or "OverlayPaneThermal" => new OverlayThermalCard(),
            "FriendsPanel" or "OverlayPaneFriends" => new OverlayFriendsCard(),
            "PinsPanel" or "OverlayPanePins" => new OverlayPinsCard(),
            "SensPanel" or "OverlayPaneSens" => new SensCalcCard(),
            "MixerPanel" or "OverlayPaneMixer" => new OverlayMixerCard(),
            "OverlayPaneOc" => new OverlayOcCard(),
            "ManualProPanel" => new OverlayManualProCard(),
            "ProStatusPanel" => new OverlayProStatusCard(),
            "StreamPanel" => new OverlayBrowserCard { Flat = true },
            _ => null,
        };

        // An unknown pane leaves card null, so the margin is skipped and null is returned.
        if (card is not null)
        {
            card.Margin = margin;
        }

        return card;
    }
}
