/*
 * Holds the services injected into this tab and builds its XAML content. It creates a blank
 * control at construction time that serves as the tray-restore state. It also keeps the
 * cancellation source for the tab's current operation, so each new operation's source replaces and
 * disposes the previous one.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Hardware.Info;
using Newtonsoft.Json;
using lanneren.SolvoVia.ViewModel;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Install;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;

namespace lanneren.SolvoVia.View;

/// <summary>
/// Interaction logic for OptimizeAppsV.xaml
/// </summary>
public partial class OptimizeAppsV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
{
    private readonly MainWindow? _mainWindow;
    private readonly IOptimizeGame _optimizeGame;
    private readonly IAppLoader _appLoader;
    private readonly IOptimizePlayController _optimizePlayController;
    private readonly IOptimizeThreadController _optimizeThreadController;
    private readonly IOptimizeImageTracker _optimizeImageTracker;
    private readonly IOptimizeDownloader _optimizeDownloader;
    /// <summary>
    /// Created once in the constructor and handed back by RestoreState.
    /// </summary>
    private readonly Control? _trayContextControl;
    private bool _disposed;
    /// <summary>
    /// Owned by this view once BeginTabOperation receives it; null until the first operation
    /// starts.
    /// </summary>
    private CancellationTokenSource? _uiCts;

    public OptimizeAppsV(IOptimizeGame optimizeGame,
        IAppLoader appLoader,
        IOptimizePlayController optimizePlayController,
        IOptimizeThreadController optimizeThreadController,
        IOptimizeImageTracker optimizeImageTracker,
        IOptimizeDownloader optimizeDownloader)
    {
        _optimizeGame = optimizeGame;
        _appLoader = appLoader;
        _optimizePlayController = optimizePlayController;
        _optimizeThreadController = optimizeThreadController;
        _optimizeImageTracker = optimizeImageTracker;
        _optimizeDownloader = optimizeDownloader;

        InitializeComponent();

        _trayContextControl = new Control();
    }

    /// <summary>
    /// Disposes the previous source before storing the new one, so only one source is held at a
    /// time.
    /// </summary>
    public void BeginTabOperation(CancellationTokenSource uiCts)
    {
        _uiCts?.Dispose();
        _uiCts = uiCts;
    }

    /// <summary>
    /// Falls back to a new blank Control only if the stored control is null.
    /// </summary>
    public object RestoreState()
        => _trayContextControl ?? new Control();
}
