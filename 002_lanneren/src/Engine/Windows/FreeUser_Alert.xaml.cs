/*
 * Small fixed-size popup that promotes a purchase and can optionally hide its coupon card. When
 * the card is hidden, the top-bar title is switched to a localized step title. Its button opens
 * the purchase URL for the app's language in the browser.
 */
using lanneren.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using global::Windows.ApplicationModel.DataTransfer;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows
{
    public sealed partial class FreeUser_Alert : AppWindowBase
    {
        // Constructor: supports optional coupon display and translated title
        private readonly bool _showCoupon;

        public FreeUser_Alert(bool showCoupon = true)
        {
            _showCoupon = showCoupon;
            // Runs before InitializeComponent, so any culture it sets is already in effect when
            // the markup and its localized strings are built.
            lanneren.Services.StartupPipeline.ApplyCulture();
            InitializeComponent();

            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(700, 410);
            CenterOnScreen();

            // If not showing the coupon, hide the coupon card and update the title
            if (!_showCoupon)
            {
                CouponCard.Visibility = Visibility.Collapsed;
                AppName_TopBar.Text = Properties.Langs.lang.Alert_Free_step1_title;
            }
        }

        private void Exit_func(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OpenURL_Click(object sender, RoutedEventArgs e)
        {
            var langcode = (Application.Current as App)?.language ?? "en-GB";
            // Builds the "basic" purchase URL for the app language, with en-GB as the fallback,
            // and asks to reuse an existing browser tab.
            new Functions().OpenBrowserSafe(
                FreeUserDiscountService.GetPurchaseUrl(langcode, "basic"),
                lanneren.Models.TrayUrlBrowserMode.ReuseTab, null);
        }
    }
}
