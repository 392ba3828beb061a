/*
 * Wires the shell's sidebar and chrome to app-wide language and theme events, and keeps the
 * navigation list in a one- or two-column layout as its containers resize. Size changes of
 * NavColMax, ListOfMenuColumns and MenuItems_NavPanel all clear the cached measurable set and
 * column mode and then relayout. The nav viewport handler first picks the column count by
 * measuring each nav radio. Language changes rewrite labels, tooltips and panel captions in Polish
 * or English on the UI dispatcher, and theme changes recolour nav items in place. The language,
 * theme and nav-viewport handlers catch exceptions and either log them through
 * WriteAppShellCrashLog or drop them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using H.NotifyIcon;
using Windows.System;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Models;
using lanneren.Services;
using System.Text.Json;
using lanneren.Views;
using lanneren.Engine.Windows;
using lanneren.Scripts.SystemOpt.DisplayMonitors;

namespace lanneren.Shell {
    public sealed partial class AppShell : UserControl {
        public AppShell() {
            this.InitializeComponent();
            App.NotifyLang += OnLanguageChanged;
            App.ThemeChanged += OnThemeChanged;
            WarmUpNavPanels();
            Loaded += async (_, __) => {
                try {
                    // Waits 80 ms after Loaded before pulsing the OptimizePro search target; any
                    // exception is written to the crash log under "Loaded" instead of escaping the
                    // async lambda.
                    await Task.Delay(80);
                    PulseSearchTarget("Menu_OptimizePro", "Ram_ussage_background_new");
                }
                catch (Exception ex) { WriteAppShellCrashLog("Loaded", ex); }
            };
            // Invalidate the measurable cache AND force a relayout when the sidebar's
            // layout changes (pin/unpin via right-click context menu, collapse toggle).
            // SizeChanged catches the pin-state case: unpin → items fit back, panel
            // GRows. Without SizeChanged a stale 2-col overflow viewport survives.
            NavColMax.SizeChanged += (_, __) => { _navMeasurable = null; _navColumnMode = -1; RelayoutNav(); };
            ListOfMenuColumns.SizeChanged += (_, __) => { _navMeasurable = null; _navColumnMode = -1; RelayoutNav(); };
            _activeNavPanels[0] = Menu_Dashboard;
            _activeNavPanels[1] = Menu_SystemOpti;
            _activeNavPanels[2] = Menu_GameOpti;
            _activeNavPanels[3] = Menu_Network;
            // Restore collapse state + set up width-change button anchor
            InitSidebarCollapse();
            PointerWheelChanged += MainWindow_PointerWheelChanged;
            MenuItems_NavPanel.SizeChanged += NavViewport_SizeChanged;
        }

        private async void NavViewport_SizeChanged(object sender, SizeChangedEventArgs e) {
            try {
                // Skips passes with a NaN new width or a panel not yet laid out (ActualWidth 0),
                // so measuring never runs against a zero-width viewport; the column mode is
                // settled before RelayoutNav so the relayout sees the new width.
                if (!float.IsNaN((float)e.NewSize.Width) && MenuItems_NavPanel.ActualWidth > 0) {
                    SyncNavListColumnMode();
                    RelayoutNav();
                }
            }
            catch (Exception ex) { WriteAppShellCrashLog("NavViewport_SizeChanged", ex); }
        }

        /// <summary>
        /// Sets the sidebar to 1 or 2 columns (never more): half the column layout
        /// width vs intrinsic width of ALL items in one row — 1px focus-outline slack.
        /// </summary>
        private void SyncNavListColumnMode() {
            try {
                // Starts at two columns; a single radio whose available width plus NavFitEpsilonPx
                // is still under its intrinsic width drops the whole list to one column. Example:
                // dw 118 and iw 140 gives 118 + epsilon < 140 for any epsilon below 22, so want
                // becomes 1. Radios that cannot be measured are skipped, and a null measurable set
                // keeps two columns.
                int want = 2;
                var meas = GetOrComputeNavMeasurable();
                if (meas != null) {
                    foreach (var pair in meas) {
                        if (!TryMeasureNavRadioForFit(pair.rb, out double dw, out double iw, verboseTrace: false)) continue;
                        if (dw + NavFitEpsilonPx < iw) { want = 1; break; }
                    }
                } else {
                    want = 2;
                }
                want = Math.Clamp(want, 1, 2);
                if (_navColumnMode == want) return;

                if (ColumnViewport == null) return;
                // Picks the want-th visible CarouselView: Skip(0) gives the first for one column
                // and Skip(1) the second for two; if too few are visible the result is null and
                // the width falls back.
                var cvPair = ColumnViewport.Children.OfType<CarouselView>().Where(w => w.Visibility == Visibility.Visible).Skip(want - 1).FirstOrDefault();
                double vp = 0;
                if (cvPair != null) {
                    vp = cvPair.ActualWidth;
                    if (double.IsNaN(vp) || vp < 1) vp = cvPair.RenderSize.Width;
                }
                // Width fallbacks in order are the carousel's ActualWidth, its RenderSize,
                // ColumnViewport, then NavColMax; if all are under 1px the method returns without
                // changing the mode or the width.
                if (vp < 1) vp = ColumnViewport.ActualWidth;
                if (double.IsNaN(vp) || vp < 1) vp = NavColMax.ActualWidth; // last-ditch fallback
                if (vp < 1) return;

                // After the width is applied, the cache is cleared and the mode is left at -1, so
                // a later call does not return early on this result and measures again.
                _navColumnMode = want;
                ColumnViewport.Width = vp;
                _navMeasurable = null;
                _navColumnMode = -1;
            }
            catch (Exception ex) { WriteAppShellCrashLog("SyncNavListColumnMode", ex); }
        }

        private void OnLanguageChanged() {
            // Language events may arrive off the UI thread; the update is queued on the shell's own
            // dispatcher before any element is touched.
            this.DispatcherQueue.TryEnqueue(() => {
                try {
                    RefreshSidebarVersionLine();
                    // A new ToolTip object is built on each language change and placed below the
                    // collapse button.
                    string collapseTip = IsPolishLanguage((App)Application.Current) ? "Zwiń panel boczny" : "Collapse sidebar";
                    var collapseTipObj = new ToolTip { Content = collapseTip, Placement = PlacementMode.Bottom };
                    PanelMenuWidthChangeButton.SetValue(ToolTipService.ToolTipProperty, collapseTipObj);

                    bool pl = IsPolishLanguage((App)Application.Current);
                    // Runs only when the panel holds at least two children; slots 0 and 1 are
                    // replaced wholesale with new icon-plus-label content for Settings and Alerts,
                    // then recoloured through UpdateNavItemContentColors.
                    if (PanelLnag.Content is StackPanel sp && sp.Children.Count >= 2) {
                        sp.Children[0] = MakeNavItemContent(pl ? "Ustawienia" : "Settings", "Core.Compat.NavIconData.Settings", 9);
                        sp.Children[1] = MakeNavItemContent(pl ? "Alerty" : "Alerts", "Core.Compat.NavIconData.Troubleshooting", 18);
                        UpdateNavItemContentColors();
                    }

                    if (ProWINTitle != null) {
                        ProWINTitle.Title = pl ? "Przekieruj na lanneren.pl" : "Redirect to lanneren.pl";
                    }

                    // Existing nav rows have hardcoded English at construction — refresh in place:
                    foreach (var rb in AppShellSearchLogic.FlattenNavRadios(ListOfMenuColumns)) {
                        // Rows whose content is not a StackPanel holding both icon and label are
                        // skipped, and names not in the switch keep their text. The label is cast
                        // to TextBlock directly, so a different element type throws; the outer
                        // catch logs it and the remaining refresh steps do not run.
                        if (rb.Content is not StackPanel sp2 || sp2.Children.Count < 2) continue;
                        var txt = sp2.Children[1]; // [0] icon Path, [1] TextBlock (label)
                        string nav = rb.Name ?? "";
                        switch (nav) {
                            case "Menu_SystemOpti":
                                ((TextBlock)txt).Text = pl ? "Optymalizacja systemu" : "System optimization"; break;
                            case "Menu_Network":
                                ((TextBlock)txt).Text = pl ? "Optymalizacja sieci" : "Network optimization"; break;
                            case "Menu_Hardware":
                                ((TextBlock)txt).Text = pl ? "Optymalizacja sprzętowa" : "Hardware optimization"; break;
                            case "Menu_Virtual_memory_tweaks":
                                ((TextBlock)txt).Text = pl ? "Dostosowanie pamięci wirtualnej" : "Virtual memory tweaks"; break;
                            case "Menu_OptimizePro":
                                ((TextBlock)txt).Text = pl ? "Menedżer optymalizacji" : "Optimization manager"; break;
                            case "Menu_GameOpti":
                                ((TextBlock)txt).Text = pl ? "Optymalizacja gier" : "Games optimization"; break;
                            case "Menu_Tuning":
                                ((TextBlock)txt).Text = pl ? "Tuning+" : "Tuning+"; break;
                            // The Counters row shows the same text in both languages.
                            case "Menu_Counters":
                                ((TextBlock)txt).Text = "LanneRen"; break;
                            case "Menu_OptiCheck":
                                ((TextBlock)txt).Text = pl ? "Diagnostyka" : "Diagnostics"; break;
                        }
                        // Recolouring runs once per radio inside the loop, after that radio's
                        // label is set.
                        UpdateNavItemContentColors();
                    }

                    // The Display, Power and Taskbar panels are relabelled only if they already
                    // exist in _navPanels with the expected view type; each call has its own
                    // catch, so one failing panel does not stop the others.
                    if (_navPanels.TryGetValue(Menu_Display, out var dispEl) && dispEl is DisplayV dv) {
                        try { dv.ApplyPanelLabelsFromLanguage(); } catch { }
                    }
                    if (_navPanels.TryGetValue(Menu_Power, out var pwrEl) && pwrEl is PowerV pv) {
                        try { pv.ApplyPanelLabelsFromLanguage(); } catch { }
                    }
                    if (_navPanels.TryGetValue(Menu_Taskbar, out var tbEl) && tbEl is TaskbarV tbv) {
                        try { tbv.ApplyPanelLabelsFromLanguage(); } catch { }
                    }
                } catch (Exception ex) { WriteAppShellCrashLog("OnLanguageChanged", ex); }
            });
        }

        private void OnThemeChanged() {
            try {
                // The moment the OS theme flips, cache is stale AND any nav labels that have a
                // hardcoded text colour from construction (vs ThemeResource bindings) stay wrong
                // until a window resize. Refresh ALL nav colours in-place so light↔dark toggle is
                // a single event, no user-visible re-layout, no flicker.
                UpdateNavItemContentColors();
                // The chrome refresh follows the nav recolour, and an exception from either is
                // discarded without logging.
                RefreshShellThemeChrome();
            } catch { }
        }
        private void AssertNavWidthOrThrow() {
            // Throws when IsBelowMinAssumption reports _navViewportWidth against MIN_SIDEWIDTH,
            // putting both values in the message.
            if (AppShellSearchLogic.IsBelowMinAssumption(_navViewportWidth, MIN_SIDEWIDTH)) throw new InvalidOperationException(
                $"INVARIANT: _navViewportWidth was {_navViewportWidth}, expected > {MIN_SIDEWIDTH}. " +
                $"Do not gut NavViewport_SizeChanged's post-capture guards.");
        }

        private void SyncThemeBasedOnSystem() {
            // fl stays false if Application.Current is not an App or reading SystemTheme throws;
            // the assertion after the try runs in every case.
            bool fl = false;
            try {
                if (Microsoft.UI.Xaml.Application.Current is App app)
                    fl = app.SystemTheme == Microsoft.UI.Xaml.ApplicationTheme.Light;
            }
            catch { }
            AssertSystemThemeOrThrow();
        }

        private async void LaunchUpdater() {
            // ConfigureAwait(true) resumes on the UI context, which the message window created
            // below needs. A true Item1 ends the method; otherwise a Polish or English not-found
            // message is shown.
            var result = await UpdaterLaunchHelper.StartAndConfirmAsync("").ConfigureAwait(true);
            if (result.Item1) return;
            bool pl = Application.Current is App app && IsPolishLanguage(app);
            string message = pl
                ? "Nie znaleziono updatera. Uruchom aplikacje ponownie, aby wykonac aktualizacje."
                : "Updater not found. Restart the application to perform the update.";
            new OptimizeMessageWindow(message, null, null, 0, 0, null).Activate();
        }

        private async void StartTrialFromAppearanceSetup() {
            // The paywall is marked as seen before the trial call, so that record stands even when
            // BTNTrial throws. That exception is discarded, and the stored appearance is still
            // applied, the overlay hidden and setup offered again through TryShowAppearanceSetup.
            AppearanceSetup.PersistPaywallSeen();
            try {
                await new lanneren.Engine.Functions().BTNTrial().ConfigureAwait(true);
            }
            catch { }
            AppearanceAccess.ApplyStored(Application.Current as App);
            if (AppearanceSetupOverlay != null) AppearanceSetupOverlay.Visibility = Visibility.Collapsed;
            TryShowAppearanceSetup();
        }
    } // AppShell
} // lanneren::Shell
