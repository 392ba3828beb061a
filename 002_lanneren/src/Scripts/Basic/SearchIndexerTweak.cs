/*
 * Throttles the three search indexing processes to Idle CPU priority and very low I/O priority
 * while active, remembering each process's prior settings by PID so they can be put back. Apply
 * writes a registry marker, throttles immediately and starts a 3-second timer that repeats the
 * same pass. Restore stops the timer, undoes the throttle and clears the marker. All access to the
 * timer and the saved settings happens under one lock, so ticks never interleave with Apply or
 * Restore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace lanneren.Scripts.Basic
{
    // Indexing: on -> throttle all three indexer processes (Idle CPU + I/O) and
    // keep them throttled — Windows rebalances them back under memory load, so re-pin until off;
    // off -> rebalance again, restore exactly what we saw and stand down.
    internal static class SearchIndexerTweak
    {
        private static readonly string[] Names = { "SearchIndexer", "SearchProtocolHost", "SearchFilterHost" };
        private const int ProcessIoPriority = 33; // PROCESS_INFORMATION_CLASS::ProcessIoPriority
        /// <summary>
        /// These are the I/O priority levels given to the native call: 0 while throttled, and 2 for
        /// resetting a process that has no saved value.
        /// </summary>
        private const int IoVeryLow = 0, IoNormal = 2;
        /// <summary>
        /// These access masks are passed to OpenProcess: QueryIo opens with QueryLimited alone,
        /// SetIo with both combined.
        /// </summary>
        private const uint SetInfo = 0x0200, QueryLimited = 0x1000;
        private static readonly object Gate = new();
        /// <summary>
        /// Holds the settings seen before each PID's first throttle. An Io of -1 means the query
        /// failed, and Restore then leaves that process's I/O priority untouched.
        /// </summary>
        private static readonly Dictionary<int, (ProcessPriorityClass Priority, int Io)> Original = new();
        /// <summary>
        /// The timer is non-null exactly while throttling is active.
        /// </summary>
        private static Timer _timer;

        [DllImport("ntdll.dll")] private static extern int NtSetInformationProcess(IntPtr process, int cls, ref int value, int length);
        [DllImport("ntdll.dll")] private static extern int NtQueryInformationProcess(IntPtr process, int cls, ref int value, int length, out int returned);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

        public static bool IsActive { get { lock (Gate) return _timer != null; } }

        public static void Apply() // → Indexing on
        {
            lock (Gate)
            {
                // The marker is written before the first pass, so a crash partway through still
                // leaves it set for RecoverAtStartup.
                WriteMarker(true);
                // The throttle is applied at once instead of waiting for the first 3000 ms period.
                // Calling Apply again while active just runs another pass and keeps the existing
                // timer.
                Tick();
                // The callback rechecks _timer under the lock, so a tick that fires after Restore
                // has disposed the timer does nothing.
                if (_timer == null)
                    _timer = new Timer(_ => { lock (Gate) { if (_timer != null) Tick(); } }, null, 3000, 3000);
            }
        }

        public static void Restore() // → Indexing off
        {
            int restored = 0;
            lock (Gate)
            {
                _timer?.Dispose();
                _timer = null;
                EnsurePrivilege();
                foreach (var name in Names)
                    foreach (var p in Process.GetProcessesByName(name))
                        using (p)
                        {
                            try
                            {
                                // Only PIDs captured by Tick get their saved values back, and the
                                // priority class is written only when it differs.
                                if (Original.TryGetValue(p.Id, out var o))
                                {
                                    if (p.PriorityClass != o.Priority) p.PriorityClass = o.Priority;
                                    if (o.Io >= 0) SetIo(p.Id, o.Io);
                                    restored++;
                                }
                                else if (name == "SearchIndexer" && p.PriorityClass == ProcessPriorityClass.Idle)
                                {
                                    // Survivor from a predecessor instance — undo its throttle, else it stays Idle after reload.
                                    p.PriorityClass = ProcessPriorityClass.Normal;
                                    SetIo(p.Id, IoNormal);
                                    restored++;
                                }
                            }
                            catch { }
                        }
                // Clearing here means the next Apply captures fresh originals rather than reusing
                // stale ones.
                Original.Clear();
                WriteMarker(false);
            }
        }

        // Startup recovery: the marker survives a crash/reload — if a start finds it set
        // while our throttle state is gone, restore to normal here, before anything starts.
        public static void RecoverAtStartup()
        {
            // Restore runs only when no timer is live in this process, so a current throttle is
            // never undone. With nothing saved, Restore can only reset a SearchIndexer found at
            // Idle.
            try { if (!IsActive && ReadMarker()) Restore(); }
            catch (Exception) { } // best effort
        }

        private static void EnsurePrivilege()
        {
            // Failures are swallowed; the priority changes that follow are still attempted.
            try { Engine.Management.ProcessSuspender.TryBeginTrimPrivileges(); }
            catch { }
        }

        private static void Tick()
        {
            EnsurePrivilege();
            var live = new HashSet<int>();
            foreach (var name in Names)
                foreach (var p in Process.GetProcessesByName(name))
                    using (p)
                    {
                        try
                        {
                            // Each PID is recorded before anything else can throw, so a process
                            // that fails later in the pass is still counted as alive and keeps its
                            // saved entry.
                            live.Add(p.Id);
                            if (!Original.ContainsKey(p.Id))
                            {
                                // Originals are captured only on first sight. For example, a
                                // SearchIndexer at Normal with I/O 2 is stored as (Normal, 2) and
                                // then throttled, and later ticks never overwrite that entry with
                                // the throttled values.
                                Original[p.Id] = (p.PriorityClass, QueryIo(p.Id));
                                // I/O priority is lowered once per PID, while the CPU class is
                                // re-pinned on every tick.
                                SetIo(p.Id, IoVeryLow);
                            }
                            if (p.PriorityClass != ProcessPriorityClass.Idle)
                                p.PriorityClass = ProcessPriorityClass.Idle; // re-pin if rebalanced under load
                        }
                        catch { }
                    }
            // The keys are copied because removing entries while enumerating the dictionary itself
            // would throw.
            foreach (var pid in new List<int>(Original.Keys)) // prune exited, so restores never touch reused PIDs
                if (!live.Contains(pid)) Original.Remove(pid);
        }

        private static int QueryIo(int pid)
        {
            // This returns -1 when the process cannot be opened or the query returns a nonzero
            // status.
            IntPtr h = OpenProcess(QueryLimited, false, pid);
            if (h == IntPtr.Zero) return -1;
            try
            {
                int v = -1;
                return NtQueryInformationProcess(h, ProcessIoPriority, ref v, 4, out _) == 0 ? v : -1;
            }
            finally { CloseHandle(h); }
        }

        private static bool SetIo(int pid, int level)
        {
            IntPtr h = OpenProcess(SetInfo | QueryLimited, false, pid);
            if (h == IntPtr.Zero) return false;
            try
            {
                int v = level;
                // The length argument 4 is the size of the int being set, and a zero status counts
                // as success. Callers ignore the result.
                return NtSetInformationProcess(h, ProcessIoPriority, ref v, 4) == 0;
            }
            finally { CloseHandle(h); }
        }

        // Marker value under HKLM.
        private static bool ReadMarker()
        {
            try
            {
                // The explicit 64-bit view makes 32-bit and 64-bit processes read the same key.
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.OpenSubKey("SOFTWARE\\LanneRen", false);
                // Only a DWORD equal to 1 counts as set. A missing key, any other value or any
                // error reads as false.
                return key?.GetValue("SearchIndexerIdle") is int v && v == 1;
            }
            catch { return false; }
        }

        private static void WriteMarker(bool on)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.CreateSubKey("SOFTWARE\\LanneRen", true);
                // Clearing deletes the value, and passing false means an already absent value does
                // not throw.
                if (on) key?.SetValue("SearchIndexerIdle", 1, RegistryValueKind.DWord);
                else key?.DeleteValue("SearchIndexerIdle", false);
            }
            catch (Exception) { }
        }

    }
}
