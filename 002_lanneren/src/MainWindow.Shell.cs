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
}
