/*
 * This partial OverlayView sets up the paywall preview data, a crosshair preview drawing helper,
 * and small scope types whose methods serve as callbacks. A static constructor fills a table of
 * function pointers and two static tuple lists of icon glyphs with resource keys. The table's
 * slots point at static helpers that read the current App, PRO access and the paywall, tab and
 * trial controls. RefreshProGateAsync runs the trial check before applying the PRO gate. Crosshair
 * preview lines are drawn from a CrosshairLineStyle that the caller fills in and passes by
 * reference.
 */
using Microsoft.UI.Dispatching;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Foundation.Collections;
using lanneren.Core;
using lanneren.Services;
using lanneren.Engine;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace lanneren.Views;

public sealed partial class OverlayView
{
    /// <summary>
    /// Runs once, before OverlayView is first used, so the call table and both pay lists exist
    /// before any instance code reads them.
    /// </summary>
    static OverlayView()
    {
        // Filled first, so the table is ready before the pay lists are assigned.
        InitCallTable();

        // Modules listed in the paywall preview, with a short teaser.
        PayModules =
        [
            ("\uE9D9", "overlay_tab_performance", "Performance",       "overlay_paymod_perf"),
            ("\uE945", "",                         "GPU OC",            "overlay_paymod_oc"),
            ("\uE710", "overlay_tab_crosshair",    "Crosshair",         "overlay_paymod_xh"),
            ("\uE790", "overlay_hstyle_title",     "HUD look",          "overlay_paymod_look"),
            ("\uE721", "seek_tab",                 "Settings finder",   "overlay_paymod_seek"),
            ("\uE9E9", "overlay_tab_mixer",        "Mixer",             "overlay_mixer_module_hint"),
            ("\uE774", "overlay_tab_web",          "Browser",           "overlay_web_module_hint"),
            ("\uE8D6", "overlay_tab_music",        "Music",             "overlay_paymod_music"),
            ("\uE765", "overlay_tab_input",        "Keys",              "overlay_paymod_input"),
            ("\uE7FC", "overlay_tab_pad",          "Gamepad",           "overlay_paymod_pad"),
            ("\uE9CA", "overlay_tab_thermal",      "Throttling",        "overlay_paymod_thermal"),
            ("\uE716", "overlay_tab_friends",      "Friends",           "overlay_paymod_friends"),
            ("\uE718", "overlay_tab_pins",         "Pinned images",     "overlay_paymod_pins"),
            ("\uE962", "overlay_tab_sens",         "Sensitivity",       "overlay_paymod_sens"),
            ("\uE9F5", "overlay_tab_manual_pro",   "Manual PRO",        "overlay_manual_pro_module_hint"),
            ("\uE9F5", "overlay_tab_pro_status",   "PRO session",       "overlay_pro_status_module_hint"),
            ("\uE714", "overlay_tab_streamers",    "For streamers",     "overlay_browser_module_hint")];

        // Feature notes for the PRO browser on the paywall.
        PayWebFeatures =
        [
            ("\uE774", "overlay_payweb_where",   "overlay_payweb_where_text"),
            ("\uE718", "overlay_payweb_pin",     "overlay_payweb_pin_text"),
            ("\uE8A7", "overlay_payweb_tabs",    "overlay_payweb_tabs_text"),
            ("\uE769", "overlay_payweb_modes",   "overlay_payweb_modes_text"),
            ("\uE9D9", "overlay_payweb_light",   "overlay_payweb_light_text"),
            ("\uE72E", "overlay_payweb_privacy", "overlay_payweb_privacy_text"),
            ("\uE896", "overlay_payweb_engine",  "overlay_payweb_engine_text")];

        NextPayTab = "";
    }

    // Show or hide a pay-page pane; a missing pane is ignored.
    internal static void SetPaneShown(UIElement? pane, bool on) {
        if (pane is not null)
            pane.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Same as SetPaneShown: a null element is skipped, true gives Visible and false gives
    /// Collapsed.
    /// </summary>
    internal static void SetPillShown(UIElement? pane, bool on) {
        if (pane is not null)
            pane.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    // Add one crosshair line to the preview canvas. A shadow line at its own
    // offset first when the shadow is on, then the main line.
    void AddPreviewLine(double x1, double y1, double x2, double y2, ref CrosshairLineStyle style) {
        // The shadow is added before the main line because later canvas children draw on top,
        // which keeps the shadow underneath.
        if (style.app.OverlayXhShadow) {
            // The shadow offset moves both endpoints, so the copy is shifted without changing
            // length or angle. For example, a line from (10,0) to (20,0) with offsets 1 and 1
            // gives a shadow from (11,1) to (21,1).
            PreviewCanvas.Children.Add(new Line {
                X1 = x1 + style.shOx, Y1 = y1 + style.shOy, X2 = x2 + style.shOx, Y2 = y2 + style.shOy,
                Stroke = style.shadow, StrokeThickness = style.thick,
                StrokeStartLineCap = style.cap, StrokeEndLineCap = style.cap
            });
        }
        PreviewCanvas.Children.Add(new Line {
            X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
            Stroke = style.brush, StrokeThickness = style.thick,
            StrokeStartLineCap = style.cap, StrokeEndLineCap = style.cap
        });
    }

    /// <summary>
    /// Each property read, comparison or setter is wrapped in its own static method so that
    /// InitCallTable can take its address as a function pointer.
    /// </summary>
    private static Application GetCurrentApplication() => Application.Current;
    private static bool HasProAccess(App app) => app.HasProCatalogAccess();
    private static ScrollViewer GetOverlayPaywall(OverlayView view) => view.OverlayPaywall;
    /// <summary>
    /// The three Differ helpers compare their two arguments with !=.
    /// </summary>
    private static bool ScrollViewersDiffer(ScrollViewer left, ScrollViewer right) => left != right;
    private static void SetPaywallVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;
    private static Grid GetOverlayTabs(OverlayView view) => view.OverlayTabs;
    private static bool GridsDiffer(Grid left, Grid right) => left != right;
    private static void SetTabsVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;
    private static Button GetOverlayPaywallTrial(OverlayView view) => view.OverlayPaywallTrial;
    private static bool ButtonsDiffer(Button left, Button right) => left != right;
    private static bool CanOfferTrial(App app) => TrialUiHelper.CanOfferTrial(app);
    private static void SetTrialVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;
    private static void ShowPayPreviewOf(OverlayView view) => view.ShowPayPreview();

    /// <summary>
    /// Stores a function pointer in each slot. Slot 0 reads the current Application and 1 the PRO
    /// access. Slots 2 to 4 cover the paywall, 5 to 7 the tabs and 8 to 11 the trial button. Slot
    /// 12 opens the pay preview.
    /// </summary>
    private static void InitCallTable()
    {
        // An unsafe block is needed to take &method addresses.
        unsafe
        {
            // Holds 13 slots, matching the 13 assignments below.
            getCurrentSizeParseRecord = new IntPtr[13];
            // Casting to IntPtr drops the pointer's signature, so any reader of a slot must cast
            // it back to the same delegate* type shown here before calling it.
            getCurrentSizeParseRecord[0] = (IntPtr)((delegate*<Application>)&GetCurrentApplication);
            getCurrentSizeParseRecord[1] = (IntPtr)((delegate*<App, bool>)&HasProAccess);
            getCurrentSizeParseRecord[2] = (IntPtr)((delegate*<OverlayView, ScrollViewer>)&GetOverlayPaywall);
            getCurrentSizeParseRecord[3] = (IntPtr)((delegate*<ScrollViewer, ScrollViewer, bool>)&ScrollViewersDiffer);
            getCurrentSizeParseRecord[4] = (IntPtr)((delegate*<UIElement, Visibility, void>)&SetPaywallVisibility);
            getCurrentSizeParseRecord[5] = (IntPtr)((delegate*<OverlayView, Grid>)&GetOverlayTabs);
            getCurrentSizeParseRecord[6] = (IntPtr)((delegate*<Grid, Grid, bool>)&GridsDiffer);
            getCurrentSizeParseRecord[7] = (IntPtr)((delegate*<UIElement, Visibility, void>)&SetTabsVisibility);
            getCurrentSizeParseRecord[8] = (IntPtr)((delegate*<OverlayView, Button>)&GetOverlayPaywallTrial);
            getCurrentSizeParseRecord[9] = (IntPtr)((delegate*<Button, Button, bool>)&ButtonsDiffer);
            getCurrentSizeParseRecord[10] = (IntPtr)((delegate*<App, bool>)&CanOfferTrial);
            getCurrentSizeParseRecord[11] = (IntPtr)((delegate*<UIElement, Visibility, void>)&SetTrialVisibility);
            getCurrentSizeParseRecord[12] = (IntPtr)((delegate*<OverlayView, void>)&ShowPayPreviewOf);
        }
    }

    // Runs the trial check, then applies the PRO gate for the current access.
    async Task RefreshProGateAsync() {
        try {
            // Any exception from the trial check is caught and discarded, so the gate below is
            // still applied.
            await new lanneren.Engine.Functions().BTNTrial();
        } catch {}
        // The gate is applied only when the current Application is an App. Otherwise nothing
        // changes.
        if (Application.Current is App app) ApplyProGate(app.HasProCatalogAccess());
    }

    /// <summary>
    /// Bundles the view with its shown pane so that TidyShown can be passed around as a
    /// parameterless callback that tidies that pane.
    /// </summary>
    private sealed class ShownPaneScope
    {
        public OverlayView view;
        public ScrollViewer shown;
        public ShownPaneScope() {}
        internal void TidyShown() => OverlayRowTidy.Apply(shown);
    }

    /// <summary>
    /// Carries a card and its pane scope so that a Loaded handler can tidy the card later.
    /// </summary>
    private sealed class CardScope
    {
        public FrameworkElement card;
        public OverlayView.ShownPaneScope pane;
        public DispatcherQueueHandler tidyHandler;
        public CardScope() {}
        /// <summary>
        /// Tidies the card at once, then queues a second pass at low priority so it runs after
        /// queued work of higher priority. The handler is created on the first load and reused
        /// after that, so repeated loads don't allocate new delegates.
        /// </summary>
        internal void OnCardLoaded(object sender, RoutedEventArgs e) {
            OverlayRowTidy.Apply(card);
            // Uses the view's DispatcherQueue, so pane must be set before the card loads.
            pane.view.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,
                tidyHandler ??= TidyCard);
        }
        internal void TidyCard() => OverlayRowTidy.Apply(card);
    }

    private sealed class LowColumnsScope
    {
        public bool low;
        public bool low01;
        public LowColumnsScope() {}
        /// <summary>
        /// Returns a copy of the look with only the two low-column flags replaced. The input look
        /// stays as it was.
        /// </summary>
        internal OverlayHudStyle.Look WithLows(OverlayHudStyle.Look l) => l with { ShowLow = low, ShowLow01 = low01 };
    }

    private sealed class ProfileMatch
    {
        public OverlayView view;
        public string pick;
        public ProfileMatch() {}
        /// <summary>
        /// Ordinal and case-insensitive, so "Default" matches "default". Two null strings count as
        /// equal.
        /// </summary>
        internal bool IsCurrent(string n) => string.Equals(n, view._profile, StringComparison.OrdinalIgnoreCase);
        internal bool IsPick(string n) => string.Equals(n, pick, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Auto layout lets the runtime order the fields, which is fine because the struct is only used
    /// within managed code.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct CrosshairLineStyle
    {
        public App app;
        public OverlayView view;
        /// <summary>
        /// Pixel offsets added to both endpoints of the shadow line.
        /// </summary>
        public int shOx;
        public int shOy;
        public SolidColorBrush shadow;
        public int thick;
        public PenLineCap cap;
        public SolidColorBrush brush;
    }
}
