using H.NotifyIcon;
using lanneren.Core;
using lanneren.Services;

namespace lanneren;

// The tray icon of the main window (H.NotifyIcon's TaskbarIcon). Left click brings the window
// back, right click opens the app's own tray menu (TrayContextMenuService). It is shown when the
// "systemTR" setting is on (read before the window is made).
public sealed partial class MainWindow
{
    private System.Drawing.Icon _trayBaseIcon;
    private DispatcherQueueTimerHolder _badgePreview;
    private System.Drawing.Icon _trayBadgeIcon;
    private int _trayUnread;

    /// <summary>The tray icon; the tray menu opens at it.</summary>
    public TaskbarIcon TrayIconControl { get; private set; }

    partial void InitTray()
    {
        _trayBaseIcon = LoadAppIcon();
        TrayIconControl = new TaskbarIcon
        {
            ToolTipText = "LanneRen",
            Icon = _trayBaseIcon,
            LeftClickCommand = new TrayRelayCommand(ShowFromTray),
        };
        TrayIconControl.TrayRightMouseUp += (_, _) => TrayContextMenuService.Show(this);
        if (AppInstance?.systemTray != false)
            TrayIconControl.ForceCreate(false);
        BootLog("tray icon created");
    }

    /// <summary>Shows or removes the tray icon at once (the Settings switch).</summary>
    public void ShowTrayIcon(bool on)
    {
        if (TrayIconControl == null) return;
        TrayIconControl.Visibility = on ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        if (on) TrayIconControl.ForceCreate(false);
    }

    partial void DisposeTray()
    {
        _badgePreview?.Stop();
        TrayIconControl?.Dispose();
        TrayIconControl = null;
    }

    /// <summary>Shows the bell's unread count on the tray icon (NotifyPrefs.TrayBadge picks how).</summary>
    public void ShowTrayUnread(int count)
    {
        if (count == _trayUnread) return;
        _trayUnread = count;
        RestoreTrayIcon();
    }

    /// <summary>Puts the app icon back with the current unread count (after a preview, an idle change or a setting change); the plain icon at 0 or with the counter off.</summary>
    public void RestoreTrayIcon()
    {
        if (TrayIconControl == null) return;
        SetTrayBadge(_trayUnread > 0 ? NotifyPrefs.TrayBadge : 0, _trayUnread);
    }

    /// <summary>Shows the tray icon with a badge of count for the given seconds.</summary>
    public void PreviewTrayBadge(int count, int seconds)
    {
        if (TrayIconControl == null || !SetTrayBadge(NotifyPrefs.TrayBadge, count)) return;
        _badgePreview?.Stop();
        _badgePreview = new DispatcherQueueTimerHolder(DispatcherQueue, TimeSpan.FromSeconds(seconds), RestoreTrayIcon);
    }

    /// <summary>Turns the Basic optimization on or off from the tray.</summary>
    public Task RunTrayOptimizeBasicAsync()
    {
        var app = AppInstance;
        if (app == null) return Task.CompletedTask;
        return OptimizeRunner.RunWithTrayProgressAsync(Properties.Langs.lang.OptimizeBasic,
            () => OptimizeRunner.OptimizeBasic_Run(!app.optimize));
    }

    /// <summary>Turns Optimize PRO on or off from the tray (Pro licence or trial only).</summary>
    public Task RunTrayOptimizeProAsync()
    {
        var app = AppInstance;
        if (app == null) return Task.CompletedTask;
        if (!app.HasProCatalogAccess())
        {
            ShowFromTray();
            AppShell?.NavigateToOptimizePro();
            return Task.CompletedTask;
        }
        return OptimizeRunner.RunWithTrayProgressAsync(Properties.Langs.lang.OptimizePro,
            () => OptimizeRunner.OptimizePro_Run(true, !app.optimizePro));
    }

    /// <summary>Turns the in-game overlay on or off from the tray (Pro only).</summary>
    public Task ToggleOverlayFromTrayAsync()
    {
        var app = AppInstance;
        if (app == null) return Task.CompletedTask;
        if (!app.HasProCatalogAccess())
        {
            ShowFromTray();
            AppShell?.NavigateToOverlay();
            return Task.CompletedTask;
        }
        app.OverlayHudEnabled = !app.OverlayHudEnabled;
        app.SettingUse("OverlayHudEnabled", app.OverlayHudEnabled);
        OverlayHudService.ApplyEnabled();
        return Task.CompletedTask;
    }

    /// <summary>Starts or stops the phone server from the tray.</summary>
    public async Task ToggleMobileServerFromTrayAsync()
    {
        var server = AppInstance?._mobileServer;
        if (server == null) return;
        if (server.CheckServerStatus()) server.StopServer();
        else await server.StartServerAsync();
    }

    // Mode 0 is the plain icon. The previous badge icon's handle (GetHicon) is destroyed once replaced.
    private bool SetTrayBadge(int mode, int count)
    {
        var old = _trayBadgeIcon;
        if (mode == 0) _trayBadgeIcon = null;
        else
        {
            byte[] png = RenderTrayBadgePng(mode, count, 32);
            if (png == null) return false;
            using (var stream = new System.IO.MemoryStream(png))
            using (var bitmap = new System.Drawing.Bitmap(stream))
                _trayBadgeIcon = System.Drawing.Icon.FromHandle(bitmap.GetHicon());
        }
        TrayIconControl.Icon = _trayBadgeIcon ?? _trayBaseIcon;
        if (old != null) DestroyIcon(old.Handle);
        return true;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    private static System.Drawing.Icon LoadAppIcon()
    {
        try
        {
            string exe = TaskSchedulerHelper.GetNativeExecutablePath();
            return System.Drawing.Icon.ExtractAssociatedIcon(exe) ?? System.Drawing.SystemIcons.Application;
        }
        catch (Exception) { return System.Drawing.SystemIcons.Application; }
    }

    /// <summary>One-shot timer on the window's queue.</summary>
    private sealed class DispatcherQueueTimerHolder
    {
        private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;

        public DispatcherQueueTimerHolder(Microsoft.UI.Dispatching.DispatcherQueue queue, TimeSpan after, Action action)
        {
            _timer = queue.CreateTimer();
            _timer.Interval = after;
            _timer.IsRepeating = false;
            _timer.Tick += (_, _) => action();
            _timer.Start();
        }

        public void Stop() => _timer.Stop();
    }
}
