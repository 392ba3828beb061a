using lanneren.Shell;

namespace lanneren;

// The shell inside the main window. Kept out of the build until Shell/AppShell builds.
public sealed partial class MainWindow
{
    public AppShell AppShell { get; private set; }

    partial void InitShell()
    {
        AppShell = new AppShell();
        MainHost.Children.Add(AppShell);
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
