using lanneren.Core;

namespace lanneren.Services;

/// <summary>
/// Log lines of the optimize runner and the PRO engine, written to the app's trace log under "app".
/// Error/WarnException templates name the exception as "{ex}"; it is filled in with the exception text.
/// </summary>
internal static class AppLog
{
    private const string Tag = "app";

    /// <summary>1 while a PRO session is announced as allowed; the two Notify calls each log once per change.</summary>
    private static int _proAllowed;

    public static void Info(string message) => LiveTraceLog.Log(Tag, "INFO " + message);

    public static void Error(string message, Exception? ex = null) =>
        LiveTraceLog.Log(Tag, "ERROR " + Fill(message, ex));

    public static void WarnException(Exception? ex, string context) =>
        LiveTraceLog.Log(Tag, "WARN " + context + (ex == null ? "" : ": " + ex));

    public static void NotifyProLicenseAllowedOnce()
    {
        if (Interlocked.Exchange(ref _proAllowed, 1) == 0)
            Info("Pro licence allowed — session start");
    }

    public static void NotifyProSessionEndOnce()
    {
        if (Interlocked.Exchange(ref _proAllowed, 0) == 1)
            Info("Pro session end");
    }

    private static string Fill(string message, Exception? ex)
    {
        if (ex == null) return message;
        return message.Contains("{ex}") ? message.Replace("{ex}", ex.ToString()) : message + ": " + ex;
    }
}
