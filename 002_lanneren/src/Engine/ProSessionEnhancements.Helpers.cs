using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using lanneren.Engine.Management;

namespace lanneren.Engine
{
    public static partial class ProSessionEnhancements
    {
        /// <summary>Remembers a value's pre-session state (null when absent) before the session changes it.</summary>
        private static void Capture(RegistryKey key, string name, RegistryValueKind kind)
        {
            if (_savedMmcss == null || _savedMmcss.ContainsKey(name)) return;
            _savedMmcss[name] = new SavedRegValue { Value = key.GetValue(name), Kind = kind };
        }

        /// <summary>The running process of <paramref name="gameExe"/> (name or path) using the most memory; null when none.</summary>
        private static Process? ResolveProcess(string gameExe)
        {
            string name = ProcessSuspender.NormalizeProcessName(gameExe);
            if (name.Length == 0) return null;
            var all = Process.GetProcessesByName(name);
            Process? best = null;
            long bestMem = -1;
            foreach (var p in all)
            {
                long mem;
                try { mem = p.HasExited ? -1 : p.WorkingSet64; }
                catch (Exception) { mem = -1; }
                if (mem > bestMem) { bestMem = mem; best = p; }
            }
            foreach (var p in all.Where(p => !ReferenceEquals(p, best))) p.Dispose();
            return bestMem >= 0 ? best : null;
        }
    }
}
