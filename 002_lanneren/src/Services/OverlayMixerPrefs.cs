/*
 * Keeps the overlay mixer's display choices as strings in UserDataVault: on/off flags as "1"/"0",
 * and hidden devices and applications as newline-separated lists. Every getter reads and parses
 * the stored value again, with no cache. Each hide call reads the list, removes matching entries,
 * appends one if hiding, trims the list to its cap and writes it back. When the vault is not
 * initialized or throws, reads return the defaults and writes are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lanneren.Services
{
    /// <summary>
    /// What the live mixer shows, persisted in the app's existing settings store
    /// as the strings GetSettingValue/UpsertSettingValue trade in.
    /// </summary>
    static class OverlayMixerPrefs
    {
        // ── which layers are shown at all ─────────────────────────────────────
        public static bool ShowMasters { get => Read("OverlayMixerShowMasters", true); set => Write("OverlayMixerShowMasters", value); }
        /// <summary>
        /// Both layers are shown when the key is missing or the vault can't be read.
        /// </summary>
        public static bool ShowApps    { get => Read("OverlayMixerShowApps", true);    set => Write("OverlayMixerShowApps", value); }

        // ── filter: busses/apps with nothing playing, which stay listed ──────
        public static bool ActiveOnly { get => Read("OverlayMixerActiveOnly", false); set => Write("OverlayMixerActiveOnly", value); }
        public static bool ShowIdleVirtual { get => Read("OverlayMixerIdleVirtual", true); set => Write("OverlayMixerIdleVirtual", value); }

        // ── individually hidden devices ───────────────────────────────────────
        // Stored as "id\tname"; either the Windows id or the name matches, so an
        // entry survives the device's id changing.
        public static bool IsDeviceHidden(string id, string name) => Devices().Any(d => Same(d, id, name));

        /// <summary>
        /// Every row matching by id or by name is removed first, so unhiding by name also clears an
        /// entry stored under an older id. A hidden device is appended last, which makes it the
        /// newest entry.
        /// </summary>
        public static void HideDevice(string id, string name, bool hide)
        {
            var list = Devices().Where(d => !Same(d, id, name)).ToList();
            if (hide) list.Add((id, name));
            SaveDevices(list);
        }

        public static IReadOnlyList<(string Id, string Name)> HiddenDevices() => Devices();

        // ── individually hidden applications ──────────────────────────────────
        // Keyed by process name, not session id: the session changes every time
        // the program restarts, the process name does not.
        public static bool IsAppHidden(string process) => Apps().Any(p => string.Equals(p, process, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// An empty process name is never added, though passing it still rewrites the list.
        /// </summary>
        public static void HideApp(string process, bool hide)
        {
            var list = Apps().Where(p => !string.Equals(p, process, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hide && process.Length > 0) list.Add(process);
            SaveApps(list);
        }

        public static IReadOnlyList<string> HiddenApps() => Apps();

        /// <summary>
        /// An empty id or name never matches, so a device with both empty matches no row.
        /// </summary>
        static bool Same((string Id, string Name) row, string id, string name)
        {
            if (id.Length > 0 && string.Equals(row.Id, id, StringComparison.OrdinalIgnoreCase)) return true;
            return name.Length > 0 && row.Name.Length > 0 && string.Equals(row.Name, name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rows with no tab, or with a tab at index 0 (an empty id), are dropped; everything after
        /// the first tab is the name.
        /// </summary>
        static List<(string Id, string Name)> Devices()
        {
            var list = new List<(string, string)>();
            foreach (var row in Split(ReadRaw("OverlayMixerHideBus")))
            {
                var cut = row.IndexOf('\t');
                if (cut > 0) list.Add((row[..cut], row[(cut + 1)..]));
            }
            return list;
        }

        static void SaveDevices(List<(string Id, string Name)> list)
        {
            // Removing from the front drops the oldest entries. For example, 42 rows lose their
            // first 2.
            if (list.Count > 40) list.RemoveRange(0, list.Count - 40);
            WriteRaw("OverlayMixerHideBus", string.Join('\n', list.Select(d => d.Id + "\t" + d.Name)));
        }

        /// <summary>
        /// Empty entries and case-insensitive duplicates are removed on every read.
        /// </summary>
        static List<string> Apps() => Split(ReadRaw("OverlayMixerHideApp")).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        static void SaveApps(List<string> list)
        {
            // As with devices, the oldest entries beyond 80 are dropped.
            if (list.Count > 80) list.RemoveRange(0, list.Count - 80);
            WriteRaw("OverlayMixerHideApp", string.Join('\n', list));
        }

        /// <summary>
        /// TrimEntries trims whole rows, so a device name loses any trailing spaces.
        /// </summary>
        static IEnumerable<string> Split(string raw) => raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        static bool Read(string key, bool fallback)
        {
            var v = ReadRaw(key);
            // An empty value gives the fallback, and anything other than "1" reads as false.
            return v.Length == 0 ? fallback : v == "1";
        }

        static void Write(string key, bool value) => WriteRaw(key, value ? "1" : "0");

        static string ReadRaw(string key)
        {
            try { return lanneren.Engine.Management.UserDataVault.IsInitialized ? lanneren.Engine.Management.UserDataVault.GetSettingValue(key) ?? "" : ""; }
            catch { return ""; }
        }

        static void WriteRaw(string key, string value)
        {
            try { if (lanneren.Engine.Management.UserDataVault.IsInitialized) lanneren.Engine.Management.UserDataVault.UpsertSettingValue(key, value); }
            catch { }
        }

    }
}
