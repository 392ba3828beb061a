using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace lanneren.Engine.Management
{
    /// <summary>
    /// Suspends and resumes processes by name (NtSuspendProcess/NtResumeProcess), remembers what
    /// it suspended so an optimize session can resume everything at its end, and trims working sets.
    /// </summary>
    public static class ProcessSuspender
    {
        [DllImport("ntdll.dll")]
        private static extern int NtSuspendProcess(IntPtr processHandle);

        [DllImport("ntdll.dll")]
        private static extern int NtResumeProcess(IntPtr processHandle);

        [DllImport("psapi.dll")]
        private static extern bool EmptyWorkingSet(IntPtr processHandle);

        private static readonly HashSet<string> Tracked = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>"C:\x\Foo.exe ", "\"foo.EXE\"" and "foo" all give "foo"; null gives "".</summary>
        public static string NormalizeProcessName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            string n = name.Trim().Trim('"').Trim();
            int slash = n.LastIndexOfAny(new[] { '\\', '/' });
            if (slash >= 0) n = n.Substring(slash + 1);
            if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 4);
            return n.Trim();
        }

        public static Task SuspendAsync(string name) => Task.Run(() =>
        {
            string n = NormalizeProcessName(name);
            if (n.Length == 0) return;
            bool any = false;
            foreach (var p in Process.GetProcessesByName(n))
            {
                using (p)
                {
                    try { if (NtSuspendProcess(p.Handle) >= 0) any = true; }
                    catch (Exception) { /* ended or access denied */ }
                }
            }
            if (any) lock (Tracked) Tracked.Add(n);
        });

        public static void ResumeProcess(string name)
        {
            string n = NormalizeProcessName(name);
            if (n.Length == 0) return;
            foreach (var p in Process.GetProcessesByName(n))
            {
                using (p)
                {
                    try { NtResumeProcess(p.Handle); }
                    catch (Exception) { /* ended or access denied */ }
                }
            }
            lock (Tracked) Tracked.Remove(n);
        }

        /// <summary>Resumes every process this class suspended.</summary>
        public static void ResumeAllTracked()
        {
            List<string> names;
            lock (Tracked) names = Tracked.ToList();
            foreach (var n in names) ResumeProcess(n);
        }

        public static void TrimCurrentProcess()
        {
            using var self = Process.GetCurrentProcess();
            EmptyWorkingSet(self.Handle);
        }

        /// <summary>Enables the debug privilege so working sets of other processes can be trimmed.</summary>
        public static bool TryBeginTrimPrivileges()
        {
            try { Process.EnterDebugMode(); return true; }
            catch (Exception) { return false; }
        }
    }
}
