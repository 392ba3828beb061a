/*
 * Keeps an archive of finished FPS measurement sessions in one encrypted JSON file, held in memory
 * as a blob whose rows are grouped by process name, compared ignoring case. Initialize must run
 * first: it creates the folder, fixes the path and loads the file, and every public method except
 * GetDetect throws until then. Each change (Add, TrySetKept, Rename, Delete, SetDetect) edits the
 * in-memory blob under one lock and then rewrites the whole file. Rows not marked kept are capped
 * by TrimRecent, which drops the oldest by end time across all processes and removes process keys
 * left empty.
 */
using Newtonsoft.Json;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace lanneren.Engine.Management
{
    /// <summary>
    /// Encrypted FPS session archive: last 25 runs plus up to 25 kept (pinned) runs.
    /// </summary>
    public static class FpsSessionVault
    {
        /// <summary>
        /// Read only in Initialize, so changing it afterwards does not move an already opened
        /// vault.
        /// </summary>
        public static string VaultFileName = "fps" + "sessions.dat";
        private const int SchemaVersion = 1;
        private const int MaxRecent = 25;
        /// <summary>
        /// Checked only when TrySetKept turns a row on; Add creates unkept rows and loading does
        /// not cap kept rows.
        /// </summary>
        private const int MaxKept = 25;

        /// <summary>
        /// Guards _blob and the file write, so a change and its save happen together.
        /// </summary>
        private static readonly object Sync = new();
        private static FpsSessionBlob _blob = new();
        private static string _vaultPath = "";
        private static bool _initialized;

        public static bool IsInitialized => _initialized;

        public static void Initialize(string dataFolder)
        {
            if (string.IsNullOrWhiteSpace(dataFolder)) throw new ArgumentException("Data folder is required.", nameof(dataFolder));
            lock (Sync)
            {
                Directory.CreateDirectory(dataFolder);
                _vaultPath = Path.Combine(dataFolder, VaultFileName);
                // Runs before _initialized is set; this works because LoadInternal and its helpers
                // never call EnsureInitialized.
                LoadInternal();
                _initialized = true;
            }
        }

        public static FpsSessionRow? GetLast(string? processName = null)
        {
            EnsureInitialized();
            lock (Sync)
            {
                // With a name, only that process's list is searched, through the dictionary's own
                // key comparer; without one, rows from every process are merged.
                IEnumerable<FpsSessionRow> rows = !string.IsNullOrWhiteSpace(processName)
                    ? (_blob.ByGame.TryGetValue(processName, out var l) ? l : Array.Empty<FpsSessionRow>())
                    : _blob.ByGame.Values.SelectMany(x => x);
                // Returns null when there are no rows.
                return rows.OrderByDescending(x => x.EndedUtc).FirstOrDefault();
            }
        }

        public static IReadOnlyList<FpsSessionRow> GetRecentAll(int max = 40)
        {
            EnsureInitialized();
            lock (Sync)
            {
                // A max of zero or below is raised to 1, so GetRecentAll(0) still returns the
                // newest row if one exists.
                return _blob.ByGame.Values.SelectMany(x => x).OrderByDescending(x => x.EndedUtc).Take(Math.Max(1, max)).ToArray();
            }
        }

        /// <summary>Archive list for the limit picker: all kept first, then up to 25 recent.</summary>
        public static IReadOnlyList<FpsSessionRow> GetListed()
        {
            EnsureInitialized();
            lock (Sync)
            {
                var all = AllRows().ToList();
                var kept = all.Where(r => r.Kept).OrderByDescending(r => r.EndedUtc);
                // TrimRecent already holds unkept rows to MaxRecent after each change, so this
                // Take only bounds the result.
                var recent = all.Where(r => !r.Kept).OrderByDescending(r => r.EndedUtc).Take(MaxRecent);
                return kept.Concat(recent).ToArray();
            }
        }

        public static bool TrySetKept(string id, bool kept)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            EnsureInitialized();
            lock (Sync)
            {
                var r = AllRows().FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.Ordinal));
                if (r == null) return false;
                if (kept && !r.Kept)
                {
                    // The count spans all processes; re-keeping a row that is already kept skips
                    // the check and just saves.
                    if (AllRows().Count(x => x.Kept) >= MaxKept) return false;
                }

                r.Kept = kept;
                // Unkeeping returns the row to the recent pool, which may then hold 26; TrimRecent
                // drops the oldest, so unkeeping a row older than all 25 recent ones removes it at
                // once while still returning true.
                if (!kept) TrimRecent();
                SaveInternal();
                return true;
            }
        }

        public static IReadOnlyList<FpsSessionRow> GetHistory(string processName)
        {
            EnsureInitialized();
            lock (Sync)
            {
                // Rows come back in stored order, which is insertion order from Add, not sorted by
                // time.
                if (!_blob.ByGame.TryGetValue(processName, out var list) || list == null) return Array.Empty<FpsSessionRow>();
                return list.ToArray();
            }
        }

        public static FpsSessionRow? Find(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            EnsureInitialized();
            lock (Sync)
            {
                return AllRows().FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));
            }
        }

        public static bool Rename(string id, string title)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            // Null becomes empty and line breaks become spaces so the title stays on one line; an
            // empty title is accepted.
            title = (title ?? "").Trim().Replace('\r', ' ').Replace('\n', ' ');
            // Trimmed again after the cut so a cut just after a space leaves no trailing blank.
            if (title.Length > 48) title = title.Substring(0, 48).Trim();
            EnsureInitialized();
            lock (Sync)
            {
                var row = AllRows().FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));
                if (row == null) return false;
                row.Title = title;
                SaveInternal();
                return true;
            }
        }

        public static bool Delete(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            EnsureInitialized();
            lock (Sync)
            {
                foreach (var list in _blob.ByGame.Values)
                {
                    if (list == null) continue;
                    // Only the first matching row is removed; no TrimRecent runs here, so a
                    // process key whose list becomes empty stays until the next trim.
                    var i = list.FindIndex(r => string.Equals(r.Id, id, StringComparison.Ordinal));
                    if (i < 0) continue;
                    list.RemoveAt(i);
                    SaveInternal();
                    return true;
                }
            }
            return false;
        }

        public static void Add(
            FpsSessionStats stats,
            IReadOnlyList<FpsBgUse>? background = null,
            string[]? background1Hz = null,
            string[]? limit1Hz = null)
        {
            // Null stats or a blank process name are ignored silently.
            if (stats == null || string.IsNullOrWhiteSpace(stats.ProcessName)) return;
            EnsureInitialized();
            lock (Sync)
            {
                if (!_blob.ByGame.TryGetValue(stats.ProcessName, out var list) || list == null)
                {
                    list = new List<FpsSessionRow>();
                    _blob.ByGame[stats.ProcessName] = list;
                }

                var bg = new List<FpsBgUse>(6);
                if (background != null)
                {
                    foreach (var b in background)
                    {
                        // Entries without a name or under 2% CPU are skipped; the first six that
                        // qualify are kept in input order, not ranked by usage.
                        if (b == null || string.IsNullOrWhiteSpace(b.Name) || b.CpuPercent < 2f) continue;
                        bg.Add(new FpsBgUse {Name = b.Name, CpuPercent = b.CpuPercent, CpuAvg = b.CpuAvg, RamMb = b.RamMb, GpuPercent = b.GpuPercent});
                        if (bg.Count >= 6) break;
                    }
                }

                // Ids are a new GUID in "N" form, 32 hex digits without dashes.
                list.Add(new FpsSessionRow
                {
                    Id = Guid.NewGuid().ToString("N"),
                    ProcessName = stats.ProcessName,
                    Pid = stats.Pid,
                    StartedUtc = stats.StartedUtc,
                    EndedUtc = stats.EndedUtc,
                    FrameCount = stats.FrameCount,
                    DurationSec = stats.DurationSec,
                    AvgFps = stats.AvgFps,
                    OnePercentLowFps = stats.OnePercentLowFps,
                    PointOneLowFps = stats.PointOneLowFps,
                    P95FrameMs = stats.P95FrameMs,
                    SamplesFps1Hz = (stats.SamplesFps1Hz as float[]) ?? stats.SamplesFps1Hz.ToArray(),
                    SamplesLow1Hz = (stats.SamplesLow1Hz as float[]) ?? stats.SamplesLow1Hz.ToArray(),
                    Background = bg.ToArray(),
                    Background1Hz = TrimTrace(background1Hz),
                    Limit1Hz = TrimTrace(limit1Hz),
                });

                // The new row counts toward the cap first, so a row whose EndedUtc is older than
                // all 25 existing recent rows is dropped right away.
                TrimRecent();
                SaveInternal();
            }
        }

        /// <summary>
        /// Caps a per-second trace at 3600 entries; for example 5000 entries keep the first 3600,
        /// while a shorter array is returned as is.
        /// </summary>
        private static string[] TrimTrace(string[]? raw)
        {
            if (raw == null || raw.Length == 0) return Array.Empty<string>();
            const int maxSec = 60 * 60;
            var n = Math.Min(raw.Length, maxSec);
            if (n == raw.Length) return raw;
            var o = new string[n];
            Array.Copy(raw, o, n);
            return o;
        }

        private static void EnsureInitialized()
        {
            if (!_initialized) throw new InvalidOperationException("FpsSessionVault.Initialize must be called before use.");
        }

        /// <summary>
        /// Called only from Initialize while Sync is held.
        /// </summary>
        private static void LoadInternal()
        {
            if (!File.Exists(_vaultPath))
            {
                _blob = new FpsSessionBlob();
                return;
            }

            try
            {
                var plain = Encryption.Decrypt(File.ReadAllText(_vaultPath));
                _blob = JsonConvert.DeserializeObject<FpsSessionBlob>(plain) ?? new FpsSessionBlob();
                // A file that stored null for these collections gets fresh ones, with the
                // dictionary ignoring case like a new blob.
                _blob.ByGame ??= new Dictionary<string, List<FpsSessionRow>>(StringComparer.OrdinalIgnoreCase);
                _blob.Detect ??= new List<string>();
                var dirty = false;
                foreach (var list in _blob.ByGame.Values)
                {
                    if (list == null) continue;
                    foreach (var r in list)
                    {
                        // Fills null arrays so callers can read every row field without null
                        // checks.
                        r.Background ??= Array.Empty<FpsBgUse>();
                        r.SamplesFps1Hz ??= Array.Empty<float>();
                        r.SamplesLow1Hz ??= Array.Empty<float>();
                        r.Background1Hz ??= Array.Empty<string>();
                        r.Limit1Hz ??= Array.Empty<string>();
                        if (string.IsNullOrWhiteSpace(r.Id))
                        {
                            // Rows saved without an id get one built from process name and end
                            // ticks, which gives the same id on every load.
                            r.Id = r.ProcessName + "-" + r.EndedUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            dirty = true;
                        }
                    }
                }

                // Counted before trimming so the file is rewritten only when trimming or the id
                // fill changed something.
                var recent = AllRows().Count(r => !r.Kept);
                TrimRecent();
                if (dirty || recent > MaxRecent)
                {
                    // A failed save is only logged; the repaired blob stays in memory and is
                    // written by the next successful save.
                    try { SaveInternal(); } catch (Exception e) { Console.WriteLine($"[FpsSessionVault] id save: {e.Message}"); }
                }
            }
            catch (Exception e)
            {
                // Any read, decrypt or parse failure starts an empty archive; the old file stays
                // until the next save replaces it.
                Console.WriteLine($"[FpsSessionVault] load: {e.Message}");
                _blob = new FpsSessionBlob();
            }
        }

        private static void TrimRecent()
        {
            // Rows are copied out first because RemoveRow changes the lists AllRows walks.
            var rec = new List<FpsSessionRow>();
            foreach (var r in AllRows())
            {
                if (!r.Kept) rec.Add(r);
            }

            // Sorted oldest first, so removing from the front keeps the newest 25 unkept rows
            // across all processes.
            rec.Sort((a, b) => a.EndedUtc.CompareTo(b.EndedUtc));
            while (rec.Count > MaxRecent)
            {
                RemoveRow(rec[0].Id);
                rec.RemoveAt(0);
            }

            // Empty keys are gathered in a separate pass since removing entries while enumerating
            // a Dictionary throws.
            var emptyKeys = new List<string>();
            foreach (var kv in _blob.ByGame)
            {
                if (kv.Value == null || kv.Value.Count == 0) emptyKeys.Add(kv.Key);
            }

            foreach (var k in emptyKeys) _blob.ByGame.Remove(k);
        }

        /// <summary>
        /// Removes the first row with this id and reports whether one was found.
        /// </summary>
        private static bool RemoveRow(string id)
        {
            foreach (var list in _blob.ByGame.Values)
            {
                if (list == null) continue;
                var i = list.FindIndex(r => string.Equals(r.Id, id, StringComparison.Ordinal));
                if (i >= 0)
                {
                    list.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A lazy walk over every list that skips null ones; callers must not add or remove rows
        /// while it is running.
        /// </summary>
        private static IEnumerable<FpsSessionRow> AllRows()
        {
            foreach (var list in _blob.ByGame.Values)
            {
                if (list == null) continue;
                foreach (var r in list) yield return r;
            }
        }

        /// <summary>
        /// Stamps the schema version and rewrites the full file; exceptions reach the caller, and
        /// the in-memory change made before the call is kept either way.
        /// </summary>
        private static void SaveInternal()
        {
            _blob.Version = SchemaVersion;
            var json = JsonConvert.SerializeObject(_blob);
            File.WriteAllText(_vaultPath, Encryption.Encrypt(json));
        }

        /// <summary>Stored process names to detect (trimmed, distinct ignoring case, max 48).</summary>
        public static string[] GetDetect()
        {
            // Returns empty instead of throwing when the vault is not initialized.
            if (!_initialized) return Array.Empty<string>();
            lock (Sync)
            {
                _blob.Detect ??= new List<string>();
                return _blob.Detect.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
            }
        }

        public static void SetDetect(IReadOnlyList<string>? names)
        {
            EnsureInitialized();
            lock (Sync)
            {
                // Blank names are dropped, the rest trimmed, duplicates removed ignoring case with
                // the first spelling kept, and at most 48 stored; null clears the list.
                _blob.Detect = names == null
                    ? new List<string>()
                    : names.Where(s => !string.IsNullOrWhiteSpace(s))
                        .Select(s => s.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(48)
                        .ToList();
                SaveInternal();
            }
        }

        /// <summary>Vault root JSON.</summary>
        private sealed class FpsSessionBlob
        {
            public int Version { get; set; } = SchemaVersion;
            public Dictionary<string, List<FpsSessionRow>> ByGame { get; set; } = new(StringComparer.OrdinalIgnoreCase);
            public List<string> Detect { get; set; } = new();
        }

        public sealed class FpsBgUse
        {
            public string Name { get; set; } = "";
            public float CpuPercent { get; set; }
            public float CpuAvg { get; set; }
            public float RamMb { get; set; }
            public float GpuPercent { get; set; }
        }

        /// <summary>
        /// One recorded session; Kept rows are exempt from the recent cap and limited by MaxKept
        /// instead.
        /// </summary>
        public sealed class FpsSessionRow
        {
            public int Pid { get; set; }
            public DateTime StartedUtc { get; set; }
            public DateTime EndedUtc { get; set; }
            public int FrameCount { get; set; }
            public double DurationSec { get; set; }
            public double AvgFps { get; set; }
            public double OnePercentLowFps { get; set; }
            public double PointOneLowFps { get; set; }
            public double P95FrameMs { get; set; }
            public string Id { get; set; } = "";
            public string Title { get; set; } = "";
            public string ProcessName { get; set; } = "";
            public float[] SamplesFps1Hz { get; set; } = Array.Empty<float>();
            public float[] SamplesLow1Hz { get; set; } = Array.Empty<float>();
            public FpsBgUse[] Background { get; set; } = Array.Empty<FpsBgUse>();
            public bool Kept { get; set; }
            /// <summary>
            /// Per-second text traces, each capped at 3600 entries by TrimTrace when added.
            /// </summary>
            public string[] Background1Hz { get; set; } = Array.Empty<string>();
            public string[] Limit1Hz { get; set; } = Array.Empty<string>();
        }
    }
}
