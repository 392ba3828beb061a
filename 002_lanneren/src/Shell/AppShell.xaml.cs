/*
 * Declares the AppShell user control's instance state, shared across the partial class. It is
 * grouped by feature into timers, storyboards, flags, counters and saved positions, and none of it
 * is initialized here beyond the language defaults.
 */
using System;
using System.Collections.Generic;
using Windows.Graphics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Services;
using static lanneren.Scripts.SystemOpt.DisplayMonitors;
using Windows.Foundation;

namespace lanneren.Shell;

public sealed partial class AppShell : UserControl
{
    private bool _navAvatarHooked;
    private string _navAvatarKey;

    // Row height of the experimental refresh-rate banner.
    private const int RefreshBarRowHeight = 36;
    private IDisposable _refreshBarWatch;
    private MonitorInfo _refreshBarMonitor;

    private Window? _hostWindow;

    /// <summary>
    /// Maps each RadioButton to a factory delegate, so its UIElement is created only when that
    /// delegate is invoked. The field stays null until a dictionary is assigned.
    /// </summary>
    private Dictionary<RadioButton, Func<UIElement>>? _panelFactories;

    private DispatcherTimer _loadingWatchdog;
    private DispatcherTimer _startupPaintWatch;
    private int _startupPaintTicks;

    /// <summary>
    /// The timer and the restore delegate both default to null, so any path that stops the timer or
    /// runs the restore must check for null first.
    /// </summary>
    private DispatcherTimer? _searchHighlightTimer;
    private Action? _searchHighlightRestore;
    private int _searchHighlightEpoch;
    private Storyboard? _ctaGlowSb;

    // Optimize-section tour.
    private Storyboard? _tourFloatSb;
    /// <summary>
    /// This nullable list is paired with the int position below, which starts at 0. Reading a step
    /// needs a null check as well as a bounds check.
    /// </summary>
    private IReadOnlyList<OptimizeTourStep>? _tourSteps;
    private int _tourIndex;
    private bool _tourDrag;
    /// <summary>
    /// Point holds double coordinates from Windows.Foundation, matching the two double fields
    /// below.
    /// </summary>
    private Point _tourDragPt;
    private double _tourDragX;
    private double _tourDragY;

    // Health Status run overlay: STOP signal for the running pipeline.
    private bool _healthRunCancel;

    // The Loading_app_data overlay is dismissed exactly once.
    private bool _loadingHideStarted;

    #region Header live search (top bar → flyout)
    private bool _headerSearchOpen;

    private bool _appearanceSetupSyncing;
    private bool _appearancePaywallMode;

    private bool _navJustChecked;
    private RadioButton? _shownNav;
    #endregion

    #region About-page creation timing ("Our team" styling + mobile section)
    private bool _aboutCreateDeferred;
    private bool _mobileCreateDeferred;
    #endregion

    #region Key bindings (Settings → Key-bind menu)
    private int _shellTicks;
    /// <summary>
    /// PointInt32 holds integer X and Y from Windows.Graphics, unlike the double-based Point used
    /// for the tour drag.
    /// </summary>
    private PointInt32 _shellSaved;
    private DispatcherQueueTimer? _shellTimer;
    #endregion

    #region Navigation menu — collapse to icon strip (persisted Config.NavCollapsed)
    private bool _navCollapsed;
    private const double NavAutoCollapseWidth = 900;   // sidebar shrinks to the icon strip below this width
    private bool _navAutoCollapsed;
    #endregion
}
