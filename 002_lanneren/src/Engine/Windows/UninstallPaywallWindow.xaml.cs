/*
 * Shows a fixed-size, centred popup that offers a purchase and, only when the running App allows
 * it, a trial; each button closes the popup or runs its action.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core.Compat;
using lanneren.Services;

namespace lanneren.Engine.Windows;

public sealed partial class UninstallPaywallWindow : AppWindowBase
{
    public UninstallPaywallWindow()
    {
        InitializeComponent();
        UsePopupChromeBelowOthers(true);
        SetTitleBar(TitleBar);
        SetSize(680, 560);
        CenterOnScreen();
        // If the current Application is not App, no trial is offered and the button is collapsed.
        bool canTrial = Application.Current is App app && TrialUiHelper.CanOfferTrial(app);
        TrialBtn.Visibility = canTrial ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        Close();
        TrialUpsellService.OpenPurchase("trial_uninstall", arm: true);
    }

    /// <summary>Sortie sans rien faire.</summary>
    private void Exit_func(object sender, RoutedEventArgs e) => Close();
    private async void Trial_Click(object sender, RoutedEventArgs e)
    {
        // Disabling blocks repeat clicks while the trial call runs; the finally block re-enables
        // it even if the call throws.
        TrialBtn.IsEnabled = false;
        try
        {
            await new Functions().BTNTrial();
        }
        finally
        {
            if (TrialBtn != null) TrialBtn.IsEnabled = true;
        }
    }
}
