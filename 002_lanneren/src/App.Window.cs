using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren;

// The app's windows as the pages and services reach them.
public partial class App
{
    public bool RestartIsNeeded;

    /// <summary>The main window (null before launch).</summary>
    public Window MainWindow { get; private set; }

    /// <summary>The window holding the shell; the same main window.</summary>
    public Window ShellWindow => MainWindow;

    /// <summary>Root element of the main window's content (owner of in-window dialogs).</summary>
    public FrameworkElement MainRootElement => MainWindow?.Content as FrameworkElement;

    /// <summary>The UI thread's queue of the main window.</summary>
    public static new DispatcherQueue Dispatcher => ResolveMainWindow()?.DispatcherQueue;

    /// <summary>The running App (Application.Current typed).</summary>
    public static new App Current => Application.Current as App;

    public static MainWindow ResolveMainWindow() =>
        Current?.MainWindow as MainWindow ?? lanneren.MainWindow.Instance;

    /// <summary>The main window is hidden (tray) or not there yet.</summary>
    public bool IsMainShellHidden() => MainWindow?.AppWindow is not { IsVisible: true };

    public static void ShowMainWindowFromTray(MainWindow window) => window?.ShowFromTray();

    /// <summary>The tray side of the app that launchers use (hide to tray after a launch).</summary>
    public static lanneren.Core.AppTrayHandle NotifyIcon { get; } = new();

    /// <summary>The log of launch and add-on errors.</summary>
    public lanneren.Core.GameConsoleLog gameConsoleLog { get; } = new();

    /// <summary>Brings the main window to the front.</summary>
    public static void ActivateWindow() => ResolveMainWindow()?.ShowFromTray();

    /// <summary>The ContentDialog open in the main window, if any.</summary>
    public static ContentDialog GetOpenDialog()
    {
        var root = ResolveMainWindow()?.Content?.XamlRoot;
        if (root == null) return null;
        foreach (var popup in Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(root))
            if (popup.Child is ContentDialog dialog) return dialog;
        return null;
    }

    /// <summary>Short status line for the trace (the pages show their own text).</summary>
    public static void SetStatus(string text) => lanneren.Core.LiveTraceLog.Log("status", text);

    /// <summary>Shows a short tip in the main window for the given time.</summary>
    public static void ShowTip(string text, TimeSpan duration)
    {
        var window = ResolveMainWindow();
        if (window?.Content is not FrameworkElement { XamlRoot: { } root } content) return;
        var tip = new TeachingTip { Subtitle = text, IsLightDismissEnabled = true, PreferredPlacement = TeachingTipPlacementMode.Bottom };
        if (content is Panel panel) panel.Children.Add(tip);
        else return;
        tip.IsOpen = true;
        var timer = window.DispatcherQueue.CreateTimer();
        timer.Interval = duration;
        timer.IsRepeating = false;
        timer.Tick += (_, _) => { tip.IsOpen = false; panel.Children.Remove(tip); };
        timer.Start();
    }
}
