/*
 * Shows a dialog with a title, body text and an optional trial button, where each button hides the
 * dialog before running the caller's action. ShowMain finds the main window's XamlRoot, picks
 * Polish or English text from the app language and decides whether to offer a trial. It then hands
 * purchase and trial callbacks to Show, which builds the dialog, awaits it and reports any
 * exception to CrashProbe.
 */
#nullable disable
#pragma warning disable 1591
#pragma warning disable 1998
#pragma warning disable 8305

namespace lanneren.Engine.Windows
{
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Navigation;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Markup;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::lanneren.Services;
    using global::Microsoft.UI.Xaml.Automation;
    using global::Microsoft.UI.Xaml.Automation.Peers;
    using global::Microsoft.UI.Xaml.Automation.Provider;
    using global::WinRT;
    
    /// <summary>
    /// Dialog upsell bez cennika Pro — CTA na pełny cennik + opcjonalny Spróbuj (trial).
    /// </summary>
    public sealed partial class PaywallCatalogUpsellDialog : global::Microsoft.UI.Xaml.Controls.ContentDialog
    {
        /// <summary>
        /// Either callback may be null; the click handlers use ?.Invoke, so a null action only
        /// closes the dialog.
        /// </summary>
        private readonly Action _onBuy;
        private readonly Action _onTrial;
    
        private PaywallCatalogUpsellDialog(string title, string body, bool showTrial, Action onBuy, Action onTrial)
        {
            _onBuy = onBuy;
            _onTrial = onTrial;
            // The named elements set below are only touched after InitializeComponent.
            this.InitializeComponent();
            Padding = new global::Microsoft.UI.Xaml.Thickness(0);
            // A null title or body is shown as empty text.
            DialogTitle.Text = title ?? string.Empty;
            DialogBody.Text = body ?? string.Empty;
            TrialButton.Visibility = showTrial ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }
    
        /// <summary>
        /// The method is async void, so callers cannot await it. Exceptions from ShowAsync are
        /// caught here rather than reaching the caller.
        /// </summary>
        public static async void Show(XamlRoot xamlRoot, string title, string body, Action onBuy, Action onTrial, bool showTrial)
        {
            var dialog = new PaywallCatalogUpsellDialog(title, body, showTrial, onBuy, onTrial) { XamlRoot = xamlRoot };
            try
            {
                await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                lanneren.Core.CrashProbe.Fail("Paywall upsell ShowAsync", ex);
            }
        }
    
        private void Close_Click(object sender, RoutedEventArgs e) => Hide();
    
        private void Buy_Click(object sender, RoutedEventArgs e)
        {
            // Hiding first means the dialog is already closing when the action runs, which may
            // open other UI.
            Hide();
            _onBuy?.Invoke();
        }
    
        private void Trial_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            _onTrial?.Invoke();
        }
    
        /// <summary>Otwiera dialog w głównym oknie — ten sam target OPEN_PURCHASE co zakładka Pro.</summary>
        public static void ShowMain(
            string source,
            string titlePl,
            string bodyPl,
            string titleEn,
            string bodyEn)
        {
            // Nothing is shown if there is no main window, its content is not a FrameworkElement,
            // or it has no XamlRoot.
            if (App.ResolveMainWindow()?.Content is not FrameworkElement { XamlRoot: { } xr })
                return;
            bool canTrial = App.Current is App app && TrialUiHelper.CanOfferTrial(app);
            // Only the exact value "pl-PL" selects the Polish strings. For example, "pl" or
            // "en-US" gets the English ones.
            bool isPl = App.Current is App app2 && app2.language == "pl-PL";
            Show(
                xr,
                isPl ? titlePl : titleEn,
                isPl ? bodyPl : bodyEn,
                () => TrialUpsellService.OpenPurchase(source, false),
                () => new Functions().BTNTrial(),
                canTrial);
        }
    }
}
