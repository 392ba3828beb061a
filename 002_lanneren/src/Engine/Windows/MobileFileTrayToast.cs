using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Engine.Windows;

/// <summary>Small window near the tray: a file from the phone has arrived.</summary>
public sealed class MobileFileTrayToast : Window
{
    private const int WidthPx = 340, HeightPx = 96, HideMs = 6000;
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) };
    private DispatcherTimer? _hide;

    public MobileFileTrayToast()
    {
        Content = new Grid { Children = { _text } };
        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsResizable = false;
            op.IsMaximizable = false;
            op.IsMinimizable = false;
            op.IsAlwaysOnTop = true;
        }
        AppWindow.IsShownInSwitchers = false;
    }

    /// <summary>Places the window at the bottom right of the primary work area and shows it.</summary>
    public void ShowNearTray()
    {
        var area = DisplayArea.Primary.WorkArea;
        AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(
            area.X + area.Width - WidthPx - 12, area.Y + area.Height - HeightPx - 12, WidthPx, HeightPx));
        AppWindow.Show(false);
        _hide ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(HideMs) };
        _hide.Tick -= OnHide;
        _hide.Tick += OnHide;
        _hide.Stop();
        _hide.Start();
    }

    public void SetReceived(string fileName) =>
        _text.Text = (lanneren.Properties.Langs.lang.ResourceManager.GetString("mobile_file_received", lanneren.Properties.Langs.lang.Culture) ?? "Received from phone:") + "\n" + fileName;

    private void OnHide(object? sender, object e)
    {
        _hide?.Stop();
        AppWindow.Hide();
    }
}
