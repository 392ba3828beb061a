namespace lanneren.Core;

/// <summary>The installed-apps inventory behind the apps page's "found on this PC" list.</summary>
public static class SensitiveExtension
{
    /// <summary>Drops the cached inventory and scans the installed apps again. Blocks: run it off the UI thread.</summary>
    public static void RecheckApps()
    {
        InstalledAppScanner.ClearCache();
        _ = InstalledAppScanner.GetInstalledApplications();
    }
}
