/*
 * Runs schtasks.exe with /Change /TN path\name and /Disable or /Enable for each listed task, with
 * at most three processes at a time. Both public methods feed one worker and differ only by the
 * flag. A failure on one task is swallowed and does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
namespace lanneren.Scripts.Basic
{
    /// <summary>
    /// Enables or disables Windows scheduled tasks through schtasks.exe.
    /// </summary>
    public static class TaskSchedulerTweaks
    {
        /// <summary>
        /// Disables specific Windows scheduled tasks.
        /// Each entry is a (taskPath, taskName) pair, e.g. ("\\Microsoft\\Windows\\Customer Experience Improvement Program", "Consolidator").
        /// </summary>
        public static Task DisableTelemetryTasksAsync(IEnumerable<(string taskPath, string taskName)> tasks) => RunTaskTweaksAsync(tasks, disable: true);

        /// <summary>
        /// Re-enables scheduled tasks using the same
        /// concurrency limit as DisableTelemetryTasksAsync.
        /// </summary>
        public static Task EnableTelemetryTasksAsync(IEnumerable<(string taskPath, string taskName)> tasks) => RunTaskTweaksAsync(tasks, disable: false);

        private static async Task RunTaskTweaksAsync(IEnumerable<(string taskPath, string taskName)> tasks, bool disable)
        {
            // A null list becomes null here, entries with a blank path or name are dropped, and
            // ToList lets the list be checked and used once.
            var safeTasks = tasks?
                .Where(t => !string.IsNullOrWhiteSpace(t.taskPath) && !string.IsNullOrWhiteSpace(t.taskName))
                .ToList();
            if (safeTasks == null || safeTasks.Count == 0) return;

            // Shared by every per-task job, so each job waits here until one of three slots is
            // free.
            var semaphore = new SemaphoreSlim(3);
            await Task.WhenAll(safeTasks.Select(task => Task.Run(async () =>
            {
                await semaphore.WaitAsync();
                // The wait sits outside the try, so the finally releases only a slot that was
                // really taken.
                try
                {
                    string arg = disable ? "/Disable" : "/Enable";
                    var psi = new ProcessStartInfo
                    {
                        FileName = "schtasks.exe",
                        Verb = "runas",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardError = true
                    };
                    psi.ArgumentList.Add("/Change");
                    psi.ArgumentList.Add("/TN");
                    psi.ArgumentList.Add($"{task.taskPath}\\{task.taskName}");
                    psi.ArgumentList.Add(arg);
                    using var p = Process.Start(psi);
                    if (p == null) return;
                    // Reading stderr to its end before waiting drains the pipe, so the child
                    // cannot stall on a full buffer; the text itself is discarded.
                    _ = await p.StandardError.ReadToEndAsync();
                    await p.WaitForExitAsync();
                }
                catch { }
                finally { semaphore.Release(); }
            })));
        }
    }
}
