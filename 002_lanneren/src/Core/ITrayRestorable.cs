namespace lanneren.Core;

/// <summary>
/// A cached page that the shell pauses while the window sits in the tray and prepares again
/// when it is shown (AppShell's tray idle handlers).
/// </summary>
public interface ITrayRestorable
{
    void PauseForTray();
    void PrepareVisibleAfterTray();
}
