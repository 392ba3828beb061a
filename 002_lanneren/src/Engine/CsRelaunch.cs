using System.Diagnostics;

namespace lanneren.Engine
{
    /// <summary>Reads a running game's process priority for the games page's priority picker.</summary>
    public static class CsRelaunch
    {
        /// <summary>
        /// The priority class name ("Normal", "AboveNormal", "High", ...) of the first running
        /// process of the exe, or null when it is not running or cannot be read.
        /// </summary>
        public static string? GetProcessPriority(string exe)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension((exe ?? "").Trim());
            if (name.Length == 0) return null;
            foreach (var p in Process.GetProcessesByName(name))
            {
                using (p)
                {
                    try { return p.PriorityClass.ToString(); }
                    catch { }
                }
            }
            return null;
        }
    }
}
