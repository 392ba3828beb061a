using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Services;
using System;

namespace lanneren.Shell
{
    public sealed partial class AppShell : UserControl
    {
        // Watches for display changes and re-checks the refresh bar. Subscribe
        // only once, so a re-mounted shell can't double-subscribe.
        private void RefreshBarHost_Loaded(object a, Microsoft.UI.Xaml.RoutedEventArgs b)
        {
            // A second Loaded event returns here, so the display watch and the deferred check are
            // set up only once per shell instance.
            if (_refreshBarWatch != null) return;

            _refreshBarWatch = RefreshRateFlow.WatchDisplayChanges(DispatcherQueue, () => CheckRefreshBarAsync());

            // One deferred check after startup.
            DispatcherQueueTimer t = DispatcherQueue.CreateTimer();
            t.Interval = TimeSpan.FromSeconds(6);
            // This timer fires once, six seconds after load, as a backstop in case no display
            // change arrives.
            t.IsRepeating = false;
            t.Tick += (_, _) => CheckRefreshBarAsync();
            t.Start();
        }

        // Re-syncs the Pro badges on the nav items.
        private void OnSeenNewChanged()
        {
            try { SyncNavProBadges(); }
            catch (Exception exNwn) { CrashProbe.Fail("SeenNew.Changed", exNwn); }
        }

        // ── Init ──

        private void AppShell_Loaded(object a, Microsoft.UI.Xaml.RoutedEventArgs b)
        {
            MainWindow.BootLog("AppShell Loaded");

            RefreshFooterStatusUi();
            if (Application.Current is App lifetimeApp)
            {
                lifetimeApp.LicenseUiChanged += OnAppLicenseUiChanged;
                // Removing before adding keeps a single AccountChanged handler across repeated
                // loads. LicenseUiChanged is not guarded this way.
                lifetimeApp.AccountChanged -= OnAppAccountChanged;
                lifetimeApp.AccountChanged += OnAppAccountChanged;
            }

            // Start the banner refresh timer.
            _bannerTimer.Tick += (_, _) => RefreshStatusBanners();
            _bannerTimer.Start();
            AppContentScroll.SizeChanged += (_, _) => SyncFillViewportContent();

            SizeChanged += (_, e) => AutoCollapseNav(e.NewSize.Width);

            // Setting IsChecked shows the panel through its checked handler. When it is already
            // checked, no change event fires, so the panel is shown directly.
            if (!Menu_Welcome.IsChecked.GetValueOrDefault()) Menu_Welcome.IsChecked = true;
            else ShowPanel(Menu_Welcome); // still fire the transition ceremony on first mount

            // Only start the watchdog when the loading overlay is actually up.
            if (Loading_app_data?.Visibility == Visibility.Visible)
            {
                // The watchdog and the startup paint run only while the loading overlay is
                // visible. Without the overlay, startup is already past, so appearance setup is
                // offered right away.
                StartLoadingWatchdog();
                KickStartupPaint();
            }
            else
            {
                TryShowAppearanceSetup();
            }

            UiCursor.ApplyClickableDefaults(this);
            // A collapsed nav state kept on the App is restored on load. The second argument is
            // passed as false.
            if (Application.Current is App navApp && navApp.NavCollapsed)
                SetNavCollapsed(true, false);

            // Redesign chrome reacts to any theme change.
            RedesignThemeService.Changed += OnRedesignThemeChanged;
            ApplyThemeChrome(RedesignThemeService.Current);

            // App-wide tap feedback.
            PointerPressed += AppShell_PointerPressed;

            StartCtaGlow();

            // Drop the small always-on passes while the tray owner is idle,
            // and put everything back when it leaves idle.
            lanneren.Services.TrayIdleService.IdleEntered -= OnTrayIdleEntered;
            lanneren.Services.TrayIdleService.IdleEntered += OnTrayIdleEntered;
            lanneren.Services.TrayIdleService.IdleLeft -= OnTrayIdleLeft;
            lanneren.Services.TrayIdleService.IdleLeft += OnTrayIdleLeft;
            // The handlers above only react to later transitions, so a shell loaded while already
            // idle has to enter idle mode itself.
            if (lanneren.Services.TrayIdleService.IsIdle) OnTrayIdleEntered();
        }

        private void OnBannerTimerTick(object a, object b) => RefreshStatusBanners();

        private void OnContentScrollSizeChanged(object a, Microsoft.UI.Xaml.SizeChangedEventArgs b) =>
            SyncFillViewportContent();

        private void OnShellSizeChanged(object a, Microsoft.UI.Xaml.SizeChangedEventArgs e) =>
            AutoCollapseNav(e.NewSize.Width);

        private void FinishStartupChrome()
        {
            ApplyPostStartupChrome();
            TryShowAppearanceSetup();
        }

        private void ShowAppearanceSetupDeferred() => ShowAppearanceSetupUi(_appearancePaywallMode, false);

        private void ClearNavJustChecked() => _navJustChecked = false;

        private void PutShellBackDeferred() => PutShellBack(true);

        private void PutShellBackOnClose() => PutShellBack(true);

        private void OnWindowClosed(object a, WindowEventArgs b) => RefreshFooterStatusUi();

        // Builds an ok/error result object.
        internal static JObject BuildResult(string? error)
        {
            // Any non-null error counts as a failure, even an empty one. Only null gives {"ok":
            // true}.
            if (error != null) return new JObject { ["ok"] = false, ["error"] = error };
            return new JObject { ["ok"] = true };
        }
    }
}
