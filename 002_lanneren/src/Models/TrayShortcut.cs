namespace lanneren.Models;

public sealed class TrayShortcut : TrayItemBase
{
    private string _target;
    private string _arguments;
    private string _workingDirectory;
    private bool _runAsAdministrator;
    private TrayUrlBrowserMode _urlBrowserMode;
    private string _customBrowserPath;
    private TrayGroupWindowPlacement _windowPlacement;

    /// <summary>
    /// Default icon, given as an ms-appx URI so it resolves from the app package's Assets folder.
    /// </summary>
    public static string DefaultShortcutIconMsAppx = "ms-appx:///Assets/icon.ico";
}
