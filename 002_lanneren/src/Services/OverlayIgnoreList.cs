using System.Linq;
using lanneren.Engine.Management;

namespace lanneren.Services
{
    /// <summary>
    /// Processes the user told the overlay to skip. Same normalization as
    /// <see cref="FpsDetectList"/> (case, basenames only) so adding
    /// <c>RustClient</c> also stops <c>rustclient.exe</c>.
    /// </summary>
    internal static class OverlayIgnoreList
    {
        /// <summary>Cap on how many names one user can pin; keeps the settings field sane.</summary>
        public const int MaxNames = 48;
        /// <summary>Cap on the recent-games history kept for the build picker.</summary>
        private const int MaxRecent = 10;
        /// <summary>
        /// These setting keys hold comma-joined names, which is why TryAdd forbids anything but
        /// letters, digits, '-', '.' and '_'.
        /// </summary>
        private const string IgnoreKey = "OverlayIgnoreProcs";
        private const string RecentKey = "OverlayRecentGames";
        /// <summary>
        /// One lock guards both cached lists, Rev and the saves.
        /// </summary>
        private static readonly object Gate = new();

        private static System.Collections.Generic.HashSet<string>? _set;
        private static System.Collections.Generic.List<string>? _recent;
        // Set once a read of the stored list has succeeded; until then nothing is saved over it.
        private static bool _setLoaded, _recentLoaded;
        // Whether the last Read reached the vault without failing.
        private static bool _readOk;
        /// <summary>
        /// Read and written outside the lock; it only skips repeat notes for the same process in a
        /// row.
        /// </summary>
        private static string _lastSeen = "";

        /// <summary>
        /// Fires when the set of skipped processes changes — a name added or removed
        /// here, or a change to the built-in catalog exclusion list. These lists are
        /// read inside the scan, so any change in the per-process decision has to
        /// restart the scan, or a process the user just added carries on being
        /// reported until the session resets.
        /// <para/>
        /// It does <i>not</i> fire for an add that changes nothing — a duplicate, or a
        /// name already on the built-in catalog exclusion list, which already
        /// suppresses the process.
        /// </summary>
        public static event System.Action? Changed;

        /// <summary>
        /// A catalog change alters IsExcluded answers too, so it bumps Rev and re-raises Changed
        /// just as a user edit would.
        /// </summary>
        static OverlayIgnoreList()
        {
            OverlayCatalogExcludes.Changed += () =>
            {
                // Only the counter is changed under the lock; the event is raised after it is
                // released.
                lock (Gate) Rev++;
                Changed?.Invoke();
            };
        }

        /// <summary>
        /// Fires when the remembered "recent games" change — a different process
        /// gets the overlay. The build picker only shows these, so it has to redraw
        /// when the list moves under it.
        /// </summary>
        public static event System.Action? RecentChanged;

        /// <summary>
        /// Bumps on any content change. Folded into the overlay's config signature, so
        /// the running scan stops reporting a process the user just silenced instead
        /// of carrying on until the session resets.
        /// </summary>
        public static int Rev { get; private set; }

        /// <summary>
        /// Checks only the user's own list, not the catalog exclusions; blank names are never on
        /// it.
        /// </summary>
        public static bool Has(string name)
        {
            string norm = FpsDetectList.Normalize(name);
            if (norm.Length == 0) return false;
            lock (Gate) return Set().Contains(norm);
        }

        /// <summary>
        /// True when a process is silenced for the overlay — by the user <i>or</i> by
        /// the shipped catalog exclusions. It is kept separate from <see cref="Has"/>
        /// so the picker can still show which games are running that the catalog
        /// deliberately left out.
        /// </summary>
        public static bool IsExcluded(string name) => Has(name) || OverlayCatalogExcludes.Has(name);

        /// <summary>
        /// Returns a sorted copy so callers can enumerate it without holding the lock.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> Names()
        {
            lock (Gate)
            {
                var list = new System.Collections.Generic.List<string>(Set());
                list.Sort(System.StringComparer.OrdinalIgnoreCase);
                return list;
            }
        }

        /// <summary>
        /// Recently detected games the build picker can offer, minus anything
        /// already silenced.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> Recent()
        {
            // The stored history is kept whole; silenced names are filtered out only when read, so
            // un-ignoring a game brings it back.
            lock (Gate) return Recents().Where(n => !Set().Contains(n) && !OverlayCatalogExcludes.Has(n)).ToList();
        }

        /// <summary>
        /// Adds <paramref name="raw"/> when it is a sane process name. Returns false
        /// with a short reason when it is not (so the UI can say what went wrong).
        /// </summary>
        public static bool TryAdd(string raw, out string reason)
        {
            // Normalizing first makes the checks below and the stored form agree with
            // FpsDetectList lookups.
            string norm = FpsDetectList.Normalize(raw);
            reason = "";
            if (norm.Length == 0) { reason = "empty"; return false; }
            // Only ascii letters, digits, '-', '.' and '_' are accepted.
            if (norm.Length > 64 || norm.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_'))
            {
                reason = "bad";
                return false;
            }
            // Already covered by the catalog list — adding it would only bump Rev,
            // which restarts the running session's scan for no visible change.
            if (OverlayCatalogExcludes.Has(norm)) { reason = "catalog"; return false; }

            lock (Gate)
            {
                var set = Set();
                if (set.Contains(norm)) { reason = "dup"; return false; }
                // With 48 names stored, the 49th is refused with "full" rather than evicting an
                // older one.
                if (set.Count >= MaxNames) { reason = "full"; return false; }
                set.Add(norm);
                // Saved while still under the lock so the cache and the stored value change
                // together.
                Save(IgnoreKey, set);
                Rev++;
            }
            // Raised outside the lock so handlers that call back into this class cannot deadlock
            // on Gate.
            Changed?.Invoke();
            return true;
        }

        public static void Remove(string name)
        {
            string norm = FpsDetectList.Normalize(name);
            lock (Gate)
            {
                // Remove on an absent name is a no-op: no save, no Rev bump and no event.
                if (!Set().Remove(norm)) return;
                Save(IgnoreKey, Set());
                Rev++;
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Notes that <paramref name="name"/> just got the overlay, so the next build
        /// can be picked from a list instead of typed out.
        /// </summary>
        public static void NoteSeen(string name)
        {
            string norm = FpsDetectList.Normalize(name);
            // Seeing the same process again, as repeated detections do, skips the save and the
            // event.
            if (norm.Length == 0 || norm == _lastSeen) return;
            _lastSeen = norm;

            lock (Gate)
            {
                var list = Recents();
                // Moves an existing entry to the front instead of duplicating it; e.g. A,B,C then
                // noting B gives B,A,C.
                list.RemoveAll(x => x.Equals(norm, System.StringComparison.OrdinalIgnoreCase));
                list.Insert(0, norm);
                // Keeps only the 10 newest; an eleventh entry drops the oldest at the end.
                if (list.Count > MaxRecent) list.RemoveRange(MaxRecent, list.Count - MaxRecent);
                Save(RecentKey, list);
            }
            RecentChanged?.Invoke();
        }

        // ---- persistence (the shared vault, same store as everything else) --------

        // Read until one read succeeds, then kept in step with every save. Both getters are consulted
        // for every process the scan touches, so re-reading the vault on each access
        // would cost a query per process — for data nothing outside this object
        // changes except through Save, which already updates the cache.
        private static System.Collections.Generic.HashSet<string> Set()
        {
            _set ??= new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (!_setLoaded) { _set.UnionWith(Read(IgnoreKey)); _setLoaded = _readOk; }
            return _set;
        }

        /// <summary>
        /// Cached like Set, and NoteSeen edits this same list object in place before saving it.
        /// </summary>
        private static System.Collections.Generic.List<string> Recents()
        {
            _recent ??= new System.Collections.Generic.List<string>();
            if (!_recentLoaded)
            {
                foreach (var n in Read(RecentKey))
                    if (_recent.Count < MaxRecent && !_recent.Contains(n, System.StringComparer.OrdinalIgnoreCase)) _recent.Add(n);
                _recentLoaded = _readOk;
            }
            return _recent;
        }

        private static System.Collections.Generic.IEnumerable<string> Read(string key)
        {
            string raw;
            // Before the vault is ready, or if a read throws, the list reads as empty and the
            // read is tried again on the next access.
            try { _readOk = UserDataVault.IsInitialized; raw = _readOk ? UserDataVault.GetSettingValue(key) ?? "" : ""; }
            catch { raw = ""; _readOk = false; }
            // Entries that normalize to empty are dropped so stray commas or blanks never become
            // names.
            return raw.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                      .Select(FpsDetectList.Normalize)
                      .Where(n => n.Length > 0);
        }

        private static void Save(string key, System.Collections.Generic.IEnumerable<string> names)
        {
            // A failed write is swallowed: the in-memory cache keeps the change for this run even
            // though it was not stored.
            if (!(key == IgnoreKey ? _setLoaded : _recentLoaded)) return;
            try { UserDataVault.UpsertSettingValue(key, string.Join(",", names)); }
            catch { /* best-effort; the next TryAdd/Remove re-saves */ }
        }
    }
}
