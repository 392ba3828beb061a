using System.Collections.Concurrent;
using System.Diagnostics;

namespace lanneren.Engine
{
    /// <summary>The process priorities the PRO session sets and puts back.</summary>
    public partial class OptimizePC
    {
        /// <summary>Background processes demoted for using too much RAM and CPU this session (cleared on resume).</summary>
        public static readonly ConcurrentDictionary<string, Process> HighMemoryBackgroundProcesses =
            new ConcurrentDictionary<string, Process>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Threads of every running instance of the name; 0 when none runs.</summary>
        public static int GetThreadCount(string processName)
        {
            int count = 0;
            try
            {
                foreach (var p in Process.GetProcessesByName(processName))
                {
                    using (p)
                    {
                        try { count += p.Threads.Count; } catch { }
                    }
                }
            }
            catch { }
            return count;
        }

        /// <summary>After the affinity pass: the game goes to High, a hard-pinned background process to Below normal.</summary>
        public void ApplyPriorityClass(int pid, bool active, bool hardPriority)
        {
            if (active) ApplyProcessPriorityClass(pid, ProcessPriorityClass.High);
            else if (hardPriority) ApplyProcessPriorityClass(pid, ProcessPriorityClass.BelowNormal);
        }

        public static void ApplyProcessPriorityClass(int pid, ProcessPriorityClass priority)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                p.PriorityClass = priority;
            }
            catch { }
        }

        /// <summary>Every instance of the name back to Normal priority.</summary>
        public static void RestoreNormalPriorityClass(string processName)
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(processName))
                {
                    using (p)
                    {
                        try { if (p.PriorityClass != ProcessPriorityClass.Normal) p.PriorityClass = ProcessPriorityClass.Normal; } catch { }
                    }
                }
            }
            catch { }
        }
    }
}
