using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Shell;

public sealed partial class AppShell : Microsoft.UI.Xaml.Controls.UserControl
{
    // Nav-radio to panel-instance map.
    private readonly System.Collections.Generic.Dictionary<Microsoft.UI.Xaml.Controls.RadioButton, UIElement> _navPanels = [];
    private readonly Microsoft.UI.Xaml.DispatcherTimer _bannerTimer = new Microsoft.UI.Xaml.DispatcherTimer
    {
        Interval = System.TimeSpan.FromSeconds(10)
    };

    // Health segmented-bar state (hue-by-progress, updated per cockpit poll).
    private readonly System.Collections.Generic.List<Microsoft.UI.Xaml.Shapes.Ellipse> _healthRunDots = [];
    private readonly System.Collections.Generic.List<Microsoft.UI.Xaml.Controls.TextBlock> _healthRunLabels = [];
    private System.Collections.Generic.IReadOnlyList<lanneren.Services.CockpitHealthAction> _healthRunActions = System.Array.Empty<lanneren.Services.CockpitHealthAction>();

    private readonly Microsoft.UI.Xaml.Media.RectangleGeometry _headerClusterClip = new Microsoft.UI.Xaml.Media.RectangleGeometry();
    private string _allertKind = "hide"; // update / info / hide, remembered across language refresh
    private string _allertInfo = "";
    private string _appearancePickedTheme = "onyx";

    public FrameworkElement TitleBarRegion => AppTitleBarRegion;

    internal bool IsAboutTabActive => Menu_About.IsChecked == true;

    public bool HealthRunActive { get; private set; }

    public bool HealthRunCancelRequested => _healthRunCancel;

    public IEnumerable<FrameworkElement> TitleBarInteractiveElements => new FrameworkElement[]
    {
        Radio_menu_topbar, HeaderSearchBox, HeaderSearchFlyout, HeaderSearchCtaBtn, HeaderCta, HeaderCtaBuy,
        TourCard, TourNextBtn, TourSkipBtn, FooterAccountChip,
        btnTopMinimize, btnTopMaximize, btnTopMaximize_restore, btnTopExit,
    };

    public AppShell()
    {
        this.InitializeComponent();
        // The footer account menu's "Sign out" signs the app out to a guest.
        FooterMenuLogout.Click += (_, _) => ApplyGuestLogout();
        // The handler also sees wheel events that children have already handled, so tooltips close
        // on any scroll.
        AddHandler(UIElement.PointerWheelChangedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => CloseOpenToolTips()), true);
        lanneren.Core.SeenNew.Changed += () =>
        {
            // Changed may fire off the UI thread; the handler queues its work on the dispatcher
            // when one exists.
            if (DispatcherQueue != null) DispatcherQueue.TryEnqueue(OnSeenNewChanged);
            else OnSeenNewChanged();
        };
        lanneren.Services.SupportInbox.Changed += () =>
        {
            if (DispatcherQueue != null) DispatcherQueue.TryEnqueue(SyncNavProBadges);
            else SyncNavProBadges();
        };
        // Support-tab How-To runs the shared cockpit pipeline on this window.
        lanneren.Services.SupportGuide.Handler = SupportGuideAsync;
        // My own FriendId loads in the background; the top-right badges fill in once it lands.
        lanneren.Services.FriendsSync.Changed += () =>
        {
            if (DispatcherQueue != null) DispatcherQueue.TryEnqueue(SyncNavProBadges);
        };
        lanneren.Services.FriendsSync.Start();
        // Global per-account awaited-requests watcher.
        lanneren.Services.RequestsNotify.Start();
        // The footer "Becoming <plan>" preview appears/disappears with server/admin/preview state.
        lanneren.Services.AdminView.Changed += () =>
        {
            DispatcherQueue?.TryEnqueue(SyncFooterAdminPreview);
        };
        // force: true makes the first load refresh the admin view state.
        Loaded += (_, _) => lanneren.Services.AdminView.RefreshAsync(force: true);
        InitRefreshBanner();

        // Single shell-level router for the Alerts-bell "Open" (profile/request).
        lanneren.Views.NotificationsBell.OpenRequested += (navName, highlight) =>
            DispatcherQueue?.TryEnqueue(() =>
            {
                var radio = FindNavRadio(navName);
                if (radio is null) return;
                NavigateTo(radio);
                if (string.IsNullOrWhiteSpace(highlight)) return;
                // A category pane (the bell's SetCat_Notify) shows through its tab, as a search hit's does.
                if (_navPanels.TryGetValue(radio, out var page) && page is FrameworkElement root && FindElementByNameDeep(root, highlight) is { } target)
                    RevealOptiCategory(root, target);
                FocusElementByName(ContentHost, highlight);
            });

        // A lanneren:// link to a portal page switches the shell to that page in place.
        lanneren.Core.DeepLink.Requested += target =>
            DispatcherQueue?.TryEnqueue(() =>
            {
                NavigateToDeepLink(target);
                if (lanneren.Core.DeepLink.ShouldMinimizeAfterHandle(target))
                    lanneren.Core.DeepLink.MinimizeHostWindow?.Invoke();
            });

        // A direct download URL opens the in-app WebBrowser.
        lanneren.Core.DeepLink.UrlRequested += url =>
            lanneren.Engine.Windows.WebBrowserWindow.OpenUrl(url);
        Loaded += (_, _) =>
        {
            // Cold-start consumes (set before Loaded subscribes); otherwise deliver a link queued while hidden.
            var cold = lanneren.Core.DeepLink.PendingUrl;
            if (cold is not null)
            {
                lanneren.Core.DeepLink.PendingUrl = null;
                lanneren.Engine.Windows.WebBrowserWindow.OpenUrl(cold);
            }
            // Consume hands back any page link queued while the window was hidden and clears it,
            // so each link navigates only once.
            var pending = lanneren.Core.DeepLink.Consume();
            if (pending is not null && DispatcherQueue != null)
            {
                // Below the initial nav posts: the landing link wins.
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
                    () => NavigateToDeepLink(pending));
            }
        };

        // Register the link handler for the current user on a background thread.
        _ = System.Threading.Tasks.Task.Run(lanneren.Core.DeepLink.RegisterForCurrentUser);

        // Re-apply a remembered BIOS tune if needed.
        _ = System.Threading.Tasks.Task.Run(lanneren.Services.BiosTune.BiosTuneResume.RunAsync);

        _panelFactories = new()
        {
            [Menu_Welcome]        = () => new lanneren.Views.HomeView(),
            [Menu_Tools]          = () => new lanneren.Views.ToolsView(),
            [Menu_Fps]            = () => new lanneren.Views.FpsView(),
            [Menu_Benchmark]      = () => new lanneren.Views.BenchmarkView(),
            [Menu_Configurator]   = () => new lanneren.Views.ConfiguratorView(),
            [Menu_Overlay]        = () => new lanneren.Views.OverlayView(),
            [Menu_Account]        = () => new lanneren.Views.AccountV(),
            [Menu_About]          = () => new lanneren.Views.AboutV(),
            [Menu_Counters]       = () => new lanneren.Views.MobileApp(),
            [Menu_Monitors]       = () => new lanneren.Views.MonitorsView(),
            [Menu_Settings]       = () => new lanneren.Views.SettingsV(),
            [Menu_Support]        = () => new lanneren.Views.SupportV(),
            [Menu_Friends]        = () => new lanneren.Views.FriendsView(),
            [Menu_AboutApp]       = () => new lanneren.Views.AboutApp(),
            [Menu_Requests]       = () => new lanneren.Views.RequestsView(),
            [Menu_OptimizeStatus] = () => new lanneren.Views.OptimizeBasicV(),
            [Menu_OptimizePro]    = () => new lanneren.Views.OptimizeProV(),
            [Menu_OptimizeGames]  = () => new lanneren.Views.OptimizeGamesV(),
            [Menu_OptimizeApps]   = () => new lanneren.Views.OptimizeAppsV(),
            [Menu_OptimizeSystem] = () => new lanneren.Views.OptimizeSystem(),
            [Menu_OptimizeBios]   = () => new lanneren.Views.OptimizeBiosV(),
            [Menu_OptimizeGpu]    = () => new lanneren.Views.OptimizeGpuV(),
        };

        Loaded += AppShell_Loaded;

        // Everything attached to static services or the App is detached here, so an unloaded shell
        // does not keep receiving events.
        this.Unloaded += (_, _) =>
        {
            _bannerTimer.Stop();
            lanneren.Services.TrayIdleService.IdleEntered -= OnTrayIdleEntered;
            lanneren.Services.TrayIdleService.IdleLeft -= OnTrayIdleLeft;
            lanneren.Services.RedesignThemeService.Changed -= OnRedesignThemeChanged;
            PointerPressed -= AppShell_PointerPressed;
            _ctaGlowSb?.Stop();
            if (Application.Current is App appLifecycle)
            {
                appLifecycle.LicenseUiChanged -= OnAppLicenseUiChanged;
                appLifecycle.AccountChanged -= OnAppAccountChanged;
                appLifecycle.StartupUiChanged -= OnStartupUiChanged;
            }
        };
    }

    /// <summary>(navName, pageTitle) for every visible nav page.</summary>
    public IReadOnlyList<(string NavName, string Title)> McpPages() =>
        EnumNavRadios()
            .Where(r => !string.IsNullOrEmpty(r.Name) && r.Visibility == Visibility.Visible)
            .Select(r => (r.Name!, PageTitleFor(r)))
            .ToList();

    public string? McpCurrentPage() =>
        EnumNavRadios().FirstOrDefault(r => r.IsChecked == true)?.Name;

    /// <summary>Navigate via the same NavigateTo path the nav click takes.</summary>
#if APPSHELL_OLDER_COPY // stays out: AppShell.McpDispatch holds the fuller copy
    public async Task<FrameworkElement?> McpOpenPageAsync(string navName)
    {
        var radio = FindNavRadio(navName);
        if (radio is null) return null;
        NavigateTo(radio);
        // Yield lets the new panel's Loaded handler run before the panel is returned.
        await Task.Yield(); // let the panel's Loaded + first prime settle
        return CurrentPanel;
    }
#endif

    /// <summary>Mount a page off-screen on a hidden popup without navigating.</summary>
#if APPSHELL_OLDER_COPY // stays out: AppShell.McpDispatch holds the copy its callers use (Panel, Restore)
    public async Task<(FrameworkElement Panel, Action Done)> McpPeekPageAsync(string navName)
    {
        var radio = FindNavRadio(navName) ?? throw new InvalidOperationException("unknown page");
        var factory = _panelFactories.GetValueOrDefault(radio)
            ?? throw new InvalidOperationException("page is not an MCP panel");
        var peek = (FrameworkElement)factory();
        var host = new Grid
        {
            Visibility = Visibility.Visible,
            Width = 1280,
            Height = 900,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
        };
        host.Children.Add(peek);
        var popup = new Popup
        {
            Child = host,
            IsHitTestVisible = false,
            AllowFocusOnInteraction = false,
            HorizontalOffset = -20000,
            VerticalOffset = -20000,
        };
        popup.XamlRoot = XamlRoot;
        popup.IsOpen = true;
        host.UpdateLayout();
        // The delay gives the page time to prime and draw its first frames before it is used. The
        // returned Done action closes the popup and detaches the page; callers run it in a finally
        // block.
        await System.Threading.Tasks.Task.Delay(320); // prime + first frames
        return (peek, () =>
        {
            popup.IsOpen = false;
            popup.Child = null;
            host.UpdateLayout();
        });
    }
#endif

    public async Task<JObject> McpToolAsync(string id, bool shortcut)
    {
        switch (id)
        {
            case "nav.click":
            {
                // An unknown or missing "page" argument throws, so the caller receives an error
                // instead of a no-op.
                var radio = FindNavRadio(PendingToolArg("page") ?? "") is { } found
                    ? found : throw new InvalidOperationException("unknown page");
                NavigateTo(radio);
                await Task.Yield();
                return new JObject { ["navigated"] = true };
            }
            case "element.click":
            {
                // If a page is given, the click goes to a fresh off-screen copy of that page.
                // Without one, it goes to the already loaded "home" panel.
                var peek = HasPendingToolArg("page") ? PendingToolArg("page") : null;
                FrameworkElement? panel;
                if (peek is not null)
                {
                    var (p, done) = await McpPeekPageAsync(peek);
                    panel = p;
                    try
                    {
                        var target = FindElementByNameDeep(panel, PendingToolArg("name") ?? "")
                            ?? throw new InvalidOperationException("element not found");
                        // A disabled button is reported as an error instead of being clicked
                        // silently.
                        if (target is Microsoft.UI.Xaml.Controls.Primitives.ButtonBase { IsEnabled: false })
                            throw new InvalidOperationException("element is disabled");
                        McpClick(target);
                        return new JObject { ["clicked"] = true };
                    }
                    finally { done(); }
                }
                // The page name is matched as given against the nav radio names. Only a panel
                // already in the cache is used, and nothing is built here.
                panel = McpLoadedPage(PendingToolArg("page") ?? Menu_Welcome.Name)
                    ?? throw new InvalidOperationException("page not loaded");
                var t = FindElementByNameDeep(panel, PendingToolArg("name") ?? "")
                    ?? throw new InvalidOperationException("element not found");
                if (t is Microsoft.UI.Xaml.Controls.Primitives.ButtonBase { IsEnabled: false })
                    throw new InvalidOperationException("element is disabled");
                McpClick(t);
                return new JObject { ["clicked"] = true };
            }
            case "script.run":
                return await McpToolsScript.RunAsync(id, this);
            case "card.tap":
            case "card.caption":
                return await McpToolsCards.RunAsync(id, this);
            default:
                throw new InvalidOperationException("unknown shell tool");
        }
    }

    /// <summary>A nav page already loaded by name (no side effects).</summary>
    public FrameworkElement? McpLoadedPage(string navName)
    {
        // The match is ordinal and case-sensitive, and reading it never creates a panel.
        var radio = EnumNavRadios().FirstOrDefault(r => string.Equals(r.Name, navName, StringComparison.Ordinal));
        return radio is not null && _navPanels.TryGetValue(radio, out var panel) ? panel as FrameworkElement : null;
    }

    /// <summary>Pulse the named element on a nav page.</summary>
    public void McpHighlight(string navName, string elementName) =>
        PulseSearchTarget(navName, elementName);

    private static string PageTitleFor(RadioButton radio)
    {
        // The first non-blank text inside the radio is used as the title; the radio's name is the
        // fallback.
        foreach (var tb in FindVisualChildren<TextBlock>(radio))
            if (!string.IsNullOrWhiteSpace(tb.Text)) return tb.Text.Trim();
        return radio.Name!;
    }

#if APPSHELL_OLDER_COPY // stays out: AppShell.Checks holds the same method (public)
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
    {
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T match) yield return match;
            foreach (var nested in FindVisualChildren<T>(child)) yield return nested;
        }
    }
#endif

    private void SyncNavAvatar(App app)
    {
        if (NavAccountAvatarHost == null) return;
        // The profile and sync handlers are attached only once; without the flag each call would
        // add another pair of handlers and paint the avatar again.
        if (!_navAvatarHooked)
        {
            _navAvatarHooked = true;
            lanneren.Services.FriendsProfiles.Changed += () =>
                DispatcherQueue?.TryEnqueue(() =>
                {
                    if (Application.Current is App current) PaintNavAvatar(current);
                });
            lanneren.Services.FriendsSync.Changed += () =>
                DispatcherQueue?.TryEnqueue(() =>
                {
                    if (Application.Current is App current)
                    {
                        ApplyAccountName(current);
                        PaintNavAvatar(current);
                    }
                });
        }
        // The profile refresh runs only for a signed-in user with a name, and is passed a
        // five-minute span.
        if (app.IsLoggedIn && !string.IsNullOrWhiteSpace(app.username))
            lanneren.Services.FriendsProfiles.RefreshAsync(TimeSpan.FromMinutes(5));
        PaintNavAvatar(app);
    }

    private void PaintNavAvatar(App app)
    {
        if (NavAccountAvatarHost == null || NavAccountDefaultIcon == null) return;
        var signedIn = app.IsLoggedIn && !string.IsNullOrWhiteSpace(app.username);
        var name = signedIn ? AccountDisplayName(app) : "";
        var avatar = signedIn
            ? lanneren.Services.FriendsProfiles.Me.AvatarPending ?? lanneren.Services.FriendsProfiles.Me.Avatar
            : null;
        // The key joins sign-in state, display name and avatar. Repainting happens only when one
        // of them changes, so repeated Changed events do not rebuild the avatar.
        var key = signedIn.ToString() + "|" + name + "|" + avatar;
        if (string.Equals(key, _navAvatarKey, StringComparison.Ordinal)) return;
        _navAvatarKey = key;
        // Child 0 is kept as the default icon; only avatars added after it are removed.
        while (NavAccountAvatarHost.Children.Count > 1)
            NavAccountAvatarHost.Children.RemoveAt(NavAccountAvatarHost.Children.Count - 1);
        NavAccountDefaultIcon.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        if (!signedIn) return;
        var ring = (Brush)Application.Current.Resources["SwLineBrush"];
        NavAccountAvatarHost.Children.Add(lanneren.Engine.Windows.FriendAvatar.Build(name, ring, 26, "me", avatar));
    }

    private static string AccountDisplayName(App app)
    {
        var nick = lanneren.Services.FriendsSync.Current?.Me?.Nick;
        if (!string.IsNullOrWhiteSpace(nick)) return nick.Trim();
        return app.username.Trim();
    }

    private void ApplyAccountName(App app)
    {
        var name = app.IsLoggedIn && !string.IsNullOrWhiteSpace(app.username)
            ? AccountDisplayName(app)
            : lanneren.Properties.Langs.lang.Footer_Guest;
        if (FooterAccountName != null)
        {
            FooterAccountName.Text = name;
            ToolTipService.SetToolTip(FooterAccountName, name);
        }
        if (NavAccountName != null) NavAccountName.Text = name;
        if (FooterAccountChip != null) ToolTipService.SetToolTip(FooterAccountChip, name);
        if (FooterMenuHeader != null) FooterMenuHeader.Text = name;
    }

    private void InitRefreshBanner() => Loaded += RefreshBarHost_Loaded;

    /// <summary>
    /// The key includes resolution and top refresh rate, so a dismissal applies to one mode only.
    /// Example: "disp-bar:DELL:2560x1440@165" no longer hides the bar once the monitor reports 1440
    /// at 240.
    /// </summary>
    private static string RefreshBarKey(lanneren.Scripts.SystemOpt.DisplayMonitors.MonitorInfo m) =>
        "disp-bar:" + m.Name + ":" + m.Width.ToString() + "x" + m.Height.ToString() + "@" + m.MaxHz.ToString();

#if APPSHELL_OLDER_COPY // stays out: AppShell.Checks holds the fuller copy (RefreshRateFlow)
    private async Task CheckRefreshBarAsync()
    {
        try
        {
            var monitors = await Task.Run(() => lanneren.Scripts.SystemOpt.DisplayMonitors.GetMonitors());
            // Only the first monitor running below its highest rate and not dismissed is offered.
            // Any others wait until this one is set or dismissed.
            ShowRefreshBar(monitors.FirstOrDefault(m =>
                m.CurrentHz < m.MaxHz && !lanneren.Core.SeenNew.IsSeen(RefreshBarKey(m))));
        }
        catch (Exception ex)
        {
            lanneren.Core.CrashProbe.Line("DISP bar check failed: " + ex.Message);
            // If enumeration fails, the bar is hidden rather than left showing stale monitor data.
            ShowRefreshBar(null);
        }
    }
#endif

    private void ShowRefreshBar(lanneren.Scripts.SystemOpt.DisplayMonitors.MonitorInfo? m)
    {
        _refreshBarMonitor = m;
        if (m == null)
        {
            RefreshRateRow.Height = new GridLength(0);
            return;
        }
        RefreshBarText.Text = string.Format(lanneren.Core.LangExtension.Get("disp_bar_text", "{0}: {1} / {2} Hz"), m.Name, m.CurrentHzText, m.MaxHzText);
        RefreshBarSet.Content = string.Format(lanneren.Core.LangExtension.Get("disp_refresh_set", "{0} Hz"), m.MaxHzText);
        RefreshBarSet.IsEnabled = true;
        RefreshRateRow.Height = new GridLength(RefreshBarRowHeight);
    }

#if APPSHELL_OLDER_COPY // stays out: AppShell.McpDispatch holds the fuller copy (RefreshRateFlow)
    private async void RefreshBarSet_Click(object sender, RoutedEventArgs e)
    {
        var m = _refreshBarMonitor;
        if (m is null) return;
        // The button stays disabled while the change runs, so a second click cannot start a
        // parallel set. ShowRefreshBar enables it again afterwards.
        RefreshBarSet.IsEnabled = false;
        try
        {
            await Task.Run(() => lanneren.Scripts.SystemOpt.DisplayMonitors.SetRefreshRate(m, m.MaxHz));
        }
        catch (Exception ex)
        {
            lanneren.Core.CrashProbe.Line("DISP bar set failed: " + ex.Message);
        }
        // A new check runs after a failure as well: the bar closes if the rate now matches the
        // highest, or moves on to the next monitor.
        await CheckRefreshBarAsync();
    }
#endif

    private void RefreshBarDismiss_Click(object sender, RoutedEventArgs e)
    {
        var m = _refreshBarMonitor;
        if (m is not null)
        {
            // The dismissal is stored under that monitor's mode key, so the check below skips it
            // and may offer another monitor.
            lanneren.Core.SeenNew.Mark(RefreshBarKey(m));
            lanneren.Core.CrashProbe.Line("DISP bar dismissed " + m.Name + " " + m.CurrentHz.ToString() + "/" + m.MaxHz.ToString());
        }
        _ = CheckRefreshBarAsync();
    }

    private void OnAppLicenseUiChanged(object sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(() =>
        {
            RefreshFooterStatusUi();
            TryShowAppearanceSetup();
            lanneren.Services.AdminView.RefreshAsync(force: false);
        });

    // The account changed (logout / login / account switch). Drop the cached login-only pages.
    private void OnAppAccountChanged(object sender, AccountChangedEventArgs e) =>
        DispatcherQueue.TryEnqueue(() =>
        {
            foreach (var radio in new[] { Menu_Friends, Menu_Requests, Menu_Support })
            {
                // Only panels already built need dropping; a page never opened has nothing cached.
                if (!_navPanels.TryGetValue(radio, out var panel)) continue;
                // Visibility is read before the panel is removed, because removal is what decides
                // whether it has to be shown again.
                var wasVisible = panel.Visibility == Visibility.Visible;
                _navPanels.Remove(radio);
                ContentHost.Children.Remove(panel);
                if (wasVisible) ShowPanel(radio);
            }
            // Admin plan preview belongs to the signed-in admin; drop it on any account change.
            SyncFooterAdminPreview();
            RefreshFooterStatusUi();
        });

    /// <summary>
    /// While the window sits in the tray, timers, storyboards and acrylic sampling are stopped, and
    /// every cached panel is paused. Collapsing the content host then stops its layout and
    /// rendering.
    /// </summary>
    private void OnTrayIdleEntered() =>
        DispatcherQueue.TryEnqueue(() =>
        {
            _bannerTimer.Stop();
            _ctaGlowSb?.Stop();
            _tourFloatSb?.Stop();
            // Drop the full-window acrylic backdrop sampling while tucked away.
            WindowGlassService.SetSamplingActive(false);
            // Suspend the pointer-over acrylic sampling too.
            BlurAcrylicRefreshHelper.SetEnabledInTree(this, false);
            // Pause every cached panel while hidden.
            foreach (var panel in _navPanels.Values)
                if (panel is lanneren.Core.ITrayRestorable restorable) restorable.PauseForTray();
            ContentHost.Visibility = Visibility.Collapsed;
        });

    private void OnTrayIdleLeft() =>
        DispatcherQueue.TryEnqueue(() =>
        {
            ContentHost.Visibility = Visibility.Visible;
            _bannerTimer.Start();
            StartCtaGlow();

            // If data is not fully loaded, sampling stays off and the startup paint is started
            // again, so panels are not prepared before there is data to show.
            var app = Application.Current as App;
            if (app is null || !app.all_data_loaded)
            {
                // Not fully loaded yet: keep sampling off and kick the startup paint.
                WindowGlassService.SetSamplingActive(false);
                BlurAcrylicRefreshHelper.SetEnabledInTree(this, false);
                KickStartupPaint();
                BeginVisibleStartupPaintWatch();
                return;
            }

            WindowGlassService.SetSamplingActive(true);
            BlurAcrylicRefreshHelper.SetEnabledInTree(this, true);
            // Only the panel on screen is prepared; hidden cached panels stay paused until they
            // are shown.
            foreach (var panel in _navPanels.Values)
            {
                if (panel.Visibility == Visibility.Visible &&
                    panel is lanneren.Core.ITrayRestorable restorable)
                    restorable.PrepareVisibleAfterTray();
            }

            TryShowAppearanceSetup();
        });

    public async System.Threading.Tasks.Task CheckAndShowAlertsIfNeeded()
    {
        // The server's alerts (the Alerts window) come with the start's other prompts.
        _ = CheckServerAlertsAsync();
        // ConfigureAwait(false) may continue off the UI thread; ShowAllert moves the row update
        // back onto it.
        var result = await lanneren.Services.IDDSDCheck.CheckIfCanUseAsync(skipResourceCheck: true).ConfigureAwait(false);
        // A result with no match leaves the current banner as it is.
        if (result == "ok") HideAllert("info");
        else if (result == "notinstalled") ShowAllert("info", lanneren.Properties.Langs.lang.lanneren_not_installed);
        else if (result == "softlocked") ShowAllert("info", lanneren.Properties.Langs.lang.banlogin);
        else if (result == "newdevice") ShowAllert("info", lanneren.Properties.Langs.lang.License_NewDevice);
        else if (result == "expired") ShowAllert("info", App.IsTrial
            ? lanneren.Properties.Langs.lang.License_TrialTimeUp
            : lanneren.Properties.Langs.lang.License_Required);
    }

    public void ShowAllert(string show, string addoninfo)
    {
        // Null arguments become "hide" and an empty string. The kind and text are kept, so the row
        // can be drawn again after a language change.
        _allertKind = show ?? "hide";
        _allertInfo = addoninfo ?? "";
        // Alerts may be raised from worker contexts; apply the row on the UI thread.
        if (lanneren.Core.Compat.UiDispatcher.CheckAccess()) ApplyAllertRow();
        else lanneren.Core.Compat.UiDispatcher.Invoke(ApplyAllertRow);
    }

    // The licence alert and the update banner share the row: each check takes down only its own kind.
    private void HideAllert(string kind) { if (_allertKind == kind) ShowAllert("hide", ""); }

    private void ApplyAllertRow()
    {
        if (AllertRow == null || AllertText == null) return;
        if (_allertKind == "update")
        {
            AllertRow.Height = new GridLength(36);
            // The update banner puts the new version after the text. It prefers the hidden
            // localized text and uses the default resource when that is missing.
            AllertText.Text = (AllertTexthidden?.Text ?? lanneren.Properties.Langs.lang.NewVersionIsReady) + " " + _allertInfo;
            if (AllertAction != null) AllertAction.Visibility = Visibility.Visible;
        }
        else if (_allertKind == "info")
        {
            AllertRow.Height = new GridLength(36);
            AllertText.Text = _allertInfo;
            if (AllertAction != null) AllertAction.Visibility = Visibility.Collapsed;
        }
        else
        {
            AllertRow.Height = new GridLength(0);
            AllertText.Text = "";
            if (AllertAction != null) AllertAction.Visibility = Visibility.Collapsed;
        }
    }

    public async System.Threading.Tasks.Task CheckUpdateBannerIfNeededAsync()
    {
        try
        {
            var s = UpdateBannerPrefs.Load();
            // When PingMonitor is not 1, the banner is hidden and no update check runs.
            if (s.PingMonitor != 1) { HideAllert("update"); return; }
            // Single shared check path; an unchanged session answers from the cache without a new HTTP
            // call. A superseded version is not an update, so it never raises the banner.
            var (result, newVersion) = await lanneren.Engine.Windows.UpdateCheck.CheckOnceAsync().ConfigureAwait(false);
            // The banner is raised only for a version the user has not already marked as seen.
            if (result == "update" && newVersion != s.SeenupdateVersion) ShowAllert("update", newVersion);
            else HideAllert("update");
        }
        catch (System.Exception ex) { lanneren.Core.CrashProbe.Line($"CheckUpdateBanner FAILED: {ex.GetType().Name}: {ex.Message}"); HideAllert("update"); }
    }
}
