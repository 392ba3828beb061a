namespace lanneren.Core;

/// <summary>Hides the main window to the tray for launchers (App.NotifyIcon).</summary>
public sealed class AppTrayHandle
{
    /// <summary>Hides the main window to the tray now.</summary>
    public void MinimizeToTray()
    {
        var window = App.ResolveMainWindow();
        window?.DispatcherQueue.TryEnqueue(() => window.RequestHideToTray());
    }

    /// <summary>Hides the main window to the tray after a short pause (once a launched app has taken over).</summary>
    public void ScheduleClose()
    {
        var window = App.ResolveMainWindow();
        _ = Task.Delay(1500).ContinueWith(_ => window?.DispatcherQueue.TryEnqueue(() => window.RequestHideToTray()));
    }
}
