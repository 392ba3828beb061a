using Microsoft.UI.Xaml;

namespace lanneren.Views;

public sealed partial class OverlayView
{
    // Without PRO the pay page (its preview and, where a trial can be offered, the trial button) replaces
    // the module tabs; the modules come back as soon as access does.
    private void ApplyProGate(bool pro)
    {
        if (OverlayPaywall != null) OverlayPaywall.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        if (OverlayTabs != null) OverlayTabs.Visibility = pro ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPaywallTrial != null)
            OverlayPaywallTrial.Visibility = !pro && Application.Current is App app && Services.TrialUiHelper.CanOfferTrial(app) ? Visibility.Visible : Visibility.Collapsed;
        if (!pro) ShowPayPreview();
    }

    // The pay dialog's trial button: the app's own trial check (Functions.BTNTrial), then the gate
    // follows whatever access that check left.
    private Task PaywallTrialAsync() => RefreshProGateAsync();
}
