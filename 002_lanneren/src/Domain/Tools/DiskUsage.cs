using System.Collections.Concurrent;
using Microsoft.UI.Xaml;

namespace lanneren.Domain.Tools;

// Disk usage model: the scanned tree, the shared extension table, scan progress and the scan
// result. The treemap layout and paint live in DiskTreemap.

/// <summary>
/// Keeps function pointers to <see cref="Application.Current"/> and
/// <see cref="App.HasProCatalogAccess"/> in a static table.
/// </summary>
internal static class DiskUsageAccess
{
    private static nint[] _entryPoints = null!;

    private static Application GetCurrentApplication() => Application.Current;

    private static bool HasProCatalogAccess(App app) => app.HasProCatalogAccess();

    static DiskUsageAccess() => RegisterEntryPoints();

    private static unsafe void RegisterEntryPoints()
    {
        // Slot 0 holds the application getter and slot 1 the pro-access check; anything reading
        // these entries depends on this length and slot order.
        _entryPoints = new nint[2];
        delegate*<Application> current = &GetCurrentApplication;
        delegate*<App, bool> proAccess = &HasProCatalogAccess;
        _entryPoints[0] = (nint)current;
        _entryPoints[1] = (nint)proAccess;
    }
}

/// <summary>
/// Tree model. Directories keep their direct <c>Items</c> (files may be collapsed into one
/// bucket), every node carries its recursive size, and one extension table is shared by the
/// whole scan.
/// </summary>
internal class DiskNode
{
    /// <summary>
    /// Parent is null only on the scan root, which is where FullPath and IsUnder stop walking.
    /// </summary>
    public DiskDir? Parent;
    public long Size;
    public long ModifiedTicks;
    public bool Transient;
    public bool IsDir => this is DiskDir;
    public bool IsBucket => this is DiskBucket;
    public List<DiskNode>? Children => (this as DiskDir)?.Items;

    /// <summary>Number of files under this node (a file itself counts as one).</summary>
    public long Files => this is DiskDir d ? d.FileCount : this is DiskBucket b ? b.FileCount : 1;

    /// <summary>Number of folders under this node (0 for a file).</summary>
    public long Dirs => this is DiskDir d ? d.DirCount : this is DiskBucket b ? b.DirCount : 0;

    public bool Unreadable => this is DiskDir d && d.Unread;
    public string Name = "";
    /// <summary>
    /// -1 means no extension record is assigned, so per-extension tables must be bounds-checked
    /// before indexing (Render does this with keep).
    /// </summary>
    public int Ext = -1;

    /// <summary>
    /// Full path, reconstructed. A bucket has no path of its own, so it reports its parent's
    /// path instead of joining its label onto it.
    /// </summary>
    public string FullPath
    {
        get
        {
            // A bucket directly under the root reports the root's name; a bucket with no parent
            // yields an empty string.
            if (this is DiskBucket) return Parent?.FullPath ?? "";
            if (Parent == null) return Name;
            var parts = new List<string>();
            DiskNode? n = this;
            // Collects names from this node up to, but not including, the root, then joins them
            // root-first. For root C:\ with a → b.txt, parts is [b.txt, a] and the result is
            // C:\a\b.txt.
            while (n?.Parent != null) { parts.Add(n.Name); n = n.Parent; }
            var path = n?.Name ?? "";
            for (int i = parts.Count - 1; i >= 0; i--) path = System.IO.Path.Combine(path, parts[i]);
            return path;
        }
    }

    public bool IsUnder(DiskNode ancestor)
    {
        // A node counts as under itself, so RectOf accepts target == root.
        for (DiskNode? n = this; n != null; n = n.Parent) if (ReferenceEquals(n, ancestor)) return true;
        return false;
    }
}

internal sealed class DiskDir : DiskNode
{
    public List<DiskNode> Items = new();
    public long FileCount;
    public long DirCount;
    public bool Unread;
    public DiskBucket? Bucket;

    public DiskBucket EnsureBucket()
    {
        // A directory has at most one bucket; repeated calls return the same instance, and it is
        // added to Items only once.
        if (Bucket != null) return Bucket;
        Bucket = new DiskBucket { Parent = this };
        Items.Add(Bucket);
        return Bucket;
    }
}

internal sealed class DiskBucket : DiskNode
{
    public long FileCount;
    public long DirCount;
}

internal sealed class DiskExt
{
    public DiskExt(int id, string name) { Id = id; Name = name; Category = DiskCategories.Of(name); }
    public int Id { get; }
    public string Name { get; }
    public int Category { get; }
    public long Bytes;
    public long Count;
    public int Color = -1;
    /// <summary>
    /// Both counters use Interlocked so scanner threads can add to the same extension without
    /// taking a lock.
    /// </summary>
    public void Add(long bytes) { Interlocked.Add(ref Bytes, bytes); Interlocked.Increment(ref Count); }
}

internal sealed class DiskScanProgress
{
    public long Files, Dirs, Bytes;
    public volatile string Current = "";
    /// <summary>
    /// Written without synchronization, so a reader may briefly see a stale value.
    /// </summary>
    public double Fraction = -1; // < 0 when unknown
}

/// <summary>
/// The shared extension interner behind <see cref="DiskScanResult.ExtTable"/>: extensions are
/// keyed by their lowercased text, with a hash cache checked against <see cref="List"/> to absorb
/// collisions — ext ids assigned once stay stable across the whole tree.
/// </summary>
internal sealed class DiskExtTable
{
    public List<DiskExt> List { get; } = new List<DiskExt>();
    private readonly ConcurrentDictionary<string, int> _ids = new(StringComparer.Ordinal);
    private readonly Dictionary<ulong, int> _byHash = new();

    /// <summary>
    /// Maps a file name to its extension record using FNV-1a over the lowercased extension —
    /// avoids a per-file string allocation when the same few extensions repeat many times.
    /// </summary>
    public DiskExt OfName(ReadOnlySpan<char> name)
    {
        // Only the text from the last dot counts, including the dot. No dot, or a suffix longer
        // than 16 characters, maps to the empty extension. For example, "photo.JPG" is hashed as
        // ".jpg".
        int dot = name.LastIndexOf('.');
        var ext = dot >= 0 && name.Length - dot <= 16 ? name.Slice(dot) : ReadOnlySpan<char>.Empty;
        // 64-bit FNV-1a offset basis; the loop multiplies by the 64-bit FNV prime.
        ulong h = 14695981039346656037;
        foreach (char ch in ext) h = (h ^ char.ToLowerInvariant(ch)) * 1099511628211UL;
        // _byHash is a plain Dictionary, so every read and write of it stays under this lock.
        // IdOfExt takes the same lock, which Monitor allows re-entrantly.
        lock (List)
        {
            // The text comparison guards against two extensions sharing a hash. On a mismatch the
            // slow path still returns the right id, and TryAdd keeps the hash's first owner.
            if (_byHash.TryGetValue(h, out var id) && ext.Equals(List[id].Name.AsSpan(), StringComparison.OrdinalIgnoreCase))
                return List[id];
            id = IdOfExt(ext.ToString().ToLowerInvariant());
            _byHash.TryAdd(h, id);
            return List[id];
        }
    }

    public int IdOfFileName(string fileName) => OfName(fileName.AsSpan()).Id;

    public int IdOfExt(string ext)
    {
        // Lock-free fast path. The second check inside the lock stops two threads from adding the
        // same extension twice.
        if (_ids.TryGetValue(ext, out int id)) return id;
        lock (List)
        {
            if (_ids.TryGetValue(ext, out id)) return id;
            // An id always equals the record's position, so List[id] is the record for id.
            id = List.Count;
            List.Add(new DiskExt(id, ext));
            _ids[ext] = id;
            return id;
        }
    }
}

internal sealed class DiskScanResult
{
    public DiskScanResult(DiskDir root, DiskExtTable exts) { Root = root; ExtTable = exts; }
    public DiskDir Root { get; }
    public DiskExtTable ExtTable { get; }
    public List<DiskExt> Exts => ExtTable.List;
    public TimeSpan Elapsed { get; set; }
    public string Method { get; set; } = "dir";
    public DateTime ScannedUtc { get; set; } = DateTime.UtcNow;
    public long SmallThreshold { get; set; }
    public int UnreadableDirs { get; set; }
    public bool Cancelled { get; set; }
}
