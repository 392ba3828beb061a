/*
 * Pins processes to chosen logical processors through Windows CPU Sets, and undoes only the pins
 * it placed itself. Ids lists and caches the CPU Set ids of processor group 0. Apply picks from
 * that list by core number, and ReadMask turns a process's sets back into a bit mask. Apply and
 * Clear record each pinned pid in Touched under Gate. The first pid added writes a marker file and
 * removing the last one deletes it. After an unclean exit the in-memory Touched is lost, and
 * Recover uses the marker to reset default CPU Sets process by process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace lanneren.Engine
{
    public static class ProCpuSets
    {
        /// <summary>
        /// Limited-query and limited-set access rights. Apply and Recover request both, Clear
        /// requests only the set right, and ReadMask only the query right.
        /// </summary>
        private const uint QueryLimited = 0x1000, SetLimited = 0x2000;

        /// <summary>
        /// Cached result of Ids, where null means not yet listed. An empty array from a failed
        /// listing is cached too, so later calls don't retry and Supported stays false.
        /// </summary>
        private static uint[] _ids;

        // CPU Set ids of processor group 0, ordered by logical processor index.
        // The list is enumerated once and cached.
        public static uint[] Ids()
        {
            if (_ids != null) return _ids;
            try
            {
                // This size-only call passes no buffer just to learn how many bytes are needed.
                // Its false return is expected and ignored.
                GetSystemCpuSetInformation(IntPtr.Zero, 0, out uint need, IntPtr.Zero, 0);
                if (need == 0) return _ids = Array.Empty<uint>();
                IntPtr buf = Marshal.AllocHGlobal((int)need);
                try
                {
                    if (!GetSystemCpuSetInformation(buf, need, out need, IntPtr.Zero, 0))
                        return _ids = Array.Empty<uint>();
                    var min = new SortedDictionary<int, uint>();
                    // Records vary in length, so each record's own Size field at offset 0 moves
                    // the cursor forward. A zero or negative size stops the walk instead of
                    // looping forever.
                    for (int off = 0; off < need; )
                    {
                        int sz = Marshal.ReadInt32(buf, off);
                        if (sz <= 0) break;
                        // Reads the Id at offset 8, the Group at offset 12 and the
                        // LogicalProcessorIndex byte at offset 14 of each record.
                        var set = (uint)Marshal.ReadInt32(buf, off + 8);
                        ushort grp = (ushort)Marshal.ReadInt16(buf, off + 12);
                        int idx = Marshal.ReadByte(buf, off + 14); // LogicalProcessorIndex
                        // Keyed by logical index, so the sorted values come out in processor
                        // order. For example, indexes 2, 0, 1 yield the ids for 0, 1, 2. Records
                        // from other groups are dropped.
                        if (grp == 0) min[idx] = set;
                        off += sz;
                    }
                    return _ids = min.Values.ToArray();
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            catch { return _ids = Array.Empty<uint>(); }
        }

        public static bool Supported => Ids().Length != 0;

        public static bool Apply(int pid, IReadOnlyCollection<int> cores)
        {
            uint[] all = Ids();
            // Out-of-range and repeated cores are dropped before mapping. For example, cores {3,
            // 1, 1, 9} with 8 ids become [all[1], all[3]].
            uint[] chosen = cores.Where(c => c >= 0 && c < all.Length)
                .Distinct().OrderBy(c => c).Select(c => all[c]).ToArray();
            // All-sets is no-op; empty clears any prior set.
            if (chosen.Length == 0 || chosen.Length >= all.Length) return Clear(pid);
            IntPtr h = OpenProcess(QueryLimited | SetLimited, false, pid);
            if (h == IntPtr.Zero) return false;
            try
            {
                // A CPU Set we did not put there is left alone.
                lock (Gate) if (!Touched.Contains(pid) && HasOwn(h)) return false;
                if (!SetProcessDefaultCpuSets(h, chosen, (uint)chosen.Length)) return false;
                // HashSet.Add returns true only for a new pid, so the marker is written once, when
                // the first pid enters Touched.
                lock (Gate) if (Touched.Add(pid) && Touched.Count == 1) WriteMarker(true);
                return true;
            }
            finally { CloseHandle(h); }
        }

        // Gated on our own set: never clear a process whose CPU Set state we
        // didn't put there.
        public static bool Clear(int pid)
        {
            // Pids never pinned here are reported as success without opening the process.
            lock (Gate) if (!Touched.Contains(pid)) return true;
            IntPtr h = OpenProcess(SetLimited, false, pid);
            bool ok = h != IntPtr.Zero && SetProcessDefaultCpuSets(h, null, 0);
            if (h != IntPtr.Zero) CloseHandle(h);
            // The pid is forgotten even if the open or the reset failed. Any set still left on it
            // then counts as foreign, and Apply will refuse it.
            lock (Gate) { Touched.Remove(pid); if (Touched.Count == 0) WriteMarker(false); }
            return ok;
        }
        public static void ClearAll()
        {
            // Touched is copied under the lock because Clear takes Gate itself and removes entries
            // from Touched during this loop.
            int[] snap; lock (Gate) snap = Touched.ToArray();
            foreach (int p in snap) { try { Clear(p); } catch { } }
            // The marker is deleted unconditionally, even when some Clear calls threw.
            WriteMarker(false);
        }

        // Per-pid CPU Set MASK (bit i = Ids()[i]). 0 = default set (no pins / unreachable).
        public static long ReadMask(int pid)
        {
            // Returns 0 when the process can't be opened, has no default set, or the second query
            // fails.
            IntPtr h = OpenProcess(QueryLimited, false, pid);
            if (h == IntPtr.Zero) return 0;
            try
            {
                GetProcessDefaultCpuSets(h, null, 0, out uint need);
                if (need == 0) return 0;
                uint[] own = new uint[need];
                if (!GetProcessDefaultCpuSets(h, own, need, out _)) return 0;
                uint[] all = Ids();
                long mask = 0;
                // Capped at 63 bits so the sign bit stays clear. For example, an own list holding
                // all[0] and all[2] gives mask 5. Ids outside group 0 set no bit.
                for (int i = 0; i < all.Length && i < 63; i++)
                    if (Array.IndexOf(own, all[i]) >= 0) mask |= 1L << i;
                return mask;
            }
            finally { CloseHandle(h); }
        }

        // Crash recovery: the marker is written only while this process has
        // touched sets; a stale marker means sets were left behind, so every
        // process carrying a default CPU Set is cleared and the marker removed.
        public static void Recover()
        {
            try
            {
                if (!File.Exists(Marker)) return;
                foreach (var p in System.Diagnostics.Process.GetProcesses())
                {
                    try
                    {
                        if (p.Id <= 4) continue;
                        IntPtr h = OpenProcess(QueryLimited | SetLimited, false, p.Id);
                        if (h == IntPtr.Zero) continue;
                        try { if (HasOwn(h)) SetProcessDefaultCpuSets(h, null, 0); }
                        finally { CloseHandle(h); }
                    }
                    catch { } finally { p.Dispose(); }
                }
                // Deleted after the sweep even when some processes couldn't be opened, so a later
                // Recover call returns at once.
                WriteMarker(false);
            }
            catch { }
        }

        static bool HasOwn(IntPtr h)
        {
            // Size-only query: a nonzero required count means the process carries a default CPU
            // Set.
            GetProcessDefaultCpuSets(h, null, 0, out uint need);
            return need != 0;
        }

        // ---------- P/Invoke: CPU Sets ----------
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetSystemCpuSetInformation(IntPtr info, uint length, out uint returned,
            IntPtr process, uint flags);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetProcessDefaultCpuSets(IntPtr process, uint[] ids, uint count);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessDefaultCpuSets(IntPtr process, uint[] ids, uint count, out uint required);

        /// <summary>
        /// Marker path under the user's local application data. Only the file's presence is
        /// checked; the timestamp written into it is never read here.
        /// </summary>
        static string Marker => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LanneRen","data","cpusets.on");
        static void WriteMarker(bool on)
        {
            try
            {
                if (on)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Marker));
                    File.WriteAllText(Marker, DateTime.UtcNow.ToString("o"));
                }
                else if (File.Exists(Marker)) File.Delete(Marker);
            }
            catch { }
        }
        /// <summary>
        /// Guards Touched and the marker writes that depend on its count.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Pids whose default CPU Set this process placed. They are held only in memory.
        /// </summary>
        static readonly HashSet<int> Touched = new HashSet<int>();
    }
}
