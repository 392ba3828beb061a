/*
 * Shows a small popup pinned to the lower-right corner of the display's work area, with one button
 * that switches off the app's optimizePro mode. The constructor sizes and places the window and
 * starts a one-second timer stored on App. That timer dismisses the popup once optimizePro reads
 * false, except during the two seconds after ShowEmergency records the show time. Clicking the
 * button runs RequestStop, which clears the flags, turns off the full-screen optimizer, runs
 * OptimizeRunner and then calls SafeDismiss. SafeDismiss stops and disposes the shared timer
 * before the base dismissal.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core.Compat;
using lanneren.Properties.Langs;
using lanneren.Services;
using Windows.Graphics;
using WinRT.Interop;

namespace lanneren.Engine.Windows;

public sealed partial class OptimizerProCriticalButton : AppWindowBase
{
    /// <summary>
    /// Set by the first RequestStop so that repeated clicks don't rerun the stop sequence; nothing
    /// resets it.
    /// </summary>
    private bool _stopping;
    /// <summary>
    /// MinValue means the popup has not been shown yet. With this value the timer applies no grace
    /// period, so a popup that is built but not shown can close on the first tick if optimizePro is
    /// false.
    /// </summary>
    private DateTime _shownUtc = DateTime.MinValue;

    public OptimizerProCriticalButton()
    {
        _shownUtc = DateTime.MinValue;

        InitializeComponent();
        // Falls back to the localized lang.CriticalButton text when MainName is missing or its
        // text is blank.
        Title = string.IsNullOrWhiteSpace(MainName?.Text) ? lang.CriticalButton : MainName.Text;
        UsePopupDialogChrome(true);
        SetSize(292, 78);

        // Critical button only needs a close button — minimize/maximize/resize aren't
        // useful for this tiny pill-shaped popup.
        if (AppWindow.Presenter is OverlappedPresenter overlapped)
        {
            overlapped.IsResizable = false;
            overlapped.IsMaximizable = false;
            overlapped.IsMinimizable = false;
        }

        // Keep this popup out of ALT+TAB / Win+Ctrl+Tab / taskbar switcher lists.
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);

        PositionBottomRight();
        StartAutoCloseWatch();
    }

    public void ShowEmergency()
    {
        try
        {
            PositionBottomRight();

            // The popup chrome is applied both before and after the window is shown.
            WindowDwmHelper.ApplyPopupChrome(this, cornerRadius: 20, knobSize: 20, iconSize: 20, accentable: true);

            var appWindow = WindowAppWindow.TryGet(this);
            // Without an AppWindow the window is activated instead, which takes focus, unlike
            // Show(activateWindow: false).
            if (appWindow is not null)
                appWindow.Show(activateWindow: false);
            else
                Activate();

            WindowDwmHelper.ApplyPopupChrome(this, cornerRadius: 20, knobSize: 20, iconSize: 20, accentable: true);
            ForceClientPaint();
            PositionBottomRight();
            // Stored after showing, so the timer's two-second grace period counts from when the
            // popup became visible.
            _shownUtc = DateTime.UtcNow;

            // Repeats the paint and placement on a later pass of the UI thread's queue, after the
            // current work has finished.
            DispatcherQueue.TryEnqueue(() =>
            {
                ForceClientPaint();
                PositionBottomRight();
            });
        }
        catch (Exception)
        {
            // Fallback keeps the button available even if a rare presenter/focus path fails.
            try
            {
                Activate();
                ForceClientPaint();
                _shownUtc = DateTime.UtcNow;
            }
            catch
            {
            }
        }
    }

    private void PositionBottomRight()
    {
        try
        {
            var appWindow = WindowAppWindow.TryGet(this);
            if (appWindow is null) return;

            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            var display = DisplayArea.GetFromWindowId(
                windowId,
                DisplayAreaFallback.Nearest);

            // Use the work area so the pill sits just above the system tray instead of
            // overlapping the taskbar.
            RectInt32 area = display.WorkArea;

            const int hMargin = 24;
            const int vMargin = 24;
            SizeInt32 size = appWindow.Size;
            // Example: a work area at X 0 with width 1920 and a window width of 292 gives x = 1920
            // - 292 - 24 = 1604. The y value is worked out the same way from the heights.
            int x = area.X + area.Width - size.Width - hMargin;
            int y = area.Y + area.Height - size.Height - vMargin;
            appWindow.Move(new PointInt32(x, y));
        }
        catch
        {
        }
    }

    private void StartAutoCloseWatch()
    {
        if (Application.Current is not App app) return;

        // Only one watch timer is held app-wide, so a timer left by an earlier popup is stopped
        // and disposed before it is replaced.
        if (app.CriticalButtonOptimizeProCheck is not null)
        {
            app.CriticalButtonOptimizeProCheck.Stop();
            app.CriticalButtonOptimizeProCheck.Dispose();
        }

        app.CriticalButtonOptimizeProCheck = new System.Timers.Timer { Interval = 1000 };
        // System.Timers.Timer raises Elapsed on a thread-pool thread, so the dismissal is passed
        // to this window's DispatcherQueue.
        app.CriticalButtonOptimizeProCheck.Elapsed += (_, _) =>
        {
            if (Application.Current is not App safeApp) return;

            // Give the user a brief grace window after the button is shown before the
            // shutdown poll may close it.
            if (_shownUtc != DateTime.MinValue && (DateTime.UtcNow - _shownUtc).TotalSeconds < 2)
                return;

            if (!safeApp.optimizePro)
                DispatcherQueue.TryEnqueue(SafeDismiss);
        };
        app.CriticalButtonOptimizeProCheck.Start();
    }

    public override void SafeDismiss()
    {
        try
        {
            if (Application.Current is App app && app.CriticalButtonOptimizeProCheck is not null)
            {
                app.CriticalButtonOptimizeProCheck.Stop();
                app.CriticalButtonOptimizeProCheck.Dispose();
                // Set to null so that a later StartAutoCloseWatch or SafeDismiss call skips the
                // disposed timer.
                app.CriticalButtonOptimizeProCheck = null;
            }
        }
        catch
        {
        }

        base.SafeDismiss();
    }

    private void TurnOffOptimizeProFS_Click(object sender, RoutedEventArgs e)
    {
        RequestStop();
    }

    private void RequestStop()
    {
        if (_stopping) return;
        _stopping = true;

        if (Application.Current is App app)
        {
            // Both flags are cleared before the optimizer calls, so the polling timer also sees
            // optimizePro as false.
            app.optimizePro = false;
            app.fsopt = false;
            try
            {
                // Exceptions here are swallowed so that OptimizeRunner still runs and the popup
                // still dismisses itself.
                app.optimizeProApp?.FullScreenOptimizer(false);
            }
            catch (Exception)
            {
            }
        }

        OptimizeRunner.OptimizePro_Run(true, false);
        SafeDismiss();
    }
}
