using System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows;

/// <summary>
/// Tray-anchored card of a running benchmark (BenchController): title, time, percent, a bar
/// (a fraction below zero = indeterminate), the status line, and Show / Stop buttons.
/// </summary>
public sealed partial class BenchTrayToast : AppWindowBase
{
    private const int ToastWidth = 320;
    private const int ToastHeight = 180;

    public event Action StopRequested;
    public event Action ShowRequested;

    public BenchTrayToast()
    {
        InitializeComponent();
        UseToastChrome(false);
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        if (AppWindow.Presenter is OverlappedPresenter op) { op.IsResizable = false; op.IsMaximizable = false; op.IsMinimizable = false; op.IsAlwaysOnTop = true; }
        ShowButton.Content = LangExtension.Get("bench_show", "Show");
        StopButton.Content = LangExtension.Get("cfg_stop", "Stop");
    }

    public void Update(string title, double frac, string percent, string status, string head, long? errors = null)
    {
        void Callback()
        {
            TitleText.Text = title ?? "";
            PercentText.Text = percent ?? "";
            HeadText.Text = head ?? "";
            StatusText.Text = status ?? "";
            Bar.IsIndeterminate = frac < 0;
            if (frac >= 0) Bar.Value = Math.Clamp(frac, 0, 1);
            Bar.ShowError = errors is > 0;
        }
        if (UiDispatcher.CheckAccess()) Callback();
        else UiDispatcher.Invoke(Callback);
    }

    /// <summary>Stop was asked: the button stays disabled until the run ends and the card closes.</summary>
    public void SetStopping()
    {
        void Callback()
        {
            StopButton.IsEnabled = false;
            StatusText.Text = LangExtension.Get("cockpit_health_run_stopping", "Stopping...");
        }
        if (UiDispatcher.CheckAccess()) Callback();
        else UiDispatcher.Invoke(Callback);
    }

    /// <summary>Shows the card at the bottom-right corner of the primary work area without taking focus.</summary>
    public void ShowNearTray()
    {
        var wa = DisplayArea.Primary.WorkArea;
        AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(
            wa.X + wa.Width - 16 - ToastWidth, wa.Y + wa.Height - 16 - ToastHeight, ToastWidth, ToastHeight));
        AppWindow.Show(false);
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke();

    private void Show_Click(object sender, RoutedEventArgs e) => ShowRequested?.Invoke();
}
