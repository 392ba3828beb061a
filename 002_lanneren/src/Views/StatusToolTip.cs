using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views;

public enum ToolTipStatus { Info, Loading, Success, Error }

/// <summary>A short status message shown as the tooltip of a page element for some seconds.</summary>
public sealed class StatusToolTip
{
    private readonly FrameworkElement _target;
    private int _serial;

    public StatusToolTip(FrameworkElement target) => _target = target;

    public void ShowMessage(string title, string text, ToolTipStatus status, int seconds)
    {
        var tip = new ToolTip { Content = string.IsNullOrWhiteSpace(text) ? title : title + "\n" + text };
        ToolTipService.SetToolTip(_target, tip);
        tip.IsOpen = true;
        int serial = ++_serial;
        var timer = _target.DispatcherQueue?.CreateTimer();
        if (timer is null) return;
        timer.Interval = System.TimeSpan.FromSeconds(seconds <= 0 ? 3 : seconds);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            if (serial != _serial) return;
            tip.IsOpen = false;
            ToolTipService.SetToolTip(_target, null);
        };
        timer.Start();
    }
}
