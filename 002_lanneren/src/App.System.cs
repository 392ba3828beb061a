using lanneren.Shell;

namespace lanneren;

public partial class App
{
    /// <summary>The main window's shell (null before the main window exists).</summary>
    public static AppShell Shell => ResolveMainWindow()?.AppShell;
}
