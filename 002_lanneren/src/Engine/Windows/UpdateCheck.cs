using System;
using System.Reflection;
using System.Threading.Tasks;

namespace lanneren.Engine.Windows;

/// <summary>
/// The one update check of a session: the server's version against this build's. The first answer
/// is kept, so later callers do not ask the server again; a failed check is not kept.
/// </summary>
internal static class UpdateCheck
{
    private static readonly object Gate = new();
    private static Task<(string Result, string NewVersion)>? _once;

    /// <summary>("update", version) for a newer server version, ("ok", "") otherwise, ("error", "") when offline.</summary>
    public static Task<(string Result, string NewVersion)> CheckOnceAsync()
    {
        lock (Gate)
            return _once ??= RunAsync();
    }

    private static async Task<(string Result, string NewVersion)> RunAsync()
    {
        string version;
        try { version = ((await new Functions().CheckVersionAsync().ConfigureAwait(false)) ?? "").Trim().Trim('"'); }
        catch { version = ""; }
        if (version.Length == 0 || version.Contains("error", StringComparison.OrdinalIgnoreCase))
        {
            lock (Gate) _once = null;
            return ("error", "");
        }
        string current = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
        // A server version at or below this build (superseded) is not an update.
        if (Version.TryParse(version, out var server) && Version.TryParse(current, out var mine))
            return server > mine ? ("update", version) : ("ok", "");
        return string.Equals(version, current, StringComparison.OrdinalIgnoreCase) ? ("ok", "") : ("update", version);
    }
}
