/*
 * Switches which content panel the shell shows when a navigation radio button is chosen, and keeps
 * the surrounding chrome in step: page title, top bar, license badge, sidebar width and window
 * buttons. ShowPanel builds a panel through its factory the first time it is asked for, hides the
 * others held in _navPanels, and pauses or resumes panels that run background work before and
 * after the swap. The About and mobile panels are built on a later low-priority dispatcher tick,
 * and a flag for each keeps that deferral from repeating. Sidebar collapse lives in _navCollapsed.
 * A user click changes and saves it; window width changes it without saving, tracked by
 * _navAutoCollapsed. ApplyNavCollapsedChrome redraws the sidebar from it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Models;
using lanneren.Services;
using lanneren.Views;

namespace lanneren.Shell
{
    public sealed partial class AppShell : UserControl
    {
        /// <summary>
        /// Reads the state of the outgoing panels (which one is Visible, the shell position) before
        /// the visibility loop, because every leave/keep-alive check relies on the old panel still
        /// being Visible.
        /// </summary>
        private void ShowPanel(RadioButton radioButton)
        {
            // With no factory map yet, or a button that has no factory, nothing changes and the
            // current panel stays on screen.
            if (_panelFactories == null || !_panelFactories.TryGetValue(radioButton, out var factory)) return;

            // The About panel is created on a later low-priority tick, after the old page is hidden.
            if (radioButton == Menu_About && !_navPanels.ContainsKey(Menu_About) && !_aboutCreateDeferred)
            {
                // The flag is set before enqueueing so that the ShowPanel(Menu_About) call inside
                // the callback fails the !_aboutCreateDeferred test. That call then takes the
                // normal creation path instead of deferring again.
                _aboutCreateDeferred = true;
                foreach (var kvp in _navPanels)
                    kvp.Value.Visibility = Visibility.Collapsed;
                UpdatePageTitle(radioButton);
                AppContentScroll.ChangeView(0, 0, null, true);
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    // If the user picked another page before this tick ran, the build is dropped.
                    // Clearing the flag lets a later click defer again.
                    if (Menu_About.IsChecked != true)
                    {
                        _aboutCreateDeferred = false;
                        return;
                    }
                    ShowPanel(Menu_About);
                    _aboutCreateDeferred = false;
                });
                return;
            }

            // Same for the mobile panel.
            if (radioButton == Menu_Counters && !_navPanels.ContainsKey(Menu_Counters) && !_mobileCreateDeferred)
            {
                // Same pattern as About: the flag makes the re-entrant ShowPanel(Menu_Counters)
                // fall through to real creation.
                _mobileCreateDeferred = true;
                foreach (var kvp in _navPanels)
                    kvp.Value.Visibility = Visibility.Collapsed;
                UpdatePageTitle(radioButton);
                AppContentScroll.ChangeView(0, 0, null, true);
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    if (Menu_Counters.IsChecked != true)
                    {
                        _mobileCreateDeferred = false;
                        return;
                    }
                    ShowPanel(Menu_Counters);
                    _mobileCreateDeferred = false;
                });
                return;
            }

            // First time this panel is requested — build it now and drop it into the shell.
            bool isFirstOpen = false;
            // On a failed build the method returns early, after nothing has been hidden.
            if (!_navPanels.TryGetValue(radioButton, out var panel))
            {
                if (!TryCreatePanel(radioButton, factory, out panel)) return;
                isFirstOpen = true;
            }
            // Captured before any visibility change so it names the outgoing panel's type, or
            // "(none)" if nothing was visible. It is used by the navigation log below.
            string fromPayload = ContentHost.Children.OfType<UIElement>()
                .FirstOrDefault(c => c.Visibility == Visibility.Visible)?.GetType().Name ?? "(none)";

            // Keep the About panel's live tasks running while the user leaves it.
            bool keepAboutAlive = false;
            AboutV? aboutBackground = null;
            int aboutLeaveEpoch = 0;
            // The epoch returned by BeginDeferredLeave is passed back to EndDeferredLeave in the
            // queued callback, so that callback is paired with this particular leave.
            if (radioButton != Menu_About && _navPanels.TryGetValue(Menu_About, out var aboutPanel)
                && aboutPanel is AboutV aboutWasOpen && aboutWasOpen.Visibility == Visibility.Visible)
            {
                keepAboutAlive = true;
                aboutBackground = aboutWasOpen;
                aboutLeaveEpoch = aboutBackground.BeginDeferredLeave();
            }
            else if (radioButton == Menu_About && _navPanels.TryGetValue(Menu_About, out var returningAbout)
                && returningAbout is AboutV aboutReturning)
            {
                // Returning to an About panel that already exists restarts its live work before
                // the visibility pass.
                aboutReturning.ResumeLiveIfStillVisible();
            }

            bool keepMobileAlive = false;
            MobileApp? mobileBackground = null;
            // Unlike About, the mobile panel gets no call now. Its resume is queued after the
            // swap.
            if (radioButton != Menu_Counters && _navPanels.TryGetValue(Menu_Counters, out var mobilePanel)
                && mobilePanel is MobileApp mobileWasOpen && mobileWasOpen.Visibility == Visibility.Visible)
            {
                keepMobileAlive = true;
                mobileBackground = mobileWasOpen;
            }

            // Read before panels are hidden and scroll is reset, so ArmShellHold receives the
            // position the user had before navigating.
            bool hasSavedShellPosition = TryReadShellPosition(out var shellPositionBeforeNav);

            // Stop the tab cross-fade of the previous page.
            TabMotion.Stop();

            // Leaving the BIOS or GPU panel: let it stop its background work.
            if (radioButton != Menu_OptimizeBios && _navPanels.TryGetValue(Menu_OptimizeBios, out var biosLeave)
                && biosLeave is OptimizeBiosV biosLeaving && biosLeaving.Visibility == Visibility.Visible)
                biosLeaving.QuietLeave();

            if (radioButton != Menu_OptimizeGpu && _navPanels.TryGetValue(Menu_OptimizeGpu, out var gpuLeave)
                && gpuLeave is OptimizeGpuV gpuLeaving && gpuLeaving.Visibility == Visibility.Visible)
                gpuLeaving.QuietLeave();

            // Hide whatever is showing, then bring the requested one to the front.
            foreach (var kvp in _navPanels)
            {
                // Entries marked keep-alive are skipped, so their Visibility is left as it was
                // during this pass.
                if (keepAboutAlive && kvp.Key == Menu_About) continue;
                if (keepMobileAlive && kvp.Key == Menu_Counters) continue;
                kvp.Value.Visibility = kvp.Key == radioButton ? Visibility.Visible : Visibility.Collapsed;
            }

            // The GPU and BIOS panels resume only after their Visibility is set, mirroring
            // QuietLeave above.
            if (panel is OptimizeGpuV gpuShow)
                gpuShow.ResumeAfterShow();
            else if (panel is OptimizeBiosV biosShow)
                biosShow.ResumeAfterShow();

            HintToolTip.CloseAll();
            StartupDebugHooks.LogNavigation(fromPayload, panel.GetType().Name);
            // Games, Apps and Requests turn off vertical scrolling. SyncFillViewportContent sizes
            // ContentHost to the viewport for the same three pages.
            AppContentScroll.VerticalScrollBarVisibility =
                radioButton == Menu_OptimizeGames || radioButton == Menu_OptimizeApps || radioButton == Menu_Requests
                    ? ScrollBarVisibility.Disabled
                    : ScrollBarVisibility.Auto;
            SyncFillViewportContent();
            // Jumps to the top without animation (the last argument disables it), then resets
            // nested ScrollViewers in the new panel too.
            AppContentScroll.ChangeView(0, 0, null, true);
            ResetDescendantScroll(panel);
            if (hasSavedShellPosition)
                ArmShellHold(shellPositionBeforeNav);
            // Queued at Low priority and run only if the Counters button is checked when the tick
            // arrives.
            if (keepMobileAlive && mobileBackground != null)
            {
                var deferredMobile = mobileBackground;
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    if (Menu_Counters.IsChecked != true) return;
                    deferredMobile.ResumeLiveIfStillVisible();
                });
            }

            // The About end is queued at Normal priority with the epoch captured above. The
            // acrylic refresh runs only on a first open, never for Overlay, and not when About was
            // kept alive.
            if (keepAboutAlive && aboutBackground != null)
            {
                var deferredAbout = aboutBackground;
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
                {
                    if (Menu_About.IsChecked != true) return;
                    deferredAbout.EndDeferredLeave(aboutLeaveEpoch);
                });
            }
            else if (isFirstOpen && radioButton != Menu_Overlay)
            {
                BlurAcrylicRefreshHelper.ScheduleStartupRefresh((FrameworkElement)panel);
            }

            UpdatePageTitle(radioButton);
            // About is shown at full opacity with its Y offset reset, then the method returns, so
            // About never plays the enter animation. If its RenderTransform is not a
            // TranslateTransform, only opacity is reset.
            if (panel is AboutV aboutShow)
            {
                aboutShow.Opacity = 1;
                if (aboutShow.RenderTransform is not TranslateTransform att) return;
                att.Y = 0;
                return;
            }

            // The enter animation plays only on a panel's first open, and never for the mobile or
            // overlay panels.
            if (isFirstOpen)
            {
                if (panel is FrameworkElement feEnter && panel is not MobileApp && panel is not OverlayView)
                    TabMotion.PlayEnter(feEnter);
            }
        }

        /// <summary>
        /// Maps the button to a localization key; Menu_Welcome and any unmatched button both get
        /// "nav_kokpit". If PageTitle is null, the top bar visibility is left untouched as well.
        /// </summary>
        private void UpdatePageTitle(RadioButton radio)
        {
            if (PageTitle == null) return;

            string titleKey =
                radio == Menu_Welcome ? "nav_kokpit" :
                radio == Menu_Tools ? "nav_tools" :
                radio == Menu_Fps ? "nav_fps" :
                radio == Menu_Benchmark ? "nav_bench" :
                radio == Menu_Configurator ? "nav_config" :
                radio == Menu_Overlay ? "nav_overlay" :
                radio == Menu_OptimizeStatus ? "nav_title_basic" :
                radio == Menu_OptimizePro ? "nav_pro" :
                radio == Menu_OptimizeGames ? "nav_title_games" :
                radio == Menu_OptimizeApps ? "nav_title_apps" :
                radio == Menu_OptimizeSystem ? "nav_title_system" :
                radio == Menu_OptimizeBios ? "nav_title_bios" :
                radio == Menu_OptimizeGpu ? "nav_title_gpu" :
                radio == Menu_About ? "nav_pc" :
                radio == Menu_Counters ? "nav_title_phone" :
                radio == Menu_Monitors ? "nav_monitors" :
                radio == Menu_Account ? "nav_title_account" :
                radio == Menu_Settings ? "nav_settings" :
                radio == Menu_Support ? "nav_support" :
                radio == Menu_Friends ? "nav_friends" :
                radio == Menu_AboutApp ? "nav_about" :
                radio == Menu_Requests ? "nav_requests" :
                "nav_kokpit";
            PageTitle.Text = LangExtension.Get(titleKey);

            if (Radio_menu_topbar != null)
            {
                // Games and Apps hide the top bar, and any open header search is closed with it.
                bool hideTopbar = radio == Menu_OptimizeGames || radio == Menu_OptimizeApps;
                Radio_menu_topbar.Visibility = hideTopbar ? Visibility.Collapsed : Visibility.Visible;
                if (hideTopbar)
                    CloseHeaderSearch();
            }
        }

        private void HeaderCta_Click(object sender, RoutedEventArgs e) => StartOptimizeTour();

        /// <summary>
        /// Trial takes precedence: trialbool forces TRIAL even if the license type is pro.
        /// trialPartner shows PRO but is not counted as pro. Example: trialbool false, trialPartner
        /// true gives isPro false and isFree false, so the badge reads PRO and the buy button is
        /// collapsed. The CTA and its glow are shown in every case.
        /// </summary>
        private void SyncHeaderPersona(App app)
        {
            bool isTrial = app.trialbool;
            bool isPro = App.IsProLicenseType(app.license_type) && !isTrial && !app.trialPartner;
            bool isFree = !isTrial && !isPro && !app.trialPartner;

            if (HeaderLicenseBadge != null)
            {
                if (isTrial)
                {
                    HeaderLicenseBadge.Text = "TRIAL";
                    HeaderLicenseBadge.Foreground = (Brush)Application.Current.Resources["SwWarnBrush"];
                }
                else if (isPro || app.trialPartner)
                {
                    HeaderLicenseBadge.Text = "PRO";
                    HeaderLicenseBadge.Foreground = (Brush)Application.Current.Resources["SwAccHiBrush"];
                }
                else
                {
                    HeaderLicenseBadge.Text = "FREE";
                    HeaderLicenseBadge.Foreground = (Brush)Application.Current.Resources["SwDimBrush"];
                }
            }

            if (HeaderCta != null)
                HeaderCta.Visibility = Visibility.Visible;
            if (HeaderCtaGlow != null)
                HeaderCtaGlow.Visibility = Visibility.Visible;
            if (HeaderCtaBuy != null)
                HeaderCtaBuy.Visibility = isFree ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Walks the visual tree from depth 0 to depth 8 (nine levels). Any ScrollViewer found is
        /// reset to the top-left at zoom 1 without animation; deeper ones are not visited.
        /// </summary>
        private static void ResetDescendantScroll(DependencyObject root, int depth = 0)
        {
            if (root == null || depth > 8) return;
            if (root is ScrollViewer scrollViewer)
                scrollViewer.ChangeView(0, 0, 1f, true);
            int childCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
                ResetDescendantScroll(VisualTreeHelper.GetChild(root, i), depth + 1);
        }

        /// <summary>
        /// Before layout ActualHeight is 0, so the height is cleared rather than pinned to 0. The
        /// content then sizes itself until a later call.
        /// </summary>
        private void SyncFillViewportContent()
        {
            bool fillViewport = Menu_OptimizeGames.IsChecked == true
                || Menu_OptimizeApps.IsChecked == true
                || Menu_Requests.IsChecked == true;
            if (fillViewport && AppContentScroll.ActualHeight > 1)
            {
                ContentHost.Height = AppContentScroll.ActualHeight;
                return;
            }
            ContentHost.ClearValue(FrameworkElement.HeightProperty);
        }

        private void AppView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Zero or negative sizes are skipped so the acrylic refresh only runs for a real
            // visible size.
            if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0) return;
            BlurAcrylicRefreshHelper.ScheduleRefresh(ContentHost);
        }

        private void HeaderMainCluster_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0) return;
            // The same clip object is reused with a rect matching the new size, so content outside
            // the cluster's bounds is cut off.
            _headerClusterClip.Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height);
            HeaderMainCluster.Clip = _headerClusterClip;
        }

        private void btnTopMinimize_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the window uses an OverlappedPresenter.
            if (_hostWindow?.AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.Minimize();
        }

        private void btnTopMaximize_Click(object sender, RoutedEventArgs e)
        {
            // SyncMaximizeButtons runs even when no presenter matched, so the button pair reflects
            // the current state either way.
            if (_hostWindow?.AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.Maximize();
            SyncMaximizeButtons();
        }

        private void btnTopMaximize_restore_Click(object sender, RoutedEventArgs e)
        {
            if (_hostWindow?.AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.Restore();
            SyncMaximizeButtons();
        }

        private void btnTopExit_Click(object sender, RoutedEventArgs e)
        {
            // The main window's Closed decides: to the tray while its icon is on, else the app exits.
            _hostWindow?.Close();
        }

        private void TrialBannerLearn_Click(object sender, RoutedEventArgs e) => Menu_OptimizePro.IsChecked = true;

        private void Partner_click_btn(object sender, RoutedEventArgs e) => new Functions().OpenPartnerLink();

        private void BuyNow_trial_click(object sender, RoutedEventArgs e) => TrialUpsellService.OpenPurchase("shell", true);

        // The update banner's button: starts the updater as the update window's button does and leaves for it.
        private async void AllertAction_Click(object sender, RoutedEventArgs e)
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which ShowAllert and
            // Exit need. On failure the updater's own text is appended to the message and the app
            // keeps running.
            var (ok, text) = await UpdaterLaunchHelper.StartAndConfirmAsync("").ConfigureAwait(true);
            if (!ok) { ShowAllert("info", LangExtension.Get("update_check_updater_fail", "Updater did not start.") + " " + text); return; }
            // The flag is set before Exit so App can see during shutdown that the updater was
            // launched.
            if (Application.Current is App app) app.UpdaterProcessStarted = true;
            Application.Current?.Exit();
        }

        /// <summary>
        /// Marked before it is shown, so the prompt appears at most once as far as the service's
        /// stored flag goes.
        /// </summary>
        private void MaybeShowLt24hPrompt(TimeSpan remaining)
        {
            if (TrialUpsellService.IsLt24hPromptShown()) return;
            TrialUpsellService.MarkLt24hPromptShown();
            ShowTrialUpsellPrompt(TrialUpsellPromptKind.LessThan24h, remaining);
        }

        private void MaybeShowWinbackPrompt()
        {
            // isFinal chooses the kind: Winback when true, WinbackNoCoupon when false. It is
            // marked shown before display, like the 24-hour prompt.
            if (!TrialActivityTracker.TryGetPendingWinback(out bool isFinal)) return;
            TrialActivityTracker.MarkWinbackShown(isFinal);
            ShowTrialUpsellPrompt(isFinal
                ? TrialUpsellPromptKind.Winback
                : TrialUpsellPromptKind.WinbackNoCoupon);
        }

        private void RestartSystem_CLICK(object sender, RoutedEventArgs e)
        {
            try
            {
                // "shutdown /r /t 0" asks for an immediate restart. Any launch exception is
                // swallowed, so a failed start leaves the button doing nothing.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "shutdown",
                    Arguments = "/r /t 0",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        private void CloseAllertRestart_click(object sender, RoutedEventArgs e)
        {
            // Clears the app-wide flag as well as collapsing the row to zero height.
            if (Application.Current is App app)
                app.RestartIsNeeded = false;
            AllertRowRestart.Height = new GridLength(0);
        }

        private void ErrorAdminAction_click(object sender, RoutedEventArgs e) =>
            new Functions().OpenBrowserSafe("https://support.example/help_center/not-admin-account/", TrayUrlBrowserMode.ReuseTab, null);

        public void NavigateToAccount() => Menu_Account.IsChecked = true;

        private void FooterAccountChip_Click(object sender, RoutedEventArgs e) => NavigateToAccount();

        private void FooterAccountMenu_Opened(object sender, object e)
        {
            if (Application.Current is App app)
                SyncFooterAccountMenu(app);
        }

        private void FooterMenuYourAccount_Click(object sender, RoutedEventArgs e) => Menu_Account.IsChecked = true;

        private void FooterMenuProfileWeb_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to "en-GB" when there is no App instance or its language is null.
            string language = (Application.Current as App)?.language ?? "en-GB";
            new Functions().OpenBrowserSafe(TrialUpsellService.GetMyAccountUrl(language), TrayUrlBrowserMode.ReuseTab, null);
        }

        public event Action<bool>? NavCollapsedChanged;

        public bool IsNavCollapsed => _navCollapsed;

        public void SyncNavItemChromePublic() => SyncNavItemChrome();

        /// <summary>
        /// Order: store the field, redraw the chrome, notify listeners, then save. Auto-collapse
        /// passes persist false so width changes never overwrite the user's saved choice.
        /// </summary>
        public void SetNavCollapsed(bool collapsed, bool persist = true)
        {
            _navCollapsed = collapsed;
            ApplyNavCollapsedChrome();
            NavCollapsedChanged?.Invoke(_navCollapsed);
            if (persist && App.Current is App app)
            {
                app.NavCollapsed = collapsed;
                app.SettingUse("NavCollapsed", collapsed);
            }
        }

        private void NavCollapse_Click(object sender, RoutedEventArgs e)
        {
            // A manual toggle clears the auto flag, so a later widening of the window will not
            // undo the user's choice.
            _navAutoCollapsed = false;
            SetNavCollapsed(!_navCollapsed, persist: true);
        }

        /// <summary>
        /// Uses two thresholds: it collapses below NavAutoCollapseWidth, and expands at 940 or
        /// wider only if the collapse was automatic. For example, after an auto-collapse a width of
        /// 939 keeps it collapsed and 940 expands it. A sidebar the user collapsed is never
        /// expanded here.
        /// </summary>
        private void AutoCollapseNav(double width)
        {
            if (width <= 0) return;
            if (width < NavAutoCollapseWidth && !_navCollapsed)
            {
                _navAutoCollapsed = true;
                SetNavCollapsed(true, persist: false);
                return;
            }
            if (width >= 940 && _navAutoCollapsed)
            {
                _navAutoCollapsed = false;
                SetNavCollapsed(false, persist: false);
            }
        }

        public void NavigateToRequests(string category, int requestId)
        {
            // Checking the button drives ShowPanel. The target is passed on only if a RequestsView
            // is already in _navPanels after that.
            if (Menu_Requests.IsChecked != true)
                Menu_Requests.IsChecked = true;
            if (_navPanels.TryGetValue(Menu_Requests, out var panel) && panel is RequestsView rv)
                rv.ShowTarget(category, requestId);
        }

        private void ApplyNavCollapsedChrome()
        {
            // 64 for the collapsed sidebar, 234 when expanded.
            SidebarCol.Width = new GridLength(_navCollapsed ? 64 : 234);
            BrandText.Visibility = _navCollapsed ? Visibility.Collapsed : Visibility.Visible;
            BrandInner.Margin = new Thickness(12, 0, 10, 0);
            BrandInner.HorizontalAlignment = HorizontalAlignment.Left;
            var tip = LangExtension.Get(_navCollapsed ? "nav_expand" : "nav_collapse");
            // The collapse label stays hidden in both states; its text is still updated, and the
            // tooltip and automation name carry the same label.
            NavCollapseText.Visibility = Visibility.Collapsed;
            NavCollapseText.Text = tip;
            ToolTipService.SetToolTip(NavCollapseBtn, tip);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(NavCollapseBtn, tip);
            NavCollapseGlyph.Glyph = _navCollapsed ? "\uE76C" : "\uE76B";

            ApplyNavFooterLayout();

            // Icon tiles keep their own layout. Other buttons get left-aligned content, and their
            // TextBlocks hide while collapsed.
            foreach (var rb in EnumNavRadios())
            {
                if (IsNavIconTile(rb)) continue;
                rb.MinWidth = 0;
                rb.Padding = new Thickness(12, 0, 10, 0);
                rb.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                if (rb.Content is FrameworkElement nestedIcon)
                    nestedIcon.HorizontalAlignment = HorizontalAlignment.Left;
                if (rb.Content is Panel panel)
                {
                    foreach (var tb in panel.Children.OfType<TextBlock>())
                        tb.Visibility = _navCollapsed ? Visibility.Collapsed : Visibility.Visible;
                }
            }

            // Loose TextBlocks and Rectangles placed directly in Radio_menu follow the same
            // collapsed state.
            foreach (var tb in Radio_menu.Children.OfType<TextBlock>())
                tb.Visibility = _navCollapsed ? Visibility.Collapsed : Visibility.Visible;
            foreach (var rect in Radio_menu.Children.OfType<Microsoft.UI.Xaml.Shapes.Rectangle>())
                rect.Visibility = _navCollapsed ? Visibility.Collapsed : Visibility.Visible;
            SyncNavProBadges();
            SyncNavItemChrome();
        }

        /// <summary>
        /// Menu_Friends and every button whose parent is Radio_menu_tail count as icon tiles; no
        /// other button does.
        /// </summary>
        private bool IsNavIconTile(RadioButton rb)
        {
            if (rb == Menu_Friends) return true;
            if (rb.Parent == Radio_menu_tail) return true;
            return false;
        }
    }
}
