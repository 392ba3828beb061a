using System.IO;

namespace lanneren.Core;

/// <summary>
/// Plain trace of what the app does, one timestamped line each, appended to data\trace.log.
/// Writing never throws: a trace line that cannot be written is dropped.
/// </summary>
internal static class LiveTraceLog
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppPaths.Data, "trace.log");

    public static void Log(string category, string message) => Write("[" + category + "] " + message);

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.Data);
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
