namespace lanneren.Core;

public static partial class ProcessListIconHelper
{
    /// <summary>Caches the icon of a game whose exe path is already known (the overlay bar reads it once per game).</summary>
    public static bool CacheIconFromExeFile(string processName, string? exePath)
        => !string.IsNullOrWhiteSpace(exePath) && TrySaveIconToCache(exePath, processName);
}
