namespace lanneren.Views
{
    public sealed partial class PaywallOptionsPreviewPanel : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public PaywallOptionsPreviewPanel()
        {
            this.InitializeComponent();
            this.Loaded += OnPanelLoaded;
        }

        private void OnPanelLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            SetKind(_kind);
            lanneren.Core.PaywallViewportScrollHelper.Attach(this, ProPreviewScroll, "AppContentScroll");
            lanneren.Core.PaywallViewportScrollHelper.Attach(this, SystemPreviewScroll, "AppContentScroll");
            ApplyPreviewColumns();
        }

        private void OnPanelSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
        {
            ApplyPreviewColumns();
        }

        private void ApplyPreviewColumns()
        {
            lanneren.Core.PaywallHeroLayout.ApplyPreviewColumns(
                ActualWidth,
                ProPreviewRows,
                SystemPreviewRows);
        }

        private void PreviewCard_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (Microsoft.UI.Xaml.Application.Current?.Resources.TryGetValue("SwAccBrush", out object? a) == true
                && a is Microsoft.UI.Xaml.Media.Brush acc)
            {
                PreviewCard.BorderBrush = acc;
            }
        }

        private void PreviewCard_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (Microsoft.UI.Xaml.Application.Current?.Resources.TryGetValue("SwTileBorderBrush", out object? a) == true
                && a is Microsoft.UI.Xaml.Media.Brush tile)
            {
                PreviewCard.BorderBrush = tile;
            }
        }

        private System.Action? _onUpgrade;
        private System.Action? _onTrial;

        public void ConfigureHandlers(System.Action onUpgrade, System.Action onTrial)
        {
            _onUpgrade = onUpgrade;
            _onTrial = onTrial;
        }

        private PaywallOptionsPreviewKind _kind;

        public void SetKind(PaywallOptionsPreviewKind kind)
        {
            _kind = kind;
            if (PreviewTitle == null)
                return;

            if (kind == PaywallOptionsPreviewKind.Pro)
            {
                PreviewTitle.Text = lanneren.Properties.Langs.lang.paywall_pro_options_title;
                PreviewSubtitle.Text = lanneren.Properties.Langs.lang.paywall_pro_options_subtitle;
                ProPreviewScroll.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                ProPreviewRows.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                SystemPreviewScroll.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            else
            {
                PreviewTitle.Text = lanneren.Properties.Langs.lang.paywall_system_options_title;
                PreviewSubtitle.Text = lanneren.Properties.Langs.lang.paywall_system_options_subtitle;
                ProPreviewScroll.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                ProPreviewRows.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                SystemPreviewScroll.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            }
            ApplyPreviewColumns();
        }

        private void PreviewPanel_Click(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            bool showTrial = (Microsoft.UI.Xaml.Application.Current as App) is { } app
                && lanneren.Services.TrialUiHelper.CanOfferTrial(app);

            if (_kind == PaywallOptionsPreviewKind.Pro)
            {
                lanneren.Engine.Windows.PaywallCatalogUpsellDialog.Show(
                    XamlRoot,
                    lanneren.Properties.Langs.lang.paywall_pro_upsell_title,
                    lanneren.Properties.Langs.lang.paywall_pro_upsell_body,
                    _onUpgrade,
                    _onTrial,
                    showTrial);
            }
            else
            {
                lanneren.Engine.Windows.PaywallCatalogUpsellDialog.Show(
                    XamlRoot,
                    lanneren.Properties.Langs.lang.paywall_system_upsell_title,
                    lanneren.Properties.Langs.lang.paywall_system_upsell_body,
                    _onUpgrade,
                    _onTrial,
                    showTrial);
            }
        }
    }
}
