/*
 * Previews Pro or System options and, on a click anywhere on its root, opens the upsell dialog
 * with a title and body chosen by the current kind.
 */
using System;
using lanneren.Core;
using lanneren.Properties.Langs;
using lanneren.Services;
using lanneren.Engine.Windows;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace lanneren.SolvoVia.View;

/// <summary>Pro/System options preview.</summary>
public partial class PaywallOptionsPreviewPanel : UserControl
{
    private Action? _onUpgrade;
    private Action? _onTrial;
    /// <summary>
    /// Defaults to the Pro preview; the Loaded handler applies whatever kind is stored here through
    /// SetKind.
    /// </summary>
    private PaywallOptionsPreviewKind _kind = PaywallOptionsPreviewKind.pro;

    public PaywallOptionsPreviewPanel()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            SetKind(_kind);
            PaywallViewportScrollHelper.Attach(this, ProPreviewScroll, "AppContentScroll");
            PaywallViewportScrollHelper.Attach(this, SystemPreviewScroll, "AppContentScroll");
        };
    }

    private void PreviewRoot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var app = Application.Current as App;
        // Any kind other than pro gets the System title and body; a trial is offered only when the
        // current application is App and TrialUiHelper allows it.
        if (_kind == PaywallOptionsPreviewKind.pro)
        {
            PaywallCatalogUpsellDialog.Show(
                Window.GetWindow(this),
                lang.paywall_pro_upsell_title,
                lang.paywall_pro_upsell_body,
                _onUpgrade,
                _onTrial,
                app != null && TrialUiHelper.CanOfferTrial(app));
        }
        else
        {
            PaywallCatalogUpsellDialog.Show(
                Window.GetWindow(this),
                lang.paywall_system_upsell_title,
                lang.paywall_system_upsell_body,
                _onUpgrade,
                _onTrial,
                app != null && TrialUiHelper.CanOfferTrial(app));
        }
    }
}
