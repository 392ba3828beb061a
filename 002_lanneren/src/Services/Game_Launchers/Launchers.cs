namespace lanneren.Services.Game_Launchers;

/// <summary>Game store folder rules.</summary>
internal static class Launchers
{
    /// <summary>Microsoft Store / Xbox app installs (WindowsApps, XboxGames, ModifiableWindowsApps).</summary>
    public static bool IsStoreBasedDir(string dir) =>
        !string.IsNullOrEmpty(dir) &&
        (dir.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase) || dir.Contains("XboxGames", StringComparison.OrdinalIgnoreCase));
}
