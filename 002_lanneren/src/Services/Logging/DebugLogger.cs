using lanneren.Core;

namespace lanneren.Services.Logging;

/// <summary>Debug lines of the services, written to the app's trace log under their tag.</summary>
internal static class DebugLogger
{
    public static void Log(string tag, string message) => LiveTraceLog.Log(tag, message);
}
