namespace lanneren.Models;

/// <summary>
/// How a URL shortcut opens. Stored as 0 (a new tab of the running browser) or 1 (a new window).
/// </summary>
public enum TrayUrlBrowserMode
{
    ReuseTab = 0,
    NewWindow = 1,
    Browser = ReuseTab,
    App = NewWindow
}
