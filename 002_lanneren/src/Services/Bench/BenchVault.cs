/*
 * Keeps a capped history of bench runs in one encrypted JSON file under the app data folder,
 * cached in memory after the first successful load. Each public call takes the same lock, loads
 * the cached list, changes it and writes the whole list back. Dropping a row also deletes its
 * capture file and the .txt report beside it, but only when they lie under the bench runs folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using lanneren.Core;
using lanneren.Engine;

namespace lanneren.Services.Bench
{
    public static class BenchVault
    {
        /// <summary>
        /// Add keeps at most this many rows. With 50 stored, adding a 51st drops the row with the
        /// oldest AtUtc, which may be the new row itself.
        /// </summary>
        private const int Max = 50;
        private static readonly object Sync = new();
        /// <summary>
        /// Stays null until a load finds the file missing, empty or readable; after that every call
        /// shares this list and it is never reset.
        /// </summary>
        private static List<BenchHistoryRow>? _rows;
        private static bool _loadFailed;

        public static string RunsDir => Path.Combine(AppPaths.Data, "bench");   // capture files, one per run
        private static string FilePath => Path.Combine(AppPaths.Data, "benchruns.dat");

        // Newest first.
        public static IReadOnlyList<BenchHistoryRow> All()
        {
            // Returns a sorted copy, so callers never hold the cached list while other threads
            // change it.
            lock (Sync) return Load().OrderByDescending(r => r.AtUtc).ToArray();
        }

        public static void Add(BenchHistoryRow row)
        {
            lock (Sync)
            {
                var rows = Load();
                rows.Add(row);
                // Only the newest Max runs are kept; older ones go with their files.
                foreach (var stale in rows.OrderByDescending(r => r.AtUtc).Skip(Max).ToList())
                {
                    rows.Remove(stale);
                    // The files are deleted right away, before the shortened list is written.
                    TryDelete(stale.Path);
                }
                Save(rows);
            }
        }

        public static void Update(string id, Action<BenchHistoryRow> change)
        {
            lock (Sync)
            {
                var rows = Load();
                // Every row with a matching Id is changed. An unknown id changes nothing, but the
                // file is still rewritten.
                foreach (var r in rows.Where(r => r.Id == id)) change(r);
                Save(rows);
            }
        }

        // The row and its capture file both go.
        public static void Remove(string id)
        {
            lock (Sync)
            {
                var rows = Load();
                foreach (var r in rows.Where(r => r.Id == id).ToList())
                {
                    rows.Remove(r);
                    TryDelete(r.Path);
                }
                Save(rows);
            }
        }

        private static List<BenchHistoryRow> Load()
        {
            // An empty or unparsable file caches an empty list at the end, so new runs are kept
            // again. A file that cannot be read is not cached, and Save leaves it alone until a
            // later load succeeds.
            if (_rows is not null) return _rows;
            _loadFailed = false;
            try
            {
                if (File.Exists(FilePath))
                {
                    string json = Encryption.Decrypt(File.ReadAllText(FilePath));
                    if (!string.IsNullOrWhiteSpace(json))
                        _rows = JsonSerializer.Deserialize<List<BenchHistoryRow>>(json);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine($"[BenchVault] load: {ex.Message}");
                _loadFailed = true;
                return new List<BenchHistoryRow>();
            }
            catch (Exception ex) { Console.WriteLine($"[BenchVault] load: {ex.Message}"); }
            return _rows ??= new List<BenchHistoryRow>();
        }

        private static void Save(List<BenchHistoryRow> rows)
        {
            if (_loadFailed) return;
            try
            {
                Directory.CreateDirectory(AppPaths.Data);
                // The whole list is serialized and encrypted on each save, replacing the old file.
                File.WriteAllText(FilePath, Encryption.Encrypt(JsonSerializer.Serialize(rows)));
            }
            catch (Exception ex) { Console.WriteLine($"[BenchVault] save: {ex.Message}"); }
        }

        private static void TryDelete(string? path)
        {
            try
            {
                // The prefix check keeps deletions inside the runs folder, and it skips null or
                // empty paths.
                if (!string.IsNullOrEmpty(path) && File.Exists(path) && path.StartsWith(RunsDir, StringComparison.OrdinalIgnoreCase))
                    File.Delete(path);
                // The .txt report alongside it.
                string txt = Path.ChangeExtension(path, ".txt");
                // The null test must come first: ChangeExtension returns null for a null path.
                if (!string.IsNullOrEmpty(path) && File.Exists(txt) && txt.StartsWith(RunsDir, StringComparison.OrdinalIgnoreCase))
                    File.Delete(txt);
            }
            catch { }
        }
    }
}
