/*
 * Manages the shell's status banners, footer account and licence labels, window-chrome styling,
 * sidebar navigation and a brief window-position hold. Banner and footer methods read flags from
 * the current App and size grid rows or toggle controls to match. A window attached through
 * AttachWindow drives the maximize/restore buttons and corner radii through its AppWindow.Changed
 * event. Navigation sets a sidebar RadioButton's IsChecked, and the Checked and Click handlers
 * share _navJustChecked and _shownNav to tell a new selection from a re-click. Follow-up work on a
 * panel, such as scrolling or focusing, is queued on the dispatcher so it runs after the panel is
 * shown and can be found in _navPanels.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics;
using H.NotifyIcon.Core;
using System.Text.Json;
using Windows.System;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using WinRT.Interop;
using H.NotifyIcon;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Properties.Langs;
using lanneren.Services;
using lanneren.Views;

namespace lanneren.Shell
{
    public sealed partial class AppShell : UserControl
    {
        private void RefreshStatusBanners()
        {
            // If the current Application is not App, the method returns before anything changes,
            // so every banner keeps the height it already had.
            if (Application.Current is not App app) return;
            // Each status row is either 36 px high or collapsed to 0, so visibility is set through
            // the row height.
            LimitedModeRow.Height = app.IsOfflineLimitedUi ? new GridLength(36) : new GridLength(0);
            AllertRowRestart.Height = app.RestartIsNeeded ? new GridLength(36) : new GridLength(0);
            ApplyAllertRow();
            // With neither trial flag set, the trial row is collapsed and the win-back prompt path
            // runs instead. The method returns before any trial time is read.
            if (!app.trialbool && !app.trialPartner)
            {
                TrialRow.Height = new GridLength(0);
                MaybeShowWinbackPrompt();
                return;
            }

            TimeSpan left = TimeSpan.Zero;
            bool hasLeft = false;
            // Any exception from Functions or TryGetTrialRemaining is treated as no remaining
            // time. The banner then shows "Expired" and the refresh does not fail.
            try
            {
                Functions fn = new();
                hasLeft = fn.TryGetTrialRemaining(out left);
            }
            catch
            {
                hasLeft = false;
            }

            string timeText = hasLeft
                ? TrialUpsellService.FormatRemaining(left)
                : "Expired";

            // If both trialPartner and trialbool are set, this partner branch is taken. Only one
            // of the two action buttons is ever left visible.
            if (app.trialPartner)
            {
                TrialText.Text = (TrialHiddenTextPart?.Text ?? string.Empty) + " " + timeText;
                TrialAction.Visibility = Visibility.Collapsed;
                TrialActionPartner.Visibility = Visibility.Visible;
            }
            else
            {
                // When the TrialHiddenText element is null, the localized
                // lang.TrialVersionTimeToEnd text is used as the prefix.
                TrialText.Text = $"{TrialHiddenText?.Text ?? lang.TrialVersionTimeToEnd} {timeText}";
                TrialAction.Visibility = Visibility.Visible;
                TrialActionPartner.Visibility = Visibility.Collapsed;
            }
            bool isPolish = IsPolishLanguage(app);

            // 0h-24h: expiry summary instead of plain remaining time.
            if (hasLeft && left.TotalHours < 24)
            {
                // This check comes before the day-3 check, so the final day always wins. For
                // example, 5 hours left gives the expiry summary and a 52 px row, which is tall
                // enough for the detail line. This path does not change TrialBannerLearnBtn.
                TrialBannerDetail.Text = TrialActivityTracker.BuildExpirySummaryLine(isPolish, left);
                TrialBannerDetail.Visibility = Visibility.Visible;
                TrialRow.Height = new GridLength(52);
                MaybeShowLt24hPrompt(left);
                return;
            }

            // Reached only with 24 hours or more left; TrialActivityTracker decides whether this
            // is the day-3 check-in window.
            if (hasLeft && TrialActivityTracker.ShouldShowDay3CheckIn(left))
            {
                TrialBannerDetail.Text = TrialActivityTracker.BuildDay3SummaryLine(isPolish);
                TrialBannerDetail.Visibility = Visibility.Visible;
                TrialBannerLearnBtn.Visibility = Visibility.Visible;
                TrialRow.Height = new GridLength(52);
                return;
            }

            // Default case: only the single-line banner at 36 px.
            TrialBannerDetail.Visibility = Visibility.Collapsed;
            TrialBannerLearnBtn.Visibility = Visibility.Collapsed;
            TrialRow.Height = new GridLength(36);
        }

        private void SyncFooterAccountMenu(App app)
        {
            // A session counts as logged in only when the flag is set and the username is not
            // blank. IsLoggedIn with an empty username still shows the guest header and the Login
            // item.
            bool loggedIn = app.IsLoggedIn && !string.IsNullOrWhiteSpace(app.username);
            // The Account item is visible in both states; only Login, Logout and the web-profile
            // item depend on loggedIn.
            FooterMenuHeader.Text = loggedIn ? AccountDisplayName(app) : lang.Footer_Guest;
            FooterMenuYourAccount.Text = lang.Account;
            FooterMenuYourAccount.Visibility = Visibility.Visible;
            FooterMenuLogin.Text = lang.Login;
            FooterMenuLogin.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
            FooterMenuLogout.Text = lang.Logout;
            FooterMenuLogout.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
            FooterMenuProfileWeb.Text = lang.MyAccountWeb;
            FooterMenuProfileWeb.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Checks run in a fixed order: trialbool, then trialPartner, then logged-out, then
        /// license_type. For example, license_type " Pro ", tier "duo" and admin true give "PRO DUO
        /// (admin)". A null license_type gives "basic", and any non-pro type is returned trimmed
        /// but otherwise unchanged. The type is compared ignoring case, but the tier names must
        /// match exactly.
        /// </summary>
        private static string GetLicenseFooterLabel(App app)
        {
            if (app.trialbool) return "Trial";
            if (app.trialPartner) return "Partner_PRO";
            if (!app.IsLoggedIn) return "basic";
            string license = app.license_type?.Trim() ?? "basic";
            if (!string.Equals(license, "pro", StringComparison.OrdinalIgnoreCase))
                return license;
            string pro = app.license_tier switch
            {
                "team" => "PRO TEAM",
                "duo" => "PRO DUO",
                _ => "PRO",
            };
            return app.license_admin ? pro + " (admin)" : pro;
        }

        /// <summary>
        /// Does nothing if either footer element is missing. The date chip is shown only for
        /// trialbool, not for partner trials. The "until" join text is hidden on both paths.
        /// </summary>
        private void ApplyFooterLicenseDate(App app)
        {
            if (LicenseDateChip is null || LicenseWithDateMainWindow is null) return;
            if (app.trialbool)
            {
                // If no remaining time is available, the chip shows "-" rather than "Expired".
                string txt = new Functions().TryGetTrialRemaining(out TimeSpan left)
                    ? TrialUpsellService.FormatRemaining(left) : "-";

                LicenseWithDateMainWindow.Text = txt;
                LicenseDateChip.Visibility = Visibility.Visible;
                SetFooterLicenseJoin(false);
                return;
            }

            LicenseWithDateMainWindow.Text = string.Empty;
            LicenseDateChip.Visibility = Visibility.Collapsed;
            SetFooterLicenseJoin(false);
        }

        private void SetFooterLicenseJoin(bool show)
        {
            if (FooterLicenseJoin is null) return;
            // The text is rebuilt on every call, padded with spaces on both sides, and falls back
            // to "do" when the key has no entry.
            FooterLicenseJoin.Text = " " + LangExtension.Get("nav_footer_until", "do") + " ";
            FooterLicenseJoin.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Only "pl-PL" or "pl", ignoring case, counts as Polish; any other Polish variant string
        /// returns false.
        /// </summary>
        private static bool IsPolishLanguage(App app)
            => string.Equals(app.language, "pl-PL", StringComparison.OrdinalIgnoreCase)
               || string.Equals(app.language, "pl", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A missing target is ignored. Otherwise the tooltip is shown after a 350 ms hover delay.
        /// </summary>
        private static void SetFooterTip(FrameworkElement? target, string text)
        {
            if (target is null) return;
            ToolTipService.SetToolTip(target, text);
            HintToolTip.ApplyHoverDelay(target, 350);
        }

        private static void SetFooterImage(Image? image, string relativePath)
        {
            if (image is null) return;
            // Any failure to load the asset is swallowed, so the image keeps whatever Source it
            // had before.
            try { image.Source = EmbeddedAssets.GetBitmap(relativePath); }
            catch { }
        }

        public void AttachWindow(Window hostWindow)
        {
            // Removes the handler from the previously attached window first, so re-attaching never
            // leaves events coming from the old window or a second handler on the same one.
            if (_hostWindow is not null)
                _hostWindow.AppWindow.Changed -= HostAppWindow_Changed;

            _hostWindow = hostWindow;
            _hostWindow.AppWindow.Changed += HostAppWindow_Changed;
            // Syncs once right away, because Changed fires only on later changes.
            SyncMaximizeButtons();
        }

        private void HostAppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
        {
            // Only presenter or size changes can change the maximized state, so moves and other
            // changes are ignored.
            if (args.DidPresenterChange || args.DidSizeChange)
                SyncMaximizeButtons();
        }

        /// <summary>
        /// With no attached window, or a presenter that is not overlapped, this reports not
        /// maximized.
        /// </summary>
        private bool IsHostMaximized()
            => _hostWindow?.AppWindow.Presenter is OverlappedPresenter op
               && op.State == OverlappedPresenterState.Maximized;

        private void SyncMaximizeButtons()
        {
            bool maximized = IsHostMaximized();
            btnTopMaximize.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
            btnTopMaximize_restore.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;

            if (MainResizeBorder is not null)
            {
                // Windowed mode uses a 9 px rounded 1 px border; maximized mode removes both so
                // the content fills the screen edge.
                MainResizeBorder.CornerRadius = maximized ? new CornerRadius(0) : new CornerRadius(9);
                MainResizeBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 58, 58, 58));
                MainResizeBorder.BorderThickness = maximized ? new Thickness(0) : new Thickness(1);
            }

            AppTitleBarRegion.CornerRadius = maximized ? new CornerRadius(0) : new CornerRadius(9, 9, 0, 0);
            Footer.CornerRadius = maximized ? new CornerRadius(0) : new CornerRadius(0, 0, 9, 0);

            // Maximized: square corners on the sidebar so nothing is clipped at the window edge.
            SidebarPanel.CornerRadius = maximized ? new CornerRadius(0) : new CornerRadius(9, 0, 0, 9);

            // If the resource is missing or is not a Style, the exit button keeps its current
            // style.
            if (Application.Current.Resources[maximized ? "MenuTopBtnThemeExit_nocorner" : "MenuTopBtnThemeExit"] is Style popTopStyle)
                btnTopExit.Style = popTopStyle;

            // Window-level corner rounding follows the same windowed/maximized state as the XAML
            // corners.
            if (_hostWindow is not null)
                Core.Compat.WindowDwmHelper.SetWindowedCorners(_hostWindow, !maximized);
        }

        /// <summary>
        /// Handles Checked, which fires only when a button becomes checked. The panel is shown and
        /// _shownNav updated before the readiness gate is notified on a later dispatcher turn.
        /// </summary>
        private void NavMenuButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton item) return;
            // Click fires after Checked; the marker tells Click this was a fresh selection.
            _navJustChecked = true;
            ShowPanel(item);
            _shownNav = item;
            SyncNavItemChrome();

            DispatcherQueue.TryEnqueue(NotifyNavSectionChanged);

            void NotifyNavSectionChanged()
            {
                ShellReadinessGate.OnNavSectionChanged(null);
            }
        }

        private void NavMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton item || item.IsChecked != true) return;
            // Sequence: a first click raises Checked, which sets the marker, and then Click clears
            // it and returns. A second click on the same item raises no Checked, so it falls
            // through to the re-click handling.
            if (_navJustChecked) { _navJustChecked = false; return; }
            if (!ReferenceEquals(_shownNav, item)) return; // another item is shown -> stay put

            // Re-click on sub-pages: go to sub-dashboard
            if (ReferenceEquals(item, Menu_OptimizeGames) && _navPanels.TryGetValue(Menu_OptimizeGames, out UIElement? gp))
                if (gp is OptimizeGamesV gv) { gv.GoToDashboard(); return; }

            if (ReferenceEquals(item, Menu_OptimizeApps) && _navPanels.TryGetValue(Menu_OptimizeApps, out UIElement? ap))
                if (ap is OptimizeAppsV av) av.GoToDashboard();
        }
        /// <summary>
        /// Each helper only sets IsChecked and relies on NavMenuButton_Checked to show the panel.
        /// If the item is already checked, Checked does not fire again, so nothing is re-shown.
        /// </summary>
        public void NavigateToTools() => Menu_Tools.IsChecked = true;
        public void NavigateToConfigurator() => Menu_Configurator.IsChecked = true;
        public void NavigateToBenchmark() => Menu_Benchmark.IsChecked = true;
        public void NavigateToOptimizeSystem() => Menu_OptimizeSystem.IsChecked = true;
        public void NavigateToOptimizeBios() => Menu_OptimizeBios.IsChecked = true;
        public void NavigateToFps() => Menu_Fps.IsChecked = true;
        public void NavigateToOverlay() => Menu_Overlay.IsChecked = true;
        public void NavigateToOptimizeBasic() => Menu_OptimizeStatus.IsChecked = true;
        public void NavigateToOptimizePro() => Menu_OptimizePro.IsChecked = true;

        /// <summary>
        /// Opens the PRO page scrolled to RAM and background tuning. The scroll runs as its own
        /// dispatcher turn after the panel is live.
        /// </summary>
        public void NavigateToProRamBackground()
        {
            // Setting IsChecked on an item that is already checked raises no Checked event, so the
            // panel is shown directly in that case.
            if (Menu_OptimizePro.IsChecked == true) ShowPanel(Menu_OptimizePro); else Menu_OptimizePro.IsChecked = true;
            DispatcherQueue.TryEnqueue(ScrollToRamBackground);

            // This is async void, so the surrounding try/catch is what keeps a failed scroll from
            // escaping the dispatcher callback.
            async void ScrollToRamBackground()
            {
                try
                {
                    ShellReadinessGate.OnNavSectionChanged(null);
                    if (_navPanels.TryGetValue(Menu_OptimizePro, out var el) && el is OptimizeProV pv)
                        await pv.ScrollAndExpandRamBackgroundAsync();
                }
                catch { }
            }
        }

        public void NavigateToMobile() => Menu_Counters.IsChecked = true;
        public void NavigateToMonitors() => Menu_Monitors.IsChecked = true;

        /// <summary>Sidebar -> Counters -> Focus dashboard -> narrowed detail for the given key.</summary>
        public void NavigateToMobileFocusFeat(string key)
        {
            // Same direct ShowPanel rule as above, for an item that is already checked.
            if (Menu_Counters.IsChecked == true) ShowPanel(Menu_Counters); else Menu_Counters.IsChecked = true;
            // Low priority lets higher-priority queued work run first. The key is captured by the
            // local function.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, OpenFocusDetail);

            void OpenFocusDetail()
            {
                try
                {
                    ShellReadinessGate.OnNavSectionChanged(null);
                    if (_navPanels.TryGetValue(Menu_Counters, out var el) && el is MobileApp mv)
                        mv.FocusFeat(key);
                }
                catch { }
            }
        }

        public void NavigateToSettings() => Menu_Settings.IsChecked = true;
        public void NavigateToFriends() => Menu_Friends.IsChecked = true;
        public void NavigateToSupport() => Menu_Support.IsChecked = true;

        /// <summary>Server admins only: footer toggle for the admin preview.</summary>
        private void SyncFooterAdminPreview()
        {
            if (FooterAdminPreview is null) return;
            // Non-admins get the toggle collapsed and nothing else is updated.
            FooterAdminPreview.Visibility = AdminView.IsServerAdmin ? Visibility.Visible : Visibility.Collapsed;
            if (!AdminView.IsServerAdmin) return;
            bool on = AdminView.PreviewOn;
            FooterAdminPreviewText.Text = "ALSARA · " + (on ? LangExtension.Get("admin_preview_on", "podgląd admina: wł.")
                                                           : LangExtension.Get("admin_preview_off", "podgląd admina: wył."));
            // The brush lookup is a direct cast, so the SwWarnBrush and SwDimBrush resources must
            // exist and be brushes.
            FooterAdminPreviewIcon.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[on ? "SwWarnBrush" : "SwDimBrush"];
            // The tooltip is cleared on each sync, since the label text already states the preview
            // state.
            ToolTipService.SetToolTip(FooterAdminPreview, null);
        }
        /// <summary>
        /// Flips the preview state through AdminView; the footer label is refreshed only when
        /// SyncFooterAdminPreview runs again.
        /// </summary>
        private void FooterAdminPreview_Click(object sender, RoutedEventArgs e) => AdminView.SetPreview(!AdminView.PreviewOn);

        /// <summary>Opens Settings and focuses its pending section.</summary>
        public void NavigateToSettingsFocusCockpitPins()
        {
            // The pending section is resolved from _navPanels in a low-priority callback, after
            // the Settings panel has been selected.
            if (Menu_Settings.IsChecked == true) ShowPanel(Menu_Settings); else Menu_Settings.IsChecked = true;
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                if (_navPanels.TryGetValue(Menu_Settings, out var el) && el is SettingsV sv) sv.FocusPendingSection();
            });
        }

        public void NavigateToOptimizeGames() => Menu_OptimizeGames.IsChecked = true;
        public void NavigateToOptimizeGpu() => Menu_OptimizeGpu.IsChecked = true;
        private void CloseOpenToolTips()
        {
            try
            {
                // Closes only popups whose child is a ToolTip. Any error while enumerating popups
                // is swallowed.
                if (XamlRoot is null) return;
                var popups = VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot);
                foreach (var popup in popups)
                {
                    if (popup.Child is ToolTip) popup.IsOpen = false;
                }
            }
            catch { }
        }

        /// <summary>Select Optimize Games then open a saved game detail page.</summary>
        public void OpenGameFromCockpit(string id, string name, string exe, string imagePath,
            string functions = "", string pathNeed = "", string pathNeedSteam = "")
        {
            if (Menu_OptimizeGames.IsChecked == true) ShowPanel(Menu_OptimizeGames); else Menu_OptimizeGames.IsChecked = true;
            // If the games view is already in _navPanels, the game opens at once. Otherwise one
            // low-priority retry is queued; if the view is still missing then, nothing opens. The
            // empty last argument is passed the same way on both paths.
            if (_navPanels.TryGetValue(Menu_OptimizeGames, out var el) && el is OptimizeGamesV gv)
            {
                gv.OpenGameFromSuggestion(id, name, exe, imagePath, functions, pathNeed, pathNeedSteam, "");
                return;
            }

            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                if (_navPanels.TryGetValue(Menu_OptimizeGames, out var el2) && el2 is OptimizeGamesV gv2)
                    gv2.OpenGameFromSuggestion(id, name, exe, imagePath, functions, pathNeed, pathNeedSteam, "");
            });
        }

        /// <summary>Optimize games subview.</summary>
        public OptimizeGamesV? TryGetOptimizeGamesView()
        {
            // Calls ShowPanel before the lookup, so getting the view also shows its panel, even
            // when Menu_OptimizeGames is not checked.
            ShowPanel(Menu_OptimizeGames);
            return _navPanels.TryGetValue(Menu_OptimizeGames, out var el) ? el as OptimizeGamesV : null;
        }

        /// <summary>The window's CURRENT top-left, or false when it is not a restored window (maximized, minimized).</summary>
        private bool TryReadShellPosition(out PointInt32 pos)
        {
            // pos is default whenever the method returns false.
            pos = default;
            var aw = _hostWindow?.AppWindow;
            if (aw is null) return false;
            // A presenter that is not overlapped is not filtered out here, so its position is
            // still read.
            if (aw.Presenter is OverlappedPresenter op && op.State != OverlappedPresenterState.Restored) return false;
            pos = aw.Position;
            return true;
        }

        /// <summary>Record the window's current top-left and hold the window there for a short while.</summary>
        public void HoldShellHere()
        {
            // Windows that are maximized, minimized or unattached are not held.
            if (TryReadShellPosition(out var p)) ArmShellHold(p);
        }

        /// <summary>
        /// Corrects the position at once, again on the next normal and the next low-priority
        /// dispatcher turns, and then from the timer. The first three passes move the window back
        /// after any shift; the timer passes move it back only when it is near the work-area
        /// centre.
        /// </summary>
        private void ArmShellHold(PointInt32 saved)
        {
            _shellSaved = saved;
            _shellTicks = 12;
            PutShellBack(true);

            DispatcherQueue.TryEnqueue(() => PutShellBack(true));

            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => PutShellBack(true));

            // The timer is created once and reused. The handler is removed before being added, so
            // re-arming never stacks ticks.
            if (_shellTimer is null) _shellTimer = DispatcherQueue.CreateTimer();
            _shellTimer.Interval = TimeSpan.FromMilliseconds(80);
            _shellTimer.IsRepeating = true;
            _shellTimer.Tick -= ShellHoldTick;
            _shellTimer.Tick += ShellHoldTick;
            _shellTimer.Start();
        }

        private void ShellHoldTick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
        {
            // Post-decrement trace: starting from 12, ticks see 12 down to 1 and correct, and the
            // 13th tick sees 0 and stops. That gives 12 corrections over about 960 ms at 80 ms
            // each.
            if (_shellTicks-- <= 0) { sender.Stop(); return; }
            PutShellBack(false);
        }

        private void PutShellBack(bool anyDelta)
        {
            var aw = _hostWindow?.AppWindow;
            if (aw is null) return;
            // A window that is no longer restored is left alone even while the hold is armed.
            if (aw.Presenter is OverlappedPresenter op && op.State != OverlappedPresenterState.Restored)
                return; // user maximized the shell on purpose

            var now = aw.Position;
            // Already at the saved point, so no Move is issued.
            if (now.X == _shellSaved.X && now.Y == _shellSaved.Y) return;

            // Late passes move back only a window snapped to the work-area center;
            // an ordinary drag position stays untouched.
            if (!anyDelta && !SnappedToWorkCenter(aw, now)) return;
            aw.Move(_shellSaved);
        }

        private static bool SnappedToWorkCenter(AppWindow window, PointInt32 now)
        {
            // Example: work area at (0,0) sized 1920x1040 and window 1000x600 give a centre of
            // (460,220). A window at (500,250) is within 80 px on both axes, so it counts as
            // snapped. Math.Max(0, …) puts the centre at the work-area origin when the window is
            // larger than the area.
            var area = DisplayArea.GetFromWindowId(window.Id, DisplayAreaFallback.Nearest).WorkArea;
            int w = Math.Max(1, window.Size.Width);
            int h = Math.Max(1, window.Size.Height);
            int cx = area.X + Math.Max(0, (area.Width - w) / 2);
            int cy = area.Y + Math.Max(0, (area.Height - h) / 2);
            const int snap = 80;
            return Math.Abs(now.X - cx) <= snap && Math.Abs(now.Y - cy) <= snap;
        }
    }
}
