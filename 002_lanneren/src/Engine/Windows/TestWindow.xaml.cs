/*
 * Runs a fixed-size popup window for testing the forced aggressive PRO session: a toggle asks the
 * app's optimizeProApp to start or stop the session, and the window shows its progress, a status
 * label and metric tiles. Whenever the service is missing or refuses the request, the toggle is
 * rolled back to off and an error label appears. Because the session is applied asynchronously,
 * switching it on schedules a burst of delayed refreshes. An epoch counter makes older bursts give
 * up. Closing the window or pressing the end button sets _closing, bumps the epoch and stops the
 * session quietly.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using System;
using System.Threading.Tasks;

namespace lanneren.Engine.Windows;

public sealed partial class TestWindow : AppWindowBase
{
    /// <summary>
    /// True only while SetToggle changes IsOn from code, so OptiToggle_Toggled ignores the Toggled
    /// event that change raises.
    /// </summary>
    private bool _syncingOptiToggle;
    /// <summary>
    /// Once true, the toggle handler, UpdateProgress callbacks and pending refreshes no longer
    /// touch the UI.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Generation counter: each refresh burst captures its value, and a newer burst, a close or an
    /// end click increments it so older callbacks return.
    /// </summary>
    private int _optionsRefreshEpoch;

    public TestWindow()
    {
        InitializeComponent();
        UsePopupDialogChrome(true);
        SetTitleBar(TitleBar);
        SetSize(520, 760);
        CenterOnScreen();

        // Resizing, maximizing and minimizing are disabled only when the presenter is an
        // OverlappedPresenter.
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.IsResizable = false;
            p.IsMaximizable = false;
            p.IsMinimizable = false;
        }

        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        Closed += OnClosedStopOpti;
        // Repaints the client area on every activation change except deactivation.
        Activated += (_, e) =>
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated)
                ForceClientPaint();
        };

        // Starts in the off state with no error, idle options text and zeroed progress.
        RefreshOptiStatusLabel(false, false);
        RefreshActiveOptions(false);
        SyncSessionProgress(false, false);
    }

    public void ShowForTest()
    {
        CenterOnScreen();
        Activate();
        ForceClientPaint();
        CenterOnScreen();
        // Painting and centering run once more in a callback queued on the dispatcher, so they
        // happen after the current UI work.
        DispatcherQueue.TryEnqueue(() =>
        {
            ForceClientPaint();
            CenterOnScreen();
        });
    }

    public void UpdateProgress(int percentage, string status, string statusopt = "")
    {
        // Callers may be on any thread, so all control updates are posted to the UI dispatcher,
        // and they are skipped if the window is closing.
        UiDispatcher.BeginInvoke(() =>
        {
            if (_closing)
                return;

            // Out-of-range input is pinned: 130 shows as 100%, -5 as 0%.
            var clamped = Math.Clamp(percentage, 0, 100);
            ProgressBar.Value = clamped;
            ProgressRing.Value = clamped;
            ProgressPercentText.Text = clamped + "%";
            StatusText.Text = status;

            // An empty statusopt leaves the current optimization label unchanged.
            if (!string.IsNullOrEmpty(statusopt))
                StatusOptymalizacji.Text = statusopt;
        });
    }

    private void OptiToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncingOptiToggle || _closing) return;

        var on = OptiToggle.IsOn;
        var app = Application.Current as App;
        // Without the service or the optimizePro flag, the switch cannot take effect, so the UI is
        // reset to off with the error label.
        if (app?.optimizeProApp is null || !app.optimizePro)
        {
            SetToggle(false);
            RefreshOptiStatusLabel(false, true);
            RefreshActiveOptions(false);
            SyncSessionProgress(false, false);
            return;
        }

        // A false return means the service refused the change, which gets the same rollback as a
        // missing service.
        if (!app.optimizeProApp.TestForceAggressiveSession(on))
        {
            SetToggle(false);
            RefreshOptiStatusLabel(false, true);
            RefreshActiveOptions(false);
            SyncSessionProgress(false, false);
            return;
        }

        RefreshOptiStatusLabel(on);
        RefreshActiveOptions(on);
        // Only switching on starts a refresh burst, because the session's options show up some
        // time after the request.
        if (on) ScheduleOptionsRefreshBurst();
    }

    private void SetToggle(bool on)
    {
        _syncingOptiToggle = true;
        try { OptiToggle.IsOn = on; }
        finally { _syncingOptiToggle = false; }
    }

    private void RefreshOptiStatusLabel(bool active, bool error = false)
    {
        if (error)
        {
            StatusOptymalizacji.Text = LangExtension.Get("TestWindows_StatusError");
            StatusOptymalizacji.Foreground = ThemeBrush("SwWarnBrush");
            return;
        }

        StatusOptymalizacji.Foreground = ThemeBrush("SwFgBrush");
        StatusOptymalizacji.Text = active
            ? LangExtension.Get("TestWindows_StatusOn")
            : LangExtension.Get("TestWindows_StatusOff");
    }

    private void RefreshActiveOptions(bool active)
    {
        if (ActiveOptionsText is null || MetricsHost is null)
            return;

        if (!active)
        {
            MetricsHost.Children.Clear();
            ActiveOptionsText.Text = LangExtension.Get(
                "TestWindows_OptionsIdle",
                "Turn on Force PRO to see which options fire.");
            ActiveOptionsText.Visibility = Visibility.Visible;
            SyncSessionProgress(false, false);
            return;
        }

        // pl is true for "pl-PL" in any letter case, and it selects Polish text for the tiles and
        // the report.
        var pl = string.Equals(
            (Application.Current as App)?.language,
            "pl-PL",
            StringComparison.OrdinalIgnoreCase);

        var app = Application.Current as App;
        var m = app?.optimizeProApp?.GetTestSessionMetrics();
        // The session counts as live only when optimizeagressivepro is set and the session is
        // either active or still has work; otherwise progress shows the applying spinner.
        var live = app?.optimizeagressivepro == true
            && (m?.SessionActive == true
                || (app?.optimizeProApp?.HasProSessionWork() ?? false));

        SyncSessionProgress(live, !live);
        RebuildMetricsTiles(m, pl);

        try
        {
            var report = app?.optimizeProApp?.BuildTestSessionOptionsReport(pl) ?? "";
            // Tiles take the place of the text; without tiles, the report is shown, or the pending
            // text if the report is blank.
            if (m?.HasAnyTile == true)
            {
                ActiveOptionsText.Visibility = Visibility.Collapsed;
            }
            else
            {
                ActiveOptionsText.Visibility = Visibility.Visible;
                ActiveOptionsText.Text = string.IsNullOrWhiteSpace(report)
                    ? LangExtension.Get("TestWindows_OptionsPending", "Applying session...")
                    : report;
            }
        }
        catch
        {
            // If building the report throws, the pending text is shown instead.
            ActiveOptionsText.Visibility = Visibility.Visible;
            ActiveOptionsText.Text = LangExtension.Get(
                "TestWindows_OptionsPending", "Applying session...");
        }
    }

    /// <summary>
    /// Lays tiles out in rows of at most three, so seven tiles give rows of 3, 3 and 1, and an
    /// inactive or null session leaves the host empty.
    /// </summary>
    private void RebuildMetricsTiles(ProSessionTestMetrics? m, bool pl)
    {
        MetricsHost.Children.Clear();
        if (m is null || !m.SessionActive)
            return;

        var row = NewMetricRow();
        var inRow = 0;

        // Fills a missing kernel timer value from the timer service, formatted with at most one
        // decimal: 0.5 gives "0.5 ms", 1.0 gives "1 ms"; if the query throws, a fixed value is
        // stored instead.
        if (m.KernelTimer && string.IsNullOrWhiteSpace(m.KernelTimerMs))
        {
            try
            {
                if (Application.Current is App app
                    && app._timerService is { } ts)
                {
                    m.KernelTimerMs = $"{ts.QueryCurrentMilliseconds():0.#} ms";
                }
            }
            catch
            {
                m.KernelTimerMs = "0.5 ms";
            }
        }

        foreach (var t in m.EnumerateTiles(pl, false))
        {
            if (inRow >= 3)
            {
                MetricsHost.Children.Add(row);
                row = NewMetricRow();
                inRow = 0;
            }
            row.Children.Add(MakeMetricTile(t.Title, t.Value, t.Hint, t.Accent));
            inRow++;
        }

        // Adds the last row, which may be partly filled.
        if (inRow > 0)
            MetricsHost.Children.Add(row);
    }

    private static StackPanel NewMetricRow() => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8
    };

    /// <summary>
    /// Each tile is 148 wide with a muted title, a value and an optional hint; accent picks the
    /// accent or the warning colours.
    /// </summary>
    private static Border MakeMetricTile(string title, string value, string hint, bool accent)
    {
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 10,
            FontFamily = ThemeFont("SwFont"),
            Foreground = ThemeBrush("SwMutedBrush")
        });
        stack.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 13,
            FontFamily = ThemeFont("SwFontSemiBold"),
            Foreground = ThemeBrush(accent ? "SwAccHiBrush" : "SwWarnBrush"),
            TextWrapping = TextWrapping.WrapWholeWords,
            MaxLines = 2
        });
        if (!string.IsNullOrWhiteSpace(hint))
        {
            stack.Children.Add(new TextBlock
            {
                Text = hint,
                FontSize = 10,
                FontFamily = ThemeFont("SwFont"),
                Foreground = ThemeBrush("SwDimBrush"),
                TextWrapping = TextWrapping.WrapWholeWords,
                MaxLines = 2
            });
        }

        return new Border
        {
            Width = 148,
            MinHeight = 64,
            Background = ThemeBrush(accent ? "SwAccSoftBrush" : "SwWarnSoftBrush"),
            BorderBrush = ThemeBrush("SwCtlLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = ThemeRadius("SwRadiusS"),
            Padding = new Thickness(10, 8, 10, 8),
            Child = stack
        };
    }

    private static Brush ThemeBrush(string key)
        => (Brush)Application.Current.Resources[key];

    private static FontFamily ThemeFont(string key)
        => (FontFamily)Application.Current.Resources[key];

    private static CornerRadius ThemeRadius(string key)
        => (CornerRadius)Application.Current.Resources[key];

    /// <summary>
    /// Queues five independent delayed refreshes, running 200, 500, 1000, 2000 and 3500 ms after
    /// the toggle is switched on.
    /// </summary>
    private void ScheduleOptionsRefreshBurst()
    {
        var epoch = ++_optionsRefreshEpoch;
        int[] delays = { 200, 500, 1000, 2000, 3500 };
        foreach (var wait in delays)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(wait).ConfigureAwait(false);
                }
                catch { return; }

                // The epoch and _closing are checked on the worker thread and checked again on the
                // UI thread, because a close or a newer burst can happen between the two checks.
                if (_closing || epoch != _optionsRefreshEpoch) return;
                UiDispatcher.BeginInvoke(() =>
                {
                    if (_closing || epoch != _optionsRefreshEpoch) return;
                    // Treats the session as on if either the toggle or the app flag says so.
                    var on = OptiToggle.IsOn || (Application.Current as App)?.optimizeagressivepro == true;
                    RefreshActiveOptions(on);
                    RefreshOptiStatusLabel(on);
                });
            });
        }
    }

    private void OnClosedStopOpti(object sender, WindowEventArgs e)
    {
        // Prevents a second stop when EndTest_Click has already handled shutdown before calling
        // Close.
        if (_closing) return;
        _closing = true;
        _optionsRefreshEpoch++;
        StopOptiQuiet();
    }

    /// <summary>
    /// Has three states: live shows a full 100% bar; applying spins the ring and keeps the current
    /// values; otherwise everything resets to 0%.
    /// </summary>
    private void SyncSessionProgress(bool live, bool applying)
    {
        if (ProgressRing is null || ProgressPercentText is null || StatusText is null)
            return;

        if (live)
        {
            ProgressBar.Value = 100;
            ProgressRing.Value = 100;
            ProgressRing.IsActive = false;
            ProgressPercentText.Text = "100%";
            StatusText.Text = LangExtension.Get("TestWindows_ProgressOn", "PRO session live");
            return;
        }

        if (applying)
        {
            ProgressRing.IsActive = true;
            StatusText.Text = LangExtension.Get(
                "TestWindows_OptionsPending", "Applying session...");
            return;
        }

        ProgressBar.Value = 0;
        ProgressRing.Value = 0;
        ProgressRing.IsActive = false;
        ProgressPercentText.Text = "0%";
        StatusText.Text = LangExtension.Get("TestWindows_ProgressOff", "Turn on Force PRO");
    }

    private void EndTest_Click(object sender, RoutedEventArgs e)
    {
        // _closing is set before Close, so the Closed handler returns early and the stop is not
        // sent twice.
        _closing = true;
        _optionsRefreshEpoch++;
        SetToggle(false);
        StopOptiQuiet();
        Close();
    }

    /// <summary>
    /// Any exception from stopping is swallowed, so closing the window always continues.
    /// </summary>
    private static void StopOptiQuiet()
    {
        try
        {
            if (Application.Current is App app && app.optimizeProApp is not null)
                app.optimizeProApp.TestForceAggressiveSession(false);
        }
        catch { }
    }
}
