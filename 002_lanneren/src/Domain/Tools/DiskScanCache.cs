/*
 * Saves a finished disk scan as one GZip-compressed binary file per target and reads it back into
 * a tree. Save writes a header, the extension table, then every node in pre-order tagged by kind;
 * Load reads the same sequence and rebuilds parent links with a stack of directories still
 * awaiting children. ReadHeader serves both Peek and Load, so Save, ReadHeader and Load must keep
 * one field order.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace lanneren.Domain.Tools
{
    /// <summary>
    /// Persisted disk scans, so a scan can be shown again without re-walking the drive. One GZip-compressed
    /// file per scanned target in the given folder.
    /// </summary>
    internal static class DiskScanCache
    {
        private const uint Magic = 0x4D445753;   // "SWDM" on disk
        private const int Version = 2;
        private const int KeepFiles = 6;         // scans worth keeping on disk across all drives
        /// <summary>
        /// The name comes from the first 8 bytes of a SHA-1 of the full path, trailing backslashes
        /// removed and upper-cased, as 16 lowercase hex digits, so targets differing only in case
        /// or a trailing backslash share one file.
        /// </summary>
        private static string FileFor(string dir, string target)
            => Path.Combine(dir, "scan-" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(target).TrimEnd('\\').ToUpperInvariant())), 0, 8).ToLowerInvariant() + ".bin");

        /// <summary>The most recently written scan, to restore at startup without re-walking the drive. The name lives in "last.txt".</summary>
        public static string? LastTarget(string dir)
        {
            try { var f = Path.Combine(dir, "last.txt"); return File.Exists(f) ? File.ReadAllText(f).Trim() : null; }
            catch { return null; }
        }

        /// <summary>Cheap read of a cache's header (date, file count) without loading the tree.</summary>
        public static Info? Peek(string dir, string target)
        {
            try
            {
                var file = FileFor(dir, target);
                if (!File.Exists(file)) return null;
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var gz = new GZipStream(fs, CompressionMode.Decompress);
                using var r = new BinaryReader(gz, Encoding.UTF8);
                // Only the header is decompressed before the streams are disposed; a bad magic or
                // version, or any read error, gives null.
                return ReadHeader(r, out _, out _, out _);
            }
            catch { return null; }
        }

        /// <summary>Writes atomically: a scan cancelled mid-write would otherwise leave a truncated file behind as the only cache.</summary>
        public static void Save(string dir, DiskScanResult result, CancellationToken token)
        {
            Directory.CreateDirectory(dir);
            var target = result.Root.Name;
            var file = FileFor(dir, target);
            // Everything goes to a .tmp file first; the finally block removes it whenever the move
            // below did not happen.
            var tmp = file + ".tmp";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
                using (var w = new BinaryWriter(gz, Encoding.UTF8))
                {
                    w.Write(Magic);
                    w.Write(Version);
                    w.Write(target);
                    w.Write(result.ScannedUtc.Ticks);
                    w.Write(result.Elapsed.Ticks);
                    w.Write(result.Method == "cache" ? "dir" : result.Method);   // never chain a re-saved cache as its own method
                    w.Write(result.UnreadableDirs);
                    w.Write(result.Root.FileCount);
                    w.Write(result.Root.Size);
                    w.Write(result.SmallThreshold);
                    var exts = result.Exts;
                    w.Write(exts.Count);
                    foreach (var e in exts)
                    {
                        w.Write(e.Name);
                        w.Write7BitEncodedInt64(Math.Max(0, e.Bytes));
                        w.Write7BitEncodedInt64(Math.Max(0, e.Count));
                    }
                    // Nodes are written in pre-order: a directory record carries its child count
                    // and its children follow it, which lets Load rebuild the tree without end
                    // markers.
                    var stack = new Stack<DiskNode>();
                    stack.Push(result.Root);
                    int tick = 0;
                    while (stack.Count > 0)
                    {
                        // The mask wraps tick every 16384 nodes, so cancellation is checked once
                        // per 16384 nodes rather than on each.
                        if (((tick = (tick + 1) & 0x3FFF) == 0)) token.ThrowIfCancellationRequested();
                        var n = stack.Pop();
                        if (n is DiskBucket bk)
                        {
                            // Tag 3 is a bucket: no name, just its modified time and totals.
                            w.Write((byte)3);
                            w.Write(bk.ModifiedTicks);
                            w.Write7BitEncodedInt64(bk.Size);
                            w.Write7BitEncodedInt64(bk.FileCount);
                            w.Write7BitEncodedInt64(bk.DirCount);
                            continue;
                        }
                        if (n is DiskDir dir2)
                        {
                            // Tag 1 is a readable directory, 2 one that could not be read. Its
                            // child count includes its bucket when it has one, since the bucket is
                            // one of its Items.
                            w.Write((byte)(dir2.Unread ? 2 : 1));
                            w.Write(dir2.Name);
                            w.Write(dir2.ModifiedTicks);
                            w.Write7BitEncodedInt(dir2.Items.Count);
                            // Children are pushed last to first so they pop, and are written, in
                            // their original order.
                            for (int i = dir2.Items.Count - 1; i >= 0; i--) stack.Push(dir2.Items[i]);
                            continue;
                        }
                        w.Write((byte)0);
                        w.Write(n.Name);
                        w.Write(n.ModifiedTicks);
                        w.Write7BitEncodedInt64(n.Size);
                        w.Write7BitEncodedInt(n.Ext + 1);   // 0 = no extension
                    }
                }
                File.Move(tmp, file, true);   // a cancel or crash mid-compress leaves the old cache whole, not a corrupt one
                // last.txt and pruning follow only a completed move, so a cancelled or failed save
                // leaves both untouched.
                File.WriteAllText(Path.Combine(dir, "last.txt"), target);
                Prune(dir);
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        /// <summary>Null when there is no cache for this target or it can't be read back.</summary>
        public static DiskScanResult? Load(string dir, string target, CancellationToken token)
        {
            var file = FileFor(dir, target);
            if (!File.Exists(file)) return null;
            // Any failure in here except cancellation deletes the cache file and returns null;
            // cancellation is rethrown and leaves the file in place.
            try
            {
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
                using var gz = new GZipStream(fs, CompressionMode.Decompress);
                using var r = new BinaryReader(new BufferedStream(gz, 64 * 1024), Encoding.UTF8);
                var info = ReadHeader(r, out var elapsed, out var unreadable, out var method);
                // A header failing the magic or version check, or naming another target than asked
                // (ignoring case), yields null without deleting the file.
                if (info is null || !string.Equals(info.Target, target, StringComparison.OrdinalIgnoreCase)) return null;
                var smallThreshold = r.ReadInt64();   // mirrors result.SmallThreshold
                var exts = new DiskExtTable();
                int extCount = r.ReadInt32();
                // Example: if the file lists ".png" at index 0 and this run's table gives .png id
                // 5, remap[0] is 5 and every file record storing 1 gets Ext 5.
                var remap = new int[extCount];   // cached ext index -> this run's table (ids may not line up)
                for (int i = 0; i < extCount; i++)
                {
                    remap[i] = exts.IdOfExt(r.ReadString());
                    var e = exts.List[remap[i]];
                    e.Bytes += r.Read7BitEncodedInt64();
                    e.Count += r.Read7BitEncodedInt64();
                }
                DiskDir? root = null;
                // Each entry is a directory and how many of its children are still unread; the top
                // is always the directory the next record belongs to.
                var stack = new Stack<(DiskDir Dir, int Left)>();
                int tick = 0;
                // Example: root holding a file and a directory with one file. Root is pushed as
                // (root, 2); the file pops it and pushes (root, 1); the directory pops it and is
                // pushed as (dir, 1); its file pops that, the stack is empty and the loop ends.
                do
                {
                    if (((tick = (tick + 1) & 0x3FFF) == 0)) token.ThrowIfCancellationRequested();
                    var kind = r.ReadByte();
                    DiskNode node;
                    int childCount = 0;
                    if (kind == 3)
                    {
                        var modified = r.ReadInt64();
                        node = new DiskBucket { ModifiedTicks = modified, Size = r.Read7BitEncodedInt64(), FileCount = r.Read7BitEncodedInt64(), DirCount = r.Read7BitEncodedInt64() };
                        var (dir2, left) = stack.Pop();
                        dir2.Items.Add(node);
                        dir2.Bucket = (DiskBucket)node;
                        node.Parent = dir2;
                        if (left > 1) stack.Push((dir2, left - 1));
                        continue;
                    }
                    var name = r.ReadString();
                    var nodeModified = r.ReadInt64();
                    if (kind == 0)
                    {
                        var size = r.Read7BitEncodedInt64();
                        var x = r.Read7BitEncodedInt() - 1;
                        // A stored 0 decodes to -1, no extension; an index outside the cached
                        // table also becomes -1.
                        node = new DiskNode { Name = name, ModifiedTicks = nodeModified, Size = size, Ext = x < 0 || x >= remap.Length ? -1 : remap[x] };
                    }
                    else
                    {
                        childCount = r.Read7BitEncodedInt();
                        node = new DiskDir { Name = name, ModifiedTicks = nodeModified, Unread = kind == 2, Items = new List<DiskNode>(childCount) };
                    }
                    if (root is null)
                    {
                        // The first record must be a directory: a file there throws, a bucket
                        // fails on the empty stack, and both end in the catch below.
                        root = node as DiskDir ?? throw new InvalidDataException("root");
                    }
                    else
                    {
                        var (dir2, left) = stack.Pop();
                        dir2.Items.Add(node);
                        node.Parent = dir2;
                        if (left > 1) stack.Push((dir2, left - 1));
                    }
                    // An empty directory is never pushed, so it claims no further records.
                    if (node is DiskDir nd && childCount > 0) stack.Push((nd, childCount));
                } while (stack.Count > 0);
                DiskUsageScanner.Summarize(root!);
                DiskUsageScanner.RankExtensions(exts.List);
                return new DiskScanResult(root!, exts) { SmallThreshold = smallThreshold, Elapsed = elapsed, UnreadableDirs = unreadable, Method = "cache", ScannedUtc = info.ScannedUtc };
            }
            catch (OperationCanceledException) { throw; }
            catch { try { File.Delete(file); } catch { } return null; }
        }

        private static Info? ReadHeader(BinaryReader r, out TimeSpan elapsed, out int unreadable, out string method)
        {
            // The out values are set first so they are assigned even on the early null return.
            elapsed = TimeSpan.Zero; unreadable = 0; method = "";
            if (r.ReadUInt32() != Magic || r.ReadInt32() != Version) return null;
            var target = r.ReadString();
            var when = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
            elapsed = new TimeSpan(r.ReadInt64());
            method = r.ReadString();
            unreadable = r.ReadInt32();
            long files = r.ReadInt64();
            long size = r.ReadInt64();
            return new Info(target, when, files, size, method);
        }

        private static void Prune(string dir)
        {
            try
            {
                // Keeps the KeepFiles newest scan files by last write time across all targets and
                // deletes the rest; a file that cannot be deleted ends the pass silently.
                foreach (var f in new DirectoryInfo(dir).GetFiles("scan-*.bin").OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepFiles))
                    f.Delete();
            }
            catch { }
        }

        public sealed record Info(string Target, DateTime ScannedUtc, long Files, long Size, string Method);
    }
}
