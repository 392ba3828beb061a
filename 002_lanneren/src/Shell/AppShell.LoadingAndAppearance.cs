/*
 * Drives the shell's footer status chips, trial and partner banners, the startup loading overlay
 * and the first-run appearance setup overlay, all from state on the running App.
 * ShowLoadingOverlay starts two ways to end loading: a 120-second watchdog timer and a 200 ms
 * polling loop on all_data_loaded. A third way is the hide button, and all three go through
 * HideLoadingOverlay, whose guard makes repeat calls harmless. Once hidden, it queues
 * ApplyPostStartupChrome and then TryShowAppearanceSetup. The appearance overlay runs either as a
 * configurator or as a paywall demo. It shares _appearancePaywallMode, _appearancePickedTheme and
 * the _appearanceSetupSyncing re-entry flag across the show, preview, toggle and finish handlers.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using lanneren.Properties.Langs;
using lanneren.Services;
using Windows.Foundation;

namespace lanneren.Shell
{
    public sealed partial class AppShell : UserControl
    {
        /// <summary>
        /// Work is routed through Core.Compat.UiDispatcher.Invoke rather than done inline, so every
        /// footer update runs in RefreshFooterStatusUiCore through that dispatcher.
        /// </summary>
        public void RefreshFooterStatusUi()
        {
            Core.Compat.UiDispatcher.Invoke(RefreshFooterStatusUiCore);
        }

        private void RefreshFooterStatusUiCore()
        {
            // Every footer value comes from App, so nothing is touched when the current
            // application is some other type.
            if (Application.Current is not App app) return;

            // Two separate checks feed two chips: isAdmin is the process elevation, while
            // isFullyAdmin is just the negation of app.NotFullyAdmin.
            var isAdmin = Core.AdminElevationHelper.IsRunningAsAdmin();
            var isFullyAdmin = !app.NotFullyAdmin;
            var yes = lang.Btn_Yes;
            var no = lang.Btn_No;

            SetFooterImage(FooterElevIcon, isAdmin ? "footer/shield-ok.png" : "footer/shield-bad.png");
            AdminMainWindow.Text = isAdmin ? "Admin" : "User";
            AdminMainWindow.Visibility = Visibility.Visible;
            SetFooterTip(FooterElevChip, lang.Footer_admin.TrimEnd() + " " + (isAdmin ? "Admin" : "User"));

            SetFooterImage(FooterWinAdminIcon, isFullyAdmin ? "footer/winadmin-ok.png" : "footer/winadmin-bad.png");
            AdminMainWindowAcc.Text = "Windows";
            AdminMainWindowAcc.Visibility = Visibility.Visible;
            SetFooterTip(FooterWinAdminChip, lang.Footer_admin_account.TrimEnd() + " " + (isFullyAdmin ? yes : no));

            // The warning row takes 36 px only when the account is not fully admin, and collapses
            // to zero height otherwise.
            AllertRowNotadmin.Height = isFullyAdmin ? new GridLength(0) : new GridLength(36);
            ApplyAccountName(app);
            SyncNavAvatar(app);

            // This label is rewritten on every refresh, so any text set by ApplyPartnerBanner or
            // ApplyActiveTrialBanner lasts only until the next call here.
            LicenseTypeMainWindow.Text = GetLicenseFooterLabel(app);
            LicenseTypeMainWindow.Visibility = Visibility.Visible;
            ApplyFooterLicenseDate(app);
            SyncHeaderPersona(app);
            SyncNavProBadges();

            // The version comes from the executing assembly; a null version or any exception
            // leaves the text empty instead of failing the refresh.
            try { CURRENT_VERSION.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty; }
            catch { CURRENT_VERSION.Text = string.Empty; }

            SyncFooterAccountMenu(app);
            RefreshStatusBanners();
        }


        /// <summary>
        /// Swaps the trial action for the partner action and opens the 36 px trial row. The banner
        /// text is built from two hidden text parts around the partner name and end time. A hidden
        /// part that is null adds nothing, but its separating space stays.
        /// </summary>
        public void ApplyPartnerBanner(string partnerName, DateTime end)
        {
            if (TrialAction != null) TrialAction.Visibility = Visibility.Collapsed;
            if (TrialActionPartner != null) TrialActionPartner.Visibility = Visibility.Visible;
            TrialRow.Height = new GridLength(36);
            if (TrialText != null)
                TrialText.Text = TrialHiddenTextPart?.Text + " " + partnerName + " " + TrialHiddenTextPart2?.Text + " " + end.ToString() + " [CET]";
            if (LicenseTypeMainWindow != null)
            {
                // This fixed label stands until RefreshFooterStatusUiCore next replaces it with
                // GetLicenseFooterLabel's result.
                LicenseTypeMainWindow.Text = "Partner_PRO";
                LicenseTypeMainWindow.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Counterpart of ApplyPartnerBanner. It shows the trial action instead of the partner one
        /// and appends the caller's remaining-time string to TrialHiddenText.
        /// </summary>
        public void ApplyActiveTrialBanner(string remaining)
        {
            TrialRow.Height = new GridLength(36);
            if (TrialText != null)
                TrialText.Text = TrialHiddenText?.Text + " " + remaining;
            if (LicenseTypeMainWindow != null)
                LicenseTypeMainWindow.Text = "Trial";
            if (TrialAction != null)
                TrialAction.Visibility = Visibility.Visible;
            if (TrialActionPartner != null)
                TrialActionPartner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Without the overlay element nothing is set up, so no watchdog, polling or event
        /// subscription starts.
        /// </summary>
        public void ShowLoadingOverlay()
        {
            if (Loading_app_data == null) return;
            // Resetting the flag keeps HideLoadingOverlay's early-return guard from treating an
            // earlier hide as already done.
            _loadingHideStarted = false;
            Loading_app_data.Visibility = Visibility.Visible;
            if (LoadingAppRing != null)
                LoadingAppRing.IsActive = true;
            RefreshLoadingOverlay();
            KickStartupPaint();
            // On a warm start, where data is already loaded, the overlay's acrylic refresh is
            // scheduled straight away.
            if (Application.Current is App warmApp && warmApp.all_data_loaded)
                Core.BlurAcrylicRefreshHelper.ScheduleStartupRefresh(Loading_app_data);
            if (Application.Current is App overlayApp)
            {
                // Removing before adding keeps exactly one subscription when the overlay is shown
                // more than once.
                overlayApp.StartupUiChanged -= OnStartupUiChanged;
                overlayApp.StartupUiChanged += OnStartupUiChanged;
            }
            StartLoadingWatchdog();
        }

        /// <summary>
        /// Called from the watchdog tick, the polling loop and the hide button. The guard returns
        /// only when a hide has begun and the overlay is already collapsed, so a second call finds
        /// nothing left to do.
        /// </summary>
        public void HideLoadingOverlay()
        {
            if (_loadingHideStarted && Loading_app_data?.Visibility == Visibility.Collapsed)
                return;

            _loadingHideStarted = true;
            _loadingWatchdog?.Stop();
            if (Application.Current is App app)
            {
                app.StartupUiChanged -= OnStartupUiChanged;
                // Setting all_data_loaded here means the polling loop, the paint watch and a later
                // ShowLoadingOverlay all treat startup as finished, even when the hide came from
                // the timeout or the button.
                app.all_data_loaded = true;
            }
            if (Loading_app_data != null)
                Loading_app_data.Visibility = Visibility.Collapsed;
            if (LoadingAppRing != null)
                LoadingAppRing.IsActive = false;
            KickStartupPaint();

            // Queued rather than run inline. By the time TryShowAppearanceSetup runs the overlay
            // is collapsed, so its loading-visible check passes.
            DispatcherQueue.TryEnqueue(() =>
            {
                ApplyPostStartupChrome();
                TryShowAppearanceSetup();
            });
        }

        /// <summary>
        /// Any earlier watchdog is stopped first, so only one timer can fire. After 120 s it hides
        /// the overlay even if all_data_loaded is never set.
        /// </summary>
        private void StartLoadingWatchdog()
        {
            _loadingWatchdog?.Stop();
            _loadingWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(120) };
            _loadingWatchdog.Tick += (_, _) =>
            {
                _loadingWatchdog?.Stop();
                HideLoadingOverlay();
            };
            _loadingWatchdog.Start();
            // Polling runs alongside the watchdog; whichever path hides first wins, and the other
            // finds the overlay collapsed.
            WaitForDataThenHideAsync();
        }

        /// <summary>
        /// Checks every 200 ms while the overlay is visible, and stops on its own once anything
        /// else collapses it. For example, data that finishes loading 1.3 s in is hidden at the
        /// next poll, about 1.4 s.
        /// </summary>
        private async Task WaitForDataThenHideAsync()
        {
            while (Loading_app_data?.Visibility == Visibility.Visible)
            {
                if (Application.Current is App app && app.all_data_loaded)
                {
                    HideLoadingOverlay();
                    return;
                }
                await Task.Delay(200);
            }
        }

        private void HideLoadingAnim_Click(object sender, RoutedEventArgs e) => HideLoadingOverlay();

        /// <summary>
        /// Repaints the overlay with the opaque SwBg fill, forces layout on it and on the shell,
        /// and reapplies window chrome when a host window exists. Exceptions are swallowed, so the
        /// repeated timer calls can never throw during startup.
        /// </summary>
        public void KickStartupPaint()
        {
            try
            {
                if (Loading_app_data != null)
                {
                    Loading_app_data.Background = new SolidColorBrush(Services.RedesignThemeService.OpaqueFill("SwBg"));
                    Loading_app_data.InvalidateMeasure();
                    Loading_app_data.InvalidateArrange();
                }
                InvalidateMeasure();
                InvalidateArrange();
                UpdateLayout();
                if (_hostWindow != null)
                    Core.Compat.WindowDwmHelper.ApplyAppChrome(_hostWindow, 27, 27, 27);
            }
            catch { }
        }

        /// <summary>
        /// Skipped on a warm start. The timer is created once and then reused, and the handler is
        /// detached before it is attached so restarts never double-fire. At 400 ms intervals, ten
        /// ticks give about 4 s of repaints.
        /// </summary>
        public void BeginVisibleStartupPaintWatch()
        {
            if (Application.Current is App warmApp && warmApp.all_data_loaded)
                return;
            _startupPaintTicks = 0;
            _startupPaintWatch?.Stop();
            _startupPaintWatch ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _startupPaintWatch.Tick -= OnStartupPaintWatchTick;
            _startupPaintWatch.Tick += OnStartupPaintWatchTick;
            KickStartupPaint();
            _startupPaintWatch.Start();
        }

        /// <summary>
        /// Stops after the tenth tick or as soon as data is loaded; ApplyPostStartupChrome also
        /// stops it.
        /// </summary>
        private void OnStartupPaintWatchTick(object sender, object e)
        {
            _startupPaintTicks++;
            KickStartupPaint();
            if (_startupPaintTicks >= 10 || (Application.Current is App postApp && postApp.all_data_loaded))
            {
                _startupPaintWatch?.Stop();
            }
        }

        /// <summary>
        /// When the shell is idle in the tray, glass sampling and acrylic stay off; otherwise both
        /// are switched on across this control's tree.
        /// </summary>
        private void ApplyPostStartupChrome()
        {
            _startupPaintWatch?.Stop();
            if (TrayIdleService.IsShellIdle())
                return;

            WindowGlassService.SetSamplingActive(true);
            Core.BlurAcrylicRefreshHelper.SetEnabledInTree(this, true);
            Core.BlurAcrylicRefreshHelper.ScheduleStartupRefresh(this);
        }

        /// <summary>
        /// Does nothing while loading is visible; HideLoadingOverlay calls this again afterwards.
        /// </summary>
        private void TryShowAppearanceSetup()
        {
            if (AppearanceSetupOverlay == null) return;
            if (Loading_app_data?.Visibility == Visibility.Visible) return;

            var canCustomize = AppearanceAccess.CanCustomize(Application.Current as App);

            // With the overlay already up, the only change allowed is paywall to configurator,
            // once the user can customize. It never switches back the other way.
            if (AppearanceSetupOverlay.Visibility == Visibility.Visible)
            {
                if (_appearancePaywallMode && canCustomize)
                {
                    _appearancePaywallMode = false;
                    ApplyAppearanceOverlayMode();
                }
                return;
            }

            var showPaywall = AppearanceSetup.ShouldShowPaywall(canCustomize);
            var showNormal = AppearanceSetup.ShouldShowConfigurator(canCustomize);
            if (!showPaywall && !showNormal) return;

            // Paywall mode applies only when the paywall is wanted and the configurator is not; if
            // both are wanted, the configurator wins.
            _appearancePaywallMode = showPaywall && !showNormal;

            // Only surface a brand-new overlay over a window that's actually
            // visible: reveal the window from the tray first.
            if (Application.Current is App liveApp && liveApp.IsMainShellHidden())
            {
                // The window is brought back from the tray first, and the overlay is shown from a
                // queued callback rather than inline.
                App.ShowMainWindowFromTray(App.ResolveMainWindow());
                DispatcherQueue.TryEnqueue(unchecked((DispatcherQueuePriority)(-10)), () => ShowAppearanceSetupUi(_appearancePaywallMode));
                return;
            }

            ShowAppearanceSetupUi(_appearancePaywallMode);
        }

        /// <summary>
        /// Entry point from settings, only for users who cannot customize. fromSettings skips the
        /// already-visible check, so the paywall can be re-shown with an optional theme or glass
        /// preview.
        /// </summary>
        public void ShowAppearancePaywall(string? previewTheme = null, bool previewGlass = false)
        {
            if (AppearanceAccess.CanCustomize(Application.Current as App)) return;
            if (AppearanceSetupOverlay == null) return;
            if (Loading_app_data?.Visibility == Visibility.Visible) return;

            _appearancePaywallMode = true;
            ShowAppearanceSetupUi(paywall: true, fromSettings: true);
            if (!string.IsNullOrWhiteSpace(previewTheme)) PreviewAppearanceTheme(previewTheme);
            // This change is not wrapped in _appearanceSetupSyncing, so a Toggled handler for the
            // switch is not suppressed by that flag.
            if (previewGlass && AppearanceGlassSwitch != null)
                AppearanceGlassSwitch.IsOn = true;
        }

        /// <summary>
        /// Unless called from settings, a second call while the overlay is visible changes nothing.
        /// </summary>
        private void ShowAppearanceSetupUi(bool paywall, bool fromSettings = false)
        {
            if (AppearanceSetupOverlay == null) return;
            if (!fromSettings && AppearanceSetupOverlay.Visibility == Visibility.Visible) return;

            var app = Application.Current as App;

            _appearancePaywallMode = paywall;
            // The paywall always starts from onyx; the configurator starts from the normalized
            // stored theme.
            _appearancePickedTheme = paywall ? "onyx" : RedesignThemeService.Normalize(app?.UiTheme);
            // The flag suppresses AppearanceGlass_Toggled and PreviewAppearanceTheme while the
            // switch is set from code. The finally clears it even if setting the switch throws.
            _appearanceSetupSyncing = true;
            try
            {
                if (AppearanceGlassSwitch != null)
                    AppearanceGlassSwitch.IsOn = !paywall && (app?.UiWindowGlass ?? true);
            }
            finally { _appearanceSetupSyncing = false; }

            ApplyAppearanceOverlayMode();
            SyncAppearanceThemeTiles(_appearancePickedTheme);
            // The configurator previews the picked theme. The paywall demo instead starts from
            // plain onyx with glass disabled, and repaints the card because no preview call does
            // it.
            if (!paywall)
                PreviewAppearanceTheme(_appearancePickedTheme);
            else
            {
                RedesignThemeService.Apply("onyx", previewCustom: false);
                WindowGlassService.SetEnabled(false);
                PaintAppearanceSetupCard();
            }

            AppearanceSetupOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Sets title, hint, button text, button style and trial-button visibility from
        /// _appearancePaywallMode. It is called again when the mode flips while the overlay is
        /// open.
        /// </summary>
        private void ApplyAppearanceOverlayMode()
        {
            if (AppearanceSetupTitle != null)
                AppearanceSetupTitle.Text = Core.LangExtension.Get(_appearancePaywallMode ? "appearance_paywall_title" : "appearance_setup_title");
            if (AppearanceSetupHint != null)
                AppearanceSetupHint.Text = Core.LangExtension.Get(_appearancePaywallMode ? "appearance_paywall_hint" : "appearance_setup_hint");

            if (AppearanceSetupContinue != null)
            {
                AppearanceSetupContinue.Content = Core.LangExtension.Get(_appearancePaywallMode ? "appearance_paywall_buy" : "appearance_setup_continue");
                var res = Application.Current?.Resources;
                if (res != null)
                {
                    var key = _appearancePaywallMode ? "SwGoldButton" : "SwAccentButton";
                    // The button style changes only when the resource exists and is a Style;
                    // otherwise the current style stays.
                    if (res.TryGetValue(key, out var style) && style is Microsoft.UI.Xaml.Style gold)
                        AppearanceSetupContinue.Style = gold;
                }
            }
            if (AppearanceSetupTrial != null)
            {
                // The trial button appears only in paywall mode and only when TrialUiHelper allows
                // a trial offer.
                var showTrial = _appearancePaywallMode && TrialUiHelper.CanOfferTrial(Application.Current as App);
                AppearanceSetupTrial.Visibility = showTrial ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void AppearanceTheme_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Microsoft.UI.Xaml.Controls.Button btn || btn.Tag is not string id) return;
            PreviewAppearanceTheme(id);
        }

        /// <summary>
        /// Returns at once during a programmatic sync, so setting controls from code never applies
        /// a theme.
        /// </summary>
        private void PreviewAppearanceTheme(string id)
        {
            if (_appearanceSetupSyncing) return;

            _appearancePickedTheme = RedesignThemeService.Normalize(id);

            var userCanPickPremium = AppearanceAccess.CanCustomize(Application.Current as App);
            // The upsell fires only outside paywall mode, for a premium theme, for a user without
            // rights, while the setup overlay is hidden. Inside the open configurator a premium
            // pick is applied, and FinishAppearanceSetup later stores onyx instead.
            if (!_appearancePaywallMode
                && AppearanceAccess.IsPremiumTheme(_appearancePickedTheme)
                && !userCanPickPremium
                && AppearanceSetupOverlay?.Visibility != Visibility.Visible)
            {
                AppearanceAccess.ShowUpsell(XamlRoot);
                _appearancePickedTheme = "onyx";
                SyncAppearanceThemeTiles(_appearancePickedTheme);
                return;
            }

            // In paywall mode the pick is only previewed, not written to app.UiTheme, and Apply
            // gets previewCustom set to match.
            if (Application.Current is App app && !_appearancePaywallMode)
                app.UiTheme = _appearancePickedTheme;
            RedesignThemeService.Apply(_appearancePickedTheme, previewCustom: _appearancePaywallMode);
            SyncNavItemChrome();
            SyncAppearanceThemeTiles(_appearancePickedTheme);
            PaintAppearanceSetupCard();
        }

        /// <summary>
        /// Ignores changes made under the sync flag, and does nothing if the switch is missing.
        /// </summary>
        private void AppearanceGlass_Toggled(object sender, RoutedEventArgs e)
        {
            if (_appearanceSetupSyncing || AppearanceGlassSwitch == null) return;

            var wantOn = AppearanceGlassSwitch.IsOn;

            if (wantOn && !_appearancePaywallMode
                && !AppearanceAccess.CanCustomize(Application.Current as App))
            {
                // The revert runs under the sync flag, so turning the switch back off does not
                // re-enter this handler.
                _appearanceSetupSyncing = true;
                try { AppearanceGlassSwitch.IsOn = false; }
                finally { _appearanceSetupSyncing = false; }
                AppearanceAccess.ShowUpsell(XamlRoot);
                return;
            }

            if (Application.Current is App app && !_appearancePaywallMode)
                app.UiWindowGlass = wantOn;
            // In paywall demo mode the toggle is only previewed, not stored.
            WindowGlassService.SetEnabled(wantOn);
        }

        /// <summary>
        /// In paywall mode the button records that the paywall was seen and opens the purchase
        /// flow. It then hides the overlay directly, without going through FinishAppearanceSetup.
        /// </summary>
        private void AppearanceSetupContinue_Click(object sender, RoutedEventArgs e)
        {
            if (_appearancePaywallMode)
            {
                AppearanceSetup.PersistPaywallSeen();
                TrialUpsellService.OpenPurchase("appearance", arm: true);
                if (AppearanceSetupOverlay != null)
                    AppearanceSetupOverlay.Visibility = Visibility.Collapsed;
                return;
            }
            FinishAppearanceSetup(skip: false);
        }

        /// <summary>
        /// Records the paywall as seen and hides the overlay before awaiting the silent trial
        /// start, so the overlay is gone while the trial request runs.
        /// </summary>
        private async void AppearanceSetupTrial_Click(object sender, RoutedEventArgs e)
        {
            AppearanceSetup.PersistPaywallSeen();
            if (AppearanceSetupOverlay != null)
                AppearanceSetupOverlay.Visibility = Visibility.Collapsed;
            if (Application.Current is App app)
                await app.TryStartTrialSilent();
        }

        private void AppearanceSetupSkip_Click(object sender, RoutedEventArgs e) => FinishAppearanceSetup(skip: true);

        /// <summary>
        /// canCustomize is read once at entry and decides both the skip defaults and what gets
        /// stored.
        /// </summary>
        private void FinishAppearanceSetup(bool skip)
        {
            var canCustomize = AppearanceAccess.CanCustomize(Application.Current as App);

            // Leaving the paywall stores onyx with glass off. ApplyStored then replays the stored
            // values, undoing whatever the demo previewed.
            if (_appearancePaywallMode)
            {
                AppearanceSetup.PersistPaywallSeen();
                if (Application.Current is App pwApp)
                {
                    pwApp.UiTheme = "onyx";
                    pwApp.UiWindowGlass = false;
                }
                AppearanceAccess.ApplyStored(Application.Current as App);
                if (AppearanceSetupOverlay != null)
                    AppearanceSetupOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            // Skipping resets the theme to onyx, which also writes app.UiTheme since this is not
            // paywall mode. Glass then follows entitlement: on for users who can customize, off
            // for everyone else.
            if (skip)
            {
                PreviewAppearanceTheme("onyx");
                _appearanceSetupSyncing = true;
                try
                {
                    if (AppearanceGlassSwitch != null)
                        AppearanceGlassSwitch.IsOn = canCustomize;
                }
                finally { _appearanceSetupSyncing = false; }
                if (Application.Current is App skipApp)
                    skipApp.UiWindowGlass = canCustomize;
                WindowGlassService.SetEnabled(canCustomize);
            }

            // Example: a user without rights who picked aurora in the configurator gets onyx and
            // glass false stored, whatever was previewed.
            var theme = canCustomize ? RedesignThemeService.Normalize(_appearancePickedTheme) : "onyx";
            var window = canCustomize && Application.Current is App keepApp && keepApp.UiWindowGlass;
            AppearanceSetup.Persist(theme, window);
            AppearanceAccess.ApplyStored(Application.Current as App);

            if (AppearanceSetupOverlay != null)
                AppearanceSetupOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only the tile whose id matches is highlighted; an unknown id leaves every tile
        /// unhighlighted. The custom swatches are repainted on every call.
        /// </summary>
        private void SyncAppearanceThemeTiles(string theme)
        {
            PaintAppearanceTile(AppearanceTile_onyx, theme == "onyx");
            PaintAppearanceTile(AppearanceTile_aurora, theme == "aurora");
            PaintAppearanceTile(AppearanceTile_ember, theme == "ember");
            PaintAppearanceTile(AppearanceTile_glacier, theme == "glacier");
            PaintAppearanceTile(AppearanceTile_nebula, theme == "nebula");
            PaintAppearanceTile(AppearanceTile_white, theme == "white");
            PaintAppearanceTile(AppearanceTile_custom, theme == "custom");
            PaintCustomTile();

            // Pop down the inline configurator under the Custom tile only when "custom" is picked.
            if (AppearanceThemeCustom != null)
            {
                // The inline configurator needs both the custom pick and customize rights, and it
                // reloads each time it is shown.
                var canCustomize = AppearanceAccess.CanCustomize(Application.Current as App);
                var showCustom = theme == "custom" && canCustomize;
                AppearanceThemeCustom.Visibility = showCustom ? Visibility.Visible : Visibility.Collapsed;
                if (showCustom) AppearanceThemeCustom.Reload();
            }
        }

        private void PaintCustomTile()
        {
            if (Application.Current is not App app) return;
            PaintSwatch(AppearanceCustomBg, app.UiThemeCustomBg);
            PaintSwatch(AppearanceCustomCard, app.UiThemeCustomCard);
            PaintSwatch(AppearanceCustomAcc, app.UiThemeCustomAcc);
        }

        /// <summary>
        /// The fill colour comes from RedesignThemeService.ParseHex, given the stored hex and a
        /// fixed default string.
        /// </summary>
        private static void PaintSwatch(Microsoft.UI.Xaml.Shapes.Rectangle? rect, string hex)
        {
            if (rect == null) return;
            rect.Fill = new SolidColorBrush(RedesignThemeService.ParseHex(hex, "#101214"));
        }

        /// <summary>
        /// Thickness is set before the resource lookup, so a missing brush still leaves the 2 px or
        /// 1 px border on the tile.
        /// </summary>
        private static void PaintAppearanceTile(Microsoft.UI.Xaml.Controls.Border? tile, bool on)
        {
            if (tile == null) return;
            tile.BorderThickness = new Microsoft.UI.Xaml.Thickness(on ? 2 : 1);
            var res = Application.Current?.Resources;
            if (res == null) return;
            var key = on ? "SwAccBrush" : "SwCtlLineBrush";
            if (res.TryGetValue(key, out var obj) && obj is Microsoft.UI.Xaml.Media.Brush brush)
                tile.BorderBrush = brush;
        }

        /// <summary>
        /// The card fill is computed from the current theme's SwCard colour, so it is called after
        /// a theme has been applied.
        /// </summary>
        private void PaintAppearanceSetupCard()
        {
            if (AppearanceSetupCard == null) return;
            var brush = new SolidColorBrush(RedesignThemeService.OpaqueFill("SwCard"));
            AppearanceSetupCard.Background = brush;
        }

        /// <summary>
        /// The handler only queues RefreshLoadingOverlay on this control's DispatcherQueue, so the
        /// text and step updates run there.
        /// </summary>
        private void OnStartupUiChanged(object? sender, EventArgs e) =>
            DispatcherQueue.TryEnqueue(RefreshLoadingOverlay);

        /// <summary>
        /// Example: StartupUiStep 2 gives a progress of 3 and the text "3/6". A value of -1 gives 0
        /// and "0/6", and anything above 5 is capped at 6.
        /// </summary>
        private void RefreshLoadingOverlay()
        {
            if (Application.Current is not App app || LoadingActionText == null) return;

            LoadingActionText.Text = string.IsNullOrWhiteSpace(app.StartupBlockReason)
                ? app.all_data_load_action
                : app.all_data_load_action + "  " + app.StartupBlockReason;
            // StartupUiStep: -1=старт, 0..5=этапы; фиксированный знаменатель 6
            var current = app.StartupUiStep;
            if (LoadingOverallProgress != null)
                LoadingOverallProgress.Value = current < 0 ? 0 : Math.Min(current + 1, 6);
            if (LoadingPercentText != null)
                LoadingPercentText.Text = current < 0 ? "0/" + 6 : Math.Min(current + 1, 6) + "/" + 6;

            // With current at 2, steps 0 and 1 render as done, step 2 as active, and steps 3 to 5
            // as pending.
            SetLoadingStepState(LoadingStep0, LoadingStepDot0, 0, current);
            SetLoadingStepState(LoadingStep1, LoadingStepDot1, 1, current);
            SetLoadingStepState(LoadingStep2, LoadingStepDot2, 2, current);
            SetLoadingStepState(LoadingStep3, LoadingStepDot3, 3, current);
            SetLoadingStepState(LoadingStep4, LoadingStepDot4, 4, current);
            SetLoadingStepState(LoadingStep5, LoadingStepDot5, 5, current);
        }

        /// <summary>
        /// Nothing is styled without a step TextBlock, even when a dot is present.
        /// </summary>
        private static void SetLoadingStepState(TextBlock? step, Microsoft.UI.Xaml.Shapes.Ellipse? dot, int index, int current)
        {
            if (step == null) return;

            var done = index < current;
            var active = index == current;

            step.Opacity = done ? 0.5 : active ? 1.0 : 0.72;
            step.FontWeight = active ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
            var fg = SwThemeBrush(active ? "SwFgBrush" : done ? "SwDimBrush" : "SwMutedBrush");
            if (fg != null) step.Foreground = fg;

            if (dot != null)
            {
                // Done and active dots share the accent brush and differ only in opacity, 0.45
                // against 1.0.
                var fill = SwThemeBrush(active ? "SwAccBrush" : done ? "SwAccBrush" : "SwDimBrush");
                if (fill != null) dot.Fill = fill;
                dot.Opacity = done ? 0.45 : active ? 1.0 : 0.55;
            }
        }

        /// <summary>
        /// Returns null when the key is missing or holds something that is not a Brush, and callers
        /// then keep their existing brush.
        /// </summary>
        private static Brush? SwThemeBrush(string key)
        {
            if (Application.Current?.Resources.TryGetValue(key, out object? brush) ?? false)
                return brush as Brush;
            return null;
        }

        /// <summary>
        /// Marks an expired trial if needed, then downgrades the license to basic, clears the trial
        /// flag and locks further trial offers before refreshing the footer. Any exception is
        /// swallowed.
        /// </summary>
        public void ApplyTrialEndedUi()
        {
            try
            {
                Services.TrialActivityTracker.MarkTrialExpiredIfNeeded();
                if (Application.Current is App app)
                {
                    app.license_type = "basic";
                    app.trialbool = false;
                    app.TrialOfferLocked = true;
                }
                RefreshFooterStatusUi();
            }
            catch { }
        }

        /// <summary>
        /// The restart flag is set first so that RefreshStatusBanners, run through UiDispatcher,
        /// can see it.
        /// </summary>
        public void MarkRestartNeeded()
        {
            if (Application.Current is App app)
                app.RestartIsNeeded = true;
            Core.Compat.UiDispatcher.Invoke(RefreshStatusBanners);
        }
    }
}
