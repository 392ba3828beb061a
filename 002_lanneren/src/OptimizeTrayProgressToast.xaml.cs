using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace lanneren;

/// <summary>
/// A tray-anchored info card that renders live optimizer progress together with
/// the most recent steps of the running operation.
/// </summary>
public partial class OptimizeTrayProgressToast : Window
{
    // WS_EX_TRANSPARENT + WS_EX_NOACTIVATE so the toast lets clicks through and never steals focus
    // from the main app; WS_EX_TOOLWINDOW keeps it out of the alt-tab list.
    private const int GwlExstyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExNoactivate = 0x08000000;
    private const int WsExToolwindow = 0x00000080;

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
        StepsList.ItemsSource = _stepHistory;
        // Repositioning on SizeChanged as well as Loaded keeps the card anchored when content
        // reflow changes its size.
        Loaded += (_, _) => PositionNearTray();
        SizeChanged += (_, _) => PositionNearTray();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var helper = new WindowInteropHelper(this);
        var hwnd = helper.Handle;
        // The handle is zero only if no HWND exists yet; then the extended styles are simply not
        // applied.
        if (hwnd == IntPtr.Zero) return;
        var exstyle = GetWindowLong(hwnd, GwlExstyle);
        // Existing extended styles are OR-ed in, not replaced, so flags WPF set for the
        // transparent window survive.
        SetWindowLong(hwnd, GwlExstyle, exstyle | WsExTransparent | WsExNoactivate | WsExToolwindow);
    }

    /// <summary>
    /// Positions the toast at the taskbar icon provided by App.xaml if available,
    /// otherwise at the bottom-right corner of the primary work area.
    /// </summary>
    private void PositionNearTray()
    {
        if (!(Application.Current is App app && app.tbicon != null &&
              app.tbicon.TryGetTrayAnchorPoint(out var anchorDip) &&
              app.tbicon.TryGetTrayWorkAreaDip(out var workAreaDip)))
        {
            var primaryWorkArea = GetPrimaryWorkAreaDip();
            ClampToWorkArea(primaryWorkArea,
                (primaryWorkArea.Right - 16 - ActualWidth),
                (primaryWorkArea.Bottom - 16 - Height));
            return;
        }

        // Start at the icon, then clamp into the work area so big toasts on a narrow screen
        // still land inside visible space (e.g. bottom-left instead of off-screen).
        ClampToWorkArea(workAreaDip, anchorDip.X - ActualWidth / 2,
            anchorDip.Y - Height / 2);
    }

    private void ClampToWorkArea(Rect workAreaDip, double left, double top)
    {
        // Width is NaN when unset in XAML, so the laid-out size is used instead.
        var width = double.IsNaN(Width) ? ActualWidth : Width;
        var height = double.IsNaN(Height) ? ActualHeight : Height;

        // Each edge keeps a 16 DIP margin. Example: work area 1920x1040 and a 320x170 card give
        // maxLeft 1584 and maxTop 854.
        var maxLeft = workAreaDip.Right - width - 16;
        var maxTop = workAreaDip.Bottom - height - 16;
        var minLeft = workAreaDip.Left + 16;
        var minTop = workAreaDip.Top + 16;

        // Respect max first; when the card is bigger than the area, minimum wins.
        Left = Math.Max(minLeft, Math.Min(left, maxLeft));
        Top = Math.Max(minTop, Math.Min(top, maxTop));
    }

    private static Rect GetPrimaryWorkAreaDip()
    {
        var wa = SystemParameters.WorkArea;
        return new Rect(wa.Left, wa.Top, wa.Width, wa.Height);
    }

    public void UpdateProgress(int percentage, string status)
    {
        void Callback()
        {
            PercentText.Text = percentage + "%";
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
        if (Dispatcher.CheckAccess()) Callback();
        else Dispatcher.Invoke((Action)Callback);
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
        if (Dispatcher.CheckAccess()) Callback();
        else Dispatcher.Invoke((Action)Callback);
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
