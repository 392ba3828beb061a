/*
 * A non-group tray item describing a launchable command with arguments, working directory,
 * elevation flag, URL browser choice and window placement. Each setter raises a change
 * notification only when the new value differs, so assigning an equal value does nothing. The
 * placement object feeds two derived properties, which are re-notified whenever the placement
 * reference is replaced or RefreshWindowPlacementBindings is called.
 */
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
    /// This is a public static field rather than a constant, so it can be reassigned;
    /// DefaultIconPath reads it on every access.
    /// </summary>
    public static string DefaultShortcutIconMsAppx = "ms-appx:///Assets/icon.ico";

    private string _sourceType = "app";

    public TrayShortcut()
    {
        // Strings start empty rather than null, and placement starts as a fresh object, so the
        // derived placement properties have something to read.
        _target = string.Empty;
        _arguments = string.Empty;
        _workingDirectory = string.Empty;
        _customBrowserPath = string.Empty;
        _windowPlacement = new TrayGroupWindowPlacement();
    }

    public override bool IsGroup => false;

    protected override string DefaultIconPath => DefaultShortcutIconMsAppx;

    /// <summary>
    /// The stored command (a path, or a URL|, PATH|, SHELL| prefixed value; see TrayShortcutCommandHelper).
    /// </summary>
    public string Command
    {
        get => _target;
        set { if (_target != value) { _target = value; OnPropertyChanged(nameof(Command)); } }
    }

    public string Arguments
    {
        get => _arguments;
        set { if (_arguments != value) { _arguments = value; OnPropertyChanged(nameof(Arguments)); } }
    }

    public string WorkingDirectory
    {
        get => _workingDirectory;
        set { if (_workingDirectory != value) { _workingDirectory = value; OnPropertyChanged(nameof(WorkingDirectory)); } }
    }

    /// <summary>
    /// Where the shortcut came from ("app" by default).
    /// </summary>
    public string SourceType
    {
        get => _sourceType;
        set { if (_sourceType != value) { _sourceType = value; OnPropertyChanged(nameof(SourceType)); } }
    }

    public bool RunAsAdmin
    {
        get => _runAsAdministrator;
        set { if (_runAsAdministrator != value) { _runAsAdministrator = value; OnPropertyChanged(nameof(RunAsAdmin)); } }
    }

    public TrayUrlBrowserMode UrlBrowserMode
    {
        get => _urlBrowserMode;
        set { if (_urlBrowserMode != value) { _urlBrowserMode = value; OnPropertyChanged(nameof(UrlBrowserMode)); } }
    }

    /// <summary>
    /// The browser a URL opens in; empty means the system default.
    /// </summary>
    public string UrlBrowserExecutable
    {
        get => _customBrowserPath;
        set { if (_customBrowserPath != value) { _customBrowserPath = value; OnPropertyChanged(nameof(UrlBrowserExecutable)); } }
    }

    public TrayGroupWindowPlacement WindowPlacement
    {
        get => _windowPlacement;
        set
        {
            // This compares references, not contents, so assigning the same object after changing
            // it raises nothing; in that case only RefreshWindowPlacementBindings re-notifies the
            // derived properties.
            if (!ReferenceEquals(_windowPlacement, value))
            {
                _windowPlacement = value;
                OnPropertyChanged(nameof(WindowPlacement));
                RefreshWindowPlacementBindings();
            }
        }
    }

    /// <summary>
    /// True only when placement exists, is enabled and has a MonitorIndex above zero; for example,
    /// Enabled with MonitorIndex 0 gives false.
    /// </summary>
    public bool HasWindowPlacement => _windowPlacement != null && _windowPlacement.Enabled && _windowPlacement.MonitorIndex > 0;

    /// <summary>
    /// Falls back to an empty string when placement is null.
    /// </summary>
    public string WindowPlacementSummary => _windowPlacement?.SummaryText ?? string.Empty;

    public override void RefreshWindowPlacementBindings()
    {
        OnPropertyChanged(nameof(HasWindowPlacement));
        OnPropertyChanged(nameof(WindowPlacementSummary));
    }
}
