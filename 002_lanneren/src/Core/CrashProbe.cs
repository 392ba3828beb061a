/*
 * Keeps a small timestamped diagnostic log in the temp folder that survives one restart. Reset,
 * meant to run before anything else is logged, copies the last run's non-empty log into the data
 * crash folder and then empties the temp file. Line is the single writer: Fail, the handlers added
 * by Hook and the first-chance filter all format exceptions into it. The two tail readers return
 * the last lines of the current or previous log for diagnostic bundles. Every file operation
 * swallows its own errors, so logging never throws into the caller.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Core
{
    // 自带诊断：只写它自己的文件，放在 %TEMP%；上一次运行的内容在 Reset 时转存到数据目录。
    internal static class CrashProbe
    {
        private static readonly string FilePath = Path.Combine(Path.GetTempPath(), "sw-v2-probe.log");
        private static int _firstChance;
        private static readonly object Sync = new();

        /// <summary>
        /// Must match the copy destination built in Reset, or TryReadPreviousTail reads a file that
        /// is never written.
        /// </summary>
        private static string PrevPath => Path.Combine(AppPaths.Data, "crash", "probe-prev.log");

        public static void Reset()
        {
            try
            {
                // The copy has to come before the truncate below; reversing them would lose the
                // previous run's log.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 0)
                {
                    var dir = Path.Combine(AppPaths.Data, "crash");
                    Directory.CreateDirectory(dir);
                    File.Copy(FilePath, Path.Combine(dir, "probe-prev.log"), overwrite: true);
                }
            }
            catch { }

            // Emptying rather than deleting leaves the file in place for the next Line append.
            try { File.WriteAllText(FilePath, ""); } catch { }
            Line("probe-reset " + DateTime.Now.ToString("o"));
        }

        /// <summary>
        /// 上次运行留下的日志尾部——诊断包用。
        /// </summary>
        public static string TryReadPreviousTail(int maxLines)
            => ReadTail(PrevPath, maxLines);

        public static void Line(string message)
        {
            try
            {
                // Serializes appends from threads in this process so lines are not interleaved.
                lock (Sync)
                {
                    File.AppendAllText(FilePath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch { }
        }

        public static string TryReadTail(int maxLines) => ReadTail(FilePath, maxLines);

        private static string ReadTail(string path, int maxLines)
        {
            try
            {
                if (!File.Exists(path) || maxLines <= 0) return "";
                var lines = File.ReadAllLines(path);
                if (lines.Length == 0) return "";
                // For example, 10 lines with maxLines 3 gives start 7 and returns the last three
                // lines; fewer lines than maxLines returns them all.
                var start = Math.Max(0, lines.Length - maxLines);
                return string.Join(Environment.NewLine, lines, start, lines.Length - start);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Writes up to three lines, and only the first inner exception is recorded, not the whole
        /// chain.
        /// </summary>
        public static void Fail(string where, Exception ex)
        {
            Line("FAIL " + where + " " + ex.GetType().Name + ": " + ex.Message);
            if (!string.IsNullOrWhiteSpace(ex.StackTrace))
                Line(ex.StackTrace);
            if (ex.InnerException is Exception inner)
                Line("INNER " + inner.GetType().Name + ": " + inner.Message);
        }

        /// <summary>
        /// Each call adds another set of handlers, so calling it twice logs every event twice.
        /// </summary>
        public static void Hook()
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Line("DOMAIN " + (e.ExceptionObject is Exception ex ? ex.GetType().Name + ": " + ex.Message : e.ExceptionObject?.ToString()));
            TaskScheduler.UnobservedTaskException += (_, e) => Line("UNOBSERVED " + e.Exception.GetBaseException().GetType().Name + ": " + e.Exception.GetBaseException().Message);
            AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
        }

        private static void OnFirstChance(object? sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            var ex = e.Exception;
            // These common exception types are dropped before counting, so they never use up the
            // limit below.
            if (ex is TimeoutException || ex is System.IO.FileNotFoundException || ex is InvalidCastException || ex is ArgumentOutOfRangeException) return;

            var type = ex.GetType().FullName ?? "";
            if (type.Contains("PSSnapIn", StringComparison.OrdinalIgnoreCase)) return;
            if (type.Contains("Pipe", StringComparison.OrdinalIgnoreCase) && ex is TimeoutException) return;

            // The counter keeps rising past 40 but only the first 40 qualifying exceptions are
            // logged per process; Interlocked keeps the count exact across threads.
            if (Interlocked.Increment(ref _firstChance) > 40) return;

            var where = "";
            try
            {
                var st = ex.StackTrace;
                if (!string.IsNullOrEmpty(st))
                {
                    // Only the first non-empty line of the stack trace is kept as the location.
                    var first = st.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (first.Length > 0) where = first[0].Trim();
                }
            }
            catch { }

            Line("FIRST " + ex.GetType().Name + ": " + ex.Message + (where.Length > 0 ? " | " + where : ""));
        }
    }
}
