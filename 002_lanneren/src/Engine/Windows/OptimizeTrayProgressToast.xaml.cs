using System;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows;

/// <summary>
/// A tray-anchored info card that renders live optimizer progress together with
/// the most recent steps of the running operation.
/// </summary>
public sealed partial class OptimizeTrayProgressToast : AppWindowBase
{
    // The toast chrome lets clicks through and never steals focus from the main app; it is kept
    // out of the alt-tab list.
    private const int ToastWidth = 320;
    private const int ToastHeight = 170;

    // Amount of history kept in the toast
    private const int MaxHistorySteps = 5;
    /// <summary>
    /// Oldest entry is at index 0; UpdateProgress appends at the end and trims from the front so at
    /// most five recent steps remain.
    /// </summary>
    private readonly ObservableCollection<string> _stepHistory = new();

    public OptimizeTrayProgressToast()
    {
        InitializeComponent();
        UseToastChrome(true);
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        if (AppWindow.Presenter is OverlappedPresenter op) { op.IsResizable = false; op.IsMaximizable = false; op.IsMinimizable = false; op.IsAlwaysOnTop = true; }
        StepsList.ItemsSource = _stepHistory;
        // Repositioning on SizeChanged as well as on show keeps the card anchored when content
        // reflow changes its size.
        SizeChanged += (_, _) => PositionNearTray();
    }

    /// <summary>
    /// Starts (or continues) a session: sets the title and shows the card without taking focus.
    /// </summary>
    public void BeginSession(string title)
    {
        SetSessionTitle(title);
        if (!AppWindow.IsVisible)
        {
            PositionNearTray();
            AppWindow.Show(false);
        }
    }

    /// <summary>
    /// Keeps a card that is being used from closing: it is shown again if it was hidden.
    /// </summary>
    public void DismissGuard()
    {
        if (!AppWindow.IsVisible) AppWindow.Show(false);
    }

    /// <summary>
    /// Positions the toast at the taskbar icon provided by App.xaml if available,
    /// otherwise at the bottom-right corner of the primary work area.
    /// </summary>
    private void PositionNearTray()
    {
        // The card sits at the bottom-right corner of the primary work area (physical pixels).
        var primaryWorkArea = GetPrimaryWorkArea();
        ClampToWorkArea(primaryWorkArea,
            (primaryWorkArea.X + primaryWorkArea.Width - 16 - ToastWidth),
            (primaryWorkArea.Y + primaryWorkArea.Height - 16 - ToastHeight));
    }

    private void ClampToWorkArea(global::Windows.Graphics.RectInt32 workArea, int left, int top)
    {
        // Each edge keeps a 16 px margin. Example: work area 1920x1040 and a 320x170 card give
        // maxLeft 1584 and maxTop 854.
        var maxLeft = workArea.X + workArea.Width - ToastWidth - 16;
        var maxTop = workArea.Y + workArea.Height - ToastHeight - 16;
        var minLeft = workArea.X + 16;
        var minTop = workArea.Y + 16;

        // Respect max first; when the card is bigger than the area, minimum wins.
        AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(
            Math.Max(minLeft, Math.Min(left, maxLeft)),
            Math.Max(minTop, Math.Min(top, maxTop)),
            ToastWidth, ToastHeight));
    }

    private static global::Windows.Graphics.RectInt32 GetPrimaryWorkArea()
        => DisplayArea.Primary.WorkArea;

    public void UpdateProgress(int percentage, string status)
    {
        void Callback()
        {
            // A negative percent (a step with no share of the run) shows a moving bar and no number.
            ProgressBar.IsIndeterminate = percentage < 0;
            PercentText.Text = percentage < 0 ? "" : percentage + "%";
            ProgressBar.Value = percentage;
            StatusText.Text = status;

            // Blank statuses and repeats of the newest entry are not added, so a status sent twice
            // in a row shows once.
            if (!string.IsNullOrWhiteSpace(status) &&
                (_stepHistory.Count == 0 ||
                 !string.Equals(_stepHistory[_stepHistory.Count - 1], status, StringComparison.Ordinal)))
            {
                _stepHistory.Add(status);
                while (_stepHistory.Count > MaxHistorySteps)
                    _stepHistory.RemoveAt(0);
            }

            // Status text may wrap and change the height, so the position is recomputed on every
            // update.
            PositionNearTray();
        }
        // Safe to call from any thread; off the UI thread this blocks until the UI work is done.
        if (UiDispatcher.CheckAccess()) Callback();
        else UiDispatcher.Invoke(Callback);
    }

    /// <summary>
    /// Sets the title of the card to the name of the running operation.
    /// </summary>
    public void SetSessionTitle(string title)
    {
        // Null or empty falls back to the default title, which matches the XAML default.
        var safeTitle = string.IsNullOrEmpty(title) ? "Optimization" : title;
        void Callback()
        {
            SessionTitle.Text = safeTitle;
        }
        if (UiDispatcher.CheckAccess()) Callback();
        else UiDispatcher.Invoke(Callback);
    }
}
