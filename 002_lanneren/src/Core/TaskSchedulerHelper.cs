/*
 * Registers, checks and starts a Windows scheduled task that launches a given executable at the
 * highest run level. CreateTask must have run before RunTask can start anything. CheckIfTaskEgzist
 * lets a caller skip re-registration when the task already targets the same path.
 */
using Microsoft.Win32.TaskScheduler;
using Task = Microsoft.Win32.TaskScheduler.Task;
using System;

namespace lanneren.Core
{
    /// <summary>
    /// Manages one scheduled task named "LanneRenTask"; every method opens its own TaskService
    /// and disposes it before returning.
    /// </summary>
    public class TaskSchedulerHelper
    {
        public static bool CheckIfTaskEgzist(string exePath)
        {
            using (TaskService ts = new TaskService())
            {
                // Passing true makes the lookup search subfolders too, not just the root folder.
                Task existingTask = ts.FindTask("LanneRenTask", true);
                if (existingTask != null)
                {
                    // Only the first action is compared, by exact string match, so a task pointing
                    // at another path reports false.
                    if (existingTask.Definition.Actions.Count > 0 &&
                        existingTask.Definition.Actions[0] is ExecAction execAction &&
                        execAction.Path == exePath)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        public static void CreateTask(string exePath)
        {
            using (TaskService ts = new TaskService())
            {
                Task existingTask = ts.FindTask("LanneRenTask", true);
                if (existingTask != null)
                {
                    // Any earlier task of this name is removed regardless of its path.
                    ts.RootFolder.DeleteTask("LanneRenTask", true);
                }

                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = "Uruchamia LanneRen z uprawnieniami administratora.";
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Actions.Add(new ExecAction(exePath));
                // The trigger is disabled, so the task never fires on schedule and starts only
                // through RunTask.
                td.Triggers.Add(new TimeTrigger() { Enabled = false });

                ts.RootFolder.RegisterTaskDefinition("LanneRenTask", td);
            }
        }

        public static void RunTask()
        {
            using (TaskService ts = new TaskService())
            {
                Task task = ts.FindTask("LanneRenTask", true);
                
                if (task != null)
                {
                    task.Run();
                }
                else
                {
                    // A missing task is only reported on the console; callers get no exception or
                    // return value.
                    Console.WriteLine("Nie znaleziono zadania.");
                }
            }
        }
    }
}
