// Stands in for H.NotifyIcon.WinUI (the WinUI tray icon control, not served by NuGet here): the
// TaskbarIcon element, handing the work on to the served H.NotifyIcon core package: its TrayIcon
// puts the icon in the notification area, and its message window reports the clicks, which are
// raised here on the element's UI thread as events and commands.
using System.Windows.Input;
using H.NotifyIcon.Core;
using H.NotifyIcon.EfficiencyMode;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace H.NotifyIcon;

public partial class TaskbarIcon : Control, IDisposable
{
    private readonly DispatcherQueue? _dispatcher = DispatcherQueue.GetForCurrentThread();
    private System.Drawing.Icon? _icon;

    public TaskbarIcon()
    {
        TrayIcon = new TrayIcon();
        TrayIcon.MessageWindow.MouseEventReceived += OnMouseEventReceived;
        Loaded += (_, _) => ForceCreate(enablesEfficiencyMode: false);
        RegisterPropertyChangedCallback(VisibilityProperty, (_, _) => UpdateTrayVisibility());
    }

    /// <summary>The core tray icon this element drives.</summary>
    public TrayIcon TrayIcon { get; }

    public string ToolTipText
    {
        get => TrayIcon.ToolTip;
        set => TrayIcon.UpdateToolTip(value ?? "");
    }

    public System.Drawing.Icon? Icon
    {
        get => _icon;
        set
        {
            _icon = value;
            TrayIcon.UpdateIcon(value?.Handle ?? 0);
        }
    }

    public ICommand? LeftClickCommand { get; set; }

    public ICommand? DoubleClickCommand { get; set; }

    public event TypedEventHandler<TaskbarIcon, RoutedEventArgs>? TrayLeftMouseUp;

    public event TypedEventHandler<TaskbarIcon, RoutedEventArgs>? TrayRightMouseUp;

    public event TypedEventHandler<TaskbarIcon, RoutedEventArgs>? TrayMouseDoubleClick;

    /// <summary>
    /// Puts the icon in the notification area now, also when the element is not in a visual tree;
    /// optionally puts the process into Windows' efficiency mode, as a tray-resident app.
    /// </summary>
    public void ForceCreate(bool enablesEfficiencyMode = true)
    {
        UpdateTrayVisibility();
        TrayIcon.Create();
        if (enablesEfficiencyMode)
            EfficiencyModeUtilities.SetEfficiencyMode(true);
    }

    public void Dispose()
    {
        TrayIcon.MessageWindow.MouseEventReceived -= OnMouseEventReceived;
        TrayIcon.Dispose();
    }

    private void UpdateTrayVisibility() =>
        TrayIcon.UpdateVisibility(Visibility == Visibility.Visible ? IconVisibility.Visible : IconVisibility.Hidden);

    private void OnMouseEventReceived(object? sender, MessageWindow.MouseEventReceivedEventArgs e)
    {
        void Raise()
        {
            switch (e.MouseEvent)
            {
                case MouseEvent.IconLeftMouseUp:
                    TrayLeftMouseUp?.Invoke(this, new RoutedEventArgs());
                    Execute(LeftClickCommand);
                    break;
                case MouseEvent.IconRightMouseUp:
                    TrayRightMouseUp?.Invoke(this, new RoutedEventArgs());
                    break;
                case MouseEvent.IconDoubleClick:
                    TrayMouseDoubleClick?.Invoke(this, new RoutedEventArgs());
                    Execute(DoubleClickCommand);
                    break;
            }
        }

        if (_dispatcher == null || _dispatcher.HasThreadAccess) Raise();
        else _dispatcher.TryEnqueue(Raise);
    }

    private static void Execute(ICommand? command)
    {
        if (command?.CanExecute(null) == true)
            command.Execute(null);
    }
}
