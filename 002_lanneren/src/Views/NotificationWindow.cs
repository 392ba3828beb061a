using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views;

/// <summary>The colour (and icon) of a <see cref="NotificationWindow"/> notice.</summary>
public enum NotificationWindowTypes
{
    green,
    yellow,
    red
}

/// <summary>A short notice at the bottom of the main window that closes by itself (FiveM installs on the Games page).</summary>
public static class NotificationWindow
{
    public static void Show(string text, NotificationWindowTypes type)
    {
        var window = App.ResolveMainWindow();
        if (window?.Content is not Panel panel || panel.XamlRoot == null) return;
        var tip = new TeachingTip
        {
            Subtitle = text,
            IsLightDismissEnabled = true,
            PreferredPlacement = TeachingTipPlacementMode.Bottom,
            IconSource = new SymbolIconSource
            {
                Symbol = type switch
                {
                    NotificationWindowTypes.green => Symbol.Accept,
                    NotificationWindowTypes.yellow => Symbol.Important,
                    _ => Symbol.Cancel,
                }
            },
        };
        panel.Children.Add(tip);
        tip.IsOpen = true;
        var timer = window.DispatcherQueue.CreateTimer();
        // An error stays a little longer than a success or a warning.
        timer.Interval = TimeSpan.FromSeconds(type == NotificationWindowTypes.red ? 6 : 4);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => { tip.IsOpen = false; panel.Children.Remove(tip); };
        timer.Start();
    }
}
