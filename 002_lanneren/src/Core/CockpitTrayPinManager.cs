/*
 * Holds the set of pinned tray action ids and the list-or-submenu display mode behind one lock,
 * loading them lazily from TrayDataVault and writing them back as JSON after every change. Every
 * public member first calls EnsureLoaded, which starts from defaults and then overlays whatever
 * the vault holds. Mutators save while holding the lock, then raise StateChanged after releasing
 * it, so handlers run without holding Sync. ReconcileDefaultizedPins clears the loaded flag to
 * force a fresh read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using lanneren.Engine.Management;

namespace lanneren.Core
{
    /// <summary>
    /// Pinned Cockpit actions for the tray Quick Actions menu.
    /// Ids are the only identity — no display strings stored.
    /// </summary>
    public static class CockpitTrayPinManager
    {
        public static string ClearRam = ActionIds.ClearRam;
        public static string TrayConfigurator = ActionIds.TrayConfigurator;
        public static string CockpitPinsSettings = ActionIds.CockpitPinsSettings;
        public static string ClearShaderCache = ActionIds.ClearShaderCache;
        public static string ClearTemp = ActionIds.ClearTemp;
        public static string TaskManager = ActionIds.TaskManager;
        public static string ProcessKiller = ActionIds.ProcessKiller;
        public static string FixSystem = ActionIds.FixSystem;
        public static string DnsSearch = ActionIds.DnsSearch;
        public static string DnsChange = ActionIds.DnsChange;
        public static string DnsOptimize = ActionIds.DnsOptimize;

        private static readonly object Sync = new();
        /// <summary>
        /// Case-insensitive, so "abc" and "ABC" count as one pin; EnsureLoaded replaces this
        /// instance rather than clearing it.
        /// </summary>
        private static HashSet<string> _pinned = new(StringComparer.OrdinalIgnoreCase);
        private static CockpitTrayDisplayMode _displayMode = CockpitTrayDisplayMode.List;
        /// <summary>
        /// Once true, the vault is not read again until ReconcileDefaultizedPins resets it.
        /// </summary>
        private static bool _loaded;

        public static event EventHandler? StateChanged;

        /// <summary>
        /// The order here fixes the order GetPinnedActions yields, regardless of when each id was
        /// pinned.
        /// </summary>
        public static IReadOnlyList<CockpitTrayAction> AllActions { get; } =
        [
            new(ClearRam, () => Properties.Langs.lang.ClearRam_Btn, "RAM", false, false),
            new(TrayConfigurator, () => Properties.Langs.lang.tray_setting_btn, "Settings", false, false),
            new(CockpitPinsSettings, () => Properties.Langs.lang.tray_cockpit_pins_1, "Settings", false, false),
            new(ClearShaderCache, () => Properties.Langs.lang.ShaderCache_Btn, "Disk", false, false),
            new(ClearTemp, () => Properties.Langs.lang.DashboardTempBtn, "Disk", false, false),
            new(TaskManager, () => Properties.Langs.lang.DashboardTaskMgr1, "Apps", false, false),
            new(ProcessKiller, () => Properties.Langs.lang.ProcessKiller_Name, "Apps", false, false),
            new(FixSystem, () => Properties.Langs.lang.Fix_system_2, "Settings", false, false),
            new(DnsSearch, () => Properties.Langs.lang.CockpitTray_DnsSearch, "Network", false, false),
            new(DnsChange, () => Properties.Langs.lang.CockpitTray_DnsChange, "Network", false, false),
            new(DnsOptimize, () => Properties.Langs.lang.CockpitTray_DnsOptimize, "Network", false, false),
        ];

        public static CockpitTrayDisplayMode DisplayMode
        {
            get
            {
                EnsureLoaded();
                lock (Sync)
                {
                    return _displayMode;
                }
            }
        }

        /// <summary>
        /// Deferred iterator: EnsureLoaded and each IsPinned check run only while the caller
        /// enumerates, each taking the lock separately, so a pin change mid-enumeration can show up
        /// in the remaining items.
        /// </summary>
        public static IEnumerable<CockpitTrayAction> GetPinnedActions(bool hasPro)
        {
            EnsureLoaded();
            foreach (var action in AllActions)
            {
                if (!IsPinned(action.Id))
                    continue;

                if (action.RequiresPro && !hasPro)
                    continue;

                yield return action;
            }
        }

        public static bool IsPinned(string? id)
        {
            EnsureLoaded();
            lock (Sync)
            {
                return _pinned.Contains(id);
            }
        }

        /// <summary>
        /// Persists and raises StateChanged on every call, since a toggle always changes the set.
        /// </summary>
        public static void TogglePin(string id)
        {
            EnsureLoaded();
            lock (Sync)
            {
                if (_pinned.Contains(id))
                    _pinned.Remove(id);
                else
                    _pinned.Add(id);

                SaveInternal();
            }
            StateChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void SetPinned(string id, bool pinned)
        {
            EnsureLoaded();
            lock (Sync)
            {
                // HashSet Add and Remove return false when nothing changed, e.g. pinning an id
                // already pinned, so no save and no event happen.
                if (!(pinned ? _pinned.Add(id) : _pinned.Remove(id)))
                    return;
                SaveInternal();
            }
            StateChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void SetDisplayMode(CockpitTrayDisplayMode mode)
        {
            EnsureLoaded();
            lock (Sync)
            {
                if (_displayMode == mode)
                    return;

                _displayMode = mode;
                SaveInternal();
            }
            StateChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Discards in-memory state and rereads the vault, raising StateChanged even when the
        /// reloaded values match.
        /// </summary>
        public static void ReconcileDefaultizedPins()
        {
            lock (Sync)
            {
                _loaded = false;
            }
            EnsureLoaded();
            StateChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void EnsureLoaded()
        {
            lock (Sync)
            {
                if (_loaded)
                    return;

                // Defaults are rebuilt first so they stand whenever the vault is uninitialized,
                // empty or unparseable.
                _pinned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var action in AllActions.Where(a => a.PinnedByDefault))
                    _pinned.Add(action.Id);
                _displayMode = CockpitTrayDisplayMode.List;

                // If the vault is not ready yet, defaults are kept and _loaded still becomes true,
                // so a later vault start-up is only picked up through ReconcileDefaultizedPins.
                if (TrayDataVault.IsInitialized)
                {
                    var json = TrayDataVault.GetCockpitTrayPinsJson();
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        // Nothing stored yet, so the defaults just built are written out as the
                        // first saved config.
                        SaveInternal();
                    }
                    else if (TryLoadConfigJson(json, out var vaultPinned, out var vaultMode))
                    {
                        _pinned = vaultPinned;
                        _displayMode = vaultMode;
                    }
                    else
                    {
                        MigrateLegacyPins();
                    }
                }

                _loaded = true;
            }
        }

        /// <summary>
        /// Accepts two shapes: a bare id array such as ["a","b"], or an object such as
        /// {"Pinned":["a"],"DisplayMode":"submenu"}. Returns false only for unparseable or
        /// null-object input; the out values then hold the empty set and List.
        /// </summary>
        private static bool TryLoadConfigJson(
            string? json,
            out HashSet<string> pinned,
            out CockpitTrayDisplayMode displayMode)
        {
            pinned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            displayMode = CockpitTrayDisplayMode.List;

            if (string.IsNullOrWhiteSpace(json))
                return false;

            json = json.Trim();
            if (json.StartsWith('['))
            {
                List<string>? arr;
                try { arr = JsonConvert.DeserializeObject<List<string>>(json); }
                catch (JsonException) { return false; }
                // Explicit empty list = user chose zero actions. Valid — never re-migrate defaults.
                if (arr != null)
                    pinned = new HashSet<string>(arr, StringComparer.OrdinalIgnoreCase);
                return true;
            }

            CockpitTrayPinsConfig? cfg;
            try { cfg = JsonConvert.DeserializeObject<CockpitTrayPinsConfig>(json); }
            catch (JsonException) { return false; }
            // The text "null" takes this path, since it does not start with '['.
            if (cfg == null)
                return false;

            if (cfg.Pinned != null)
                pinned = new HashSet<string>(cfg.Pinned, StringComparer.OrdinalIgnoreCase);

            // Any value other than "submenu", including a missing one, leaves the mode at List.
            if (string.Equals(cfg.DisplayMode, "submenu", StringComparison.OrdinalIgnoreCase))
                displayMode = CockpitTrayDisplayMode.SubMenu;

            return true;
        }

        private static void MigrateLegacyPins()
        {
        }

        /// <summary>
        /// Must be called with Sync held, because it reads _pinned and _displayMode. With no vault
        /// the change stays in memory only and is lost at the next reload. Always writes the object
        /// shape, e.g. {"Pinned":["a"],"DisplayMode":"list"}, never the bare array.
        /// </summary>
        private static void SaveInternal()
        {
            if (!TrayDataVault.IsInitialized)
                return;

            var config = new CockpitTrayPinsConfig
            {
                Pinned = _pinned.ToList(),
                DisplayMode = _displayMode == CockpitTrayDisplayMode.SubMenu ? "submenu" : "list",
            };
            TrayDataVault.SetCockpitTrayPinsJson(JsonConvert.SerializeObject(config, Formatting.None));
        }

        private sealed class CockpitTrayPinsConfig
        {
            /// <summary>
            /// Starts as an empty list, so JSON without a Pinned property yields no pins; an
            /// explicit null is handled in TryLoadConfigJson.
            /// </summary>
            public List<string>? Pinned { get; set; } = new();
            public string? DisplayMode { get; set; }
        }
    }
}
