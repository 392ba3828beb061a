/*
 * Shows a tray-anchored window that summarizes PRO session metrics as a two-column grid of tiles.
 * Offer works on a clone of the metrics and marshals to the UI thread. It then waits out a
 * 2-second debounce before lazily creating one shared instance and calling Present. A static
 * generation counter is captured at offer time and re-checked at every stage, and withdrawal bumps
 * it, so stale offers, presents and timer ticks do nothing. After placement the window re-anchors
 * itself several more times and starts a 9-second countdown. Hovering the dismiss area pauses the
 * countdown and swaps it for a Close button.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;

namespace lanneren.Engine.Windows;

/// <summary>
/// Tray toast summarizing the PRO session test metrics.
/// Shares tray corner stacking with the kill/relaunch ask toast.
/// </summary>
public sealed partial class ProSessionStatsToast : AppWindowBase
{
    /// <summary>
    /// Width in DIPs, applied to Root and also used when measuring and when converting to a pixel
    /// size.
    /// </summary>
    public const int ToastDipWidth = 336;
    /// <summary>
    /// Full countdown length; the progress bar width is the remaining fraction of this value.
    /// </summary>
    private const int HideMs = 9000;
    /// <summary>
    /// Sets each tile's minimum height and is also the per-row figure in the height estimate.
    /// </summary>
    private const int TileMinHeight = 48;
    private const int FooterDip = 46;
    /// <summary>
    /// Interval of the hide timer, so the countdown text and bar refresh five times a second.
    /// </summary>
    private const int TickMs = 200;
    /// <summary>
    /// Created on the first debounced show and then reused for every later present.
    /// </summary>
    private static ProSessionStatsToast? _instance;

    /// <summary>Bumped on withdrawal; stale UI offers / Present calls are no-ops.</summary>
    private static int _offerGeneration;

    private static DispatcherQueueTimer? _debounceTimer;
    /// <summary>
    /// Latest snapshot waiting on the debounce; a newer offer overwrites it, so only the last one
    /// in the window is shown.
    /// </summary>
    private static ProSessionTestMetrics? _queuedMetrics;
    /// <summary>
    /// Set once a show has placed the window and cleared by SafeDismiss; it gates re-placement from
    /// the retries and the Loaded handler.
    /// </summary>
    private bool _placed;
    /// <summary>
    /// True only while ShowNearTray runs, so WithdrawUi can defer dismissal through _hideAfterShow
    /// instead of racing it.
    /// </summary>
    private bool _showBusy;
    private bool _hideAfterShow;
    /// <summary>
    /// Generation of the show on screen; IsCurrentShow compares it with the static counter.
    /// </summary>
    private int _shownGeneration;
    private DispatcherTimer? _hideTimer;
    private DispatcherQueueTimer? _placeRetryA;
    private DispatcherQueueTimer? _placeRetryB;
    /// <summary>
    /// Deadline on the Environment.TickCount64 clock; _remainingMs is derived from it on each tick
    /// and frozen while hovering.
    /// </summary>
    private long _deadlineTick;
    private int _remainingMs;
    private bool _hovering;

    public ProSessionStatsToast()
    {
        InitializeComponent();
        UseToastChrome(false);
        Root.Width = ToastDipWidth;
        TitleText.Text = LangExtension.Get("pro_session_stats_toast_title", "PRO session");
        CloseButton.Content = LangExtension.Get("pro_session_stats_toast_close", "Close");
        // Redraws the bar when the host's width changes; skipped while hovering because the
        // countdown panel is collapsed then.
        DismissHost.SizeChanged += (_, _) =>
        {
            if (!_hovering)
                UpdateCountdownUi();
        };
        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsResizable = false;
            op.IsMaximizable = false;
            op.IsMinimizable = false;
        }

        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        // Re-anchors once layout exists, but only if a show has already placed the window.
        Root.Loaded += (_, _) =>
        {
            if (_placed)
                PlaceOnPrimaryTray();
        };
    }

    /// <summary>
    /// True while metrics wait on the debounce or the shared instance is placed on screen.
    /// </summary>
    public static bool IsPendingOrVisible => _queuedMetrics != null || (_instance?._placed == true);

    public static void Offer(ProSessionTestMetrics? metrics)
    {
        // Null metrics or metrics without any tile never start a show.
        if (metrics == null || !metrics.HasAnyTile)
            return;

        var snap = metrics.Clone();
        // Read on the calling thread before marshalling, so a withdrawal that lands before the
        // lambda runs makes it return early.
        var gen = Volatile.Read(ref _offerGeneration);
        RunOnUi(() =>
        {
            if (gen != Volatile.Read(ref _offerGeneration))
                return;

            QueueDebouncedShow(snap, gen);
        });
    }

    /// <summary>
    /// Cancel any pending test-result toast: kill a live hide timer (stops the 9s auto-dismiss),
    /// drop queued metrics, and dismiss the toast if already visible.
    /// Bumping <see cref="_offerGeneration"/> also turns any already-queued <see cref="Offer"/> /
    /// <see cref="Present"/> lambdas into no-ops.
    /// </summary>
    public static void WithdrawBecauseGameReturned() => _ = WithdrawBecauseGameReturnedAsync();

    /// <summary>
    /// Awaitable variant of <see cref="WithdrawBecauseGameReturned"/>: the returned task completes once
    /// the withdrawal has actually run on the UI thread.
    /// </summary>
    public static Task WithdrawBecauseGameReturnedAsync()
    {
        // New generation first, so already-queued offers become no-ops.
        Interlocked.Increment(ref _offerGeneration);
        // The task completes only after the UI-thread work has run, and any exception from it
        // surfaces to the awaiting caller.
        var tcs = new TaskCompletionSource();
        RunOnUi(() =>
        {
            try
            {
                // Stops the debounce and drops the queued snapshot, so no later tick can present
                // it. Only then is a visible toast dismissed.
                StopDebounce();
                _queuedMetrics = null;
                _instance?.WithdrawUi();
                tcs.TrySetResult();
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    private static void RunOnUi(Action action)
    {
        // Runs inline when already on the UI thread, so a withdrawal made there finishes before
        // its task is returned.
        if (UiDispatcher.CheckAccess())
        {
            action();
            return;
        }

        UiDispatcher.BeginInvoke(action);
    }

    private static void QueueDebouncedShow(ProSessionTestMetrics metrics, int generation)
    {
        // Each call restarts the 2-second timer. For example, offers at 0 s and 1.5 s show only
        // the second snapshot, at 3.5 s.
        _queuedMetrics = metrics;
        StopDebounce();
        var timer = UiDispatcher.Queue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(2000);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            StopDebounce();
            var snap = _queuedMetrics;
            _queuedMetrics = null;
            if (snap == null || !snap.HasAnyTile)
                return;
            // Uses the generation captured by Offer, so a withdrawal during the debounce cancels
            // the show.
            if (generation != Volatile.Read(ref _offerGeneration))
                return;
            _instance ??= new ProSessionStatsToast();
            _instance.Present(snap, generation);
        };
        _debounceTimer = timer;
        timer.Start();
    }

    private static void StopDebounce()
    {
        var timer = _debounceTimer;
        _debounceTimer = null;
        if (timer == null)
            return;

        try
        {
            timer.Stop();
        }
        catch
        {
            /* best effort */
        }
    }

    /// <summary>
    /// Refreshes the texts and rebuilds the tiles, then re-checks the generation before showing and
    /// starts the countdown only if placement succeeded.
    /// </summary>
    private void Present(ProSessionTestMetrics metrics, int generation)
    {
        if (generation != Volatile.Read(ref _offerGeneration))
            return;

        _shownGeneration = generation;
        _hideAfterShow = false;
        // Picks the Polish tile texts when the app language is pl-PL, compared without regard to
        // case.
        var isPolish = string.Equals(((App?)Application.Current)?.language, "pl-PL", StringComparison.OrdinalIgnoreCase);
        TitleText.Text = LangExtension.Get("pro_session_stats_toast_title", "PRO session");
        CloseButton.Content = LangExtension.Get("pro_session_stats_toast_close", "Close");
        SetHoverUi(false);
        RebuildTiles(metrics.EnumerateTiles(isPolish, true));
        // The rebuild runs on the UI thread, so the generation is checked again before the window
        // is shown.
        if (generation != Volatile.Read(ref _offerGeneration))
        {
            SafeDismiss();
            return;
        }

        ShowNearTray();
        // _placed stays false if ShowNearTray returned early or threw before setting it; in that
        // case no countdown starts.
        if (!IsCurrentShow() || !_placed)
            return;

        StartCountdown();
    }

    private void RebuildTiles(IReadOnlyList<ProSessionTestMetrics.ProMetricTile> tiles)
    {
        MetricsHost.Children.Clear();
        MetricsHost.RowDefinitions.Clear();
        MetricsHost.ColumnDefinitions.Clear();
        MetricsHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        MetricsHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var count = tiles.Count;
        // Rows equal count divided by two, rounded up, with at least one. Five tiles give 3 rows
        // with the fifth alone in column 0; zero tiles give one empty row.
        int rows = Math.Max(1, (count + 1) / 2);
        for (int i = 0; i < rows; i++)
            MetricsHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int i = 0; i < count; i++)
        {
            var tile = tiles[i];
            var card = MakeTile(tile);
            // Tiles fill row by row. For example, index 3 lands at row 1, column 1.
            Grid.SetRow(card, i / 2);
            Grid.SetColumn(card, i % 2);
            MetricsHost.Children.Add(card);
        }
    }

    private static Border MakeTile(ProSessionTestMetrics.ProMetricTile tile)
    {
        var stack = new StackPanel { Spacing = 1 };
        stack.Children.Add(new TextBlock
        {
            Text = tile.Title,
            FontSize = 10,
            FontFamily = ThemeFont("SwFont"),
            Foreground = ThemeBrush("SwMutedBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        stack.Children.Add(new TextBlock
        {
            Text = tile.Value,
            FontSize = 12,
            FontFamily = ThemeFont("SwFontSemiBold"),
            Foreground = ThemeBrush(tile.Accent ? "SwAccHiBrush" : "SwWarnBrush"),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // A hint line is added only when the hint has visible text.
        if (!string.IsNullOrWhiteSpace(tile.Hint))
        {
            stack.Children.Add(new TextBlock
            {
                Text = tile.Hint,
                FontSize = 10,
                FontFamily = ThemeFont("SwFont"),
                Foreground = ThemeBrush("SwDimBrush"),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }

        return new Border
        {
            MinHeight = TileMinHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = ThemeBrush(tile.Accent ? "SwAccSoftBrush" : "SwWarnSoftBrush"),
            BorderBrush = ThemeBrush("SwCtlLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = ThemeRadius("SwRadiusS"),
            Padding = new Thickness(8, 6, 8, 6),
            Child = stack
        };
    }

    /// <summary>
    /// Theme lookups cast directly, so a missing key or a wrong type throws while tiles are being
    /// built.
    /// </summary>
    private static Brush ThemeBrush(string key) => (Brush)Application.Current.Resources[key];

    private static FontFamily ThemeFont(string key) => (FontFamily)Application.Current.Resources[key];

    private static CornerRadius ThemeRadius(string key) => (CornerRadius)Application.Current.Resources[key];

    /// <summary>
    /// Stops every timer and clears _placed so queued re-placements do nothing, then hides the
    /// window; the instance stays alive for reuse.
    /// </summary>
    public override void SafeDismiss()
    {
        StopHide();
        StopPlaceRetries();
        _placed = false;
        CancelPendingToastPaint();
        try
        {
            WindowDwmHelper.HideWindow(this);
        }
        catch
        {
            /* best effort */
        }
    }

    private void ShowNearTray()
    {
        if (!IsCurrentShow())
            return;

        _showBusy = true;
        try
        {
            StopPlaceRetries();
            // Placement runs before showing and again after the forced paint. It then runs on the
            // next queue pass and at 50 and 200 ms. Each pass recomputes the size through
            // GetPixelSize, so the window follows the measured content height.
            PlaceOnPrimaryTray();
            WindowDwmHelper.ShowNoActivate(this);
            if (!IsCurrentShow())
                return;

            ForceClientPaint();
            PlaceOnPrimaryTray();
            _placed = true;
            DispatcherQueue.TryEnqueue(PlaceOnPrimaryTray);
            SchedulePlaceRetry(50);
            SchedulePlaceRetry(200);
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("ProSessionStatsToast.ShowNearTray", ex);
        }
        finally
        {
            // A withdrawal during the show, or a generation change, dismisses here, after the show
            // steps have finished.
            _showBusy = false;
            if (_hideAfterShow || !IsCurrentShow())
                SafeDismiss();
        }
    }

    private bool IsCurrentShow() => _shownGeneration == Volatile.Read(ref _offerGeneration);

    private void WithdrawUi()
    {
        StopHide();
        // A show is mid-flight, so dismissal is left to ShowNearTray's finally block.
        if (_showBusy)
        {
            _hideAfterShow = true;
            return;
        }

        SafeDismiss();
    }

    private void PlaceOnPrimaryTray()
    {
        try
        {
            // Passes an offset of 110 to the anchor helper while the kill/relaunch ask toast is
            // visible, and 0 otherwise.
            var stack = KillRelaunchAskToast.IsVisibleNow ? 110 : 0;
            TrayIconAnchorHelper.MoveToastWindow(this, GetPixelSize(), stack);
        }
        catch
        {
            /* best effort */
        }
    }

    private double ContentDipHeight()
    {
        // Lower-bound height. With 2 rows it is chrome plus 20 plus the grid's top margin plus 96
        // plus one row spacing plus 46.
        int rowCount = Math.Max(1, MetricsHost.RowDefinitions.Count);
        double chrome = Root.Padding.Top + Root.Padding.Bottom + Root.BorderThickness.Top + Root.BorderThickness.Bottom;
        double countdownRow = 20;
        double metricsMargin = MetricsHost.Margin.Top;
        double rowsDip = rowCount * TileMinHeight + Math.Max(0, rowCount - 1) * MetricsHost.RowSpacing;
        return chrome + countdownRow + metricsMargin + rowsDip + FooterDip;
    }

    private global::Windows.Graphics.SizeInt32 GetPixelSize()
    {
        Root.Width = ToastDipWidth;
        double heightDip = ContentDipHeight();
        try
        {
            // The measured height at the fixed width replaces the estimate only when it is larger;
            // if measuring throws, the estimate is kept.
            Root.Measure(new global::Windows.Foundation.Size(ToastDipWidth, double.PositiveInfinity));
            if (Root.DesiredSize.Height > heightDip)
                heightDip = Root.DesiredSize.Height;
        }
        catch
        {
            /* keep computed height */
        }

        // The height is rounded up to whole DIPs before the helper converts both dimensions to a
        // pixel size for this window.
        return TrayIconAnchorHelper.GetToastPixelSize(ToastDipWidth, (int)Math.Ceiling(heightDip), this);
    }

    private void StartCountdown()
    {
        _hovering = false;
        _remainingMs = HideMs;
        // Starts the full 9 seconds, drawing the text and bar at once before the first tick.
        _deadlineTick = Environment.TickCount64 + HideMs;
        UpdateCountdownUi();
        StopHide();
        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TickMs) };
        _hideTimer.Tick += HideTimer_Tick;
        _hideTimer.Start();
    }

    private void HideTimer_Tick(object? sender, object e)
    {
        // A stale generation only stops the timer; dismissal is handled by the withdrawal path.
        if (_shownGeneration != Volatile.Read(ref _offerGeneration))
        {
            StopHide();
            return;
        }

        if (_hovering)
        {
            // While hovering, the deadline slides forward each tick, so the remaining time stays
            // frozen.
            _deadlineTick = Environment.TickCount64 + _remainingMs;
            return;
        }

        // For example, 4,100 ms after the start the remaining time is 4,900 ms, which shows
        // "Closes in 5s" and a bar about 54% full.
        _remainingMs = (int)Math.Max(0, _deadlineTick - Environment.TickCount64);
        UpdateCountdownUi();
        if (_remainingMs <= 0)
        {
            StopHide();
            SafeDismiss();
        }
    }

    private void UpdateCountdownUi()
    {
        // Rounds up with a floor of 1, so 1 to 999 ms reads 1s; only exactly 0 ms reads 0s.
        int seconds = Math.Max(1, (int)Math.Ceiling(_remainingMs / 1000.0));
        if (_remainingMs <= 0)
            seconds = 0;

        CountdownText.Text = string.Format(LangExtension.Get("pro_session_stats_toast_closes_in", "Closes in {0}s"), seconds);
        double maxWidth;
        // Uses the host's real width once it is laid out (over 8 DIPs); otherwise it falls back to
        // 276.
        if (DismissFill.Parent is FrameworkElement host && host.ActualWidth > 8)
            maxWidth = host.ActualWidth;
        else
            maxWidth = ToastDipWidth - 60;

        double fraction = Math.Clamp(_remainingMs / (double)HideMs, 0, 1);
        DismissFill.Width = Math.Max(0, maxWidth * fraction);
    }

    private void SetHoverUi(bool hover)
    {
        _hovering = hover;
        CountdownPanel.Visibility = hover ? Visibility.Collapsed : Visibility.Visible;
        CloseButton.Visibility = hover ? Visibility.Visible : Visibility.Collapsed;
        if (hover)
        {
            // Rebases the deadline on entering hover so the frozen remaining time resumes
            // unchanged later.
            _deadlineTick = Environment.TickCount64 + _remainingMs;
            return;
        }

        UpdateCountdownUi();
    }

    private void DismissHost_PointerEntered(object sender, PointerRoutedEventArgs e) => SetHoverUi(true);

    private void DismissHost_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        // Moving from the dismiss area onto the Close button keeps hover mode, so the button stays
        // visible.
        if (CloseButton.IsPointerOver)
            return;
        SetHoverUi(false);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => SafeDismiss();

    /// <summary>
    /// A one-shot re-placement that does nothing if the toast was dismissed in the meantime. Delays
    /// of 50 ms or less are kept in _placeRetryA and longer ones in _placeRetryB, so
    /// StopPlaceRetries can cancel them.
    /// </summary>
    private void SchedulePlaceRetry(int delayMs)
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(delayMs);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (_placed)
                PlaceOnPrimaryTray();
        };
        if (delayMs <= 50)
            _placeRetryA = timer;
        else
            _placeRetryB = timer;
        timer.Start();
    }

    private void StopPlaceRetries()
    {
        StopPlaceTimer(ref _placeRetryA);
        StopPlaceTimer(ref _placeRetryB);
    }

    /// <summary>
    /// Clears the caller's field before stopping, and ignores any failure from Stop.
    /// </summary>
    private static void StopPlaceTimer(ref DispatcherQueueTimer? timer)
    {
        var current = timer;
        timer = null;
        if (current == null)
            return;

        try
        {
            current.Stop();
        }
        catch
        {
            /* best effort */
        }
    }

    /// <summary>
    /// Unsubscribes the handler and drops the timer, so a later StartCountdown begins with a fresh
    /// one.
    /// </summary>
    private void StopHide()
    {
        if (_hideTimer == null)
            return;
        _hideTimer.Stop();
        _hideTimer.Tick -= HideTimer_Tick;
        _hideTimer = null;
    }
}
