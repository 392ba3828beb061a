 /*
  * Shows a small fixed-size dialog with a QR card and a store badge for either the Android or the
  * iOS app store. A button opens the matching store page in the browser. The store choice is
  * passed to the constructor and never changes afterwards. ApplyStoreChrome reads it to show one
  * set of boxes and badges and to set the kicker text. It runs during construction and again in
  * Check_View, which also shadows the QR card.
  */
 using lanneren.Core.Compat;
 using lanneren.Models;
 using lanneren.Properties.Langs;
 using Microsoft.UI.Windowing;
 using Microsoft.UI.Xaml;
 using Microsoft.UI.Xaml.Controls;
 using Microsoft.UI.Xaml.Input;
 using Microsoft.UI.Xaml.Media;

 // Opis pliku:
 // Klasa odpowiedzialna za okno, z QR kodem na stronę pobrania aplikacji na telefon.

 namespace lanneren.Engine.Windows
 {
    // Application stores: QR and store badge for iOS or Android.
    public sealed partial class MobileDownloadWindow : AppWindowBase
    {
        /// <summary>
        /// True selects the Google Play elements and link. False selects the App Store ones.
        /// </summary>
        private readonly bool _isGooglePlayQR;

        public MobileDownloadWindow(bool isGooglePlayQR)
        {
            _isGooglePlayQR = isGooglePlayQR;
            this.InitializeComponent();
            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(440, 560);
            CenterOnScreen();
            if (this.AppWindow.Presenter is OverlappedPresenter op)
            {
                // Kept at 440x560: the user cannot resize or maximize it, but can still minimize
                // it.
                op.IsResizable = false;
                op.IsMaximizable = false;
            }
            ApplyStoreChrome();
        }

        private void Check_View(object sender, RoutedEventArgs e)
        {
            ApplyStoreChrome();
            // Reapplies the store choice before adding the themed shadow to the QR card.
            ApplySubtleThemeShadow(QrCard, 8f);
        }

        private void ApplyStoreChrome()
        {
            // Each element is checked for null, so any missing element is skipped without failing.
            var gp = _isGooglePlayQR;
            if (GooglePlay_BOX != null) GooglePlay_BOX.Visibility = gp ? Visibility.Visible : Visibility.Collapsed;
            if (AppStore_BOX != null) AppStore_BOX.Visibility = gp ? Visibility.Collapsed : Visibility.Visible;
            // Never mix Play badge with iOS QR.
            if (GooglePlayBadge != null) GooglePlayBadge.Visibility = gp ? Visibility.Visible : Visibility.Collapsed;
            if (AppStoreBadge != null) AppStoreBadge.Visibility = gp ? Visibility.Collapsed : Visibility.Visible;
            // The kicker text comes from localized resources chosen by the same flag.
            if (StoreKicker != null)
                StoreKicker.Text = gp
                    ? lang.mobile_qr_kicker_play
                    : lang.mobile_qr_kicker_ios;
        }

        private void OpenLINK_Click(object sender, RoutedEventArgs e)
        {
            var url = _isGooglePlayQR
                ? "https://play.google.com/store/apps/details?id=com.lanneren.mobile"
                : "https://apps.apple.com/pl/app/lanneren/id6705120690?l=pl";
            // Opens the store link through the app's browser helper and reuses an existing tab.
            new Functions().OpenBrowserSafe(url, TrayUrlBrowserMode.ReuseTab);
        }

        private void Minimize_func(object sender, RoutedEventArgs e)
        {
            // Minimizes only when the window uses an overlapped presenter.
            if (this.AppWindow.Presenter is OverlappedPresenter op) op.Minimize();
        }

        private void Exit_func(object sender, RoutedEventArgs e) => SafeDismiss();
    }
 }
