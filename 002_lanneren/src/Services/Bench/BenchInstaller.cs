using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Engine;
using Updater_LanneRen;

namespace lanneren.Services.Bench;

/// <summary>Downloads, verifies, extracts and activates the Bench add-on. Versions live side by side
/// under Root\v{version}\; the active one is recorded in installed.dat, the full list in versions.dat.</summary>
public static partial class BenchInstaller
{
    private static string ManifestUrl     => "https://app.lanneren.example/downloads/addon/bench/manifest.json";
    private static string StateFile       => string.Concat("install", "ed.dat");
    private static string ListFile        => string.Concat("version", "s.dat");
    public static string Root => Path.Combine(AppPaths.Root, "tools", "Benchmark");
    public static bool Supported => RuntimeInformation.OSArchitecture == Architecture.X64;
    public const int Proto = 1;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static readonly object Gate = new();
    private static BenchInstalled _cached;
    private static bool _loaded;
    // Manifest cache (§7355.c/§7355.e): a 1y Cache-Control would pin users to a stale version
    // after a delist, so we revalidate every 15 min with ETag/If-Modified-Since. A 304 refreshes
    // the stamp without downloading; a network error serves the last good copy.
    private static readonly TimeSpan ManifestTtl = TimeSpan.FromMinutes(15);
    private static readonly SemaphoreSlim ManifestGate = new(1, 1);
    private static BenchManifest _manifestCache;
    private static DateTime _manifestAt = DateTime.MinValue;
    private static string _etag;
    private static DateTimeOffset? _lastModified;

    public static BenchInstalled Installed
    {
        get
        {
            lock (Gate)
            {
                if (!_loaded) { _cached = Load(); _loaded = true; }
                return _cached;
            }
        }
    }

    /// <summary>Fetches and validates manifest.json; null when the file is malformed. A network
    /// failure falls back to the last good copy when there is one.</summary>
    public static async Task<BenchManifest> FetchManifestAsync(CancellationToken ct, bool force = false)
    {
        string src = ManifestSource();
        if (IsLocal(src))  // §7355.e - dev file, staging add-ons
            return Parse(await File.ReadAllTextAsync(src, ct).ConfigureAwait(false));

        await ManifestGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A forced call skips the 15-minute window but still sends the conditional headers, so
            // an unchanged manifest can still come back as a cheap 304.
            if (!force && _manifestCache != null && DateTime.UtcNow - _manifestAt < ManifestTtl)
                return _manifestCache;

            using var http = Http(TimeSpan.FromSeconds(20));
            using var req = new HttpRequestMessage(HttpMethod.Get, src);
            // Validators are sent only while a cached body exists. A 304 with nothing cached to
            // return would leave the caller empty-handed.
            if (_manifestCache != null && _etag != null && EntityTagHeaderValue.TryParse(_etag, out var tag))
                req.Headers.IfNoneMatch.Add(tag);
            if (_manifestCache != null && _lastModified.HasValue)
                req.Headers.IfModifiedSince = _lastModified;
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            // A 304 only counts when a cache exists. Otherwise it falls through to
            // EnsureSuccessStatusCode, which throws because 304 is not a success code.
            if (resp.StatusCode == HttpStatusCode.NotModified && _manifestCache != null)
            {
                _manifestAt = DateTime.UtcNow;
                return _manifestCache;
            }
            resp.EnsureSuccessStatusCode();
            BenchManifest m = Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // A malformed manifest leaves the previous cache, ETag and stamp untouched, yet it
            // still returns null to this caller.
            if (m != null)
            {
                _manifestCache = m;
                _manifestAt = DateTime.UtcNow;
                _etag = resp.Headers.ETag?.ToString();
                _lastModified = resp.Content.Headers.LastModified;
            }
            return m;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Network and HTTP failures serve the last good manifest regardless of its age.
            // Cancellation always propagates and is never masked by a stale copy.
            if (_manifestCache != null) return _manifestCache;
            throw;
        }
        finally { ManifestGate.Release(); }
    }

    /// <summary>Manifest of a specific version from the immutable versioned URL in
    /// versions.json. Null on miss/mismatch.</summary>
    public static async Task<BenchManifest> FetchVersionAsync(BenchVersionRef v, CancellationToken ct)
    {
        try
        {
            // SSRF guard: only fetch manifests below our own hosting prefix.
            if (string.IsNullOrWhiteSpace(v.Manifest)
                || !v.Manifest.StartsWith("https://app.lanneren.example/downloads/addon/bench/",
                        StringComparison.OrdinalIgnoreCase)
                || v.Manifest.Contains("..", StringComparison.Ordinal))
            {
                return null;
            }
            using var http = Http(TimeSpan.FromSeconds(20));
            BenchManifest m = JsonSerializer.Deserialize<BenchManifest>(await http.GetStringAsync(v.Manifest, ct).ConfigureAwait(false), Json);
            // The manifest at the versioned URL must name the same version it was requested for,
            // so a mislinked entry resolves to null.
            return m != null && m.Version == v.Version && !string.IsNullOrWhiteSpace(m.Url) && m.Files.Count > 0
                ? m : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    private static string ManifestSource() => ManifestUrl;

    private static bool IsLocal(string src) => !src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !src.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    private static BenchManifest Parse(string text)
    {
        var m = JsonSerializer.Deserialize<BenchManifest>(text, Json);
        if (m == null || string.IsNullOrWhiteSpace(m.Version) || string.IsNullOrWhiteSpace(m.Url) || m.Files.Count == 0) return null;
        return m;
    }

    public static bool IsNewer(BenchManifest m, BenchInstalled have)
        => have == null || CompareVersions(m.Version, have.Version) > 0;

    public static int CompareVersions(string a, string b)
    {
        // Versions compare numerically when both parse ("1.10" > "1.9"). If either does not parse,
        // they fall back to ordinal string order, where "1.10" < "1.9".
        if (Version.TryParse(a, out var va) && Version.TryParse(b, out var vb)) return va.CompareTo(vb);
        return string.CompareOrdinal(a, b);
    }

    private static HttpClient Http(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("LanneRen/2.0");
        return http;
    }

    /// <summary>Full install of a manifest: download → hash → extract → verify files → atomic
    /// activation. Cancelable; on any failure nothing is activated (the old version, if any,
    /// keeps working — an update that fails changes nothing).</summary>
    public static async Task InstallAsync(BenchManifest m, IProgress<BenchDownloadProgress> progress, CancellationToken ct)
    {
        if (!Supported) throw new BenchInstallException("unsupported");
        if (m.Proto != Proto) throw new BenchInstallException("proto");
        // The version becomes part of folder and file names under Root, so only short ASCII
        // letters, digits, '-' and '.' are accepted.
        if (!SafeVersion(m.Version)) throw new BenchInstallException("manifest");

        Directory.CreateDirectory(Root);
        // Versions coexist (B1): new install lands in its own v{version} folder; the old one keeps
        // serving until the slot is flipped below and only then is scavenged.
        string zip = Path.Combine(Root, "download-" + m.Version + ".zip.part");
        string staging = Path.Combine(Root, "v" + m.Version + ".new");
        string final = Path.Combine(Root, "v" + m.Version);
        try
        {
            await DownloadAsync(m, zip, progress, ct).ConfigureAwait(false);

            progress.Report(new BenchDownloadProgress(m.Size, m.Size, 0, "verify"));
            if (!string.Equals(await HashFileAsync(zip, ct).ConfigureAwait(false), m.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new BenchInstallException("hash");

            progress.Report(new BenchDownloadProgress(m.Size, m.Size, 0, "unpack"));
            // A leftover staging folder from an interrupted run is cleared first. ExtractToFile
            // uses overwrite: false and would fail on a stale file.
            TryDeleteDir(staging);
            Directory.CreateDirectory(staging);
            ExtractSafe(zip, staging, ct);

            progress.Report(new BenchDownloadProgress(m.Size, m.Size, 0, "files"));
            string missing = await VerifyFolderAsync(staging, m.Files, ct).ConfigureAwait(false);
            if (missing != null) throw new BenchInstallException("files", missing);
            // Code the machine will run must carry our signature (§6576). SHA-256 above only
            // proves the file is what the manifest promised — this proves who signed the promise.
            string unsigned = VerifySignatures(staging, m.Files.Keys, m.Exe);
            if (unsigned != null) throw new BenchInstallException("signature", unsigned);

            // Any existing folder for this same version is replaced only after every check has
            // passed on the staged copy.
            TryDeleteDir(final);
            Directory.Move(staging, final);
            var inst = new BenchInstalled
            {
                Version = m.Version,
                Suite = m.Suite,
                Folder = final,
                Exe = m.Exe,
                InstalledUtc = DateTime.UtcNow,
                Bytes = m.Files.Keys.Sum(f => new FileInfo(Path.Combine(final, f)).Length),
                Files = new Dictionary<string, string>(m.Files, StringComparer.OrdinalIgnoreCase)
            };
            // The state file is written before the version list and before the cleanup. A failure
            // after this point still leaves a valid active version pointing at a folder that
            // exists.
            Save(inst);   // atomic activation of this version
            var all = AllInstalled().Where(x => x.Version != m.Version).ToList();
            all.Insert(0, inst);
            SaveList(all);
            // Deletes every v* folder that is not in the saved list, except staging ".new"
            // folders.
            RemoveOtherVersions(all.Select(x => x.Folder));
        }
        finally
        {
            // The part zip and the staging folder are removed on both success and failure, so a
            // failed update leaves only the folders of earlier versions.
            TryDelete(zip);
            TryDeleteDir(staging);
            // A crashed/killed prior run can leave part zips in the root, outside the
            // v* sweep above — never keep a multi-hundred-MB object (CG-GW Z4).
            try { foreach (string p in Directory.GetFiles(Root, Path.GetFileName(zip) + ".part*")) TryDelete(p); } catch { }
        }
    }

    /// <summary>Runs the Bench only if its files are exactly as the installed manifest recorded them.</summary>
    public static async Task<string> VerifyForRunAsync(CancellationToken ct = default)
    {
        BenchInstalled inst = Installed;
        if (inst == null || !File.Exists(Path.Combine(inst.Folder, inst.Exe))) return "missing";
        // Dev installs skip hash and signature checks. Load and AllInstalled discard Dev entries
        // read from disk.
        if (inst.Dev) return null;

        string missing = await VerifyFolderAsync(inst.Folder, inst.Files, ct).ConfigureAwait(false);
        if (missing != null) return "files:" + missing;

        // Valid signatures only prove they came from us — so we also insist they are everywhere
        // they are supposed to be (see IsOurSignedFile).
        foreach (string rel in OwnFiles(inst.Exe))
        {
            string path = Path.Combine(inst.Folder, rel);
            // A missing DLL is tolerated here because the exe is known to exist and the folder
            // hash check above covers every manifest file.
            if (File.Exists(path) && !lanneren.Engine.SignatureChecker.IsOurSignedFile(path)) return "signature:" + rel;
        }
        return null;
    }

    public static string ExePath =>Installed is { } inst ? Path.Combine(inst.Folder, inst.Exe) : null;

    /// <summary>The two binaries whose signature is checked before a run.</summary>
    private static IEnumerable<string> OwnFiles(string exe)
        => new[] { exe, Path.ChangeExtension(exe, ".dll") };

    /// <returns>First file that does not exactly match its manifest hash, or null if all match. Also
    /// fails if extra code/data files appear beside the manifest files, so a user/malware replacement
    /// cannot add a helper process that would be launched later.</returns>
    private static async Task<string> VerifyFolderAsync(string dir, Dictionary<string, string> files, CancellationToken ct)
    {
        // Paths are cut to a relative form by trimming this prefix, so the trailing separator
        // keeps "v1" from matching a sibling such as "v10".
        string final = Path.GetFullPath(dir + Path.DirectorySeparatorChar);
        var expected = new HashSet<string>(files.Keys.Select(Norm), StringComparer.OrdinalIgnoreCase);
        foreach (string path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            // Norm turns backslashes into forward slashes so that disk paths and manifest keys
            // compare equal in either separator style.
            string rel = Norm(Path.GetFullPath(path)[final.Length..]);
            // Runtime data files are allowed beside the manifest set. Any other extra file fails
            // the check before a single hash is computed.
            if (!IsRuntimeData(rel) && !expected.Contains(rel)) return rel;
        }
        foreach ((string rel, string hash) in files)
        {
            ct.ThrowIfCancellationRequested();
            string full = Path.Combine(dir, rel);
            if (!File.Exists(full) || !string.Equals(await HashFileAsync(full, ct).ConfigureAwait(false), hash, StringComparison.OrdinalIgnoreCase))
                return rel;
        }
        return null;
    }

    private static string Norm(string rel) => rel.Replace('\\', '/').TrimStart('/');

    /// <summary>Local paths are copied sequentially; HTTPS downloads go through the parallel
    /// byte-range downloader (Updater_LanneRen.ParallelHttpDownload).</summary>
    private static async Task DownloadAsync(BenchManifest m, string dest, IProgress<BenchDownloadProgress> progress, CancellationToken ct)
    {
        if (IsLocal(m.Url))  // §7355.e - dev file, staging add-ons
        { await DownloadLocalAsync(m, dest, progress, ct).ConfigureAwait(false); return; }
        if (!m.Url.StartsWith("https://app.lanneren.example/", StringComparison.OrdinalIgnoreCase))
            throw new BenchInstallException("manifest");  // SSRF guard: Bench files live on our HTTPS origin only (640b.fb.2).
        await DownloadHttpAsync(m, dest, progress, ct).ConfigureAwait(false);
    }

    private static async Task DownloadHttpAsync(BenchManifest m, string dest, IProgress<BenchDownloadProgress> progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        long last = 0;
        await ParallelHttpDownload.DownloadAsync(m.Url, dest, "LanneRen/2.0",
            (done, total, bps, streams) =>
            {
                // Clamp vs manifest size (§7355.f): progress far beyond the manifest size is dropped.
                if (done > m.Size + 1024) return;
                // 150 ms throttle: every callback is a UI marshal + a Reporter consumer re-entry.
                long t = sw.ElapsedMilliseconds;
                // At most one report every 150 ms, except that a callback at or past the full size
                // always gets through, so the bar reaches 100%.
                if (t - last < 150 && done < m.Size) return;
                last = t;
                // Average rate since the start, not an instant rate: for example, 50,000,000 bytes
                // after 4 s reports 12,500,000 B/s. Math.Max avoids dividing by zero on the first
                // callback.
                double s = done / Math.Max(0.001, sw.Elapsed.TotalSeconds);
                progress.Report(new BenchDownloadProgress(done, m.Size, s, "download", Math.Max(1, streams)));
            },
            status => { if (status is "retry" or "retry-single") progress.Report(new BenchDownloadProgress(0, m.Size, 0, "retry")); },
            ct).ConfigureAwait(false);
        // A missing file gives -1, which never equals a valid size, so it fails as "size".
        long bytes = File.Exists(dest) ? new FileInfo(dest).Length : -1;
        if (bytes != m.Size) throw new BenchInstallException("size");
        progress.Report(new BenchDownloadProgress(bytes, m.Size, bytes / Math.Max(0.001, sw.Elapsed.TotalSeconds), "download"));
    }

    /// <summary>Local file path: keeps the sequential loop — no network involved, reproducible tests.</summary>
    private static async Task DownloadLocalAsync(BenchManifest m, string dest, IProgress<BenchDownloadProgress> progress, CancellationToken ct)
    {
        long total = m.Size, done = 0;
        var sw = Stopwatch.StartNew();
        long last = 0;
        await using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
        await using var src = new FileStream(m.Url, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        var buf = new byte[65536];
        int n;
        while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            done += n;
            // Stops reading as soon as the copy runs more than 1 KiB over the manifest size,
            // instead of copying an oversized file to the end.
            if (done > total + 1024) throw new BenchInstallException("size");  // clamp vs manifest size
            long t = sw.ElapsedMilliseconds;
            if (t - last >= 150)
            {
                last = t;
                progress.Report(new BenchDownloadProgress(done, total, done / Math.Max(0.001, sw.Elapsed.TotalSeconds), "download"));
            }
        }
        // The copy must match the manifest size exactly in both directions. A short file also
        // fails here.
        if (done != total) throw new BenchInstallException("size");
        progress.Report(new BenchDownloadProgress(done, total, done / Math.Max(0.001, sw.Elapsed.TotalSeconds), "download"));
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        byte[] hash = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        // Lowercase hex, while comparisons use OrdinalIgnoreCase, so manifests may carry either
        // case.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void ExtractSafe(string zip, string dir, CancellationToken ct)
    {
        // The trailing separator makes the prefix check reject sibling folders that share the
        // name's start, such as "v1.new-x".
        string final = Path.GetFullPath(dir + Path.DirectorySeparatorChar);
        using var archive = ZipFile.OpenRead(zip);
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            string target = Path.GetFullPath(Path.Combine(dir, entry.FullName));
            // Entries whose combined path leaves the staging folder ("../", absolute names) abort
            // the whole extract.
            if (!target.StartsWith(final, StringComparison.OrdinalIgnoreCase)) throw new BenchInstallException("files", entry.FullName);
            // An empty Name means the entry is a directory.
            if (string.IsNullOrEmpty(entry.Name))
                Directory.CreateDirectory(target);
            else
            {
                // Zip-bomb cap (UX-3/C-6): refuse implausibly large entries.
                if (entry.Length > 512L * 1024 * 1024) throw new BenchInstallException("files", entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: false);
            }
        }
    }

    public static IReadOnlyList<BenchInstalled> AllInstalled()
    {
        try
        {
            var active = Installed;
            // A Dev active install hides every other version, so the UI never switches away from a
            // dev build.
            if (active?.Dev == true) return new[] { active };
            var list = new List<BenchInstalled>();
            string vp = Path.Combine(Root, "versions.dat");
            if (File.Exists(vp))
            {
                string v = Encryption.Decrypt(File.ReadAllText(vp));
                // Deserialization goes through the file name "versions.dat", while SaveList writes
                // ListFile. Both evaluate to the same name.
                if (v != null && v.Length > 0) list = JsonSerializer.Deserialize<List<BenchInstalled>>(v, Json) ?? new();
            }
            // The active version is always listed, even if the list file is missing or older than
            // the state file.
            if (active != null && list.All(x => x.Version != active.Version)) list.Add(active);
            // Entries are kept only if their folder still exists under Root. Duplicates collapse
            // to the first occurrence, and unparsable versions sort last as 0.0.
            return list.Where(x => !x.Dev && SafeVersion(x.Version) && Directory.Exists(x.Folder) && IsOurFolder(x.Folder))
                .GroupBy(x => x.Version).Select(g => g.First())
                .OrderByDescending(x => Version.TryParse(x.Version, out var pv) ? pv : new Version(0, 0)).ToList();
        }
        catch (Exception) { var one = Installed; return one != null ? new[] { one } : Array.Empty<BenchInstalled>(); }
    }

    public static bool SetActive(string version)
    {
        try
        {
            var pick = AllInstalled().FirstOrDefault(x => x.Version == version);
            // A version whose exe has gone missing is refused, so the active pointer only moves to
            // something that can run.
            if (pick == null || !File.Exists(Path.Combine(pick.Folder, pick.Exe))) return false;
            Save(pick);
            return true;
        }
        catch (Exception) { return false; }
    }

    public static void RemoveVersion(string version)
    {
        try
        {
            var all = AllInstalled().ToList();
            var doomed = all.FirstOrDefault(x => x.Version == version);
            if (doomed == null) return;
            var remaining = all.Where(x => x.Version != version).ToList();
            // Removing the last remaining version is a full uninstall, which also deletes both
            // state files.
            if (remaining.Count == 0) { Uninstall(); return; }
            // The state file is repointed to the newest remaining version before the folder goes
            // away. remaining keeps AllInstalled's newest-first order.
            if (Installed?.Version == version) Save(remaining[0]);   // never leave the pointer dangling
            SaveList(remaining);
            TryDeleteDir(doomed.Folder);
        }
        catch (Exception) { }  // cleanup must never throw into the UI
    }

    private static void SaveList(List<BenchInstalled> list)
    {
        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(Root, ListFile), Encryption.Encrypt(JsonSerializer.Serialize(list, Json)));
    }

    private static bool IsOurFolder(string dir)
    {
        string parent = Path.GetFullPath(Root + Path.DirectorySeparatorChar);
        return Path.GetFullPath(dir).StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> SafeDirs()
    {
        try { return Directory.Exists(Root) ? Directory.GetDirectories(Root, "v*") : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    private static void RemoveOtherVersions(IEnumerable<string> keep)
    {
        // Paths are normalized on both sides so that relative or differently cased forms of a kept
        // folder still match.
        var keepSet = new HashSet<string>(keep.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        foreach (string d in SafeDirs())
            if (!keepSet.Contains(Path.GetFullPath(d)) && !d.EndsWith(".new", StringComparison.OrdinalIgnoreCase)) TryDeleteDir(d);
    }

    private static BenchInstalled Load()
    {
        try
        {
            string path = Path.Combine(Root, StateFile);
            if (!File.Exists(path)) return null;
            string json = Encryption.Decrypt(File.ReadAllText(path));
            if (string.IsNullOrWhiteSpace(json)) return null;
            var inst = JsonSerializer.Deserialize<BenchInstalled>(json, Json);
            // A state pointing at a deleted folder reads as "not installed", and so does a Dev
            // entry.
            if (inst == null || inst.Dev || !Directory.Exists(inst.Folder)) return null;
            return inst;
        }
        catch { return null; }
    }

    private static void Save(BenchInstalled inst)
    {
        File.WriteAllText(Path.Combine(Root, StateFile), Encryption.Encrypt(JsonSerializer.Serialize(inst, Json)));
        // Updates the cache under the same lock as Installed, so readers switch to the new version
        // without reloading from disk.
        lock (Gate) { _cached = inst; _loaded = true; }
    }

    public static void Uninstall()
    {
        // The cache is marked loaded with null, so Installed reports nothing even if a file below
        // cannot be deleted.
        lock (Gate) { _cached = null; _loaded = true; }
        TryDelete(Path.Combine(Root, StateFile));
        TryDelete(Path.Combine(Root, ListFile));   // multi-version list (§6577) goes with the install
        foreach (string d in SafeDirs()) TryDeleteDir(d);   // all versions, not just the active one
    }

    /// <summary>
    /// Covers null-free, non-empty input only: v.Length throws when the value is null.
    /// </summary>
    private static bool SafeVersion(string v) => v.Length is > 0 and <= 32 && v.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.');

    private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
    private static void TryDeleteDir(string d) { try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch { } }
}
