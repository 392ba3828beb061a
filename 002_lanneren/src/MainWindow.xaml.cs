using lanneren.Core;
using Microsoft.UI.Xaml;

namespace lanneren;

/// <summary>
/// The app's main window: hosts the shell (MainWindow.Shell.cs) and the tray icon
/// (MainWindow.Tray.cs). Closing it hides the app to the tray while the tray icon is on;
/// RequestForceExit really closes it.
/// </summary>
public sealed partial class MainWindow : Window
{
    private bool _forceExit;

    /// <summary>The one main window of the process (null before it was created).</summary>
    public static MainWindow Instance { get; private set; }

    public App AppInstance => Application.Current as App;

    // Filled in by MainWindow.Shell.cs and MainWindow.Tray.cs.
    partial void InitShell();
    partial void InitTray();
    partial void DisposeTray();

    public MainWindow()
    {
        InitializeComponent();
        Instance = this;
        Closed += MainWindow_Closed;
        InitShell();
        InitTray();
    }

    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        if (!_forceExit && InTray(AppInstance))
        {
            // Closing with the tray icon on keeps the app running in the tray.
            args.Handled = true;
            RequestHideToTray();
            return;
        }
        DisposeTray();
        // The window is closed for good (tray Exit, MCP quit, or no tray): the app leaves through ExitManager.
        ExitManager.ExitWithLog(0, "Main window closed.", true);
    }

    /// <summary>Hides the window; the app keeps running in the tray. With the tray off (no icon to come back by) it is minimised.</summary>
    public void RequestHideToTray()
    {
        BootLog("hide to tray");
        if (!InTray(AppInstance))
        {
            (AppWindow?.Presenter as Microsoft.UI.Windowing.OverlappedPresenter)?.Minimize();
            return;
        }
        AppWindow?.Hide();
        lanneren.Services.TrayIdleService.Enter();
    }

    /// <summary>Closing and hiding go to the tray only while the tray icon is on; else a close ends the app and a hide minimises.</summary>
    internal static bool InTray(App app) => app?.systemTray == true;

    /// <summary>Brings the window back from the tray and to the front.</summary>
    public void ShowFromTray()
    {
        BootLog("show from tray");
        lanneren.Services.TrayIdleService.Leave();
        AppWindow?.Show();
        Activate();
    }

    /// <summary>Closes the window for good (exit from the tray menu or ExitManager).</summary>
    public void RequestForceExit()
    {
        _forceExit = true;
        Close();
    }

    /// <summary>Writes one startup/tray line to the live trace.</summary>
    public static void BootLog(string message) => LiveTraceLog.Log("boot", message);
}
