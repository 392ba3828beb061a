/*
 * Keeps up to 24 saved crosshair looks as one JSON setting in UserDataVault and moves looks
 * between the App's live overlay properties and those rows. Capture reads the App into a row,
 * SaveCurrent and Overwrite store such rows, and TryApply writes a row back through OverlayPrefs
 * one setting at a time. Every change reads the whole list through All, edits the copy and writes
 * the whole list back; All itself also hands missing Alt+digit chords to rows and saves them.
 * Custom and PNG images are copied into a presets folder under the row's id and deleted only when
 * the file name is that row's own snapshot name.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using lanneren.Engine.Management;

namespace lanneren.Services
{
    /// <summary>
    /// A saved look. Stored as JSON with this type's property names as keys.
    /// </summary>
    internal sealed class OverlayXhPreset
    {
        /// <summary>
        /// Empty until SaveCurrent assigns a GUID; every lookup compares it with ==, and it also
        /// names the row's snapshot files.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// These defaults stay in place for any key missing from the stored JSON, because the
        /// deserializer sets only the properties it finds.
        /// </summary>
        public string Shape { get; set; } = "cross";
        public string Color { get; set; } = "#2FEA15";
        public double Size { get; set; } = 10;
        public int Gap { get; set; } = 3;
        public int Thick { get; set; } = 2;
        public int Opacity { get; set; } = 100;
        public int Rot { get; set; }
        public double OffX { get; set; }
        public double OffY { get; set; }
        public int OutlineMode { get; set; } = 1;
        public string OutlineColor { get; set; } = "#08080A";
        public int OutlineThick { get; set; } = 1;
        public int OutlineOpac { get; set; } = 90;
        public bool Dot { get; set; } = false;
        public int DotSize { get; set; } = 4;
        public string DotColor { get; set; } = "#2FEA15";
        /// <summary>
        /// Holds a file path; once SnapshotImage succeeds it points at the copy in the presets
        /// folder instead of the user's file.
        /// </summary>
        public string Png { get; set; } = "";
        public bool PngKeep { get; set; } = true;
        public double PngScaleX { get; set; } = 100;
        public double PngScaleY { get; set; } = 100;
        public string Custom { get; set; } = "";
        public bool Shadow { get; set; } = false;
        public int ShadowPos { get; set; }
        public int ShadowDist { get; set; } = 2;
        public int ShadowBlur { get; set; } = 6;
        public int ShadowOpac { get; set; } = 47;
        public bool RoundLines { get; set; } = false;
        public bool RoundDot { get; set; } = false;
        public int RoundPct { get; set; } = 100;
        /// <summary>
        /// Stored in OverlayHotkeyCombo.Display form; HotkeyOff true marks a chosen "none", which
        /// FillMissingHotkeys leaves alone.
        /// </summary>
        public string Hotkey { get; set; } = "";
        public bool HotkeyOff { get; set; }
    }

    internal static class OverlayXhPresetStore
    {
        /// <summary>
        /// Enforced only by SaveCurrent, which inserts at the front and trims from the end, so a
        /// 25th save drops the last row.
        /// </summary>
        private const int Max = 24;

        /// <summary>
        /// Fired after a hotkey-driven apply, so the UI can refresh its applied state. Invoked directly
        /// on the caller's thread — the subscriber marshals.
        /// </summary>
        public static event System.Action AppliedFromHotkey;

        /// <summary>
        /// Id, Name, Hotkey and HotkeyOff keep their defaults here for the caller to fill; a null
        /// Png or Custom is stored as "".
        /// </summary>
        public static OverlayXhPreset Capture(App app) => new()
        {
            Shape = app.OverlayXhShape,
            Color = app.OverlayXhColor,
            Size = app.OverlayXhSize,
            Gap = app.OverlayXhGap,
            Thick = app.OverlayXhThick,
            Opacity = app.OverlayXhOpacity,
            Rot = app.OverlayXhRot,
            OffX = app.OverlayXhOffX,
            OffY = app.OverlayXhOffY,
            OutlineMode = app.OverlayXhOutlineMode,
            OutlineColor = app.OverlayXhOutlineColor,
            OutlineThick = app.OverlayXhOutlineThick,
            OutlineOpac = app.OverlayXhOutlineOpac,
            Dot = app.OverlayXhDot,
            DotSize = app.OverlayXhDotSize,
            DotColor = app.OverlayXhDotColor,
            Png = app.OverlayXhPng ?? "",
            PngKeep = app.OverlayXhPngKeep,
            PngScaleX = app.OverlayXhPngScaleX,
            PngScaleY = app.OverlayXhPngScaleY,
            Custom = app.OverlayXhCustom ?? "",
            Shadow = app.OverlayXhShadow,
            ShadowPos = app.OverlayXhShadowPos,
            ShadowDist = app.OverlayXhShadowDist,
            ShadowBlur = app.OverlayXhShadowBlur,
            ShadowOpac = app.OverlayXhShadowOpac,
            RoundLines = app.OverlayXhRoundLines,
            RoundDot = app.OverlayXhRoundDot,
            RoundPct = app.OverlayXhRoundPct,
        };

        public static IReadOnlyList<OverlayXhPreset> All()
        {
            // Before the vault is ready, reads give an empty list and Write returns without
            // storing, so changes made then are not kept.
            if (!UserDataVault.IsInitialized) return System.Array.Empty<OverlayXhPreset>();
            try
            {
                var json = UserDataVault.GetSettingValue("OverlayXhPresets");
                if (string.IsNullOrWhiteSpace(json)) return System.Array.Empty<OverlayXhPreset>();
                // A JSON "null" gives a null list, replaced by an empty one; any parse error lands
                // in the catch and also yields an empty list.
                var list = JsonConvert.DeserializeObject<List<OverlayXhPreset>>(json) ?? new List<OverlayXhPreset>();
                // Reading can write: chords assigned here are saved at once, so the same rows keep
                // the same chords on later reads.
                if (FillMissingHotkeys(list)) Write(list);
                return list;
            }
            catch { return System.Array.Empty<OverlayXhPreset>(); }
        }

        /// <summary>Binds (or rebinds) one row's hotkey directly, refusing chords that are already reserved.</summary>
        public static bool TrySetHotkey(App app, string id, string hotkey)
        {
            // An unparsable chord is refused before anything is read; Display then gives the form
            // that stored chords are compared in.
            if (!OverlayHotkeyCombo.TryParse(hotkey, out _, out _)) return false;
            var canon = OverlayHotkeyCombo.Display(hotkey, hotkey);
            // The row's own id is excluded, so rebinding a row to the chord it already holds
            // succeeds.
            if (IsReserved(app, canon, id)) return false;
            var list = new List<OverlayXhPreset>(All());
            var row = list.FirstOrDefault(p => p.Id == id);
            if (row is null) return false;
            row.Hotkey = canon;
            // Clearing the off flag makes this an explicit binding again.
            row.HotkeyOff = false;
            Write(list);
            return true;
        }

        /// <summary>Frees one row's chord and remembers the choice. Other rows are untouched.</summary>
        public static void ClearHotkey(string id)
        {
            var list = new List<OverlayXhPreset>(All());
            var row = list.FirstOrDefault(p => p.Id == id);
            if (row is null) return;
            row.Hotkey = "";
            // Without the flag, the next All would see an empty chord and FillMissingHotkeys would
            // give the row a new Alt+digit.
            row.HotkeyOff = true;
            Write(list);
        }

        /// <summary>
        /// Called after a hotkey-driven apply; raises <see cref="AppliedFromHotkey"/> and swallows
        /// whatever a subscriber throws.
        /// </summary>
        public static void NotifyApplied()
        {
            // A throwing subscriber cannot break the hotkey apply path that calls this.
            try { AppliedFromHotkey?.Invoke(); }
            catch { }
        }

        /// <summary>
        /// Writes the current state OVER an existing row — id, name and hotkey kept, look snapshot
        /// replaced, every other row untouched. An image of its own the new snapshot no longer uses is deleted.
        /// </summary>
        public static bool Overwrite(App app, string id)
        {
            var list = new List<OverlayXhPreset>(All());
            var i = list.FindIndex(p => p.Id == id);
            if (i < 0) return false;
            var old = list[i];
            var fresh = Capture(app);
            // The old paths are read before SnapshotImage, which may rewrite fresh's paths to the
            // snapshot copies.
            var oldCustom = old.Custom; var oldPngFile = old.Png;
            fresh.Id = old.Id;
            fresh.Name = old.Name;
            fresh.Hotkey = old.Hotkey;
            fresh.HotkeyOff = old.HotkeyOff;
            // Because fresh carries the old id, the copy goes to the same snapshot name and
            // replaces the file in place; if the live path already is that snapshot, both paths
            // match and nothing is dropped below.
            SnapshotImage(fresh);
            // Files go only when the path changed, and DropSnapshot further limits deletion to
            // this row's own snapshot name.
            if (!string.Equals(oldCustom, fresh.Custom, System.StringComparison.OrdinalIgnoreCase)) DropSnapshot(oldCustom, old.Id, true);
            if (!string.Equals(oldPngFile, fresh.Png, System.StringComparison.OrdinalIgnoreCase)) DropSnapshot(oldPngFile, old.Id, false);
            list[i] = fresh;
            Write(list);
            return true;
        }

        public static void SaveCurrent(App app, string name)
        {
            name = Clean(name);
            // A name that is empty after cleaning gets a fixed default.
            if (name.Length == 0) name = "Celownik";
            var list = new List<OverlayXhPreset>(All());
            var row = Capture(app);
            // The "N" format gives 32 hex digits with no hyphens, which keeps the snapshot file
            // names plain.
            row.Id = System.Guid.NewGuid().ToString("N");
            row.Name = name;
            // A save never fails on chords: the row takes the next free Alt+digit, or none when all are taken.
            row.Hotkey = NextFreeHotkey(list);
            // The snapshot uses the id set above, so the Id must be assigned before this call.
            SnapshotImage(row);
            list.Insert(0, row);
            while (list.Count > Max) list.RemoveAt(list.Count - 1);
            Write(list);
        }

        public static bool TryApply(App app, string id)
        {
            // An unknown id returns false before any setting is written.
            var row = All().FirstOrDefault(p => p.Id == id);
            if (row is null) return false;

            // Straight to the settings store, one value at a time.
            OverlayPrefs.SaveString(app, "OverlayXhShape", row.Shape);
            OverlayPrefs.SaveString(app, "OverlayXhColor", row.Color);
            OverlayPrefs.SaveDouble(app, "OverlayXhSize", row.Size);
            OverlayPrefs.SaveInt(app, "OverlayXhGap", row.Gap);
            OverlayPrefs.SaveInt(app, "OverlayXhThick", row.Thick);
            OverlayPrefs.SaveInt(app, "OverlayXhOpacity", row.Opacity);
            OverlayPrefs.SaveInt(app, "OverlayXhRot", row.Rot);
            OverlayPrefs.SaveDouble(app, "OverlayXhOffX", row.OffX);
            OverlayPrefs.SaveDouble(app, "OverlayXhOffY", row.OffY);
            OverlayPrefs.SaveInt(app, "OverlayXhOutlineMode", row.OutlineMode);
            OverlayPrefs.SaveString(app, "OverlayXhOutlineColor", row.OutlineColor);
            OverlayPrefs.SaveInt(app, "OverlayXhOutlineThick", row.OutlineThick);
            OverlayPrefs.SaveInt(app, "OverlayXhOutlineOpac", row.OutlineOpac);
            OverlayPrefs.SaveBool(app, "OverlayXhDot", row.Dot);
            OverlayPrefs.SaveInt(app, "OverlayXhDotSize", row.DotSize);
            OverlayPrefs.SaveString(app, "OverlayXhDotColor", row.DotColor);
            OverlayPrefs.SaveString(app, "OverlayXhPng", row.Png ?? "");
            OverlayPrefs.SaveBool(app, "OverlayXhPngKeep", row.PngKeep);
            // A scale of zero or below is applied as 100, so a row holding 0 or -5 shows at 100.
            OverlayPrefs.SaveDouble(app, "OverlayXhPngScaleX", row.PngScaleX <= 0 ? 100 : row.PngScaleX);
            OverlayPrefs.SaveDouble(app, "OverlayXhPngScaleY", row.PngScaleY <= 0 ? 100 : row.PngScaleY);
            OverlayPrefs.SaveString(app, "OverlayXhCustom", row.Custom ?? "");
            OverlayPrefs.SaveBool(app, "OverlayXhShadow", row.Shadow);
            OverlayPrefs.SaveInt(app, "OverlayXhShadowPos", row.ShadowPos);
            OverlayPrefs.SaveInt(app, "OverlayXhShadowDist", row.ShadowDist);
            OverlayPrefs.SaveInt(app, "OverlayXhShadowBlur", row.ShadowBlur);
            OverlayPrefs.SaveInt(app, "OverlayXhShadowOpac", row.ShadowOpac);
            OverlayPrefs.SaveBool(app, "OverlayXhRoundLines", row.RoundLines);
            OverlayPrefs.SaveBool(app, "OverlayXhRoundDot", row.RoundDot);
            OverlayPrefs.SaveInt(app, "OverlayXhRoundPct", row.RoundPct);
            return true;
        }

        public static void Delete(string id)
        {
            var list = new List<OverlayXhPreset>(All());
            // Snapshot files are dropped for every row with this id, duplicates included, before
            // RemoveAll takes the rows out.
            foreach (var gone in list.Where(p => p.Id == id))
            {
                DropSnapshot(gone.Custom, gone.Id, true);
                DropSnapshot(gone.Png, gone.Id, false);
            }
            list.RemoveAll(p => p.Id == id);
            Write(list);
        }

        /// <summary>
        /// A custom or PNG look keeps a copy of its image in the presets folder, not just its path, so
        /// the row still works after the original file changes or goes away. The custom image is saved
        /// as "&lt;id&gt;.png", the PNG source as "&lt;id&gt;-src.png".
        /// </summary>
        private static void SnapshotImage(OverlayXhPreset row)
        {
            // Only looks whose normalised shape is "custom" or "png" keep an image copy; other
            // shapes leave both paths as captured.
            var shape = OverlayPrefs.NormalizeShape(row.Shape);
            if (shape == "custom") { CopySnapshot(row, true); return; }
            if (shape == "png") CopySnapshot(row, false);
        }

        private static void CopySnapshot(OverlayXhPreset row, bool custom)
        {
            var src = custom ? row.Custom : row.Png;
            // A blank or missing source leaves the row pointing at its current path, with no copy
            // made.
            if (string.IsNullOrWhiteSpace(src) || !File.Exists(src)) return;
            try
            {
                var dir = System.IO.Path.Combine(lanneren.Core.AppPaths.Data, "crosshair", "presets");
                Directory.CreateDirectory(dir);
                var dest = System.IO.Path.Combine(dir, SnapshotName(row.Id, custom));
                // When the source already is this row's snapshot, no copy is made and the path
                // stays as it is.
                if (string.Equals(System.IO.Path.GetFullPath(src), System.IO.Path.GetFullPath(dest), System.StringComparison.OrdinalIgnoreCase)) return;
                File.Copy(src, dest, true);
                // The row's path changes only after the copy succeeds; any failure lands in the
                // catch and keeps the user's original path.
                if (custom) row.Custom = dest; else row.Png = dest;
            }
            catch { }
        }

        /// <summary>
        /// For id "abc" the custom image is "abc.png" and the PNG source is "abc-src.png".
        /// </summary>
        private static string SnapshotName(string id, bool custom) => id + (custom ? ".png" : "-src.png");

        /// <summary>
        /// Drops the row's own snapshot file only; a path taken over from another row stays.
        /// </summary>
        private static void DropSnapshot(string path, string id, bool custom)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // A path naming another row's snapshot, such as "def.png" on row "abc", fails this
            // test and the file stays.
            if (!string.Equals(System.IO.Path.GetFileName(path), SnapshotName(id, custom), System.StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                var dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(lanneren.Core.AppPaths.Data, "crosshair", "presets"));
                var full = System.IO.Path.GetFullPath(path);
                // Only paths inside the presets folder are deleted, compared after both are made
                // full paths.
                if (!full.StartsWith(dir, System.StringComparison.OrdinalIgnoreCase)) return;
                if (File.Exists(full)) File.Delete(full);
            }
            catch { }
        }

        private static void Write(List<OverlayXhPreset> list)
        {
            if (!UserDataVault.IsInitialized) return;
            // The whole list is serialised on each write, so the stored value always holds every
            // row.
            var json = JsonConvert.SerializeObject(list);
            UserDataVault.UpsertSettingValue("OverlayXhPresets", json);
        }

        /// <summary>
        /// Rows without a valid chord that were not switched off get the next free slot. Runs on read,
        /// so every such row ends up with a chord while one is left.
        /// </summary>
        private static bool FillMissingHotkeys(List<OverlayXhPreset> list)
        {
            bool changed = false;
            foreach (var row in list)
            {
                if (row.HotkeyOff) continue; // chosen "none", keep it
                if (OverlayHotkeyCombo.TryParse(row.Hotkey, out _, out _)) continue;
                // Each assignment is stored in the row before the next search, so later rows see
                // it: with A on Alt+1 and B, C empty, B gets Alt+2 and C gets Alt+3.
                var next = NextFreeHotkey(list);
                // Once all ten chords are taken the rest keep no chord and are tried again on the
                // next read.
                if (next.Length == 0) break;
                row.Hotkey = next;
                changed = true;
            }
            return changed;
        }

        private static string NextFreeHotkey(IReadOnlyList<OverlayXhPreset> list)
        {
            // Only parseable chords count, in Display form and compared without regard to case.
            var taken = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var row in list)
                if (OverlayHotkeyCombo.TryParse(row.Hotkey, out _, out _)) taken.Add(OverlayHotkeyCombo.Display(row.Hotkey, row.Hotkey));
            // Alt+1…Alt+9 then Alt+0.
            for (int n = 1; n <= 9; n++)
            {
                var candidate = "Alt+" + n.ToString(CultureInfo.InvariantCulture);
                if (!taken.Contains(candidate)) return candidate;
            }
            // Ten slots in all, Alt+1 to Alt+9 then Alt+0; "" means every one is taken.
            return taken.Contains("Alt+0") ? "" : "Alt+0";
        }

        /// <summary>
        /// A chord is reserved when one of the app's own overlay hotkeys or another preset row already uses it.
        /// </summary>
        private static bool IsReserved(App app, string formatted, string exceptId)
        {
            // App hotkeys that are switched off or do not parse are left out by add.
            var appKeys = new List<string>(4);
            add(app.OverlayHudHotkey); add(app.OverlayXhHotkey); add(app.FpsLiveHotkey); add(app.FpsMeasureHotkey);
            foreach (var k in appKeys)
                if (k.Equals(formatted, System.StringComparison.OrdinalIgnoreCase)) return true;
            // This reads the stored list again, which can itself write rows that gained missing
            // chords.
            foreach (var p in All())
                if (p.Id != exceptId && OverlayHotkeyCombo.Display(p.Hotkey, "").Equals(formatted, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;

            void add(string stored)
            {
                if (!OverlayHotkeyCombo.IsOff(stored) && OverlayHotkeyCombo.TryParse(stored, out _, out _))
                    appKeys.Add(OverlayHotkeyCombo.Display(stored, stored));
            }
        }

        private static string Clean(string name)
        {
            name = (name ?? "").Trim().Replace('\r', ' ').Replace('\n', ' ');
            // Trim runs before the line breaks are replaced, so "  My look\nA\r\n" becomes "My
            // look A"; longer names are cut to 32 characters and trimmed again.
            if (name.Length > 32) name = name.Substring(0, 32).Trim();
            return name;
        }
    }
}
