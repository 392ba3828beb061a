namespace lanneren.Shell;

public sealed partial class AppShell
{
    /// <summary>The window the shell lives in.</summary>
    public MainWindow Win => MainWindow.Instance;
}
