using Microsoft.UI.Xaml;

namespace lanneren.Engine.Windows;

public sealed partial class OverlayMenuWindow
{
    // At unit scale the sheet follows the window; a pinned web scale keeps it fixed (ApplyWebScale).
    private void Rescale() => FitSheet();

    // Module cards take the panel's compact layout once they are loaded.
    private static void ApplyCardSkin(FrameworkElement card) => OverlayCompact.Apply(card);

    private void BringSeekRowIntoView(int index)
    {
        if (_gone || index < 0 || index >= SeekRows.Children.Count) return;
        SeekRows.Children[index].StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.3, AnimationDesired = true });
    }
}
