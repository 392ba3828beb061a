using System.Diagnostics;
using Newtonsoft.Json;
using lanneren.Engine.Management;
using lanneren.Models;

namespace lanneren.Engine
{
    /// <summary>Saved relaunch setting of one process on the user's kill list.</summary>
    public class KillRelaunchEntry
    {
        public bool Enabled { get; set; }
        public string Command { get; set; } = "";
    }

    /// <summary>A killed process that may be started again when the session ends.</summary>
    public class KillRelaunchPending
    {
        public string Name { get; set; } = "";
        public bool FromCatalog { get; set; }
        public KillRelaunchEntry UserEntry { get; set; }
        public string CatalogCommand { get; set; }
    }

    /// <summary>
    /// The relaunch settings of the kill list, kept as JSON (name -> entry) in the PRO vault list
    /// that the settings snapshot also carries ("kill_relaunch_snaps").
    /// </summary>
    public static class KillRelaunchStore
    {
        internal const string VaultKey = "kill_relaunch_snaps";
        private static readonly object Sync = new object();
        private static readonly HashSet<string> LaunchedThisSession = ProcessSkipLists.NewNameSet();

        public static Dictionary<string, KillRelaunchEntry> LoadAll()
        {
            var all = new Dictionary<string, KillRelaunchEntry>(StringComparer.OrdinalIgnoreCase);
            string json;
            try { json = ProDataVault.GetList(VaultKey); } catch { return all; }
            if (string.IsNullOrWhiteSpace(json)) return all;
            try
            {
                var read = JsonConvert.DeserializeObject<Dictionary<string, KillRelaunchEntry>>(json);
                if (read == null) return all;
                foreach (var pair in read)
                {
                    var norm = ProcessSkipLists.NormalizeName(pair.Key);
                    if (norm.Length > 0 && pair.Value != null) all[norm] = pair.Value;
                }
            }
            catch (JsonException) { }
            return all;
        }

        public static KillRelaunchEntry GetOrEmpty(string processName)
        {
            lock (Sync)
            {
                var all = LoadAll();
                return all.TryGetValue(ProcessSkipLists.NormalizeName(processName), out var entry)
                    ? entry
                    : new KillRelaunchEntry();
            }
        }

        public static void Upsert(string processName, KillRelaunchEntry entry)
        {
            var norm = ProcessSkipLists.NormalizeName(processName);
            if (norm.Length == 0 || entry == null) return;
            lock (Sync)
            {
                var all = LoadAll();
                all[norm] = entry;
                Save(all);
            }
        }

        public static void Remove(string processName)
        {
            lock (Sync)
            {
                var all = LoadAll();
                if (all.Remove(ProcessSkipLists.NormalizeName(processName))) Save(all);
            }
        }

        public static void BeginFreshSession()
        {
            lock (Sync) LaunchedThisSession.Clear();
        }

        /// <summary>Names killed this session that are not running again and not started yet.</summary>
        public static List<string> NamesPendingRelaunch(IEnumerable<string> killed, Func<string, bool> isRunning)
        {
            var names = new List<string>();
            if (killed == null) return names;
            lock (Sync)
            {
                foreach (var raw in killed.ToList())
                {
                    var norm = ProcessSkipLists.NormalizeName(raw);
                    if (norm.Length == 0 || LaunchedThisSession.Contains(norm)) continue;
                    if (isRunning != null && isRunning(norm)) continue;
                    names.Add(norm);
                }
            }
            return names;
        }

        /// <summary>Path of the running exe with that name, or null.</summary>
        public static string TryDetectExePath(string processName)
        {
            var norm = ProcessSkipLists.NormalizeName(processName);
            if (norm.Length == 0) return null;
            foreach (var p in Process.GetProcessesByName(norm))
            {
                try { var path = p.MainModule?.FileName; if (!string.IsNullOrEmpty(path)) return path; }
                catch { }
                finally { p.Dispose(); }
            }
            return null;
        }

        public static void LaunchPending(IEnumerable<KillRelaunchPending> pending)
        {
            if (pending == null) return;
            foreach (var item in pending.ToList())
            {
                if (item == null) continue;
                var command = item.FromCatalog
                    ? item.CatalogCommand
                    : (item.UserEntry != null && item.UserEntry.Enabled ? item.UserEntry.Command : null);
                if (string.IsNullOrWhiteSpace(command)) continue;
                try
                {
                    var kind = TrayShortcutCommandHelper.DetectKind(command);
                    var target = TrayShortcutCommandHelper.GetDisplayValue(command, kind);
                    Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
                    lock (Sync) LaunchedThisSession.Add(ProcessSkipLists.NormalizeName(item.Name));
                }
                catch { }
            }
        }

        private static void Save(Dictionary<string, KillRelaunchEntry> all)
        {
            try { ProDataVault.SetList(VaultKey, JsonConvert.SerializeObject(all)); } catch { }
        }
    }
}
