#nullable disable

using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Timers;

namespace lanneren
{
    #region Class TaskSchedulerHelper

    /// <summary>
    /// Keeps two scheduler tasks for the app: one with no active trigger that is started on demand
    /// to run elevated, and one that starts the app at user logon. It also moves the per-user Run
    /// registry autostart onto the logon task.
    /// </summary>
    public static class TaskSchedulerHelper
    {
        private static readonly string ElevationTaskName = "LanneRenTask";
        private static readonly string LogonTaskName = "LanneRenLogonTask";
        private static readonly string RegistryRunValueName = "LanneRen";

        /// <summary>
        /// Thin alias; the result is always the same as CheckIfElevationTaskExists.
        /// </summary>
        public static bool CheckIfTaskEgzist(string exePath) => CheckIfElevationTaskExists(exePath);

        public static bool CheckIfElevationTaskExists(string exePath)
        {
            using (var taskService = new Microsoft.Win32.TaskScheduler.TaskService())
            {
                // The second argument searches subfolders too, so a task with this name is found
                // even outside the root folder.
                var task = taskService.FindTask(ElevationTaskName, true);
                // Only the first action is checked. A task whose first action is not an ExecAction
                // counts as missing and is rebuilt by EnsureTaskIsCorrect.
                if (task?.Definition.Actions.Count > 0
                    && task.Definition.Actions[0] is Microsoft.Win32.TaskScheduler.ExecAction execAction)
                {
                    bool actionMatches = IsRegisteredExe(execAction.Path, exePath);
                    bool directoryMatches = PathsEqual(execAction.WorkingDirectory, Path.GetDirectoryName(exePath));
                    // Despite its name, this flag tests the run level, not a trigger. The
                    // elevation task has only a disabled time trigger, so no trigger can be
                    // checked here.
                    bool triggerPresent = (task.Definition.Principal.RunLevel == Microsoft.Win32.TaskScheduler.TaskRunLevel.Highest);
                    // This is a substring test, so "-taskmodeX" or any argument containing
                    // "-taskmode" also passes.
                    bool arguments = !string.IsNullOrWhiteSpace(execAction.Arguments)
                        && execAction.Arguments.IndexOf("-taskmode", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Every check must pass. An existing task that is disabled, elevated for
                    // another exe, or run from another directory reports false, so the caller
                    // rebuilds it.
                    return task.Enabled && actionMatches && directoryMatches && triggerPresent && arguments;
                }
            }
            return false;
        }

        public static bool IsLogonAutostartEnabled(string exePath) => IsLogonAutostartHealthy(exePath);

        public static bool IsLogonAutostartHealthy(string exePath)
        {
            // A missing or non-.exe path reports unhealthy before the scheduler is opened.
            if (!LooksLikeExe(exePath)) return false;
            using (var taskService = new Microsoft.Win32.TaskScheduler.TaskService())
            {
                var task = taskService.FindTask(LogonTaskName, true);
                if (task == null || !task.Enabled) return false;

                if (task.Definition.Actions.Count == 0 || task.Definition.Actions[0] is not Microsoft.Win32.TaskScheduler.ExecAction exec)
                    return false;

                bool actionMatches = IsRegisteredExe(exec.Path, exePath);
                bool directoryMatches = PathsEqual(exec.WorkingDirectory, Path.GetDirectoryName(exePath));
                // The logon task must also run at Highest. A task registered at a lower level is
                // treated as broken and re-created.
                bool runLevelMatches = task.Definition.Principal.RunLevel == Microsoft.Win32.TaskScheduler.TaskRunLevel.Highest;
                bool argsMatch = ContainsArgument(exec.Arguments, "-taskmode")
                    && ContainsArgument(exec.Arguments, "-boot");
                bool triggerMatch = false;
                // Any one enabled logon trigger is enough; other trigger types are ignored.
                foreach (var trigger in task.Definition.Triggers)
                {
                    if (trigger is Microsoft.Win32.TaskScheduler.LogonTrigger logonTrigger && logonTrigger.Enabled)
                    {
                        triggerMatch = true;
                        break;
                    }
                }
                return actionMatches && directoryMatches && runLevelMatches && argsMatch && triggerMatch;
            }
        }

        /// <summary>
        /// Checks only whether the task exists, not whether it is healthy. Any scheduler error
        /// reads as "absent".
        /// </summary>
        public static bool LogonAutostartTaskExists()
        {
            try
            {
                using var taskService = new Microsoft.Win32.TaskScheduler.TaskService();
                return taskService.FindTask(LogonTaskName, true) != null;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsLegacyRegistryAutostartEnabled()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                // Any non-blank string value counts as enabled, whatever path it holds. A missing
                // key or a non-string value reads as disabled.
                return !string.IsNullOrWhiteSpace(key?.GetValue(RegistryRunValueName) as string);
            }
            catch
            {
                return false;
            }
        }

        public static void CreateTask(string exePath) => EnsureElevationTask(exePath);

        public static void EnsureElevationTask(string exePath)
        {
            using (var taskService = new Microsoft.Win32.TaskScheduler.TaskService())
            {
                // The task is deleted and registered again, not edited in place, so any settings
                // not set below are reset to the library defaults.
                if (taskService.FindTask(ElevationTaskName, true) != null)
                    taskService.RootFolder.DeleteTask(ElevationTaskName, true);

                var task = taskService.NewTask();
                task.RegistrationInfo.Description = "LanneRen manual elevation helper";
                // A null user with InteractiveToken makes the task run as whoever is logged on.
                // This needs no stored password, but Highest only elevates if that user is an
                // administrator.
                task.Principal.UserId = null;
                task.Principal.LogonType = Microsoft.Win32.TaskScheduler.TaskLogonType.InteractiveToken;
                task.Principal.RunLevel = Microsoft.Win32.TaskScheduler.TaskRunLevel.Highest;
                task.Actions.Add(new Microsoft.Win32.TaskScheduler.ExecAction(
                    exePath,
                    "-taskmode",
                    Path.GetDirectoryName(exePath)));
                // The trigger is disabled, so the task fires only through RunTask. It starts
                // elevated without a UAC prompt.
                task.Triggers.Add(new Microsoft.Win32.TaskScheduler.TimeTrigger { Enabled = false });
                taskService.RootFolder.RegisterTaskDefinition(ElevationTaskName, task);
            }
        }

        public static bool TryEnableLogonAutostart(string exePath, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                using (var taskService = new Microsoft.Win32.TaskScheduler.TaskService())
                {
                    if (taskService.FindTask(LogonTaskName, true) != null)
                        taskService.RootFolder.DeleteTask(LogonTaskName, true);

                    var task = taskService.NewTask();
                    task.RegistrationInfo.Description = "LanneRen autostart at user logon";
                    task.Principal.UserId = null;
                    task.Principal.LogonType = Microsoft.Win32.TaskScheduler.TaskLogonType.InteractiveToken;
                    task.Principal.RunLevel = Microsoft.Win32.TaskScheduler.TaskRunLevel.Highest;
                    // Both battery flags are cleared so a laptop on battery still starts the app
                    // at logon and does not kill it when unplugged.
                    task.Settings.DisallowStartIfOnBatteries = false;
                    task.Settings.StopIfGoingOnBatteries = false;
                    // If the logon start is missed, it runs as soon as the scheduler can.
                    task.Settings.StartWhenAvailable = true;

                    task.Actions.Add(new Microsoft.Win32.TaskScheduler.ExecAction(
                        exePath,
                        "-taskmode -boot",
                        Path.GetDirectoryName(exePath)));

                    var trigger = new Microsoft.Win32.TaskScheduler.LogonTrigger
                    {
                        Enabled = true,
                        Delay =  TimeSpan.FromSeconds(15),
                    };
                    task.Triggers.Add(trigger);

                    taskService.RootFolder.RegisterTaskDefinition(LogonTaskName, task);
                }

                // The Run value is removed only after the task is registered. If registration
                // throws, the old autostart stays in place and the app still starts at logon.
                RemoveRegistryAutostart();
                // The elevation task is always rebuilt as well, so both tasks point at the same
                // exe after this call.
                EnsureElevationTask(exePath);
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is returned; the caller gets no stack or type.
                errorMessage = ex.Message;
                return false;
            }
        }

        public static void DisableLogonAutostart()
        {
            try
            {
                using var taskService = new Microsoft.Win32.TaskScheduler.TaskService();
                if (taskService.FindTask(LogonTaskName, true) != null)
                    taskService.RootFolder.DeleteTask(LogonTaskName, true);
            }
            catch
            {
            }
            // Runs even when deleting the task failed, so the Run value is always cleared.
            RemoveRegistryAutostart();
        }

        public static void MigrateLegacyRegistryAutostart(string exePath)
        {
            if (!IsLegacyRegistryAutostartEnabled())
                return;

            // If the task is already healthy, only the Run value is dropped. Otherwise the task is
            // rebuilt, and a successful rebuild removes the Run value as well.
            if (IsLogonAutostartEnabled(exePath))
            {
                RemoveRegistryAutostart();
                return;
            }

            // Failure is ignored here. The Run value is kept, so the app still starts through the
            // registry.
            TryEnableLogonAutostart(exePath, out _);
        }

        public static void RemoveRegistryAutostart()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                // The false argument means a missing value does not throw.
                key?.DeleteValue(RegistryRunValueName, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing if the task is absent. It does not check whether the task is healthy, so
        /// callers should run EnsureTaskIsCorrect first.
        /// </summary>
        public static void RunTask()
        {
            using (var taskService = new Microsoft.Win32.TaskScheduler.TaskService())
            {
                var task = taskService.FindTask(ElevationTaskName, true);
                if (task == null)
                {
                    return;
                }
                task.Run();
            }
        }

        public static void EnsureTaskIsCorrect(string exePath)
        {
            if (!CheckIfElevationTaskExists(exePath))
                EnsureElevationTask(exePath);
        }

        public static void EnsureLogonAutostartHealthy(string exePath)
        {
            if (!LooksLikeExe(exePath)) return;
            // A remaining Run value forces a rebuild even when the task is healthy, because the
            // rebuild is what deletes that value.
            if (!IsLogonAutostartHealthy(exePath) || IsLegacyRegistryAutostartEnabled())
            {
                TryEnableLogonAutostart(exePath, out _);
                return;
            }

            // The logon task is fine, so only the elevation task is checked and repaired.
            EnsureTaskIsCorrect(exePath);
        }

        /// <summary>
        /// Tries the main module first, then Environment.ProcessPath, then the assembly location.
        /// The first path that is an existing .exe wins.
        /// </summary>
        public static string GetNativeExecutablePath()
        {
            try
            {
                string mainModulePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (LooksLikeExe(mainModulePath))
                    return Path.GetFullPath(mainModulePath);
            }
            catch
            {
            }

            if (LooksLikeExe(Environment.ProcessPath))
                return Path.GetFullPath(Environment.ProcessPath);

            // Location is empty for single-file publishes, and in that case the result is "".
            string location = Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrWhiteSpace(location))
                return "";

            // With a framework-dependent launch the assembly is a .dll, so the .exe beside it is
            // tried. Example: app.dll becomes app.exe if that file exists.
            if (location.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                string candidateExe = Path.ChangeExtension(location, ".exe");
                if (LooksLikeExe(candidateExe))
                    return Path.GetFullPath(candidateExe);
            }

          // Can return a .dll path. Callers that register tasks then fail the LooksLikeExe checks.
          return Path.GetFullPath(location);
        }

        public static bool IsRunningAsAdmin()
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Without elevation, an administrator's filtered token reports false here.
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static bool IsRunningAsSystem()
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Compares the account name as a string, so it only matches the English form of the
            // SYSTEM account name.
            return identity != null && identity.Name.Equals("NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ContainsArgument(string arguments, string flag)
        {
            if (string.IsNullOrWhiteSpace(arguments)) return false;
            return arguments.IndexOf(flag, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool PathsEqual(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try
            {
                // Full paths make relative and ".." forms compare equal. The comparison ignores
                // case, as Windows paths do, but a trailing separator still makes two paths
                // differ.
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static bool LooksLikeExe(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            // The file must exist. A path to a moved or deleted exe is never accepted.
            return File.Exists(path);
        }

        private static bool IsRegisteredExe(string registered, string exePath)
        {
            // The registered path must still exist on disk, but the candidate path is only
            // normalised.
            if (!LooksLikeExe(registered) || string.IsNullOrWhiteSpace(exePath)) return false;
            return string.Equals(Path.GetFullPath(registered), Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase);
        }
    }

    #endregion
}
