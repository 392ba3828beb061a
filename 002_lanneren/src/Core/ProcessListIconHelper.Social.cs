namespace lanneren.Core;

// The phone's list pages send icons inline: a cached PNG of a process name as a data: URI.
public static partial class ProcessListIconHelper
{
    public static bool HasCachedPng(string? processName) =>
        !string.IsNullOrWhiteSpace(processName) && File.Exists(GetCachePath(NormalizeProcessKey(processName)));

    /// <summary>"data:image/png;base64,..." of the cached (or, with tryRunningProcess, freshly taken) icon; "" when there is none.</summary>
    public static string TryGetPngDataUri(string? processName, bool tryRunningProcess)
    {
        try
        {
            var path = ResolveIconPath(processName, tryRunningProcess);
            return path == null ? "" : "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(path));
        }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }
}
