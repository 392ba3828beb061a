/*
 * Decides whether the user may change theme and window glass, applies the stored appearance, and
 * offers an upsell when they may not. ApplyStored falls back to the "onyx" theme with glass off
 * for users without pro catalog access. OfferTrialAsync runs it again after a trial attempt, so
 * access the trial grants takes effect at once.
 */
using System;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using Microsoft.UI.Xaml;

namespace lanneren.Services;

public static class AppearanceAccess
{
    /// <summary>
    /// A null app counts as no access.
    /// </summary>
    public static bool CanCustomize(App app) => app?.HasProCatalogAccess() ?? false;

    public static bool IsPremiumTheme(string theme)
    {
        // The comparison is made after normalizing, so only a value that normalizes to "onyx" is
        // free.
        return RedesignThemeService.Normalize(theme) != "onyx";
    }

    public static void ApplyStored(App app)
    {
        if (app == null) return;
        bool pro = CanCustomize(app);
        string theme = pro ? RedesignThemeService.Normalize(app.UiTheme) : "onyx";
        bool glass = pro && app.UiWindowGlass;
        RedesignThemeService.Apply(theme, applyStoredContrast: false);
        WindowGlassService.SetEnabled(glass);
        AppBackgroundService.Refresh();
        MainWindow mw = App.ResolveMainWindow();
        if (mw != null) mw.AppShell.SyncNavItemChromePublic();
    }

    public static void ShowUpsell(
        XamlRoot root,
        string previewTheme = null,
        bool previewGlass = false,
        bool demoFriendly = true)
    {
        // With a main window, the in-shell paywall is used. The dialog on root is only a fallback
        // when no main window resolves, and nothing is shown if root is also null.
        MainWindow mw = App.ResolveMainWindow();
        if (mw != null)
        {
            // demoFriendly: false opens the paywall without trying the theme/glass on the window.
            mw.AppShell.ShowAppearancePaywall(demoFriendly ? previewTheme : null, demoFriendly && previewGlass);
            return;
        }
        if (root == null) return;
        bool trial = TrialUiHelper.CanOfferTrial(Application.Current as App);
        PaywallCatalogUpsellDialog.Show(
            root,
            LangExtension.Get("paywall_appearance_upsell_title"),
            LangExtension.Get("paywall_appearance_upsell_body"),
            () => TrialUpsellService.OpenPurchase("appearance", true),
            () => OfferTrialAsync(),
            showTrial: trial);
    }

    private static async Task OfferTrialAsync()
    {
        // Trial failures are swallowed, and the stored appearance is reapplied either way, so it
        // reflects whatever access the trial call left.
        try { await new Functions().BTNTrial().ConfigureAwait(true); } catch { }
        if (Application.Current is App app) ApplyStored(app);
    }
}
