/*
 * Drives the home cockpit view. On Loaded it subscribes to app, mobile-server, tray-idle and theme
 * events, caches named parts from the cockpit buttons' templates, updates the status display and
 * starts the periodic checks and async refreshes. Unloaded detaches the same handlers and stops
 * the check timer and health animations. Visibility changes and tray idle pause or resume that
 * polling so a hidden view stops it. Width changes reflow the tool tiles between two and three
 * columns, and any non-empty resize re-lays out the found-games area and schedules a blur refresh.
 */
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Collections.Generic;
using Microsoft.Win32.TaskScheduler;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Services;
using Windows.Media.SpeechSynthesis;
using Windows.UI;

namespace lanneren.Views;

public sealed partial class HomeView : UserControl
{
    /// <summary>Unter dieser Breite: Cockpit-Tiles zweispaltig (schmales Hauptfenster / Vollbild).</summary>
    private const double CockpitTilesThreeColumnMinWidth = 780;

    private Border? _optimizeBasicStatus;
    private Border? _optimizeProStatus;
    private Border? _mobileServerStatus;
    private Border? _overlayStatus;
    private Border? _appAutostartStatus;
    private TextBlock? _optimizeBasicAutostartBadge;
    private TextBlock? _optimizeProAutostartBadge;
    private TextBlock? _mobileAutostartBadge;
    private Image? _optimizeBasicLoading;
    private Image? _optimizeProLoading;
    private Image? _mobileServerLoading;
    private Microsoft.UI.Xaml.DispatcherTimer? _homeCheckTimer;
    private Microsoft.UI.Xaml.DispatcherTimer? _fpsTileTimer;

    /// <summary>
    /// Current tile column count, starting at 3, so CockpitToolTiles_SizeChanged reflows only when
    /// the width crosses the threshold, not on every resize.
    /// </summary>
    private int _cockpitTileColumns = 3;

    private float[] _sparkFps = System.Array.Empty<float>();
    private float[] _sparkLow = System.Array.Empty<float>();
    private System.DateTime _sparkStart;
    private bool _cockpitWasSessionLoading;
    private bool _foundLayoutBusy;

    private lanneren.Services.CockpitHealthReport? _health;
    private Microsoft.UI.Xaml.DispatcherTimer? _healthAnimTimer;
    private Microsoft.UI.Xaml.DispatcherTimer? _ramUpsellTimer;
    private Microsoft.UI.Xaml.Media.Animation.Storyboard? _healthGlowSb;
    private int _healthAnimFrom, _healthAnimTo;
    private double _healthAnimT;
    private int _healthEpoch;
    private bool _lastHealthBasic, _lastHealthPro;

    private readonly List<lanneren.Services.CockpitFoundGame> _cockpitFound = new();
    private readonly List<FrameworkElement> _foundCovers = new();
    /// <summary>
    /// Keys are compared case-insensitively, so keys differing only in letter case map to the same
    /// launch button.
    /// </summary>
    private readonly Dictionary<string, Button> _foundLaunch = new(System.StringComparer.OrdinalIgnoreCase);
    private bool _foundRunning;
    private readonly Grid _foundLastRow = new() { ColumnSpacing = 10, HorizontalAlignment = HorizontalAlignment.Stretch };
    private Microsoft.UI.Xaml.DispatcherTimer? _foundTimer;
    private readonly lanneren.Services.LicenseUiStamp _licenseStamp = new();

    private bool _shaderOptSync, _ramScheduleSync, _ramStandbySync;
    private static ControlTemplate? _chipTemplate;

    public HomeView()
    {
        InitializeComponent();
        // Shader cache preferences are applied once per instance at construction, before Loaded
        // runs.
        ApplyShaderCachePrefs();
        // Unloaded is hooked here, so the cleanup in HomeView_Unloaded runs whenever the control
        // leaves the tree.
        Unloaded += HomeView_Unloaded;
        RegisterPropertyChangedCallback(VisibilityProperty, OnHomeVisibilityChanged);
        RegisterPropertyChangedCallback(VisibilityProperty, (s, _) => OnHomeVisibilityChanged(s, (DependencyPropertyChangedEventArgs)null!));
    }

    private void HomeView_Loaded(object sender, RoutedEventArgs e)
    {
        SyncRamStandboxBox();
        // Each subscription removes the handler before adding it. If Loaded fires again after a
        // page switch, the handler is then still attached only once.
        if (Application.Current is App app)
        {
            app.OptimizeStepUiChanged -= OnOptimizeStepUiChanged;
            app.OptimizeStepUiChanged += OnOptimizeStepUiChanged;
            app.AutostartUiChanged -= OnAutostartUiChanged;
            app.AutostartUiChanged += OnAutostartUiChanged;
            app.LicenseUiChanged -= OnLicenseUiChanged;
            app.LicenseUiChanged += OnLicenseUiChanged;
            // The mobile server may not exist yet, so its state event is wired only when it is
            // present.
            if (app._mobileServer != null)
            {
                app._mobileServer.RunningStateChanged -= OnMobileServerRunningStateChanged;
                app._mobileServer.RunningStateChanged += OnMobileServerRunningStateChanged;
            }
        }
        TrayIdleService.IdleEntered -= OnTrayIdleEntered;
        TrayIdleService.IdleEntered += OnTrayIdleEntered;
        TrayIdleService.IdleLeft -= OnTrayIdleLeft;
        TrayIdleService.IdleLeft += OnTrayIdleLeft;
        // Template parts are cached before the first status update and before the check timer
        // starts.
        CacheCockpitUiRefs();
        UpdateCockpitStatusUi();
        EnsureHomeCheckTimer();
        lanneren.Core.UiCursor.ApplyClickableDefaults(this);
        lanneren.Services.RedesignThemeService.Changed -= OnCockpitThemeChanged;
        lanneren.Services.RedesignThemeService.Changed += OnCockpitThemeChanged;
        CheckPowershellAsync();
        LoadFoundGamesAsync();
        RefreshConfigStripAsync();
        EnsureFoundTimer();
        RefreshHealthAsync();
        RefreshFpsTile();
        // The startup blur refresh is scheduled only once the app reports all data loaded.
        // Otherwise this step is skipped on this Loaded pass.
        if (Application.Current is App appBlur && appBlur.all_data_loaded)
            lanneren.Core.BlurAcrylicRefreshHelper.ScheduleStartupRefresh(this);
    }

    private void HomeView_Unloaded(object sender, RoutedEventArgs e)
    {
        // This mirrors the subscriptions in HomeView_Loaded, so an unloaded view no longer
        // receives app, idle or theme callbacks.
        if (Application.Current is App app)
        {
            app.OptimizeStepUiChanged -= OnOptimizeStepUiChanged;
            app.AutostartUiChanged -= OnAutostartUiChanged;
            app.LicenseUiChanged -= OnLicenseUiChanged;
            if (app._mobileServer != null)
                app._mobileServer.RunningStateChanged -= OnMobileServerRunningStateChanged;
        }
        TrayIdleService.IdleEntered -= OnTrayIdleEntered;
        TrayIdleService.IdleLeft -= OnTrayIdleLeft;
        lanneren.Services.RedesignThemeService.Changed -= OnCockpitThemeChanged;
        StopHomeCheckTimer();
        _healthAnimTimer?.Stop();
        _healthGlowSb?.Stop();
        _ramUpsellTimer?.Stop();
    }

    /// <summary>
    /// Nur sichtbare Shell-Instanz pollt – kein ApplyTemplate.Loaded-Zombie nach Page-Wechsel.
    /// </summary>
    private void OnHomeVisibilityChanged(DependencyObject sender, DependencyProperty dp)
    {
        // Becoming visible refreshes the status and health right away and restarts polling. Hiding
        // stops the check timer, the health animation timer and the glow storyboard.
        if (Visibility == Visibility.Visible)
        {
            UpdateCockpitStatusUi();
            EnsureHomeCheckTimer();
            RefreshHealthAsync();
            // A Configurator run finished while Home was hidden shows in the strip.
            _ = RefreshConfigStripAsync();
        }
        else
        {
            StopHomeCheckTimer();
            _healthAnimTimer?.Stop();
            _healthGlowSb?.Stop();
        }
    }

    /// <summary>
    /// TryEnqueue runs the stop calls on this view's dispatcher queue, where its timers and
    /// storyboard belong.
    /// </summary>
    private void OnTrayIdleEntered() => DispatcherQueue.TryEnqueue(() =>
    {
        StopHomeCheckTimer();
        _healthAnimTimer?.Stop();
        _healthGlowSb?.Stop();
    });

    /// <summary>
    /// The status is refreshed even while hidden, but polling restarts only for a visible view. The
    /// glow restarts only if a health report has already been loaded.
    /// </summary>
    private void OnTrayIdleLeft() => DispatcherQueue.TryEnqueue(() =>
    {
        UpdateCockpitStatusUi();
        if (Visibility != Visibility.Visible) return;
        EnsureHomeCheckTimer();
        if (_health != null) StartHealthGlow();
    });

    private void CockpitHintBubble_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Hover swaps the bubble background to the row brush. PointerExited restores the
        // card-highlight brush.
        if (sender is Border b)
            b.Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SwRowBrush"];
    }

    private void CockpitHintBubble_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is Border b)
            b.Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SwCardHiBrush"];
    }

    private void CockpitToolTiles_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Example: a width of exactly 780 gives 3 columns, 779.9 gives 2.
        var cols = e.NewSize.Width >= CockpitTilesThreeColumnMinWidth ? 3 : 2;
        if (cols != _cockpitTileColumns)
            ReflowCockpitTiles(cols);
    }

    private void HomeView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A zero width or height, as for a collapsed view, skips the relayout and blur refresh.
        if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0) return;
        RelayoutFoundGames();
        lanneren.Core.BlurAcrylicRefreshHelper.ScheduleRefresh(this);
    }

    private void ReflowCockpitTiles(int columns)
    {
        // If the tile grid isn't available yet, nothing changes, including the stored column
        // count.
        if (CockpitToolTiles is not { } g) return;
        _cockpitTileColumns = columns;
        g.ColumnDefinitions.Clear();
        for (var i = 0; i < columns; i++)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var tiles = g.Children.OfType<FrameworkElement>().ToList();
        // This is a ceiling division. For example, 5 tiles in 2 columns gives (5 + 1) / 2 = 3
        // rows.
        var rowCount = (tiles.Count + columns - 1) / columns;
        g.RowDefinitions.Clear();
        for (var r = 0; r < rowCount; r++)
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var i = 0; i < tiles.Count; i++)
        {
            Grid.SetRow(tiles[i], i / columns);
            Grid.SetColumn(tiles[i], i % columns);
            // A tile spans all columns only when it is the last one and starts a row alone. With 5
            // tiles in 2 columns, tile 4 sits at row 2, column 0 and spans 2 columns. With 5 tiles
            // in 3 columns, the last tile lands in column 1 and keeps a span of 1.
            var isLastOdd = i == tiles.Count - 1 && (i % columns == 0) && columns > 1;
            Grid.SetColumnSpan(tiles[i], isLastOdd ? columns : 1);
        }
    }

    private void CacheCockpitUiRefs()
    {
        // ApplyTemplate builds each button's visual tree first, so the named template parts below
        // exist and can be searched.
        OptimizeBasic_btn.ApplyTemplate();
        OptimizePro_btn.ApplyTemplate();
        MobileServer_btn.ApplyTemplate();
        Overlay_btn.ApplyTemplate();
        CockpitAppAutostart_btn.ApplyTemplate();
        _optimizeBasicStatus = FindDescendantByName<Border>(OptimizeBasic_btn, "OptimizeBasic_status");
        _optimizeProStatus = FindDescendantByName<Border>(OptimizePro_btn, "OptimizePro_status");
        // Each search is limited to its own button. Generic names such as "status" and the three
        // "loading" images therefore resolve to the part inside that specific button.
        _mobileServerStatus = FindDescendantByName<Border>(MobileServer_btn, "status");
        _overlayStatus = FindDescendantByName<Border>(Overlay_btn, "Overlay_status");
        _appAutostartStatus = FindDescendantByName<Border>(CockpitAppAutostart_btn, "CockpitApp_autostart_status");
        _optimizeBasicAutostartBadge = FindDescendantByName<TextBlock>(OptimizeBasic_btn, "OptimizeBasic_autostartBadge");
        _optimizeProAutostartBadge = FindDescendantByName<TextBlock>(OptimizePro_btn, "OptimizePro_autostartBadge");
        _mobileAutostartBadge = FindDescendantByName<TextBlock>(MobileServer_btn, "MobileServer_autostartBadge");
        _optimizeBasicLoading = FindDescendantByName<Image>(OptimizeBasic_btn, "loading");
        _optimizeProLoading = FindDescendantByName<Image>(OptimizePro_btn, "loading");
        _mobileServerLoading = FindDescendantByName<Image>(MobileServer_btn, "loading");
    }

}
