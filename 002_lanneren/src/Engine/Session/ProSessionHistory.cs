using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using lanneren.Engine.Management;
using lanneren.Services.Bench;
using lanneren.Services;

namespace lanneren.Engine.Session
{
    /// <summary>One boost session. Statistics only — no telemetry,
    ///   nothing written to the system. Serialized into the profile DB.</summary>
    public sealed class ProSessionEntry
    {
        public string Game { get; set; } = "";
        public DateTime StartUtc { get; set; }
        public DateTime? EndUtc { get; set; }
        /// <summary>Profile/game switch or playtest ended it — no verdict.</summary>
        public bool Interrupted { get; set; }
        public int Paused { get; set; }
        public long RamFreedBytes { get; set; }
    }

    public static class ProSessionHistory
    {
        /// <summary>
        /// At most 8 sessions are kept, newest first.
        /// </summary>
        private const int Keep = 8;
        private static readonly object Gate = new object();
        private static List<ProSessionEntry> _items;

        public static event Action Changed;

        /// <summary>Newest first. Copies, so callers can dispose freely.</summary>
        public static IReadOnlyList<ProSessionEntry> Recent
        {
            // Callers get copies, so editing them cannot change stored entries outside the lock.
            get { lock (Gate) return Items().Select(Copy).ToList(); }
        }

        public static void Begin(string game)
        {
            if (Skip(game)) return;
            lock (Gate)
            {
                // A previous session that never got a verdict (game switch,
                // playtest start) is marked interrupted — no fake end time.
                foreach (var e in Items().Where(e => e.EndUtc == null))
                    e.Interrupted = true;
                // New sessions go at index 0, which keeps the list newest first for Trim and
                // Recent.
                Items().Insert(0, new ProSessionEntry
                {
                    Game = game,
                    StartUtc = DateTime.UtcNow,
                });
                Trim();
                Save();
            }
            // Changed is raised outside the lock, so handlers can read Recent without deadlocking.
            Changed?.Invoke();
        }

        /// <summary>Session continues, but under a different title (a commit
        ///   or gate verdict arrived late / a better name showed up).</summary>
        public static void Retarget(string game)
        {
            if (Skip(game)) return;
            lock (Gate)
            {
                // The current session is the newest entry that is still open and not interrupted;
                // if there is none, nothing changes.
                var cur = Items().FirstOrDefault(e => e.EndUtc == null && !e.Interrupted);
                // A name that differs only in case is not a real retarget, so nothing is saved or
                // raised.
                if (cur == null || string.Equals(cur.Game, game,
                        StringComparison.OrdinalIgnoreCase)) return;
                cur.Game = game;
                Save();
            }
            Changed?.Invoke();
        }

        public static void End(ProSessionTestMetrics metrics)
        {
            lock (Gate)
            {
                var cur = Items().FirstOrDefault(e => e.EndUtc == null && !e.Interrupted);
                // Without an open session End does nothing and raises no event.
                if (cur == null) return;
                cur.EndUtc = DateTime.UtcNow;
                if (metrics != null)
                {
                    // Negative counts are clamped to zero; without a RAM sample the freed memory
                    // is stored as 0.
                    cur.Paused = Math.Max(0, metrics.SuspendedCount);
                    cur.RamFreedBytes = metrics.HasRamSample
                        ? Math.Max(0, metrics.RamFreedBytes) : 0;
                }
                Save();
            }
            Changed?.Invoke();
        }

        public static void Clear()
        {
            lock (Gate)
            {
                // Only finished or interrupted entries are removed, so the session in progress
                // survives a clear.
                Items().RemoveAll(e => e.EndUtc != null || e.Interrupted);
                Save();
            }
            Changed?.Invoke();
        }

        /// <summary>lanneren itself is measurement plumbing, not a game.</summary>
        private static bool Skip(string game)
        {
            // Sessions are not recorded while a seek run or bench is going.
            return string.IsNullOrWhiteSpace(game)
                || game.Equals("lanneren", StringComparison.OrdinalIgnoreCase)
                || ProSeekRunner.IsRunning
                || BenchController.Running;
        }

        private static List<ProSessionEntry> Items()
        {
            // The list is loaded once, lazily; every caller reaches it under Gate.
            if (_items != null) return _items;
            _items = new List<ProSessionEntry>();
            try
            {
                string json = UserDataVault.GetSettingValue("ProSessionHistory");
                if (!string.IsNullOrWhiteSpace(json))
                    _items = JsonSerializer.Deserialize<List<ProSessionEntry>>(json)
                        ?? new List<ProSessionEntry>();
            }
            catch { _items = new List<ProSessionEntry>(); } // bad JSON -> empty, not crash
            // A loaded unfinished run is from a boost that died with the app
            foreach (var e in _items.Where(e => e.EndUtc == null))
                e.Interrupted = true;
            return _items;
        }

        private static void Trim()
        {
            // Removing from index Keep drops the oldest entries, e.g. 10 items become 8.
            if (_items != null && _items.Count > Keep)
                _items.RemoveRange(Keep, _items.Count - Keep);
        }

        private static void Save()
        {
            try
            {
                // Failed writes are ignored, so the in-memory list can run ahead of what is
                // stored.
                UserDataVault.UpsertSettingValue("ProSessionHistory", JsonSerializer.Serialize(_items ?? new List<ProSessionEntry>()));
            }
            catch { /* saving on disk is best-effort */ }
        }

        private static ProSessionEntry Copy(ProSessionEntry e) => new ProSessionEntry
        {
            Game = e.Game,
            StartUtc = e.StartUtc,
            EndUtc = e.EndUtc,
            Interrupted = e.Interrupted,
            Paused = e.Paused,
            RamFreedBytes = e.RamFreedBytes,
        };
    }
}
