/*
 * Keeps crash evidence from one run to the next and offers to send it on the following start. An
 * unhandled exception is saved as a key=value report in the pending file. A session lock holding
 * the pid and start time marks a run as alive, and a clean exit removes it, so a lock left by a
 * dead process means the run ended uncleanly. At startup CapturePreviousRun reads both into a
 * single PreviousRun snapshot before MarkAlive writes a fresh lock. PromptIfNeededAsync then
 * decides whether to show the window, and UploadFromWindowAsync logs the facts through
 * StartupDebugLog and uploads them. A dismissed report is remembered by a short SHA-256
 * fingerprint so the same report is not offered again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Engine.Windows;

namespace lanneren.Core;

internal static class CrashPending
{
    /// <summary>
    /// Stack traces longer than this are cut to 8000 characters and marked with "...".
    /// </summary>
    const int StackMaxChars = 8000;
    /// <summary>
    /// Number of trailing CrashProbe lines attached to a report: the current run's tail when
    /// writing, the previous run's tail when uploading an unclean exit.
    /// </summary>
    const int ProbeTailLines = 80;
    /// <summary>
    /// Null until CapturePreviousRun sets it, and it is set at most once; later capture calls
    /// return early. ClearPending resets its flags in place after a dismissal or upload.
    /// </summary>
    static PreviousRun? _captured;
    /// <summary>
    /// Set by MarkCleanExit so that exceptions raised while the process tears down do not leave a
    /// pending report; MarkAlive clears it again.
    /// </summary>
    static bool _suppressPending;

    static string Dir => Path.Combine(AppPaths.Data, "crash");
    /// <summary>
    /// Contains a "pid=" line and a "utc=" line written by MarkAlive; whether it counts as stale is
    /// decided by IsStaleSessionLock.
    /// </summary>
    static string SessionPath => Path.Combine(Dir, "session.lock");
    static string PendingPath => Path.Combine(Dir, "pending.txt");
    static string DismissedPath => Path.Combine(Dir, "dismissed.sha");
    /// <summary>
    /// Each line has the form "pid=N utc=...", appended by NotePeerKilled and searched by
    /// WasKilledByPeer.
    /// </summary>
    static string PeerKilledPath => Path.Combine(Dir, "peer-killed.txt");
    /// <summary>
    /// Serializes pending-file writes with clean-exit marking, so a report write and the lock
    /// deletion never interleave on the files.
    /// </summary>
    static readonly object Sync = new();

    // An unclean exit older than this is not reported to the user.
    static readonly TimeSpan UncleanPromptMaxAge = TimeSpan.FromMinutes(3);

    // ---- hooks ----------------------------------------------------------------

    public static void Hook()
    {
        // A thrown object that is not an Exception still gets a report, built from its ToString or
        // "unknown".
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                WriteException("AppDomain", ex);
            }
            else
            {
                WriteRaw("AppDomain", e.ExceptionObject?.ToString() ?? "unknown");
            }
        };

        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Normal teardown: do not treat the next start as a crash.
            MarkCleanExit();
        };
    }

    /// <summary>
    /// Overwrites any earlier pending file, so only the last exception of a run survives. A null ex
    /// passes IsShutdownNoise, whose loop never runs, and is then written as "(null)".
    /// </summary>
    public static void WriteException(string where, Exception ex)
    {
        // The noise filter walks the whole inner chain, so an exception that wraps an
        // OperationCanceledException is also dropped.
        if (_suppressPending || IsShutdownNoise(ex))
            return;

        if (ex is null)
        {
            WriteRaw(where, "(null)");
            return;
        }

        var sb = new StringBuilder(1024);
        sb.Append("kind=exception").AppendLine();
        sb.Append("utc=").Append(DateTime.UtcNow.ToString("o")).AppendLine();
        sb.Append("version=").Append(SafeVersion()).AppendLine();
        sb.Append("where=").Append(where ?? "?").AppendLine();
        sb.Append("type=").Append(ex.GetType().FullName).AppendLine();
        sb.Append("message=").Append(OneLine(ex.Message, 400)).AppendLine();
        var stack = ex.StackTrace ?? "";
        if (stack.Length > StackMaxChars)
        {
            stack = stack[..StackMaxChars] + "...";
        }

        // The stack goes on the lines after "stack=" with its own line breaks kept. All other
        // values are flattened to a single line by OneLine.
        sb.Append("stack=").AppendLine();
        sb.Append(stack).AppendLine();
        if (ex.InnerException is not null)
        {
            // Only the short type name and message of the first inner exception are kept. Because
            // of this, IsIgnorablePending never matches on an inner type.
            sb.Append("inner=").Append(ex.InnerException.GetType().Name)
                .Append(": ").Append(OneLine(ex.InnerException.Message, 240))
                .AppendLine();
        }

        // Probe lines take part in the fingerprint, so the same exception with a different probe
        // tail counts as a new report.
        var probe = CrashProbe.TryReadTail(ProbeTailLines);
        if (!string.IsNullOrWhiteSpace(probe))
        {
            sb.AppendLine("--- probe ---");
            sb.AppendLine(probe);
        }

        WritePending(sb.ToString());
    }

    sealed class PreviousRun
    {
        public bool HadException;
        public bool HadUncleanExit;
        public TimeSpan? UncleanAge;
        public DateTime? StartedUtc;
        public bool KilledByPeer;

        /// <summary>
        /// An exception report always prompts. An unclean exit prompts only if the previous start
        /// time was parsed and is under three minutes old: a start 2 minutes ago prompts, one 10
        /// minutes ago does not, and an unparseable utc line leaves UncleanAge null and does not.
        /// </summary>
        public bool ShouldPrompt =>
            HadException || (HadUncleanExit && UncleanAge is { } age && age < UncleanPromptMaxAge);

        public string PendingText = "";
        public string UserNotes = "";
    }

    /// <summary>
    /// Must run before MarkAlive. Once MarkAlive has written a fresh lock for this pid, that lock
    /// would look stale to IsStaleSessionLock and be taken for an unclean exit.
    /// </summary>
    public static void CapturePreviousRun()
    {
        if (_captured is not null)
        {
            return;
        }

        var prev = new PreviousRun();

        try
        {
            if (File.Exists(PendingPath))
            {
                var text = File.ReadAllText(PendingPath);
                // Shutdown noise, or a report whose fingerprint equals the last dismissed one, is
                // deleted silently. HadException then stays false.
                if (IsIgnorablePending(text) || IsAlreadyDismissed(text))
                {
                    try { File.Delete(PendingPath); } catch { }
                }
                else
                {
                    prev.PendingText = text;
                    prev.HadException = text.IndexOf(
                        "kind=exception",
                        StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
        }
        catch
        {
        }

        try
        {
            if (File.Exists(SessionPath))
            {
                var lockText = File.ReadAllText(SessionPath);
                // A stale lock belongs to a process that is gone or is not a lanneren process, or
                // it has no usable pid. The lock of a live second instance is not counted.
                if (IsStaleSessionLock(lockText))
                {
                    prev.HadUncleanExit = true;
                    prev.StartedUtc = ParseLockStart(lockText);
                    if (prev.StartedUtc is { } s)
                    {
                        // A start time in the future, caused by clock changes, is clamped to zero
                        // age, which counts as recent.
                        prev.UncleanAge = s > DateTime.UtcNow
                            ? TimeSpan.Zero
                            : DateTime.UtcNow - s;
                    }

                    prev.KilledByPeer = WasKilledByPeer(lockText);
                }
            }
        }
        catch
        {
        }

        // The lock and peer-kill marker are removed only after both reads above. That order lets
        // WasKilledByPeer still see the marker. MarkAlive is then expected to write a fresh lock.
        // The lock of a live instance stays: a second start that only hands over to it must not
        // take away what tells that instance's crash apart from a clean exit.
        try
        {
            // The lock is read again instead of reusing lockText, so a lock rewritten meanwhile by
            // a live instance is left alone.
            if (File.Exists(SessionPath) && IsStaleSessionLock(File.ReadAllText(SessionPath)))
            {
                File.Delete(SessionPath);
            }

            if (File.Exists(PeerKilledPath))
            {
                File.Delete(PeerKilledPath);
            }
        }
        catch
        {
        }

        _captured = prev;
    }

    /// <summary>
    /// Overwrites the lock with this process's pid and the current UTC time. It also re-enables
    /// pending reports after an earlier MarkCleanExit.
    /// </summary>
    public static void MarkAlive()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var content =
                "pid=" + Environment.ProcessId + Environment.NewLine +
                "utc=" + DateTime.UtcNow.ToString("o") + Environment.NewLine;
            File.WriteAllText(SessionPath, content);
            _suppressPending = false;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lines accumulate until the next CapturePreviousRun deletes the file. The format must keep
    /// the space after the pid, because WasKilledByPeer searches for it.
    /// </summary>
    public static void NotePeerKilled(int pid)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.AppendAllText(
                PeerKilledPath,
                "pid=" + pid + " utc=" + DateTime.UtcNow.ToString("o") + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reached from the ProcessExit handler as well as from direct calls. IsStaleSessionLock treats
    /// this process's own pid as stale, so its own lock is deleted.
    /// </summary>
    public static void MarkCleanExit()
    {
        lock (Sync)
        {
            try
            {
                // Only this process's lock (or a dead run's) goes; a live peer's stays.
                if (File.Exists(SessionPath) && IsStaleSessionLock(File.ReadAllText(SessionPath)))
                {
                    File.Delete(SessionPath);
                }
            }
            catch
            {
            }

            // From here on WriteException and WriteRaw drop everything until MarkAlive runs again.
            _suppressPending = true;
        }
    }

    /// <summary>
    /// Errors are sent to CrashProbe.Fail and never escape. When the window returns false, the
    /// report is cleared and its fingerprint remembered.
    /// </summary>
    public static async Task PromptIfNeededAsync()
    {
        try
        {
            var prev = _captured;
            if (prev is null || !prev.ShouldPrompt)
            {
                return;
            }

            // Updater spawned → current process is closing by design.
            if (Application.Current is App app && app.UpdaterProcessStarted)
            {
                return;
            }

            // ConfigureAwait(true) keeps the continuation on the UI context that opened the
            // window.
            if (!await CrashReportWindow.ShowAsync(hadException: prev.HadException).ConfigureAwait(true))
            {
                ClearPending();
            }
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("CrashPending.Prompt", ex);
        }
    }

    /// <summary>
    /// Without a captured snapshot, only the current pending file is sent. Both flags are false in
    /// that case, so no unclean-exit facts are added. On failure the pending file stays in place
    /// and false is returned.
    /// </summary>
    public static async Task<bool> UploadFromWindowAsync(string userNotes)
    {
        try
        {
            var prev = _captured ?? new PreviousRun
            {
                PendingText = TryReadPending()
            };

            prev.UserNotes = userNotes;
            await UploadAsync(prev).ConfigureAwait(true);
            ClearPending();
            return true;
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("CrashPending.Upload", ex);
            return false;
        }
    }

    /// <summary>
    /// The pending text is logged line by line with blank lines dropped, so the multi-line stack
    /// keeps its order.
    /// </summary>
    static async Task UploadAsync(PreviousRun prev)
    {
        StartupDebugLog.EnsureInit();
        StartupDebugLog.Info("--- CRASH REPORT ---");
        StartupDebugLog.Info("had_exception=" + prev.HadException);
        StartupDebugLog.Info("had_unclean=" + prev.HadUncleanExit);
        if (!string.IsNullOrWhiteSpace(prev.PendingText))
        {
            foreach (var l in prev.PendingText.Split(
                new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                StartupDebugLog.Info(l);
            }
        }

        // Machine and event-log facts are gathered only for an unclean exit without an exception
        // report. An exception report already carries its own stack and probe.
        if (prev.HadUncleanExit && !prev.HadException)
        {
            foreach (var fact in PreviousRunFacts(prev))
            {
                StartupDebugLog.Info(fact);
            }

            foreach (var fact in LastAppErrorEvent())
            {
                StartupDebugLog.Info("winerr " + fact);
            }

            var probe = CrashProbe.TryReadPreviousTail(ProbeTailLines);
            if (!string.IsNullOrWhiteSpace(probe))
            {
                StartupDebugLog.Info("--- probe (previous run) ---");
                foreach (var l in probe.Split(
                    new[] { '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    StartupDebugLog.Info(OneLine(l, 400));
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(prev.UserNotes))
        {
            StartupDebugLog.Info("USER_NOTES=" + OneLine(prev.UserNotes, 1500));
        }

        // The notes are written to the log and also passed to the upload call; a null becomes an
        // empty string.
        await StartupDebugLog.UploadAsync(prev.UserNotes ?? "").ConfigureAwait(true);
    }

    /// <summary>
    /// Uses the same header as WriteException but skips the noise filter, and flattens the detail
    /// to at most 800 characters.
    /// </summary>
    static void WriteRaw(string where, string detail)
    {
        if (_suppressPending)
            return;

        var sb = new StringBuilder(256);
        sb.Append("kind=exception").AppendLine();
        sb.Append("utc=").Append(DateTime.UtcNow.ToString("o")).AppendLine();
        sb.Append("version=").Append(SafeVersion()).AppendLine();
        sb.Append("where=").Append(where ?? "?").AppendLine();
        sb.Append("detail=").Append(OneLine(detail, 800)).AppendLine();
        WritePending(sb.ToString());
    }

    static void WritePending(string body)
    {
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // FileMode.Create truncates an older report. FileShare.Read lets other readers
                // open the file while it is being written.
                using var fs = new FileStream(
                    PendingPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.Read);
                using var sw = new StreamWriter(fs, Encoding.UTF8);
                sw.Write(body);
                sw.Flush();
                // Flush(true) pushes the bytes to disk, so the report survives a process that dies
                // right after. Any failure is swallowed.
                fs.Flush(true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The fingerprint comes from the captured text when there is one, otherwise from the file. An
    /// empty fingerprint is not stored.
    /// </summary>
    static void ClearPending()
    {
        var fp = "";
        if (_captured is not null && !string.IsNullOrWhiteSpace(_captured.PendingText))
        {
            fp = Fingerprint(_captured.PendingText);
        }
        else
        {
            try
            {
                if (File.Exists(PendingPath))
                {
                    fp = Fingerprint(File.ReadAllText(PendingPath));
                }
            }
            catch
            {
            }
        }

        RememberDismissed(fp);

        // Deletes whatever pending file exists now, including one written during this run.
        try
        {
            if (File.Exists(PendingPath))
            {
                File.Delete(PendingPath);
            }
        }
        catch
        {
        }

        // Clearing these flags makes ShouldPrompt false even though UncleanAge keeps its value.
        if (_captured is not null)
        {
            _captured.PendingText = "";
            _captured.HadException = false;
            _captured.HadUncleanExit = false;
        }
    }

    static string TryReadPending()
    {
        try
        {
            return File.Exists(PendingPath) ? File.ReadAllText(PendingPath) : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// The first "pid=" line that parses wins. For example, "pid=abc" followed by "pid=42" gives
    /// 42, because a failed TryParse sets pid to 0 and the loop continues. A missing pid, a pid of
    /// zero or less, or this process's own pid all count as stale.
    /// </summary>
    static bool IsStaleSessionLock(string text)
    {
        var pid = 0;
        foreach (var l in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (l.StartsWith("pid=", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(l.AsSpan(4), out pid))
            {
                break;
            }
        }

        if (pid <= 0 || pid == Environment.ProcessId)
        {
            return true;
        }

        try
        {
            // Only a live process whose name contains "lanneren" keeps the lock fresh. A pid
            // reused by an unrelated process counts as stale, and so does any lookup failure.
            using var p = Process.GetProcessById(pid);
            // Other live lanneren instance — not stale.
            if ((p.ProcessName ?? "").IndexOf(
                "lanneren",
                StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            return true;
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Returns an empty version string instead of failing while a report is being written.
    /// </summary>
    static string SafeVersion()
    {
        try
        {
            return typeof(App).Assembly.GetName().Version?.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns an empty list when no matching event exists. A read failure gives the single entry
    /// "read failed" plus the exception type name. Events with fewer than 9 properties are skipped.
    /// Property 0 is compared with "lanneren.exe", and the other indices are reported under the
    /// labels shown.
    /// </summary>
    static IEnumerable<string> LastAppErrorEvent()
    {
        var result = new List<string>();
        try
        {
            var q = new EventLogQuery(
                "Application",
                PathType.LogName,
                "*[System[Provider[@Name='Application Error'] and EventID=1000 and TimeCreated[timediff(@SystemTime) <= 86400000]]]")
            {
                ReverseDirection = true
            };

            using var reader = new EventLogReader(q);
            // Up to 40 newest matching events from the last 24 hours (86400000 ms) are scanned.
            // Only the first one from lanneren.exe is reported.
            for (var i = 0; i < 40; i++)
            {
                using var ev = reader.ReadEvent();
                if (ev is null)
                {
                    break;
                }

                var props = ev.Properties;
                if (props.Count < 9)
                {
                    continue;
                }

                var app = props[0].Value as string;
                if (!string.Equals(
                    app,
                    "lanneren.exe",
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                result.Add("time=" + ev.TimeCreated?.ToString("o"));
                result.Add("app=" + props[0].Value + " " + props[1].Value);
                result.Add("module=" + props[3].Value + " " + props[4].Value);
                result.Add("code=0x" + props[6].Value + " offset=0x" + props[7].Value);
                break;
            }
        }
        catch (Exception ex)
        {
            result.Add("read failed " + ex.GetType().Name);
        }

        return result;
    }

    /// <summary>
    /// Replaces line breaks with spaces, trims, and then cuts to max without any marker; for
    /// example "a\r\nb" becomes "a  b". A null input becomes an empty string.
    /// </summary>
    static string OneLine(string? s, int max)
    {
        var t = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (t.Length > max)
        {
            t = t[..max];
        }

        return t;
    }

    /// <summary>
    /// Checks the exception and every inner exception. An IOException counts only when its message
    /// contains one of the phrases in IsAbortIoMessage.
    /// </summary>
    static bool IsShutdownNoise(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is ObjectDisposedException or OperationCanceledException)
            {
                return true;
            }

            if (e is System.Net.Sockets.SocketException)
            {
                return true;
            }

            if (e is IOException && IsAbortIoMessage(e.Message))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Applies, as text matching, the same noise rules that IsShutdownNoise applies to exception
    /// objects. It is used on files left by earlier runs. The IOException case checks the whole
    /// report text for the abort phrases.
    /// </summary>
    static bool IsIgnorablePending(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        if (text.IndexOf(
            "type=System.ObjectDisposedException",
            StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf(
                "type=System.OperationCanceledException",
                StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf(
                "type=System.Threading.Tasks.TaskCanceledException",
                StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf(
                "type=System.Net.Sockets.SocketException",
                StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (text.IndexOf(
            "type=System.IO.IOException",
            StringComparison.OrdinalIgnoreCase) >= 0
            && IsAbortIoMessage(text))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive substring checks against four fixed phrases. Null or empty text never
    /// matches.
    /// </summary>
    static bool IsAbortIoMessage(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        return text.IndexOf(
            "przerwana",
            StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf(
                "aborted because",
                StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf(
                "thread exit",
                StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf(
                "transport connection",
                StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // A pending report whose fingerprint matches the last dismissed one
    // is treated as already handled. The fingerprint skips utc/version/pid lines.
    static bool IsAlreadyDismissed(string? pending)
    {
        // Only one fingerprint is stored, so only the most recently dismissed report is
        // suppressed. An empty fingerprint never matches.
        var fp = Fingerprint(pending);
        if (fp.Length == 0)
        {
            return false;
        }

        try
        {
            if (!File.Exists(DismissedPath))
            {
                return false;
            }

            var seen = File.ReadAllText(DismissedPath).Trim();
            return seen.Length > 0
                && seen.Equals(fp, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Overwrites the previous fingerprint, and blank values are ignored.
    /// </summary>
    static void RememberDismissed(string fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(DismissedPath, fingerprint);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Drops utc, version and pid lines and blank lines, so the same exception reported at
    /// different times hashes the same. If every line is dropped, the whole text is hashed instead.
    /// The result is the first 16 bytes of SHA-256 written as 32 hex characters, or an empty string
    /// on failure.
    /// </summary>
    static string Fingerprint(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        var sb = new StringBuilder(256);
        foreach (var l in text.Split(
                   new[] { '\r', '\n' },
                   StringSplitOptions.RemoveEmptyEntries))
        {
            if (l.StartsWith("utc=", StringComparison.OrdinalIgnoreCase)
                || l.StartsWith("version=", StringComparison.OrdinalIgnoreCase)
                || l.StartsWith("pid=", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            sb.AppendLine(l);
        }

        var body = sb.Length > 0 ? sb.ToString() : text;
        try
        {
            return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(body)), 0, 16);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Only the first "utc=" line counts; if it fails to parse, the result is null with no further
    /// search. RoundtripKind keeps a trailing "Z" or offset, and a time without a kind is taken as
    /// UTC.
    /// </summary>
    static DateTime? ParseLockStart(string text)
    {
        foreach (var l in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!l.StartsWith("utc=", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!DateTime.TryParse(
                    l.AsSpan(4),
                    null,
                    DateTimeStyles.RoundtripKind,
                    out var s))
            {
                return null;
            }

            if (s.Kind == DateTimeKind.Unspecified)
            {
                s = DateTime.SpecifyKind(s, DateTimeKind.Utc);
            }

            return s.ToUniversalTime();
        }

        return null;
    }

    /// <summary>
    /// Takes the first "pid=" line of the lock, for example "pid=1234", and looks for "pid=1234 "
    /// in the marker. The trailing space keeps it from matching "pid=12345".
    /// </summary>
    static bool WasKilledByPeer(string lockText)
    {
        try
        {
            if (!File.Exists(PeerKilledPath))
            {
                return false;
            }

            foreach (var l in lockText.Split(
                new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                if (l.StartsWith("pid=", StringComparison.OrdinalIgnoreCase))
                {
                    return File.ReadAllText(PeerKilledPath)
                        .Contains(l + " ", StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        catch
        {
        }

        return false;
    }

    // Machine state around the previous run: tells a user-closed app from
    // a reboot.
    static IEnumerable<string> PreviousRunFacts(PreviousRun prev)
    {
        var result = new List<string>();
        var boot = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
        result.Add("boot_utc=" + boot.ToString("o")
            + " prev_start_utc=" + (prev.StartedUtc?.ToString("o") ?? "?"));
        if (prev.StartedUtc is { } ps)
        {
            result.Add("pc_restarted_since_prev=" + (boot > ps));
        }

        result.Add("killed_by_new_instance=" + prev.KilledByPeer);
        // Without a known start time, the last day of system events is searched.
        foreach (var fact in SystemEventsSince(prev.StartedUtc ?? DateTime.UtcNow.AddDays(-1)))
        {
            result.Add("syserr " + fact);
        }

        return result;
    }

    /// <summary>
    /// Returns up to 8 matching System-log events from the four listed providers, starting one
    /// minute before sinceUtc, which is formatted with a "Z" and so must already be UTC. "none"
    /// means nothing matched, and "read failed" means the query threw.
    /// </summary>
    static IEnumerable<string> SystemEventsSince(DateTime sinceUtc)
    {
        var result = new List<string>();
        try
        {
            var query =
                "*[System[((Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41)" +
                " or (Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001)" +
                " or (Provider[@Name='EventLog'] and EventID=6008)" +
                " or (Provider[@Name='User32'] and EventID=1074))" +
                " and TimeCreated[@SystemTime>='" +
                sinceUtc.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "']]]";
            using var reader = new EventLogReader(
                new EventLogQuery("System", PathType.LogName, query));
            for (var i = 0; i < 8; i++)
            {
                using var ev = reader.ReadEvent();
                if (ev is null)
                {
                    break;
                }

                result.Add(
                    (ev.TimeCreated?.ToUniversalTime().ToString("o") ?? "?")
                    + " " + lanneren.Domain.Tools.CrashLogReader.FriendlySource(ev.ProviderName ?? "")
                    + " " + ev.Id + " " + OneLine(lanneren.Domain.Tools.CrashLogReader.SafeDescription(ev), 300));
            }

            if (result.Count == 0)
            {
                result.Add("none");
            }
        }
        catch (Exception ex)
        {
            result.Add("read failed " + ex.GetType().Name);
        }

        return result;
    }
}
