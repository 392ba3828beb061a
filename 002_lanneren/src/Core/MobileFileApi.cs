/*
 * Keeps a catalog of files moving between a phone and this PC, backed by folders on disk and an
 * index.json in the save root. Phone uploads go through Offer, then TryOpenWrite and NoteProgress
 * per chunk, then CompleteRecv, which moves the finished .part from the scratch folder into the
 * save root and marks the row ready. PC files reach the phone through StageFromPath, which copies
 * them into the to-phone subfolder, and then TryOpenRead. The static Items dictionary, guarded by
 * Sync, is the shared state, and most public calls first run EnsureLoadedLocked to sync it with
 * disk; changes raise StoreChanged so windows re-read Snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using lanneren.Engine.Management;

namespace lanneren.Core;

/// <summary>
/// Phone ↔ PC file transfer store. Files live under Documents\LanneRen\Phone unless the
/// settings relocate the save or temp root. Catalog: index.json in the save folder.
/// Incoming transfers are written as .part files under <see cref="TempFolder"/> and moved into
/// the save folder only when complete, so the Files UI never lists a partial.
/// </summary>
internal static class MobileFileApi
{
    /// <summary>
    /// Size limit for both directions, 4 GiB or 4,294,967,296 bytes; Offer and StageFromPath reject
    /// anything larger with "too_big".
    /// </summary>
    public const long MaxFileBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>Buffer size for transfer file streams.</summary>
    public const int CopyBuf = 256 * 1024;

    /// <summary>
    /// Side tags "in" and "out", stored on each Item and in index.json; code compares them with ==,
    /// and LoadIndexLocked maps only "out" to the outbox and everything else to the inbox.
    /// </summary>
    public static string InboxSide = new(['i', 'n']), OutboxSide = new(['o', 'u', 't']);

    /// <summary>
    /// Guards Items, _indexLoaded and _progressUiAt; every method whose name ends in Locked expects
    /// the caller to already hold it.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Catalog keyed by item id with ordinal comparison, so ids are case-sensitive; inbox and
    /// outbox rows share this one dictionary.
    /// </summary>
    private static readonly Dictionary<string, Item> Items = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays false until index.json has been read; TrySetPath clears it so the next access reads
    /// the index in the new folder.
    /// </summary>
    private static bool _indexLoaded;
    /// <summary>
    /// Environment.TickCount64 value of the last progress-driven StoreChanged. It is shared by all
    /// uploads, so the throttle in NoteProgress is global, not per transfer.
    /// </summary>
    private static long _progressUiAt;

    public static string DefaultFolder() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LanneRen", "Phone");

    /// <summary>Save root — from settings if set, else Documents\LanneRen\Phone.</summary>
    public static string Folder()
    {
        // A blank setting, or one that Path.GetFullPath rejects, falls back to the Documents
        // default.
        var folder = ResolveCustomOrDefault(ReadVault(UserDataVault.GetMobileFilesFolder), DefaultFolder());
        try
        {
            EnsureSaveTree(folder);
        }
        catch
        {
            // If the custom root cannot be created, for example because its drive is gone, the
            // default is used instead; a failure on this second attempt propagates to the caller.
            folder = DefaultFolder();
            EnsureSaveTree(folder);
        }
        return folder;
    }

    /// <summary>Default transfer scratch: Folder()\_tmp.</summary>
    public static string DefaultTempFolder() => Path.Combine(Folder(), "_tmp");

    /// <summary>Transfer scratch — from settings if set, else Folder()\_tmp.</summary>
    public static string TempFolder()
    {
        // The default is derived from Folder(), so with a custom save root the default scratch
        // folder becomes <custom>\_tmp.
        var folder = ResolveCustomOrDefault(ReadVault(UserDataVault.GetMobileFilesTempFolder), DefaultTempFolder());
        try
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
        catch
        {
            // If this second attempt also fails, the exception reaches the caller.
            folder = DefaultTempFolder();
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
    /// <summary>
    /// Outbox files live in the to-phone subfolder of whatever root Folder() resolves to; each call
    /// recreates the folder if it is missing.
    /// </summary>
    public static string OutboxFolder()
    {
        var folder = Path.Combine(Folder(), "to-phone");
        Directory.CreateDirectory(folder);
        return folder;
    }
    /// <summary>
    /// True only when a non-blank custom path is stored; Snapshot reports these two values as
    /// customSave and customTemp.
    /// </summary>
    public static bool IsCustomSave() => !string.IsNullOrWhiteSpace(ReadVault(UserDataVault.GetMobileFilesFolder));
    public static bool IsCustomTemp() => !string.IsNullOrWhiteSpace(ReadVault(UserDataVault.GetMobileFilesTempFolder));

    /// <summary>
    /// TrySetPath refuses folder changes while this is true, because it clears the in-memory
    /// catalog that in-flight uploads depend on.
    /// </summary>
    public static bool HasOpenTransfer()
    {
        lock (Sync)
        {
            EnsureLoadedLocked();
            return Items.Values.Any(x => string.Equals(x.State, "recv", StringComparison.OrdinalIgnoreCase));
        }
    }

    public static bool TrySetSaveFolder(string path, out string errKey)
        => TrySetPath(path, save: true, reset: false, out errKey);

    public static bool TrySetTempFolder(string path, out string errKey)
        => TrySetPath(path, save: false, reset: false, out errKey);

    /// <summary>
    /// The reset variants pass a default path, but TrySetPath recomputes it when reset is true and
    /// stores an empty setting.
    /// </summary>
    public static bool TryResetSaveFolder(out string errKey)
        => TrySetPath(DefaultFolder(), save: true, reset: true, out errKey);

    public static bool TryResetTempFolder(out string errKey)
        => TrySetPath(DefaultTempFolder(), save: false, reset: true, out errKey);

    /// <summary>Point Files at <paramref name="path"/>; blocked while any transfer is open.</summary>
    private static bool TrySetPath(string path, bool save, bool reset, out string errKey)
    {
        // Empty on success; on failure it holds one of the mobile_files_err_* keys.
        errKey = "";
        if (HasOpenTransfer())
        {
            errKey = "mobile_files_err_busy";
            return false;
        }

        string full;
        try
        {
            // For a reset the incoming path is ignored. Otherwise the trimmed path is made
            // absolute, and any GetFullPath exception becomes err_path.
            full = reset
                ? (save ? DefaultFolder() : DefaultTempFolder())
                : Path.GetFullPath((path ?? "").Trim());
        }
        catch
        {
            errKey = "mobile_files_err_path";
            return false;
        }

        // Trailing separators are stripped except on a drive root: "D:\Files\" becomes "D:\Files",
        // while "C:\" (length 3) keeps its backslash.
        if (full.Length > 3)
            full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // An existing file at this path cannot serve as a folder.
        if (string.IsNullOrWhiteSpace(full) || File.Exists(full))
        {
            errKey = "mobile_files_err_path";
            return false;
        }

        try
        {
            Directory.CreateDirectory(full);
            if (save)
                EnsureSaveTree(full);
            // A write-and-delete probe proves the folder is writable before the setting is stored;
            // any failure while creating or probing gives err_write.
            var probe = Path.Combine(full, ".sw-write");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
        }
        catch
        {
            errKey = "mobile_files_err_write";
            return false;
        }

        if (save)
        {
            var defSave = Path.GetFullPath(DefaultFolder());
            // Storing an empty string means the save root keeps following the Documents default,
            // so choosing the default path explicitly acts like a reset.
            UserDataVault.SetMobileFilesFolder(reset || PathsEqual(full, defSave) ? "" : full);
        }
        else
        {
            var defTmp = Path.GetFullPath(DefaultTempFolder());
            // Same rule for scratch, but the default here is computed from the current save root.
            UserDataVault.SetMobileFilesTempFolder(reset || PathsEqual(full, defTmp) ? "" : full);
        }

        lock (Sync)
        {
            // Dropping the cache makes EnsureLoadedLocked reload index.json from the new root on
            // the next access.
            Items.Clear();
            _indexLoaded = false;
        }

        RaiseStoreChanged();
        return true;
    }

    private static string ReadVault(Func<string> get)
    {
        try
        {
            // Returns an empty string when the vault is not initialized, the getter returns null,
            // or the getter throws, so callers fall back to defaults.
            return UserDataVault.IsInitialized ? (get() ?? "") : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns the absolute form of a non-blank custom path, or the fallback when the custom path
    /// is blank or Path.GetFullPath rejects it.
    /// </summary>
    private static string ResolveCustomOrDefault(string custom, string fallback)
    {
        if (string.IsNullOrWhiteSpace(custom))
            return fallback;
        try
        {
            var full = Path.GetFullPath(custom.Trim());
            return string.IsNullOrWhiteSpace(full) ? fallback : full;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Creates the root and its to-phone subfolder together, so OutboxFolder never has a missing
    /// parent.
    /// </summary>
    private static void EnsureSaveTree(string dir)
    {
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(Path.Combine(dir, "to-phone"));
    }

    /// <summary>
    /// Compares case-insensitively after trimming trailing slashes, so "D:\X\" equals "d:\x"; no
    /// other normalization is done.
    /// </summary>
    private static bool PathsEqual(string a, string b)
        => string.Equals((a ?? "").TrimEnd('\\', '/'), (b ?? "").TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Move <paramref name="from"/> to <paramref name="dest"/>, replacing <paramref name="dest"/> if it
    /// already exists. Falls back to copy + delete only when a move is not possible (e.g. UNC).
    /// </summary>
    private static void PlaceFile(string from, string dest)
    {
        // Deleting dest first lets File.Move succeed when the target exists; if the move then
        // fails, the old dest is already gone.
        if (File.Exists(dest))
            File.Delete(dest);
        try
        {
            File.Move(from, dest);
        }
        catch
        {
            // Copy-then-delete fallback; if the copy itself throws, the exception reaches the
            // caller.
            File.Copy(from, dest, overwrite: true);
            File.Delete(from);
        }
    }

    /// <summary>
    /// Requires 64 MiB of headroom beyond the file, so a 100 MiB file needs at least 164 MiB free.
    /// When FreeBytes returns 0 because drive info is unavailable, the check passes.
    /// </summary>
    private static bool HasRoom(string folder, long size)
    {
        var free = FreeBytes(folder);
        return free <= 0 || size + (64 * 1024 * 1024) <= free;
    }

    /// <summary>
    /// Builds the UI state under the lock: folders, free space on the save and scratch drives, the
    /// custom flags, and rows split by side. "items" and "inbox" reference the same array.
    /// </summary>
    public static JObject Snapshot()
    {
        lock (Sync)
        {
            EnsureLoadedLocked();
            var folder = Folder();
            var tmp = TempFolder();
            var inbox = new JArray();
            JArray outbox = [];
            // Newest first by At (Unix milliseconds); ties are ordered by name, ignoring case.
            foreach (var it in Items.Values.OrderByDescending(x => x.At).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var row = Row(it);
                if (it.Side == OutboxSide) outbox.Add(row); else inbox.Add(row);
            }
            return new JObject
            {
                ["folder"] = folder,
                ["outFolder"] = OutboxFolder(),
                ["tempFolder"] = tmp,
                ["freeBytes"] = FreeBytes(folder),
                ["tempFreeBytes"] = FreeBytes(tmp),
                ["customSave"] = IsCustomSave(),
                ["customTemp"] = IsCustomTemp(),
                ["items"] = inbox,
                ["inbox"] = inbox,
                ["outbox"] = outbox
            };
        }
    }

    /// <summary>Phone asks to send <paramref name="rawName"/> (<paramref name="size"/> bytes). Returns target id.</summary>
    public static JObject? Offer(string rawName, long size, out string? err)
    {
        err = null;
        var name = SanitizeName(rawName);
        if (string.IsNullOrEmpty(name)) { err = "bad_name"; return null; }
        // Zero-byte offers are refused, so a complete inbox transfer always has Bytes ≥ 1.
        if (size < 1) { err = "bad_size"; return null; }
        if (size > MaxFileBytes) { err = "too_big"; return null; }

        JObject result;
        lock (Sync)
        {
            EnsureLoadedLocked();
            var folder = Folder();
            // Both the save drive and the scratch drive must fit the file plus headroom, since the
            // data passes through both.
            if (!HasRoom(folder, size) || !HasRoom(TempFolder(), size)) { err = "no_space"; return null; }
            // The id is "f" plus 16 lowercase hex characters from 8 random bytes, 17 characters in
            // all, which passes OkId.
            var id = "f" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            // The final disk name is picked now and reserved through the catalog, so a second
            // offer of "a.txt" made before the first finishes gets "a (2).txt".
            var it = new Item
            {
                Id = id, Name = name, File = UniqueDiskNameLocked(Folder(), name),
                Side = InboxSide, Bytes = size, Got = 0, State = "recv",
                At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // Reserve .part before releasing the lock so two same-name offers cannot share a temp slot.
            Items[id] = it;
            // Here PartPath resolves to <temp>\<id>.part, since neither candidate exists yet;
            // creating the empty file reserves that slot for TryOpenWrite.
            using (File.Create(PartPath(it))) { }
            // The reply carries the id the phone must use for the write and completion calls that
            // follow.
            result = new JObject { ["id"] = id, ["name"] = name, ["bytes"] = size, ["folder"] = folder };
        }
        // Raised after the lock is released, so subscribers never run while Sync is held.
        RaiseStoreChanged();
        return result;
    }

    /// <summary>PC picked a file (OPEN). Copy into Outbox; row stays ready for the phone to GET.</summary>
    public static JObject? StageFromPath(string? path, out string? err)
    {
        err = null;
        // Validation runs before the lock is taken; every failure returns null and reports its
        // reason through err.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { err = "missing"; return null; }
        var fi = new FileInfo(path);
        if (fi.Length < 1) { err = "bad_size"; return null; }
        if (fi.Length > MaxFileBytes) { err = "too_big"; return null; }
        var name = SanitizeName(fi.Name);
        if (string.IsNullOrEmpty(name)) { err = "bad_name"; return null; }
        // Outbox ids start with "t", inbox offers with "f", and adopted loose files with "n".
        var id = "t" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        JObject row;
        lock (Sync)
        {
            EnsureLoadedLocked();
            var folder = Folder();
            var free = FreeBytes(folder);
            // Same 64 MiB headroom rule as HasRoom, checked only on the save drive because staging
            // copies straight into to-phone.
            if (free > 0 && fi.Length + (64 * 1024 * 1024) > free) { err = "no_space"; return null; }
            // The row starts complete (Got equals Bytes, state ready), because the copy below
            // finishes before the lock is released.
            var it = new Item
            {
                Id = id, Name = name, File = UniqueDiskNameLocked(OutboxFolder(), name),
                Side = OutboxSide, Bytes = fi.Length, Got = fi.Length, State = "ready",
                At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            var dest = DiskPath(it);
            // With overwrite set to false, a name collision throws out of this method; the row is
            // added only after the copy succeeds.
            File.Copy(path, dest, overwrite: false);
            Items[id] = it;
            // Saved to the index immediately, since the file is already final.
            SaveIndexLocked();
            row = Row(it);
        }
        RaiseStoreChanged();
        return row;
    }

    /// <summary>
    /// Cancelling an upload and deleting a finished file are the same operation: both the .part and
    /// the final file are removed.
    /// </summary>
    public static bool Cancel(string id) => Delete(id);

    public static bool Delete(string id)
    {
        if (!OkId(id)) return false;
        lock (Sync)
        {
            EnsureLoadedLocked();
            if (!Items.TryGetValue(id, out var it)) return false;
            Items.Remove(id);
            // Delete failures, such as a file in use, are ignored and the row is dropped anyway. A
            // final file left on disk is adopted again by ScanLooseLocked on the next load.
            try { File.Delete(PartPath(it)); } catch { }
            try { File.Delete(DiskPath(it)); } catch { }
            SaveIndexLocked();
        }
        RaiseStoreChanged();
        return true;
    }

    /// <summary>
    /// Gives the final path only for ready rows whose file still exists.
    /// </summary>
    public static bool TryGetPath(string id, out string path, out string name)
    {
        path = ""; name = "";
        if (!OkId(id)) return false;
        lock (Sync)
        {
            EnsureLoadedLocked();
            if (!Items.TryGetValue(id, out var it) || it.State != "ready") return false;
            path = DiskPath(it);
            if (!File.Exists(path)) return false;
            name = it.Name;
            return true;
        }
    }

    public static bool TryOpenRead(string id, out FileStream? fs, out string name, out long size)
    {
        fs = null;
        name = "";
        size = 0;
        // The id "clip" is refused here even if a row with that id exists.
        if (!OkId(id) || id == "clip")
            return false;
        lock (Sync)
        {
            EnsureLoadedLocked();
            if (!Items.TryGetValue(id, out var it) || it.State != "ready")
                return false;
            var path = DiskPath(it);
            if (!File.Exists(path))
                return false;
            name = it.Name;
            // The size comes from the catalog, falling back to the file's length when the row has
            // none.
            size = it.Bytes > 0 ? it.Bytes : new FileInfo(path).Length;
            // The caller owns the returned stream and must dispose it; it allows other readers but
            // blocks writers.
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBuf, FileOptions.SequentialScan);
            return true;
        }
    }
    /// <summary>
    /// Opens a receiving row's .part for chunk writes. The offset must lie in 0..Bytes: 0 truncates
    /// the file so a restarted upload starts clean, and a positive offset seeks there to resume.
    /// FileShare.None keeps the stream exclusive, so a second writer for the same id fails in the
    /// FileStream constructor. The caller disposes the stream.
    /// </summary>
    public static bool TryOpenWrite(string id, long offset, out FileStream? fs, out long total)
    {
        fs = null;
        total = 0;
        if (!OkId(id)) return false;
        lock (Sync)
        {
            if (!Items.TryGetValue(id, out var it) || it.State != "recv") return false;
            if (offset < 0 || offset > it.Bytes) return false;
            var path = PartPath(it);
            fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, CopyBuf, FileOptions.SequentialScan);
            if (offset > 0) fs.Seek(offset, SeekOrigin.Begin); else fs.SetLength(0);
            total = it.Bytes;
            return true;
        }
    }

    /// <summary>In-memory upload progress only — never rewrites index.json per chunk.</summary>
    public static void NoteProgress(string id, long got)
    {
        if (!OkId(id)) return;
        var must = false;
        lock (Sync)
        {
            if (!Items.TryGetValue(id, out var it)) return;
            // Clamps to 0..Bytes, so got = -5 becomes 0 and got = Bytes + 10 becomes Bytes.
            var g = Math.Min(it.Bytes, Math.Max(0, got));
            // A repeated report of the same partial count changes nothing and raises nothing.
            if (g == it.Got && g < it.Bytes) return;
            it.Got = g;
            if (it.Got >= it.Bytes) return; // CompleteRecv handles the final state + UI
            var now = Environment.TickCount64;
            // At most one progress event per 180 ms across all uploads; a report inside that
            // window still updates Got.
            if (now - _progressUiAt < 180) return;
            _progressUiAt = now;
            must = true;
        }
        if (must) RaiseStoreChanged();
    }

    /// <summary>
    /// Called when an upload stream ends with got bytes written. Rows already ready are ignored,
    /// and got is clamped as in NoteProgress. Only when got reaches Bytes is the .part moved into
    /// place; a short upload stays in recv with the new count, and StoreChanged fires in both
    /// cases.
    /// </summary>
    public static void CompleteRecv(string id, long got)
    {
        if (!OkId(id)) return;
        string? readyInboxName = null;
        lock (Sync)
        {
            if (!Items.TryGetValue(id, out var it) || it.State == "ready") return;
            var cap = Math.Max(0, got);
            if (it.Bytes > 0 && cap > it.Bytes) cap = it.Bytes;
            it.Got = cap;
            if (it.Got >= it.Bytes)
                FinishRecvLocked(it, out readyInboxName);
        }
        RaiseStoreChanged();
        if (!string.IsNullOrEmpty(readyInboxName))
        {
            // InboxReady runs after the lock is released, and handler exceptions are swallowed so
            // a notification failure cannot affect the finished transfer.
            try { InboxReady?.Invoke(readyInboxName); } catch { }
        }
    }

    /// <summary>
    /// Move a fully received .part to its final name and mark it ready; if that fails the
    /// item stays in state=recv.
    /// </summary>
    private static void FinishRecvLocked(Item it, out string? readyName)
    {
        readyName = null;
        var part = PartPath(it);
        var dest = DiskPath(it);
        try
        {
            // If the .part is already gone but the final file exists, the row still becomes ready.
            if (File.Exists(part))
                PlaceFile(part, dest);
            // With nothing at the destination the move did not happen, so the row stays recv and
            // HealStuckRecvLocked can retry it on a later load.
            if (!File.Exists(dest))
            {
                it.State = "recv";
                return;
            }
            it.State = "ready";
            // Got is pinned to Bytes; for a row with no recorded size, the final file's length
            // fills both.
            it.Got = it.Bytes > 0 ? it.Bytes : new FileInfo(dest).Length;
            if (it.Bytes < 1) it.Bytes = it.Got;
            it.At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SaveIndexLocked();
            // Only inbox rows produce a name for InboxReady.
            if (it.Side != OutboxSide)
                readyName = it.Name;
        }
        catch
        {
            it.State = "recv";
        }
    }

    /// <summary>Upload ended mid-flight (e.g. server restart) but .part holds all bytes — finish it.</summary>
    private static void HealStuckRecvLocked()
    {
        var changed = false;
        foreach (var it in Items.Values)
        {
            // Only rows still receiving are examined; the state match ignores case.
            if (!string.Equals(it.State, "recv", StringComparison.OrdinalIgnoreCase)) continue;
            var dest = DiskPath(it);
            var part = PartPath(it);
            try
            {
                if (File.Exists(part))
                {
                    var partLen = new FileInfo(part).Length;
                    // A .part is promoted only if it holds at least Bytes; with Bytes = 1000, a
                    // 999-byte .part is left alone.
                    if (it.Bytes > 0 && partLen >= it.Bytes)
                        PlaceFile(part, dest);
                }
                if (!File.Exists(dest)) continue;
                var destLen = new FileInfo(dest).Length;
                // An existing final file shorter than Bytes is not marked ready.
                if (it.Bytes > 0 && destLen < it.Bytes) continue;
                it.State = "ready";
                it.Got = it.Bytes > 0 ? it.Bytes : destLen;
                if (it.Bytes < 1) it.Bytes = destLen;
                changed = true;
            }
            catch { }
        }
        // The index is rewritten only when at least one row changed.
        if (changed) SaveIndexLocked();
    }

    /// <summary>
    /// Runs before most catalog reads and writes. It ensures the save tree exists and loads
    /// index.json once, then on every call heals finished uploads, renames opaque files and adopts
    /// untracked ones, so each call does directory I/O.
    /// </summary>
    private static void EnsureLoadedLocked()
    {
        _ = Folder();
        // The flag is set before loading, so a failed or partial load is not retried.
        if (!_indexLoaded)
        {
            _indexLoaded = true;
            LoadIndexLocked();
        }
        HealStuckRecvLocked();
        RestoreRealNamesLocked();
        ScanLooseLocked();
    }

    private static void LoadIndexLocked()
    {
        var path = IndexPath();
        if (!File.Exists(path)) return;
        try
        {
            var txt = File.ReadAllText(path);
            // An empty index file is treated as {}; malformed JSON throws into the catch, and the
            // rows added before the error are kept.
            var o = JObject.Parse(string.IsNullOrWhiteSpace(txt) ? "{}" : txt);
            var arr = o["items"] as JArray;
            if (arr == null) return;
            foreach (var tok in arr)
            {
                if (tok is not JObject row) continue;
                var id = (row["id"]?.ToString() ?? "").Trim();
                // Rows with an invalid id, or an id already in memory, are skipped, so the first
                // occurrence wins.
                if (!OkId(id) || Items.ContainsKey(id)) continue;
                var it = new Item
                {
                    Id = id,
                    Name = SanitizeName(row["name"]?.ToString() ?? id),
                    File = SanitizeName(row["file"]?.ToString() ?? id),
                    Side = row["side"]?.ToString()?.Equals("out", StringComparison.OrdinalIgnoreCase) == true ? OutboxSide : InboxSide,
                    Bytes = row["bytes"]?.Value<long>() ?? 0,
                    Got = row["got"]?.Value<long>() ?? 0,
                    State = (row["state"]?.ToString() ?? "ready").Trim(),
                    At = row["at"]?.Value<long>() ?? 0
                };
                if (string.IsNullOrEmpty(it.Name)) it.Name = id;
                if (string.IsNullOrEmpty(it.File)) it.File = id;
                if (string.IsNullOrEmpty(it.State)) it.State = "ready";
                var dest = DiskPath(it);
                var part = PartPath(it);
                // Rows whose final file and .part are both missing are not loaded, so they drop
                // out of index.json at the next save.
                if (!File.Exists(dest) && !File.Exists(part)) continue;
                // Missing sizes are recovered from disk: Bytes from the final file and Got from
                // the .part length.
                if (it.Bytes < 1 && File.Exists(dest)) it.Bytes = new FileInfo(dest).Length;
                if (it.Got < 1 && it.Bytes > 0 && File.Exists(part)) it.Got = new FileInfo(part).Length;
                Items[id] = it;
            }
        }
        catch { }
    }

    /// <summary>
    /// Rewrites index.json in full from Items. I/O failures are swallowed, so the file can lag
    /// behind memory.
    /// </summary>
    private static void SaveIndexLocked()
    {
        try
        {
            var arr = new JArray();
            foreach (var it in Items.Values)
                arr.Add(new JObject
                {
                    ["id"] = it.Id, ["name"] = it.Name, ["file"] = it.File,
                    ["bytes"] = it.Bytes, ["got"] = it.Got, ["state"] = it.State,
                    ["side"] = it.Side, ["at"] = it.At
                });
            File.WriteAllText(IndexPath(), new JObject { ["items"] = arr }.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Adopts files placed in the folders by other means: files in the save root become inbox rows,
    /// and files in to-phone become outbox rows.
    /// </summary>
    private static void ScanLooseLocked()
    {
        ScanDirLocked(Folder(), InboxSide, "to-phone");
        ScanDirLocked(OutboxFolder(), OutboxSide, null);
    }

    private static void ScanDirLocked(string folder, string side, string? skipDir)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var path in Directory.EnumerateFiles(folder))
        {
            var file = Path.GetFileName(path);
            if (string.Equals(file, "index.json", StringComparison.OrdinalIgnoreCase)) continue;
            if (file.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) continue;
            // A file counts as tracked if its name equals a row id, or matches a row's File on the
            // same side, ignoring case.
            if (Items.ContainsKey(file) || Items.Values.Any(x => string.Equals(x.File, file, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Side, side, StringComparison.OrdinalIgnoreCase))) continue;
            // The id is derived from the side and the file name, so the same untracked file gets
            // the same "n" plus 16-hex id on every scan.
            var id = "n" + ShortHash(side + ":" + file);
            if (Items.ContainsKey(id)) continue;
            var fi = new FileInfo(path);
            Items[id] = new Item
            {
                Id = id, Name = file, File = file, Side = side,
                Bytes = fi.Length, Got = fi.Length, State = "ready",
                At = new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds()
            };
        }
    }

    /// <summary>
    /// The row sent to the UI leaves out the on-disk File name.
    /// </summary>
    private static JObject Row(Item it) => new()
    {
        ["id"] = it.Id, ["name"] = it.Name, ["bytes"] = it.Bytes, ["got"] = it.Got,
        ["state"] = it.State, ["side"] = it.Side, ["at"] = it.At
    };

    /// <summary>
    /// Outbox rows resolve under to-phone and all others under the save root.
    /// </summary>
    private static string DiskPath(Item it)
        => Path.Combine(it.Side == OutboxSide ? OutboxFolder() : Folder(), it.File);

    /// <summary>
    /// Prefers &lt;temp&gt;\&lt;id&gt;.part, then a .part beside the final file, and otherwise
    /// returns the temp path, which is where Offer creates new ones.
    /// </summary>
    private static string PartPath(Item it)
    {
        var inTmp = Path.Combine(TempFolder(), it.Id + ".part");
        if (File.Exists(inTmp)) return inTmp;
        var legacy = DiskPath(it) + ".part";
        if (File.Exists(legacy)) return legacy;
        return inTmp;
    }

    /// <summary>
    /// The index lives in the save root, so changing the save folder also switches catalogs.
    /// </summary>
    private static string IndexPath() => Path.Combine(Folder(), "index.json");

    /// <summary>
    /// Returns the available free space on the drive holding the folder, or 0 when it cannot be
    /// determined; callers treat 0 as unknown, not full.
    /// </summary>
    private static long FreeBytes(string folder)
    {
        try
        {
            // A path with no root is checked against drive C:.
            var root = Path.GetPathRoot(folder) ?? "C:\\";
            var di = new DriveInfo(root);
            if (di.IsReady) return di.AvailableFreeSpace;
        }
        catch { }
        return 0;
    }

    /// <summary>Raised with the file name when an inbox transfer completes.</summary>
    public static event Action<string>? InboxReady;

    /// <summary>Store mutated (incl. chunk progress) — UI windows re-render from <see cref="Snapshot"/>.</summary>
    public static event Action? StoreChanged;

    /// <summary>
    /// Subscriber exceptions are swallowed so a failing handler cannot break the store operation
    /// that raised the event.
    /// </summary>
    private static void RaiseStoreChanged()
    {
        try { StoreChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// Lets code outside the store trigger a UI refresh.
    /// </summary>
    public static void NotifyStoreChanged() => RaiseStoreChanged();

    /// <summary>Free file name in <paramref name="folder"/>, adding " (n)" before the extension when taken.</summary>
    private static string UniqueDiskNameLocked(string folder, string name, string? skipFile = null)
    {
        // If "report.pdf" is taken, the candidates are "report (2).pdf", "report (3).pdf", and so
        // on up to "report (9999).pdf".
        var baseName = SanitizeName(name);
        if (string.IsNullOrEmpty(baseName)) baseName = "file";
        if (!NameTakenLocked(folder, baseName, skipFile)) return baseName;
        var stem = Path.GetFileNameWithoutExtension(baseName);
        var ext = Path.GetExtension(baseName);
        if (string.IsNullOrEmpty(stem)) stem = "file";
        for (var n = 2; n < 10_000; n++)
        {
            var cand = $"{stem} ({n}){ext}";
            if (!NameTakenLocked(folder, cand, skipFile)) return cand;
        }
        // After 9998 taken candidates, a hash of the name plus the current ticks becomes the
        // suffix instead.
        return stem + "-" + ShortHash(baseName + DateTime.UtcNow.Ticks) + ext;
    }

    /// <summary>
    /// A name is taken if the file or its .part sibling exists in the folder, or a catalog row in
    /// that folder uses it, ignoring case; skipFile always counts as free so a row can keep its own
    /// name.
    /// </summary>
    private static bool NameTakenLocked(string folder, string file, string? skipFile)
    {
        if (!string.IsNullOrEmpty(skipFile) && string.Equals(file, skipFile, StringComparison.OrdinalIgnoreCase))
            return false;
        var path = Path.Combine(folder, file);
        if (File.Exists(path) || File.Exists(path + ".part")) return true;
        foreach (var it in Items.Values)
        {
            if (!string.Equals(it.File, file, StringComparison.OrdinalIgnoreCase)) continue;
            var f = it.Side == OutboxSide ? OutboxFolder() : Folder();
            if (PathsEqual(f, folder)) return true;
        }
        return false;
    }

    /// <summary>A disk name that looks like a bare id with no extension.</summary>
    private static bool LooksLikeOpaqueFile(string file)
        => OkId(file) && string.IsNullOrEmpty(Path.GetExtension(file));

    /// <summary>Rename opaque random leftovers to their catalog name. Runs under <see cref="Sync"/>.</summary>
    private static void RestoreRealNamesLocked()
    {
        var changed = false;
        foreach (var it in Items.Values)
        {
            // Only rows whose disk name is a bare id with no extension, such as
            // "f3a9c0d2e4b5a6f7", are considered.
            if (!LooksLikeOpaqueFile(it.File)) continue;
            var wantName = SanitizeName(it.Name);
            // Rows whose catalog name has no extension are left as they are.
            if (string.IsNullOrEmpty(wantName) || string.IsNullOrEmpty(Path.GetExtension(wantName))) continue;
            var folder = it.Side == OutboxSide ? OutboxFolder() : Folder();
            var from = DiskPath(it);
            // Passing the current opaque name as skipFile keeps the row from blocking itself.
            var newFile = UniqueDiskNameLocked(folder, wantName, skipFile: it.File);
            it.File = newFile;
            var to = DiskPath(it);
            try
            {
                if (File.Exists(from) && !PathsEqual(from, to))
                    PlaceFile(from, to);
                changed = true;
            }
            catch
            {
                // A failed move restores the old disk name, so the row still points at the file
                // that exists.
                it.File = Path.GetFileName(from);
            }
        }
        if (changed) SaveIndexLocked();
    }

    /// <summary>Safe file name: file part only, invalid characters replaced, at most 180 characters.</summary>
    private static string SanitizeName(string? raw)
    {
        // Path.GetFileName drops any directory part, so "..\x\a.txt" becomes "a.txt".
        var n = Path.GetFileName((raw ?? "").Trim());
        if (string.IsNullOrEmpty(n) || n is "." or "..") return "";
        foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        // Long names are cut to 180 characters while keeping the extension: a 200-character name
        // ending in ".mp4" keeps its first 176 characters plus ".mp4".
        if (n.Length > 180)
        {
            var ext = Path.GetExtension(n);
            n = n[..Math.Max(1, 180 - ext.Length)] + ext;
        }
        return n.Trim();
    }

    private static bool OkId(string? id)
    {
        // Ids must be 1 to 40 characters of lowercase letters, digits, '_' or '-', so uppercase
        // hex is rejected; ids also form .part file names in PartPath.
        if (string.IsNullOrEmpty(id) || id.Length > 40) return false;
        foreach (var c in id)
            if (!((c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c is '_' or '-'))
                return false;
        return true;
    }

    /// <summary>
    /// Returns the first 8 bytes of SHA-256 over the UTF-8 text as 16 lowercase hex characters.
    /// </summary>
    private static string ShortHash(string s)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)).AsSpan(0, 8)).ToLowerInvariant();

    /// <summary>
    /// One catalog row. State is "recv" while uploading and "ready" once the file is in place;
    /// Bytes is the expected size, Got the count received so far, and At a Unix millisecond
    /// timestamp.
    /// </summary>
    private sealed class Item
    {
        public string Id = "";
        public string Name = "";
        public string File = "";
        public string Side = InboxSide;
        public long Bytes, Got, At;
        public string State = "ready";
    }
}
