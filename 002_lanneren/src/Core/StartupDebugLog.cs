using System.IO;
using System.Text;
using lanneren.Engine.Windows;

namespace lanneren.Core;

/// <summary>
/// Startup debug log: lines of the startup (and of a crash report) collected in memory and in
/// data\startup-debug.log (StartupDebugWindow, which would show them live, is opened by nothing). The
/// window hooks are on while the file data\startup-debug.on exists.
/// </summary>
internal static class StartupDebugLog
{
    private static readonly object Gate = new();
    private static readonly StringBuilder Lines = new();
    private static bool _init;

    /// <summary>Raised for every line added.</summary>
    public static event Action<string> LineAdded;

    public static string FilePath => Path.Combine(AppPaths.Data, "startup-debug.log");

    public static bool IsUiEnabled => File.Exists(Path.Combine(AppPaths.Data, "startup-debug.on"));

    /// <summary>Starts a fresh log file for this run (once).</summary>
    public static void EnsureInit()
    {
        lock (Gate)
        {
            if (_init) return;
            _init = true;
            try
            {
                Directory.CreateDirectory(AppPaths.Data);
                File.WriteAllText(FilePath, "");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public static void Info(string line)
    {
        EnsureInit();
        string stamped = DateTime.Now.ToString("HH:mm:ss.fff") + " " + line;
        lock (Gate)
        {
            Lines.AppendLine(stamped);
            try { File.AppendAllText(FilePath, stamped + Environment.NewLine); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        LiveTraceLog.Log("startup", line);
        LineAdded?.Invoke(stamped);
    }

    /// <summary>
    /// Keeps the collected log with the user's notes as a report file in data\crash and returns
    /// its path.
    /// </summary>
    public static Task<string> UploadAsync(string userNotes)
    {
        string text;
        lock (Gate) text = Lines.ToString();
        return Task.Run(() =>
        {
            string dir = Path.Combine(AppPaths.Data, "crash");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "startup-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            File.WriteAllText(path, "USER_NOTES=" + (userNotes ?? "") + Environment.NewLine + text);
            return path;
        });
    }

    /// <summary>
    /// Asked before exiting from the tray. With the debug hooks on, StartupDebugSendWindow asks
    /// whether to keep the log (with the user's notes) as a report; Cancel stays. True: go on and exit.
    /// </summary>
    public static async Task<bool> ConfirmExitAndMaybeUploadAsync()
    {
        if (!IsUiEnabled) return true;
        var done = new TaskCompletionSource<(StartupDebugSendChoice, string)>();
        var w = new StartupDebugSendWindow();
        w.Completed += c => done.TrySetResult((c, w.UserNotes));
        w.Closed += (_, _) => done.TrySetResult((StartupDebugSendChoice.Cancelled, ""));
        w.ActivatePainted();
        var (choice, notes) = await done.Task.ConfigureAwait(true);
        if (choice == StartupDebugSendChoice.Send) await UploadAsync(notes).ConfigureAwait(true);
        return choice != StartupDebugSendChoice.Cancelled;
    }
}
