using System;
using System.IO;
using lanneren.Core;

namespace lanneren.Services;

/// <summary>
/// After the startup's autostart work: removes what earlier runs left in the app's own temp
/// folder (%TEMP%\LanneRen): loose files older than a day (exit logs, hand-off files already
/// read). Folders there (e.g. the WebView2 profile) are kept, and nothing outside it is touched.
/// </summary>
internal static class Cleaner
{
    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(1);

    public static int RemoveSysLeftover()
    {
        int removed = 0;
        try
        {
            if (!Directory.Exists(AppPaths.Temp)) return 0;
            var cutoff = DateTime.UtcNow - KeepFor;
            foreach (var file in Directory.EnumerateFiles(AppPaths.Temp))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) >= cutoff) continue;
                    File.Delete(file);
                    removed++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        if (removed > 0) LiveTraceLog.Log("startup", "temp leftovers removed: " + removed);
        return removed;
    }
}
