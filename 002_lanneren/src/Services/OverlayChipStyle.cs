using System.Drawing;

namespace lanneren.Services;

/// <summary>How an overlay chip is drawn: the accent of the overlay skin it belongs to.</summary>
internal readonly record struct OverlayChipStyle(Color Accent)
{
    /// <summary>The style for a pane's chip ("input", ...): the App's overlay skin accent.</summary>
    public static OverlayChipStyle ForPane(string pane) => new(OverlayLayeredSurface.CurrentAccent());
}
