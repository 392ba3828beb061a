/*
 * A fixed-size yes/no popup whose answer is stored in Confirmed and announced through Completed,
 * after which the window dismisses itself and then hides its native window if it is still visible.
 */
using System;
using System.Runtime.InteropServices;
using lanneren.Core.Compat;
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace lanneren.Engine.Windows;

public sealed partial class StartupDebugConfirmWindow : AppWindowBase
{
    /// <summary>
    /// Stays false until Yes is clicked; No and the initial state both read as false.
    /// </summary>
    public bool Confirmed { get; private set; }
    /// <summary>
    /// Raised from Finish with the same value just stored in Confirmed, before SafeDismiss runs.
    /// </summary>
    public event Action<bool>? Completed;

    public StartupDebugConfirmWindow()
    {
        InitializeComponent();
        UsePopupDialogChrome(true);
        SetTitleBar(TitleBar);
        SetSize(480, 360);
        CenterOnScreen();
        // The pattern match means that, with any other presenter type, the window keeps its
        // default resize, maximize and minimize behaviour.
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.IsResizable = false;
            p.IsMaximizable = false;
            p.IsMinimizable = false;
        }
    }

    private void Yes_Click(object sender, RoutedEventArgs e) => Finish(true);
    private void No_Click(object sender, RoutedEventArgs e) => Finish(false);

    /// <summary>
    /// State is set first, then the event fires, then the window is dismissed, so listeners that
    /// read Confirmed inside Completed see the new value.
    /// </summary>
    private void Finish(bool confirmed)
    {
        Confirmed = confirmed;
        Completed?.Invoke(confirmed);
        SafeDismiss();
        try
        {
            // After SafeDismiss, a still-visible native window is hidden with ShowWindow(hWnd, 0),
            // which is SW_HIDE. Any exception from the handle lookup or the call is swallowed, so
            // Finish returns normally.
            var hWnd = WindowNative.GetWindowHandle(this);
            if (hWnd != IntPtr.Zero && IsWindowVisible(hWnd))
                ShowWindow(hWnd, 0);
        }
        catch { }
    }

    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
}
