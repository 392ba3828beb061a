/*
 * Reads an exported LanneRen settings document, checks it, and applies its crosshair data.
 * TryParseAndVerify deserializes the JSON and checks the fixed header fields. It then rejects
 * payloads that ContainsSecrets flags and compares the stored seal with one recomputed from the
 * normalized sections and the payload. TryGetPresentSections runs that check and returns the
 * normalized section list. ApplyCrosshairPayload collects saved crosshair codes and, when
 * replacing, clears presets and merges overlay settings. It caps the codes to the free preset
 * slots, imports and saves each one, and finally writes back the crosshair setting keys it
 * snapshotted beforehand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Engine;
using lanneren.Services;

namespace lanneren.Engine.Management
{
    /// <summary>
    /// Whitelisted LanneRen settings export. Import is treated as
    /// untrusted input: the file carries a SHA-256 integrity seal and
    /// secret-shaped keys are rejected.
    /// </summary>
    public static partial class SettingsShareExport
    {
        public static string Kind = "lanneren.settings.export";
        public static string Magic = "SWSET1";
        public const int Schema = 1;
        public static string SealPrefix;

        public static string SectionApp;
        public static string SectionBasic;
        public static string SectionSystem;
        public static string SectionPro;
        public static string SectionTray;
        public static string SectionLook;
        public static string SectionOverlay;
        public static string SectionCrosshair;
        public static string SectionZones;

        public static readonly string[] AllSections;

        public static readonly string[] MergeableSections;

        public static readonly string[] ProSections;

        private static readonly string[] AppSettingKeys;

        private static readonly string[] LookSettingKeys;

        private static readonly string[] OverlayMachineKeys;
        private static readonly string[] CrosshairFileKeys;
        /// <summary>
        /// Cap on stored crosshair presets in total, not per import: with 20 presets already
        /// stored, only 4 more fit.
        /// </summary>
        private const int MaxSavedCrosshairs = 24;

        private static readonly string[] BasicSettingKeys;

        private static readonly string[] SystemSettingKeys;

        private static readonly string[] ProSettingKeys;

        private static readonly string[] ProListKeys;

        private static readonly string[] SecretNeedles;

        private static readonly JsonSerializerSettings JsonSettings;

        public sealed class ExportDocument
        {
            public string Kind { get; set; }
            public string Magic { get; set; }
            public int Schema { get; set; }
            public string App { get; set; }
            public string Version { get; set; }
            public string ExportedAtUtc { get; set; }
            public List<string> Sections { get; set; }
            public JObject Payload { get; set; }
            public string Seal { get; set; }
        }

        public sealed class ImportResult
        {
            public bool Ok { get; set; }
            public string Error { get; set; }
            public List<string> AppliedSections { get; set; } = new List<string>();
            public List<string> LockedSections { get; set; } = new List<string>();
            public bool LanguageChanged { get; set; }
            public int ProfilesAdded { get; set; }
            public int CrosshairsAdded { get; set; }
            public int CrosshairsSkipped { get; set; }
        }

        public static bool TryParseAndVerify(string json, out ExportDocument doc, out string error)
        {
            doc = null;
            error = null;
            // Null, empty or whitespace-only input fails with "empty" before deserialization is
            // attempted.
            if (string.IsNullOrWhiteSpace(json)) { error = "empty"; return false; }

            try
            {
                doc = JsonConvert.DeserializeObject<ExportDocument>(json, JsonSettings);
            }
            catch (Exception ex)
            {
                // A deserialization exception is reported through its message, and doc stays null.
                error = ex.Message;
                return false;
            }

            // Kind and Magic must match exactly, including case, and Schema must equal the current
            // value. A missing payload or section list is treated the same as a foreign file.
            if (doc == null
                || !string.Equals(doc.Kind, Kind, StringComparison.Ordinal)
                || !string.Equals(doc.Magic, Magic, StringComparison.Ordinal)
                || doc.Schema != Schema
                || doc.Payload == null
                || doc.Sections == null)
            {
                error = "not_sw_export";
                return false;
            }

            // The secret scan runs before the seal check, so a file is rejected for secret-shaped
            // content even when its seal is valid.
            if (ContainsSecrets(doc.Payload))
            {
                error = "secrets";
                return false;
            }

            // The seal covers the normalized section list rather than the raw one. The comparison
            // ignores letter case.
            var sections = NormalizeSections(doc.Sections);
            var expected = ComputeSeal(sections, doc.Payload);
            if (!string.Equals(doc.Seal, expected, StringComparison.OrdinalIgnoreCase))
            {
                error = "bad_seal";
                return false;
            }

            return true;
        }

        public static bool TryGetPresentSections(string json, out List<string> sections, out string error)
        {
            sections = new List<string>();
            if (!TryParseAndVerify(json, out var doc, out error))
                return false;
            sections = NormalizeSections(doc.Sections);
            // Verification can succeed and still return false here when no sections remain after
            // normalization; error is then null.
            return sections.Count > 0;
        }

        private static bool TryParseSwitch(string value, out bool on)
        {
            // Input is trimmed and lowercased first, so " ON " counts as true. Unrecognized text
            // returns false with on set to false.
            switch (value.Trim().ToLowerInvariant())
            {
                case "true": case "on": case "1":  on = true;  return true;
                case "false": case "off": case "0": on = false; return true;
                default:                           on = false; return false;
            }
        }
        /// <summary>Crosshair lives in the machine settings file, not Pro Settings snapshots.</summary>
        private static void ApplyCrosshairPayload(
            App app, JObject xhObj, bool addAsNew, ImportResult result)
        {
            // Without an app or an initialized vault nothing is applied, and the result counters
            // stay at zero.
            if (app == null || !UserDataVault.IsInitialized) return;

            var incoming = new List<(string Name, string Code)>();
            var current = xhObj.Value<string>("current");
            var saved = xhObj["saved"] as JArray;
            if (saved != null)
            {
                // Non-object entries and entries with a blank code are dropped, and a missing name
                // becomes an empty string.
                foreach (var item in saved.OfType<JObject>())
                {
                    var code = item.Value<string>("code");
                    if (string.IsNullOrWhiteSpace(code)) continue;
                    incoming.Add((item.Value<string>("name") ?? "", code));
                }
            }

            // Replace mode deletes every existing preset. It then merges the file's overlay
            // settings, machine keys included, into the settings lines.
            if (!addAsNew)
            {
                foreach (var p in OverlayXhPresetStore.All().ToList())
                    OverlayXhPresetStore.Delete(p.Id);
                MergeSettingMap(
                    FilterOverlayMap(xhObj["settings"] as JObject, includeMachine: true),
                    () => UserDataVault.GetSettingsLines(),
                    lines => UserDataVault.SetSettingsLines(lines));
            }
            else if (!string.IsNullOrWhiteSpace(current))
            {
                // Add mode puts the file's current crosshair at the front under a localized label,
                // so it is kept first when the list is trimmed.
                incoming.Insert(0, (Core.LangExtension.Get("settings_share_xh_current", "Celownik z pliku"), current));
            }

            // Room is never negative. Example: 22 stored presets and 5 incoming give room 2, so 3
            // are counted as skipped and the first 2 are kept.
            var room = Math.Max(0, MaxSavedCrosshairs
                - OverlayXhPresetStore.All().Count);
            if (incoming.Count > room)
            {
                result.CrosshairsSkipped = incoming.Count - room;
                incoming = incoming.Take(room).ToList();
            }

            // Snapshot of the crosshair keys in the settings lines taken before any import, since
            // each TryImport may change them.
            var machine = LinesToMap(UserDataVault.GetSettingsLines())
                .Where(kv => IsCrosshairKey(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

            try
            {
                // Entries are imported from last to first. A code that TryImport rejects is passed
                // over without being counted as added or skipped.
                for (var i = incoming.Count - 1; i >= 0; i--)
                {
                    if (!OverlayXhCode.TryImport(app, incoming[i].Code))
                        continue;
                    var name = string.IsNullOrWhiteSpace(incoming[i].Name)
                        ? Core.LangExtension.Get("settings_share_xh_current", "Celownik z pliku")
                        : incoming[i].Name;
                    OverlayXhPresetStore.SaveCurrent(app, name);
                    result.CrosshairsAdded++;
                }
            }
            finally
            {
                // The snapshot is written back in the finally block, so it is restored even if an
                // import or save throws.
                RestoreCrosshairKeys(machine);
            }

            // In replace mode the file's current crosshair is applied after the restore, so it is
            // what stays active.
            if (!addAsNew && !string.IsNullOrWhiteSpace(current))
                OverlayXhCode.TryImport(app, current);

            OverlayXhPresetStore.NotifyApplied();
        }
    }
}
