/*
 * Paywall popup window: it sets its chrome, title bar, size and position, shows the trial button
 * only when the app allows a trial, and routes the trial, buy and exit buttons to their actions.
 */
namespace lanneren.Engine.Windows;

using System;
using lanneren.Core.Compat;
using lanneren.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

public sealed partial class CrashLogPaywallWindow : AppWindowBase
{
    public CrashLogPaywallWindow()
    {
        InitializeComponent();
        UsePopupChromeBelowOthers(true);
        SetTitleBar(TitleBar);
        SetSize(640, 420);
        CenterOnScreen();

        App? app = Application.Current as App;
        // If the current application is not an App, no trial is offered and the button stays
        // collapsed.
        bool canOfferTrial = app is not null && TrialUiHelper.CanOfferTrial(app);
        TrialBtn.Visibility = canOfferTrial ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Trial_Click(object sender, RoutedEventArgs e)
    {
        // Disabling blocks repeat clicks while the trial call runs, and the finally block
        // re-enables it even if the call throws.
        TrialBtn.IsEnabled = false;
        try
        {
            // ConfigureAwait(true) resumes on the UI context, so the later button update runs
            // there.
            await new Functions().BTNTrial().ConfigureAwait(true);
        }
        finally
        {
            if (TrialBtn != null)
            {
                TrialBtn.IsEnabled = true;
            }
        }
    }

    private static void OpenPurchase(string slot, bool annual)
        => TrialUpsellService.OpenPurchase(slot, annual);

    /// <summary>
    /// Passes false for annual, opening the non-annual purchase for the crash-log slot.
    /// </summary>
    private void Buy_Click(object sender, RoutedEventArgs e) => OpenPurchase("crash_log", false);

    private void Exit_func(object sender, RoutedEventArgs e) => Close();
}
