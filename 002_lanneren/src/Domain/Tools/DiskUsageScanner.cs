using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace lanneren.Domain.Tools;

/// <summary>
/// WinDirStat-style scanning. The directory walk never opens or stats a file:
/// every size and timestamp comes back with the listing itself.
/// </summary>
internal static class DiskUsageScanner {
    /// <summary>
    /// Also caps the scan thread count.
    /// </summary>
    public const int PaletteSize = 12;
    /// <summary>
    /// Equal to 1 MiB (1,048,576 bytes).
    /// </summary>
    public const long SmallThreshold = 1 << 20;

    /// <summary>Above this many files a tree that has no buckets yet is pruned
    /// with the 1 MiB <see cref="SmallThreshold"/>, to keep it small enough to
    /// treemap and re-rank.</summary>
    public const int KeepAllUpToFiles = 250_000;

    /// <summary>Cloud placeholder attributes. A file carrying any of them
    /// (recall-on-data-access, recall-on-open, offline = 0x44_1000) reports a
    /// size that is not on this disk, so the directory walk counts it as
    /// empty.</summary>
    internal const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
    internal const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    internal const FileAttributes CloudOnlyMask = (FileAttributes)0x00441000;

    public static DiskScanResult Scan(
        string rootPath, DiskScanProgress progress, CancellationToken token, bool allowMft = true) {
        var clock = Stopwatch.StartNew();
        string root = Path.GetFullPath(rootPath);
        var exts = new DiskExtTable();

        DiskDir? tree = null;
        string method = "dir";
        int unread = 0;
        bool cancelled = false;

        // Drive roots go through the Master File Table first. Anything the
        // parser cannot take falls back to the directory walk.
        try {
            if (allowMft && IsDriveRoot(root)) {
                tree = NtfsMftReader.TryScan(root, exts, progress, token);
                if (tree != null) method = "mft";
            }
            if (tree == null) {
                tree = new DiskDir { Name = root };
                try { tree.ModifiedTicks = Directory.GetLastWriteTimeUtc(root).Ticks; } catch { }
                unread = ScanTree(tree, root, exts, progress, token);
            }
        } catch (OperationCanceledException) {
            cancelled = true;
        }
        // A cancelled scan still returns a tree, possibly empty, so callers never receive a null
        // tree.
        tree ??= new DiskDir { Name = root };
        cancelled |= token.IsCancellationRequested;

        Summarize(tree);
        // A tree that already holds buckets was pruned at SmallThreshold, so the result reports
        // that threshold even though no new pruning happens here.
        long threshold = HasBuckets(tree) ? SmallThreshold : 0;

        // Past KeepAllUpToFiles small files are lumped into per-directory
        // buckets so the tree stays small enough to summarise and re-rank.
        if (threshold == 0 && tree.FileCount > KeepAllUpToFiles) {
            threshold = SmallThreshold;
            Prune(tree, threshold);
            Summarize(tree);
        }

        RankExtensions(exts.List);

        return new DiskScanResult(tree, exts) {
            SmallThreshold = threshold,
            Elapsed = clock.Elapsed,
            UnreadableDirs = unread,
            Cancelled = cancelled,
            Method = method,
            ScannedUtc = DateTime.UtcNow,
        };
    }

    /// <summary>Rescans a single folder with the directory walk. The fresh
    /// subtree is only pruned past <see cref="KeepAllUpToFiles"/>; the caller
    /// merges it into the existing result (<see cref="Replace"/>).</summary>
    public static DiskDir? RescanFolder(
        DiskDir old, DiskExtTable exts, CancellationToken token) {
        string path = old.FullPath;
        if (!Directory.Exists(path)) return null;
        var fresh = new DiskDir { Name = old.Name, Parent = old.Parent, ModifiedTicks = old.ModifiedTicks };
        ScanTree(fresh, path, exts, new DiskScanProgress(), token);
        // The walk added every file to the table; Replace adds the kept files back when it splices.
        SubtractExts(fresh, exts.List);
        Summarize(fresh);
        if (fresh.FileCount > KeepAllUpToFiles) {
            Prune(fresh, SmallThreshold);
            Summarize(fresh);
        }
        return fresh;
    }

    private static bool IsDriveRoot(string path) {
        string? root = Path.GetPathRoot(path);
        return root is { Length: 3 } && root[1] == ':'
            && string.Equals(path.TrimEnd('\\'), root.TrimEnd('\\'),
                             StringComparison.OrdinalIgnoreCase);
    }

    // -- enumeration ------------------------------------------------------

    /// <summary>One thread per processor (at least 4, at most
    /// <see cref="PaletteSize"/>) shares a work stack, so the walk is
    /// parallel. A thread only stops once nothing is queued or being read
    /// any more, so the last worker still holding a directory always gets to
    /// drain it. The ConcurrentStack push/pop pair is the publish/consume
    /// fence: a node is written before the work item is pushed and read only
    /// after it is popped.</summary>
    private static int ScanTree(DiskDir root, string rootPath, DiskExtTable exts,
        DiskScanProgress progress, CancellationToken token) {
        var work = new ConcurrentStack<(DiskDir Dir, string Path)>();
        work.Push((root, rootPath));
        // Counts directories queued or being read. Workers exit only when it reaches zero, so it
        // is raised before children are pushed and lowered only after a directory is fully read.
        int pending = 1;            // dirs queued or being read; 0 = the walk is done
        int unreadable = 0;

        int threads = Math.Clamp(Environment.ProcessorCount, 4, PaletteSize);
        var pool = new Thread[threads];
        for (int t = 0; t < threads; t++) {
            pool[t] = new Thread(() => {
                var spin = new SpinWait();
                while (Volatile.Read(ref pending) > 0 && !token.IsCancellationRequested) {
                    // An empty stack does not mean the walk is over: another thread may still be
                    // reading a directory that will push more work, so the worker spins and
                    // re-checks pending.
                    if (!work.TryPop(out var item)) { spin.SpinOnce(30); continue; }
                    spin.Reset();
                    try {
                        if (!ReadDir(item.Dir, item.Path, exts, progress, work, ref pending))
                            Interlocked.Increment(ref unreadable);
                    } finally {
                        // Decrementing in finally keeps pending accurate even if ReadDir throws; a
                        // missed decrement would leave every worker spinning forever.
                        Interlocked.Decrement(ref pending);
                    }
                }
            }) { IsBackground = true, Name = "DiskScan" + t, Priority = ThreadPriority.BelowNormal };
            pool[t].Start();
        }
        foreach (var thread in pool) thread.Join();

        // Workers exit quietly on cancellation, so the cancel is raised here, after all threads
        // have joined and no node is still being written.
        token.ThrowIfCancellationRequested();
        return unreadable;
    }

    /// <summary>Lists one directory, files into the node and subdirectories
    /// onto the work stack. Returns false when reading it failed.</summary>
    private static bool ReadDir(
        DiskDir dir, string path, DiskExtTable exts, DiskScanProgress progress,
        ConcurrentStack<(DiskDir Dir, string Path)> work, ref int pending) {

        progress.Current = path;
        bool readable = true;
        List<(DiskDir, string)>? deeper = null;

        try {
            var entries = new FileSystemEnumerable<Entry>(
                path,
                (ref FileSystemEntry e) => new Entry(e.FileName.ToString(), e.IsDirectory,
                    e.Length, e.Attributes,
                    // The listing's write time is kept as UTC ticks.
                    e.LastWriteTimeUtc.UtcTicks),
                Options);

            foreach (var entry in entries) {
                if (entry.IsDir) {
                    string sub = Path.Combine(path, entry.Name);
                    // A junction/symlink target is another volume or a cycle,
                    // not file space reachable from here.
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0 && IsLink(sub)) continue;
                    var node = new DiskDir { Name = entry.Name, Parent = dir, ModifiedTicks = entry.Ticks };
                    dir.Items.Add(node);
                    (deeper ??= new List<(DiskDir, string)>()).Add((node, sub));
                } else {
                    // Cloud placeholders count as empty: their listed size is
                    // not stored on this disk.
                    long bytes = (entry.Attributes & CloudOnlyMask) != 0 ? 0 : entry.Length;
                    var ext = exts.OfName(entry.Name);
                    ext.Add(bytes);
                    dir.Items.Add(new DiskNode {
                        Name = entry.Name,
                        Parent = dir,
                        Size = bytes,
                        ModifiedTicks = entry.Ticks,
                        Ext = ext.Id,
                    });
                    Interlocked.Increment(ref progress.Files);
                    Interlocked.Add(ref progress.Bytes, bytes);
                }
            }
        } catch (Exception) {
            // Locked due to protection, permissions, etc.
            dir.Unread = true;
            readable = false;
        }

        dir.Items.TrimExcess();
        Interlocked.Increment(ref progress.Dirs);

        if (deeper != null) {
            // Pending is raised before the push, so it never drops to zero while children are
            // about to be queued; reversing these two lines could let idle workers exit early.
            Interlocked.Add(ref pending, deeper.Count);
            work.PushRange(deeper.ToArray());
        }
        return readable;
    }

    private static bool IsLink(string path) {
        try { return new DirectoryInfo(path).LinkTarget != null; }
        catch { return true; }
    }

    /// <summary>Sums sizes, file and directory counts and newest times
    /// bottom-up: directories are collected parent-first, so walking the list
    /// in reverse finishes every child before its parent. Each directory's
    /// items are sorted by size, largest first, and its Ext becomes the
    /// extension of the largest file below it.</summary>
    public static void Summarize(DiskDir root) {
        var order = new List<DiskDir>();
        var stack = new Stack<DiskDir>();
        stack.Push(root);
        while (stack.Count > 0) {
            var d = stack.Pop();
            order.Add(d);
            foreach (var c in d.Items) if (c is DiskDir sub) stack.Push(sub);
        }

        var top = new Dictionary<DiskDir, long>(order.Count);
        // Walking in reverse works because every child was added to order after its parent.
        for (int i = order.Count - 1; i >= 0; i--) {
            var d = order[i];
            long size = 0, files = 0, dirs = 0, best = -1, newest = d.ModifiedTicks;
            int bestExt = -1;
            foreach (var c in d.Items) {
                if (c is DiskDir sub) {
                    // The +1 counts the subdirectory itself along with everything under it.
                    dirs += sub.DirCount + 1;
                    files += sub.FileCount;
                    // top holds the largest single file below each directory; -1 marks a directory
                    // with no files, which never wins against a real file.
                    long subBest = top.TryGetValue(sub, out long b) ? b : -1;
                    // A bucket never supplies Ext, because the files it lumps together have no
                    // single extension.
                    if (subBest > best) { best = subBest; bestExt = sub.Ext; }
                } else if (c is DiskBucket bkt) {
                    files += bkt.FileCount;
                    dirs += bkt.DirCount;
                } else {
                    files++;
                    if (c.Size > best) { best = c.Size; bestExt = c.Ext; }
                }
                size += c.Size;
                if (c.ModifiedTicks > newest) newest = c.ModifiedTicks;
            }
            d.Size = size;
            d.FileCount = files;
            d.DirCount = dirs;
            d.Ext = bestExt;
            d.ModifiedTicks = newest;
            top[d] = best;
            d.Items.Sort((x, y) => y.Size.CompareTo(x.Size));
        }
    }

    /// <summary>True once any directory in the tree holds a
    /// <see cref="DiskBucket"/>.</summary>
    private static bool HasBuckets(DiskDir root) {
        var stack = new Stack<DiskDir>();
        stack.Push(root);
        while (stack.Count > 0) {
            var d = stack.Pop();
            if (d.Bucket != null) return true;
            foreach (var c in d.Items) if (c is DiskDir sub) stack.Push(sub);
        }
        return false;
    }

    /// <summary>Lump every item under <paramref name="threshold"/> into a per
    /// directory <see cref="DiskBucket"/> that carries its size, file and
    /// directory counts and newest time. The caller summarises the tree
    /// again afterwards.</summary>
    public static void Prune(DiskDir root, long threshold) {
        var stack = new Stack<DiskDir>();
        stack.Push(root);
        while (stack.Count > 0) {
            var d = stack.Pop();
            List<DiskNode>? kept = null;
            for (int i = 0; i < d.Items.Count; i++) {
                var c = d.Items[i];
                // Buckets themselves are never re-bucketed.
                if (c is DiskBucket || c.Size >= threshold) {
                    kept?.Add(c);
                    if (c is DiskDir sub) stack.Push(sub);
                    continue;
                }
                // The kept list is created only when the first item is folded; the items before it
                // are copied, so directories that lose nothing keep their original list.
                if (kept == null) {
                    kept = new List<DiskNode>(d.Items.Count);
                    for (int k = 0; k < i; k++) kept.Add(d.Items[k]);
                }
                var b = d.Bucket ??= new DiskBucket { Parent = d };
                b.Size += c.Size;
                if (c is DiskDir gone) { b.FileCount += gone.FileCount; b.DirCount += gone.DirCount + 1; }
                else b.FileCount++;
                if (c.ModifiedTicks > b.ModifiedTicks) b.ModifiedTicks = c.ModifiedTicks;
                // The folded node is unlinked from its parent, and Detach relies on this: if
                // Items.Remove fails, the node is assumed to sit in the parent's bucket.
                c.Parent = null;
            }
            if (kept == null) continue;
            // The bucket joins the kept items once.
            if (d.Bucket != null && !kept.Contains(d.Bucket)) kept.Add(d.Bucket);
            kept.TrimExcess();
            d.Items = kept;
        }
    }

    /// <summary>Palette colour = rank by bytes. Everything past the palette
    /// gets no colour (-1).</summary>
    public static void RankExtensions(List<DiskExt> exts) {
        foreach (var e in exts) e.Color = -1;
        int rank = 0;
        // Extensions with zero bytes never get a colour, even when fewer than PaletteSize
        // extensions have bytes.
        foreach (var e in exts.Where(x => x.Bytes > 0).OrderByDescending(x => x.Bytes).Take(PaletteSize))
            e.Color = rank++;
    }

    // -- queries ----------------------------------------------------------

    /// <summary>The N biggest files whose extension is enabled (and,
    /// optionally, whose name contains a filter), biggest first. Bounded
    /// min-heap: O(files · log N).</summary>
    public static List<DiskNode> LargestFiles(
        DiskDir root, int count, bool[]? extMask = null, string? nameContains = null,
        CancellationToken token = default) {
        bool byName = !string.IsNullOrEmpty(nameContains);
        var heap = new PriorityQueue<DiskNode, long>();
        var stack = new Stack<DiskDir>();
        stack.Push(root);
        int seen = 0;
        while (stack.Count > 0) {
            // Cancellation is checked once every 1024 directories, not once per file.
            if ((++seen & 1023) == 0) token.ThrowIfCancellationRequested();
            foreach (var c in stack.Pop().Items) {
                if (c is DiskDir d) { stack.Push(d); continue; }
                if (c is DiskBucket) continue;
                if (extMask != null && (c.Ext < 0 || c.Ext >= extMask.Length || !extMask[c.Ext])) continue;
                // The cheap size test against the heap minimum runs before the culture-aware name
                // match, so most files skip the string comparison.
                if (heap.Count >= count && heap.TryPeek(out _, out long floor) && c.Size <= floor) continue;
                if (byName && !c.Name.Contains(nameContains!, StringComparison.CurrentCultureIgnoreCase)) continue;
                if (heap.Count < count)
                    heap.Enqueue(c, c.Size);
                else if (heap.TryPeek(out _, out long low) && c.Size > low)
                    heap.EnqueueDequeue(c, c.Size);
            }
        }
        var result = new List<DiskNode>(heap.Count);
        while (heap.Count > 0) result.Add(heap.Dequeue());
        // The min-heap dequeues smallest first, so reversing the list puts the largest file first.
        result.Reverse();
        return result;
    }

    // -- deletion ---------------------------------------------------------

    /// <summary>Removes the node from its parent chain and from the extension
    /// totals, as if it had never been scanned.</summary>
    public static void Detach(DiskScanResult result, DiskNode node) {
        var parent = node.Parent;
        // A bucket cannot be detached on its own, and a node with no parent is already detached,
        // so calling again changes nothing.
        if (parent == null || node is DiskBucket) return;
        long dirs = node is DiskDir d ? d.DirCount + 1 : 0;
        long files = node.Files;
        if (!parent.Items.Remove(node) && parent.Bucket is { } bucket) {
            // It was folded into the parent's bucket: shrink the bucket and
            // drop it once it is empty.
            bucket.Size = Math.Max(0, bucket.Size - node.Size);
            bucket.FileCount = Math.Max(0, bucket.FileCount - files);
            bucket.DirCount = Math.Max(0, bucket.DirCount - dirs);
            if (bucket.FileCount == 0 && bucket.DirCount == 0) {
                parent.Items.Remove(bucket);
                parent.Bucket = null;
            }
        }
        // The whole chain up to the root is adjusted, including the parent whose bucket was just
        // shrunk.
        for (var q = parent; q != null; q = q.Parent) {
            q.Size -= node.Size;
            q.FileCount -= files;
            q.DirCount -= dirs;
        }
        SubtractExts(node, result.Exts);
        node.Parent = null;
    }

    /// <summary>Splices a folder rescanned by <see cref="RescanFolder"/> over
    /// its stale node and fixes every ancestor total and the extension table
    /// by the delta.</summary>
    public static void Replace(DiskScanResult result, DiskDir old, DiskDir fresh) {
        var parent = old.Parent;
        if (parent == null) return;
        // The extension table is adjusted before the splice is checked, so if old is no longer in
        // its parent, the table changes but the tree does not.
        SubtractExts(old, result.Exts);
        ForEachFile(fresh, f => {
            if (f.Ext >= 0 && f.Ext < result.Exts.Count) {
                result.Exts[f.Ext].Bytes += f.Size;
                result.Exts[f.Ext].Count++;
            }
        });
        int at = parent.Items.IndexOf(old);
        if (at < 0) return;
        parent.Items[at] = fresh;
        fresh.Parent = parent;
        long dSize = fresh.Size - old.Size, dFiles = fresh.FileCount - old.FileCount, dDirs = fresh.DirCount - old.DirCount;
        for (var q = parent; q != null; q = q.Parent) {
            q.Size += dSize; q.FileCount += dFiles; q.DirCount += dDirs;
            // Resorting every ancestor keeps the rule from Summarize that items are listed largest
            // first after sizes change.
            q.Items.Sort((a, b) => b.Size.CompareTo(a.Size));
        }
        old.Parent = null;
    }

    /// <summary>Takes every file under the node off the extension totals.</summary>
    private static void SubtractExts(DiskNode node, List<DiskExt> exts) =>
        ForEachFile(node, f => { if (f.Ext >= 0 && f.Ext < exts.Count) { exts[f.Ext].Bytes -= f.Size; exts[f.Ext].Count--; } });

    private static void ForEachFile(DiskNode node, Action<DiskNode> action) {
        if (node is not DiskDir d) { action(node); return; }
        var stack = new Stack<DiskDir>();
        stack.Push(d);
        while (stack.Count > 0)
            foreach (var c in stack.Pop().Items) {
                if (c is DiskDir sub) stack.Push(sub);
                else if (c is not DiskBucket) action(c);
            }
    }

    private const uint FoMove = 1;
    private const uint FoDelete = 3;
    private const ushort FofSilent = 0x0004;
    private const ushort FofNoConfirmation = 0x0010;
    private const ushort FofAllowUndo = 0x0040;
    private const ushort FofNoConfirmMkdir = 0x0200;
    private const ushort FofNoErrorUi = 0x0400;
    private const ushort FofWantNukeWarning = 0x4000;

    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref ShFileOpStruct op);

    /// <summary>Sends the path to the Recycle Bin through SHFileOperation.</summary>
    public static bool MoveToRecycleBin(string path, IntPtr ownerHwnd)
        => ShellOp(FoDelete, path, null, ownerHwnd,
           FofAllowUndo | FofNoConfirmation | FofNoErrorUi | FofSilent | FofWantNukeWarning);

    public static bool DeletePermanently(string path, IntPtr ownerHwnd)
        => ShellOp(FoDelete, path, null, ownerHwnd, FofNoConfirmation | FofNoErrorUi | FofSilent);

    public static bool MoveTo(string path, string targetFolder, IntPtr ownerHwnd)
        => ShellOp(FoMove, path, targetFolder, ownerHwnd, FofNoConfirmMkdir);

    private static bool ShellOp(uint func, string path, string? to, IntPtr hwnd, ushort flags) {
        var op = new ShFileOpStruct {
            Hwnd = hwnd, Func = func, From = path + '\0' + '\0',
            To = to == null ? null : to + '\0' + '\0', Flags = flags,
        };
        // Success also requires that the path is actually gone. A move that overwrites nothing but
        // leaves the source behind, or an aborted operation, returns false.
        return SHFileOperationW(ref op) == 0 && op.AnyOperationsAborted == 0
               && !File.Exists(path) && !Directory.Exists(path);
    }

    /// <summary>Why the directory-tree context menu refuses a node; an empty
    /// key means deletable. The cleaner clears regenerable data, not the
    /// system or the user's own folders - this is where that line is drawn.</summary>
    public static bool IsProtected(DiskNode node, out string reasonKey) {
        reasonKey = "";
        if (node is DiskBucket) { reasonKey = "bucket"; return true; }

        // An unresolved special folder maps to a string containing only a null character, which no
        // real path can equal.
        static string N(string? p) => string.IsNullOrEmpty(p)
            ? "\0" : Path.GetFullPath(p).TrimEnd('\\');
        var path = node.FullPath.TrimEnd('\\');
        // A path of two characters or less is a bare drive, such as "C:", and is refused together
        // with the scan root.
        if (node.Parent == null || path.Length <= 2) { reasonKey = "root"; return true; }

        var windows = N(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        if (path.Equals(windows, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(windows + '\\', StringComparison.OrdinalIgnoreCase)) {
            reasonKey = "windows"; return true;
        }
        foreach (var p in new[] {
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.UserProfile,
        }.Select(s => N(Environment.GetFolderPath(s)))
          .Concat(new[] { N(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))),
                          N(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
                          N(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) })) {
            if (path.Equals(p, StringComparison.OrdinalIgnoreCase)) { reasonKey = "system"; return true; }
        }

        // $-prefixed items at the volume root and named housekeeping files.
        bool root = node.Parent!.Parent == null && Path.GetPathRoot(path)?.TrimEnd('\\').Length == 2;
        if (!root) {
            // Below the top level, anything inside a $-named top-level folder other than
            // $Recycle.Bin is protected. This check uses the scan root's children, whatever the
            // root is.
            for (DiskNode? n = node; n?.Parent != null; n = n.Parent)
                if (n.Parent.Parent == null && n.Name.StartsWith('$')
                    && !n.Name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)) {
                    reasonKey = "system"; return true;
                }
            return false;
        }
        var name = node.Name;
        if (name.StartsWith('$') || name.Equals("pagefile.sys", StringComparison.OrdinalIgnoreCase)
            || name.Equals("hiberfil.sys", StringComparison.OrdinalIgnoreCase)
            || name.Equals("swapfile.sys", StringComparison.OrdinalIgnoreCase)
            || name.Equals("DumpStack.log.tmp", StringComparison.OrdinalIgnoreCase)
            || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Recovery", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Boot", StringComparison.OrdinalIgnoreCase)
            || name.Equals("bootmgr", StringComparison.OrdinalIgnoreCase)) {
            reasonKey = name.Equals("hiberfil.sys", StringComparison.OrdinalIgnoreCase) ? "hiber"
                : name.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) ? "sysfile" : "system";
            return true;
        }
        return false;
    }

    private static readonly EnumerationOptions Options = new() {
        IgnoreInaccessible = false,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.None,
        BufferSize = 1 << 16,
    };

    private readonly record struct Entry(
        string Name, bool IsDir, long Length, FileAttributes Attributes, long Ticks);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct {
        public IntPtr Hwnd;
        public uint Func;
        public string From;
        public string? To;
        public ushort Flags;
        public int AnyOperationsAborted;
        public IntPtr NameMappings;
        public string? ProgressTitle;
    }

}
