using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace lanneren.Domain.Tools
{
    // Whole-volume scan straight off the MFT. The volume is opened directly and the $MFT is parsed
    // record by record in a few big sequential reads, filling a flat table of names, parents,
    // sizes and timestamps from which the tree is built afterwards.
    //
    // Deliberately strict: odd geometry, a gap in the MFT's runs, or any read that comes up short
    // refuses the whole volume, and LastFailure says why.
    internal static class NtfsMftReader
    {
        private struct NtfsVolumeData
        {
            public long VolumeSerialNumber, NumberSectors, TotalClusters, FreeClusters,
                        TotalReserved;
            public uint BytesPerSector, BytesPerCluster, BytesPerFileRecordSegment,
                        ClustersPerFileRecordSegment;
            public long MftValidDataLength, MftStartLcn, Mft2StartLcn, MftZoneStart, MftZoneEnd;
        }

        // The reason behind the last refusal.
        public static string LastFailure { get; private set; }

        private sealed class Table
        {
            public readonly int[]        Parent;
            public readonly string[]     Names;
            public readonly byte[]       NameNs;
            public readonly long[]       Sizes;
            public readonly long[]       Ticks;
            public readonly byte[]       Flags;
            public readonly int[]         ExtIds;  // cached once, so the tally pass needs no string work
            public readonly long          Threshold;
            public readonly DiskExtTable  Exts;
            public Table(int n, long threshold, DiskExtTable exts)
            {
                Parent = new int[n]; Names = new string[n]; NameNs = new byte[n];
                Sizes = new long[n]; Ticks = new long[n]; Flags = new byte[n];
                ExtIds = new int[n];
                // -1 means no parent is known. The reach walk treats it as orphaned.
                Array.Fill(Parent, -1);
                Array.Fill(ExtIds, -1);
                Threshold = threshold;
                Exts = exts;
            }
        }

        private const uint GenericRead = 0x80000000, ShareAll = 7, OpenExisting = 3;
        private const uint FsctlGetNtfsVolumeData = 0x00090064;
        private const int RootRecord = 5;
        private const byte FInUse = 1, FDir = 2, FCloud = 4, FNamed = 8;
        private const long FileTimeToTicks = 504911232000000000L;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(
            string name, uint access, uint share, nint sa, uint disposition, uint flags, nint template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle h, uint code, nint inBuf, int inSize,
                                                    out NtfsVolumeData outBuf, int outSize, out int returned,
                                                    nint overlapped);

        // A scan, or null with the reason in LastFailure. On failure the progress counters are
        // reset to 0 and the fraction to -1; cancellation passes straight through.
        public static DiskDir TryScan(string driveRoot, DiskExtTable exts,
                                      DiskScanProgress progress, CancellationToken token)
        {
            LastFailure = null;
            try
            {
                return Scan(driveRoot, exts, progress, token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown, so the caller does not mistake it for a refusal and
                // start a fallback walk.
                throw;
            }
            catch (Exception e)
            {
                LastFailure = e.Message;
                // The counters already hold MFT progress. They are zeroed so a fallback walk
                // starts its count from nothing.
                Interlocked.Exchange(ref progress.Files, 0);
                Interlocked.Exchange(ref progress.Bytes, 0);
                Interlocked.Exchange(ref progress.Dirs, 0);
                progress.Fraction = -1;
                return null;
            }
        }

        private static DiskDir Scan(string driveRoot, DiskExtTable exts, DiskScanProgress progress,
                                    CancellationToken token)
        {
            string letter = driveRoot.Substring(0, 2); // "C:" - no trailing slash on a volume path

            using SafeFileHandle h = CreateFileW(@"\\.\" + letter, GenericRead, ShareAll,
                                                  0, OpenExisting, 0, 0);
            // The volume is opened with all sharing modes so it can be read while files on it are
            // in use.
            if (h.IsInvalid) return Fail("open volume: error " + Marshal.GetLastWin32Error());

            if (!DeviceIoControl(h, FsctlGetNtfsVolumeData, 0, 0, out NtfsVolumeData v,
                                 Marshal.SizeOf<NtfsVolumeData>(), out _, 0))
                return Fail("not NTFS (error " + Marshal.GetLastWin32Error() + ")");

            int recSize = (int)v.BytesPerFileRecordSegment,
                cluster = (int)v.BytesPerCluster,
                sector  = (int)Math.Max(512U, v.BytesPerSector);
            if (recSize < 512 || recSize > 65536 || cluster < 512 || v.MftValidDataLength <= 0)
                return Fail("odd volume geometry");

            // Record 0 first, for the $MFT's own runlist. Read at least a whole sector so the
            // volume handle never sees a short tail.
            byte[] rec0 = new byte[Math.Max(recSize, sector)];
            // The MFT's first record is at its start LCN. Only record 0 is read here, before any
            // runlist is known.
            ReadExact(h, rec0, v.MftStartLcn * cluster);
            if (!Fixup(rec0.AsSpan(0, recSize), recSize)) return Fail("record 0 fixup");

            List<(long Lcn, long Len)> mft = MftExtents(h, rec0, recSize, cluster, sector, out string why);
            if (mft == null || mft.Count == 0) return Fail(why ?? "no runs");

            // If the runs cover less than the valid data length, the read loop would stop short
            // and records would be missing silently.
            long coverage = mft.Sum(r => r.Len) * cluster;
            if (coverage < v.MftValidDataLength)
                return Fail($"runs cover {coverage} < {v.MftValidDataLength}");

            long recordCount = v.MftValidDataLength / recSize;
            // Bounding the count to half of int.MaxValue keeps the per-record arrays, and n
            // itself, inside int range.
            if (recordCount <= RootRecord || recordCount > int.MaxValue / 2)
                return Fail("odd record count");
            int n = (int)recordCount;

            // Large tables give a node only to files and folders of at least 1 MB; everything
            // smaller is folded into its parent's bucket.
            long threshold = n > 300_000 ? 1 << 20 : 0;

            var t = new Table(n, threshold, exts);
            progress.Current = letter + " MFT";
            progress.Fraction = 0;

            // Big sequential reads, 4 MB at a time.
            var meta  = new byte[4 << 20];
            long done = 0;
            foreach (var (lcn, len) in mft)
            {
                long bytes = len * cluster;
                // done < n stops at the valid data length, so clusters allocated beyond it are
                // never parsed.
                for (long at = 0; at < bytes && done < n; at += 4 << 20)
                {
                    token.ThrowIfCancellationRequested();
                    // The last chunk of a run may be shorter than 4 MB. recs then drops any
                    // partial record at its tail.
                    int chunk = (int)Math.Min(4 << 20, bytes - at);
                    if (lcn < 0) Array.Clear(meta, 0, chunk); // sparse hole, unreachable in practice
                    else ReadExact(h, meta.AsSpan(0, chunk), lcn * cluster + at);

                    int recs = chunk / recSize;
                    for (int r = 0; r < recs && done < n; r++, done++)
                        ParseRecord(meta.AsSpan(r * recSize, recSize), (int)done, recSize, t);

                    // Reading the MFT takes the progress bar up to 0.85. Build moves it through
                    // 0.88, 0.93 and 0.97.
                    progress.Fraction = 0.85 * done / n;
                    Interlocked.Exchange(ref progress.Files, done);
                }
            }

            return Build(driveRoot, t, n, exts, progress, token);
        }

        // The tree out of the flat table: first which records reach the root, then the tallies
        // up each parent chain, then the nodes and their links.
        private static DiskDir Build(string driveRoot, Table t, int n, DiskExtTable exts,
                                     DiskScanProgress progress, CancellationToken token)
        {
            // Without an in-use root folder, no record could be placed in the tree.
            if ((t.Flags[RootRecord] & (FInUse | FDir)) != (FInUse | FDir))
                return Fail("root record missing");

            // 0 not yet visited, 1 reaches the root, 2 dropped (not in use, unnamed, orphaned or
            // looping), 3 on the chain being walked. Iterative, so a deep parent chain holds no
            // stack frame per level.
            var seen    = new byte[n];
            seen[RootRecord] = 1;
            var chain   = new List<int>(64);
            for (int i = 0; i < n; i++)
            {
                if (seen[i] != 0) continue;
                if ((t.Flags[i] & (FInUse | FNamed)) != (FInUse | FNamed)) { seen[i] = 2; continue; }
                chain.Clear();
                int k = i;
                byte verdict = 2;
                while (true)
                {
                    // A parent out of range, or a chain deeper than 1024 levels, ends the walk as
                    // dropped.
                    if (k < 0 || k >= n || chain.Count > 1024) break;
                    if (seen[k] != 0) { verdict = seen[k]; break; }
                    if ((t.Flags[k] & (FInUse | FNamed)) != (FInUse | FNamed)) break;
                    chain.Add(k); seen[k] = 3; // on the stack - comes back resolved or orphaned
                    k = t.Parent[k];          // Parent < 0 fails the loop the same way loops do
                }
                // Every record on the chain takes the verdict of the point where the walk stopped.
                // Each record is therefore resolved only once across the whole pass.
                foreach (int c in chain) seen[c] = verdict == 1 ? (byte)1 : (byte)2;
            }

            token.ThrowIfCancellationRequested();
            progress.Fraction = 0.88;

            // Each file's size goes up its whole parent chain, along with the file and folder
            // counts and the newest timestamp; cloud placeholders count as zero bytes.
            var tally = new long[n]; var dTot = new int[n]; var dCnt = new int[n];
            long files = 0, dirs = 0, bytes = 0;
            for (int i = 0; i < n; i++)
            {
                if (i == RootRecord || seen[i] != 1) continue;
                // Cancellation is checked once every 65536 records to keep the hot loop cheap.
                if ((i & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
                bool dir = (t.Flags[i] & FDir) != 0;
                long total = 0;
                if (!dir)
                {
                    total = (t.Flags[i] & FCloud) != 0 ? 0 : t.Sizes[i];
                    // The extension id is resolved only for records that kept their name. Small
                    // files already cached it in ParseRecord.
                    int id = t.ExtIds[i]; if (id < 0) t.ExtIds[i] = id = exts.OfName(t.Names[i] ?? "").Id;
                    exts.List[id].Bytes += total;
                    exts.List[id].Count++;
                    files++; bytes += total;
                }
                else dirs++;

                long ticks = t.Ticks[i];
                int  par   = t.Parent[i];
                // The 1024-step cap matches the reach walk. Any record with seen 1 reached the
                // root within that depth, so the walk stops at the root.
                for (int steps = 0; par >= 0 && par < n && steps < 1024; steps++)
                {
                    tally[par] += total;
                    // File and folder counts are kept apart, so a bucketed folder can later pass
                    // both counts to its parent's bucket.
                    if (dir) dCnt[par]++; else dTot[par]++;
                    if (ticks > t.Ticks[par]) t.Ticks[par] = ticks;
                    if (par == RootRecord) break;
                    par = t.Parent[par];
                }
            }

            token.ThrowIfCancellationRequested();
            progress.Fraction = 0.93;

            // Nodes for every named record at or above the threshold, then each one linked to its
            // parent; whatever got no node of its own is added to the parent's bucket.
            var nodes = new DiskNode[n];
            nodes[RootRecord] = new DiskDir { Name = driveRoot, ModifiedTicks = t.Ticks[RootRecord] };

            for (int i = 0; i < n; i++)
            {
                if (i == RootRecord || seen[i] != 1) continue;
                var nn = t.Names[i];
                // A null name means the record fell below the threshold in ParseRecord. Its size
                // and counts reach the parent through the bucket pass instead.
                if (nn is null) continue; // too small for a node; its name was never kept

                if ((t.Flags[i] & FDir) != 0)
                {
                    if (tally[i] >= t.Threshold)
                        nodes[i] = new DiskDir { Name = nn, ModifiedTicks = t.Ticks[i] };
                }
                else
                {
                    long f = (t.Flags[i] & FCloud) != 0 ? 0 : t.Sizes[i];
                    if (f >= t.Threshold)
                        nodes[i] = new DiskNode { Name = nn, Size = f, ModifiedTicks = t.Ticks[i], Ext = t.ExtIds[i] };
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (i == RootRecord || seen[i] != 1) continue;
                int par = t.Parent[i];
                // A record links only when its parent got a node. Anything under a bucketed folder
                // is already inside that folder's tally.
                if (par < 0 || par >= n || nodes[par] is not DiskDir pd) continue;
                if (nodes[i] is DiskNode node) { pd.Items.Add(node); node.Parent = pd; }
                else
                {
                    var bk = pd.EnsureBucket();
                    // The + 1 counts the folder itself, which got no node of its own.
                    if ((t.Flags[i] & FDir) != 0) { bk.Size += tally[i]; bk.FileCount += dTot[i]; bk.DirCount += dCnt[i] + 1; }
                    else { bk.Size += (t.Flags[i] & FCloud) != 0 ? 0 : t.Sizes[i]; bk.FileCount++; }
                    if (t.Ticks[i] > bk.ModifiedTicks) bk.ModifiedTicks = t.Ticks[i];
                }
            }

            // Each list goes back to exactly its survivors.
            foreach (var node in nodes) if (node is DiskDir d) d.Items.TrimExcess();

            progress.Fraction = 0.97;
            Interlocked.Exchange(ref progress.Files, files);
            Interlocked.Exchange(ref progress.Dirs, dirs);
            Interlocked.Exchange(ref progress.Bytes, bytes);
            return (DiskDir)nodes[RootRecord];
        }

        // One record's attributes, straight into the flat table. Extension records write into
        // their base record's slot.
        private static void ParseRecord(Span<byte> rec, int index, int recSize, Table t)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(rec) != 0x454C4946) return; // "FILE"
            if (!Fixup(rec, recSize)) return;

            ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(rec[22..]);
            if ((flags & FInUse) == 0) return;

            // The low 48 bits of a file reference are the record number; the high 16 bits are a
            // sequence number and are dropped. A base reference of 0 means this record is itself a
            // base record.
            ulong baseRef = BinaryPrimitives.ReadUInt64LittleEndian(rec[32..]) & 0xFFFFFFFFFFFF;
            // Clamped so an oversized reference cannot overflow the cast; the next line then
            // discards anything past the table.
            int recNo = baseRef == 0 ? index : (int)Math.Min(baseRef, int.MaxValue);
            if (recNo >= t.Flags.Length) return;

            // Only the base record sets the in-use and directory flags.
            if (baseRef == 0)
            {
                t.Flags[recNo] |= FInUse;
                if ((flags & FDir) != 0) t.Flags[recNo] |= FDir;
            }

            int  nameUtf = -1, nameLen = 0;
            bool hasAttrList = false;

            for (int a = BinaryPrimitives.ReadUInt16LittleEndian(rec[20..]); a + 16 <= rec.Length;)
            {
                uint type = BinaryPrimitives.ReadUInt32LittleEndian(rec[a..]);
                if (type == 0xFFFFFFFF || type == 0) break;
                int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(rec[(a + 4)..]);
                if (len < 16 || a + len > rec.Length) break;
                bool nonres = rec[a + 8] != 0;
                int  nameSz = rec[a + 9];

                switch (type)
                {
                    case 0x10: // $STANDARD_INFORMATION - last-write time and cloud attributes
                    {
                        if (nonres) break;
                        int siLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(rec[(a + 16)..]);
                        int si    = a + BinaryPrimitives.ReadUInt16LittleEndian(rec[(a + 20)..]);
                        if (siLen < 36 || si + 36 > a + len) break;
                        long modified = BinaryPrimitives.ReadInt64LittleEndian(rec[(si + 8)..]);
                        // NTFS times count 100 ns units from 1601 and DateTime ticks count from
                        // year 1. Adding the fixed offset turns one into the other. Zero or
                        // negative values leave the slot untouched.
                        if (modified > 0) t.Ticks[recNo] = modified + FileTimeToTicks;
                        uint attrs = BinaryPrimitives.ReadUInt32LittleEndian(rec[(si + 32)..]);
                        // offline, recall on open or recall on data access: a cloud placeholder
                        if ((attrs & 0x441000) != 0) t.Flags[recNo] |= FCloud;
                        break;
                    }
                    case 0x20: // $ATTRIBUTE_LIST - the size may still turn up in an extension record
                        // The unnamed $DATA may live only in an extension record. The name is
                        // therefore kept below, even though the size is not known yet.
                        hasAttrList = true;
                        break;

                    case 0x30: // $FILE_NAME - a Win32 or POSIX name replaces a DOS short name
                    {
                        if (nonres) break;
                        int ni = a + BinaryPrimitives.ReadUInt16LittleEndian(rec[(a + 20)..]);
                        if (ni + 66 > a + len) break;
                        int cchar = rec[ni + 64], ns = rec[ni + 65];
                        if (ni + 66 + cchar * 2 > a + len) break;
                        // An existing name is replaced only when it is a DOS short name (namespace
                        // 2) and the new one is not. Otherwise the first name seen stays, so hard
                        // links keep their first parent.
                        if ((t.Flags[recNo] & FNamed) != 0 && (t.NameNs[recNo] != 2 || ns == 2)) break;
                        ulong par = BinaryPrimitives.ReadUInt64LittleEndian(rec[ni..]) & 0xFFFFFFFFFFFF;
                        t.Flags[recNo] |= FNamed;
                        t.NameNs[recNo] = (byte)ns;
                        // A parent number at or beyond int.MaxValue becomes -1. Build treats that
                        // record as orphaned.
                        t.Parent[recNo] = par < int.MaxValue ? (int)par : -1;
                        nameUtf = ni + 66; nameLen = cchar;
                        break;
                    }
                    case 0x80: // $DATA - only the unnamed stream sets the size
                    {
                        if (nameSz != 0) break;
                        if (nonres)
                        {
                            // The data size at offset 48 is meaningful only in the extent that
                            // starts at VCN 0. Later extents of a fragmented file must not
                            // overwrite it.
                            if (BinaryPrimitives.ReadInt64LittleEndian(rec[(a + 16)..]) == 0) // LowVcn 0: the allocation head
                                t.Sizes[recNo] = BinaryPrimitives.ReadInt64LittleEndian(rec[(a + 48)..]);
                        }
                        else t.Sizes[recNo] = BinaryPrimitives.ReadUInt32LittleEndian(rec[(a + 16)..]);
                        break;
                    }
                }
                a += len;
            }

            if (nameUtf < 0) return; // no $FILE_NAME in this record

            var span   = MemoryMarshal.Cast<byte, char>(rec.Slice(nameUtf, nameLen * 2));
            var folder = (t.Flags[recNo] & FDir) != 0;

            // The name is kept whenever the record may still earn a node: folders, extension
            // records, records whose size may come later, or no threshold at all.
            if (folder || baseRef != 0 || hasAttrList
                || t.Threshold == 0 || t.Sizes[recNo] >= t.Threshold)
            {
                t.Names[recNo] = new string(span);

                // The extension is looked up in Build, once the name is final.
                if (!folder) t.ExtIds[recNo] = -1;
                return;
            }

            // Too small for a node: only the extension is needed, for the totals.
            t.Names[recNo] = null;
            // Small files keep only the extension id. Build's tally pass then never needs the
            // string, and the name array holds no memory for them.
            t.ExtIds[recNo] = t.Exts.OfName(span).Id;
        }

        // ---- runlists ------------------------------------------------------

        // The MFT's own runs in VCN order - through its $ATTRIBUTE_LIST when the runs spill into
        // extension records.
        private static List<(long Lcn, long Len)> MftExtents(
            SafeFileHandle h, byte[] rec0, int recSize, int cluster, int sector, out string why)
        {
            why = null;
            var runs     = new List<(long Vcn, long Lcn, long Len)>();
            byte[] list  = null;

            var rec = rec0.AsSpan(0, recSize);
            for (int a = BinaryPrimitives.ReadUInt16LittleEndian(rec[20..]);
                 a + 16 <= rec.Length;)
            {
                uint type = BinaryPrimitives.ReadUInt32LittleEndian(rec[a..]);
                if (type == 0xFFFFFFFF || type == 0) break;
                int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(rec[(a + 4)..]);
                if (len < 16 || a + len > rec.Length) break;
                var attr = rec.Slice(a, len);

                if (type == 0x80 && attr[9] == 0 && attr[8] != 0)
                { if (!DecodeRuns(attr, runs)) { why = "bad $MFT runlist"; return null; } }

                if (type == 0x20)
                    list = attr[8] != 0 ? ReadNonResident(h, attr, cluster, sector)
                                        : ResidentValue(attr).ToArray();

                a += len;
            }

            // Unnamed $DATA entries of the attribute list that live in other records.
            if (list != null)
            {
                var refs = new SortedSet<long>();
                for (int p = 0; p + 26 <= list.Length;)
                {
                    uint type = BinaryPrimitives.ReadUInt32LittleEndian(list.AsSpan(p));
                    int  len  = BinaryPrimitives.ReadUInt16LittleEndian(list.AsSpan(p + 4));
                    if (len < 26) break;
                    int  nameLen = list[p + 6];
                    ulong fr  = BinaryPrimitives.ReadUInt64LittleEndian(list.AsSpan(p + 16)) & 0xFFFFFFFFFFFF;
                    if (type == 0x80 && nameLen == 0 && fr != 0) refs.Add((long)fr);
                    p += len;
                }

                // Each extension record is located through the runs known so far, read, and its
                // $DATA runs added.
                var rb = new byte[Math.Max(cluster, recSize) * 2];
                foreach (long er in refs)
                {
                    // The extension record's byte offset inside the MFT is turned into a VCN. With
                    // 1024-byte records and 4096-byte clusters, record 40 sits at byte 40960,
                    // which is VCN 10.
                    long at = er * recSize;
                    long cv = at / cluster;
                    long lcn = -1;
                    foreach (var (vcn, l, len) in runs)
                        if (cv >= vcn && cv < vcn + len && l >= 0) { lcn = l + (cv - vcn); break; }
                    if (lcn < 0) { why = $"extension record {er} outside known MFT"; return null; }

                    int off  = (int)(at % cluster);
                    // The read is widened to whole clusters. An offset of 512 with a 1024-byte
                    // record and 4096-byte clusters reads 4096 bytes.
                    int span = (off + recSize + cluster - 1) / cluster * cluster;
                    ReadExact(h, rb.AsSpan(0, span), lcn * cluster);
                    var er2 = rb.AsSpan(off, recSize);
                    if (BinaryPrimitives.ReadUInt32LittleEndian(er2) != 0x454C4946 || !Fixup(er2, recSize))
                        { why = $"extension record {er} unreadable"; return null; }

                    for (int b = BinaryPrimitives.ReadUInt16LittleEndian(er2[20..]);
                         b + 16 <= er2.Length;)
                    {
                        uint type = BinaryPrimitives.ReadUInt32LittleEndian(er2[b..]);
                        if (type == 0xFFFFFFFF || type == 0) break;
                        int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(er2[(b + 4)..]);
                        if (len < 16 || b + len > er2.Length) break;
                        if (type == 0x80 && er2[b + 9] == 0 && er2[b + 8] != 0 &&
                            !DecodeRuns(er2.Slice(b, len), runs))
                            { why = "bad extension runlist"; return null; }
                        b += len;
                    }
                }
            }

            // Sorted by VCN, the runs must follow on from 0 without a gap.
            runs.Sort((x, y) => x.Vcn.CompareTo(y.Vcn));
            long expect = 0;
            var plan = new List<(long Lcn, long Len)>(runs.Count);
            foreach (var (vcn, l, len) in runs)
            {
                if (vcn != expect) { why = $"gap in MFT runs at vcn {expect}"; return null; }
                plan.Add((l, len));
                expect += len;
            }
            return plan;
        }

        private static bool DecodeRuns(ReadOnlySpan<byte> attr, List<(long, long, long)> output)
        {
            // The starting VCN comes from the attribute header, so runs decoded from several
            // extension records line up by VCN and not by decode order.
            long vcn    = BinaryPrimitives.ReadInt64LittleEndian(attr[16..]);
            int  p      = BinaryPrimitives.ReadUInt16LittleEndian(attr[32..]);
            int  end    = attr.Length;
            long lcn    = 0;
            while (p < end)
            {
                byte header = attr[p];
                if (header == 0) break;
                // The low nibble gives the byte width of the run length and the high nibble the
                // width of the LCN delta. A header of 0x21 means a 1-byte length followed by a
                // 2-byte delta.
                int lenSize = header & 0xF, offSize = header >> 4;
                p++;
                if (lenSize == 0 || lenSize > 8 || offSize > 8 || p + lenSize + offSize > end)
                    return false;
                long len = 0;
                for (int i = 0; i < lenSize; i++) len |= (long)attr[p + i] << (8 * i);
                p += lenSize;

                // With no offset field the run is sparse. It is stored with LCN -1 and the running
                // LCN is left unchanged for the next delta.
                if (offSize == 0) { output.Add((vcn, -1, len)); vcn += len; continue; } // hole

                long deltaV = 0;
                for (int i = 0; i < offSize; i++) deltaV |= (long)attr[p + i] << (8 * i);
                // The delta is signed and relative to the previous run's LCN. Bytes 0x00 0xF0 with
                // offSize 2 sign-extend to -4096. At width 8 the shift would wrap, so no extension
                // is applied there.
                if ((attr[p + offSize - 1] & 0x80) != 0 && offSize < 8) deltaV |= -1L << (8 * offSize);
                p += offSize;

                lcn += deltaV;
                output.Add((vcn, lcn, len));
                vcn += len;
            }
            return true;
        }

        // A resident attribute's value, or empty when it would overrun the attribute.
        private static ReadOnlySpan<byte> ResidentValue(ReadOnlySpan<byte> attr)
        {
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(attr[16..]);
            int off = BinaryPrimitives.ReadUInt16LittleEndian(attr[20..]);
            return off + len <= attr.Length ? attr.Slice(off, len) : default;
        }

        private static byte[] ReadNonResident(SafeFileHandle h, ReadOnlySpan<byte> attr, int cluster, int sector)
        {
            long size = BinaryPrimitives.ReadInt64LittleEndian(attr[48..]);
            var  runs = new List<(long, long, long)>();
            // Attribute lists larger than 64 MB, or a bad runlist, yield an empty list, and only
            // the base record's runs are used.
            if (size <= 0 || size > 64 << 20 || !DecodeRuns(attr, runs)) return Array.Empty<byte>();
            var raw   = new byte[runs.Sum(r => r.Item3) * cluster];
            long fp   = 0;
            foreach (var (_, lcn, len) in runs)
            {
                if (lcn >= 0) ReadExact(h, raw.AsSpan((int)fp, (int)(len * cluster)), lcn * cluster);
                fp += len * cluster;
            }
            // The clusters are read whole, then trimmed to the attribute's real size.
            return raw.AsSpan(0, (int)Math.Min(size, raw.Length)).ToArray();
        }

        // ---- low level -----------------------------------------------------

        private static bool Fixup(Span<byte> rec, int recSize)
        {
            int usaOffset = BinaryPrimitives.ReadUInt16LittleEndian(rec[4..]);
            int usaCount  = BinaryPrimitives.ReadUInt16LittleEndian(rec[6..]);
            if (usaCount < 2 || usaOffset + usaCount * 2 > recSize) return false;
            // The update sequence array holds one tag plus one saved word per sector, so the
            // record splits into usaCount - 1 strides. A 1024-byte record with usaCount 3 has a
            // 512-byte stride, and the words at offsets 510 and 1022 must equal the tag.
            int  step = recSize / (usaCount - 1);
            ushort tag = BinaryPrimitives.ReadUInt16LittleEndian(rec[usaOffset..]);
            for (int i = 1; i < usaCount; i++)
            {
                // The last two bytes of each stride were overwritten with the tag on write. A
                // mismatch means a torn or stale sector, so the record is rejected rather than
                // parsed.
                int p = i * step - 2;
                if (p + 2 > recSize || BinaryPrimitives.ReadUInt16LittleEndian(rec[p..]) != tag) return false;
                // The saved original bytes go back in place before any attribute is read. Parsing
                // before fixup would read tag bytes in the middle of attribute data.
                rec[p]     = rec[usaOffset + i * 2];
                rec[p + 1] = rec[usaOffset + i * 2 + 1];
            }
            return true;
        }

        private static void ReadExact(SafeFileHandle h, Span<byte> buffer, long offset)
        {
            int got = 0;
            while (got < buffer.Length)
            {
                int n = RandomAccess.Read(h, buffer[got..], offset + got);
                // This exception reaches TryScan, whose message becomes LastFailure. A short read
                // therefore refuses the whole volume.
                if (n <= 0) throw new IOException("Short read on volume");
                got += n;
            }
        }

        private static DiskDir Fail(string why)
        {
            LastFailure = why;
            return null;
        }

    }
}
