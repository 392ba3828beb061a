using lanneren.Shell;

namespace lanneren;

// The shell inside the main window: it draws the title bar and its own minimise, maximise and exit buttons.
public sealed partial class MainWindow
{
    public AppShell AppShell { get; private set; }

    partial void InitShell()
    {
        AppShell = new AppShell();
        MainHost.Children.Add(AppShell);
        AppShell.AttachWindow(this);
        lanneren.Core.Compat.AppWindowBase.HideSystemCaption(this);
        lanneren.Core.Compat.TitleBarDrag.Attach(this, AppShell.TitleBarRegion, true);
        // A tool link leaves the window minimised behind the tool it opened.
        lanneren.Core.DeepLink.MinimizeHostWindow = () => (AppWindow?.Presenter as Microsoft.UI.Windowing.OverlappedPresenter)?.Minimize();
    }

    /// <summary>Refreshes the footer chips (admin, licence, account) of the shell.</summary>
    public void RefreshFooterStatusUiPublic() => AppShell?.RefreshFooterStatusUi();

    /// <summary>Opens a lanneren:// route (page, tool, friend card) in the shell.</summary>
    public Task NavigateToDeepLinkPublic(string route)
    {
        string target = lanneren.Core.DeepLink.Normalize(route);
        if (target == null || AppShell == null) return Task.CompletedTask;
        ShowFromTray();
        AppShell.NavigateToDeepLink(target);
        return Task.CompletedTask;
    }

    /// <summary>Shows the login window (after the trial warning, if it applies) and waits for it to close.</summary>
    public async Task ShowLoginDialogAsync()
    {
        if (!await lanneren.Engine.Windows.LoginTrialWarnDialog.ConfirmIfNeededAsync())
            return;
        var closed = new TaskCompletionSource();
        var login = new lanneren.Engine.Windows.LoginWindow();
        login.Closed += (_, _) => closed.TrySetResult();
        login.Activate();
        await closed.Task;
        RefreshFooterStatusUiPublic();
    }
}
