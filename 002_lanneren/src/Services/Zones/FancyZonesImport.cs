/*
 * Imports zone layouts from a folder of FancyZones JSON files into a ZoneSettings.Data. TryImport
 * builds a catalog of custom layouts keyed by a normalised "fz-" id and attaches number-key
 * hotkeys to them. It then walks the applied and default layouts, where ResolveApplied either
 * finds a catalog entry or builds a built-in one that joins the catalog. Monitor assignments and
 * default ids are written into the data as they resolve. Last, the catalog replaces matching
 * layouts at the front of the layout list. Unreadable files or entries are skipped, so one bad
 * entry does not stop the whole import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using lanneren.Core;

// Import-from-FancyZones, as an action rather than a setting.
//
// Custom layouts are read from FancyZones' files and run through Sanitize before they
// are kept; built-in applied layouts are rebuilt as equivalent row/column layouts.
namespace lanneren.Services.Zones
{
	internal static class FancyZonesImport
	{
		public static string Folder => Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"Microsoft", "PowerToys", "FancyZones");

		/// <summary>
		/// True when either file that can yield layouts exists. Hotkey and desktop files alone are
		/// not enough.
		/// </summary>
		public static bool Available =>
			File.Exists(Path.Combine(Folder, "custom-layouts.json")) ||
			File.Exists(Path.Combine(Folder, "applied-layouts.json"));

		public static bool TryImport(ZoneSettings.Data d, out string summary) => TryImport(d, Folder, out summary);

		internal static bool TryImport(ZoneSettings.Data d, string folder, out string summary)
		{
			summary = "";
			try
			{
				// ── catalog: every custom layout in the file, shaped or not
				var layouts = new Dictionary<string, ZoneLayout>(StringComparer.OrdinalIgnoreCase);
				using (var doc = Open(folder, "custom-layouts.json"))
					if (doc != null && doc.RootElement.TryGetProperty("custom-layouts", out var arr))
						foreach (var el in arr.EnumerateArray())
						{
							ZoneLayout l;
							// FromCustom's GetInt32 calls throw these on non-integer cells or
							// percentages. Such a layout is dropped and the loop goes on.
							try { l = FromCustom(el); }
							catch (Exception ex) when (ex is InvalidOperationException or FormatException) { l = null; }
							// Only layouts that pass Sanitize are kept, and at most 60. A later
							// entry with the same normalised id replaces an earlier one.
							if (l != null && ZoneSettings.Sanitize(l) && layouts.Count < 60)
								layouts[l.Id] = l;
						}

				// With no usable custom layout and no applied-layouts file, nothing can be
				// imported, and the data is left untouched.
				if (layouts.Count == 0 && !File.Exists(Path.Combine(folder, "applied-layouts.json")))
					return false;

				// ── hotkeys (number keys only)
				using (var doc = Open(folder, "layout-hotkeys.json"))
					if (doc != null && doc.RootElement.TryGetProperty("layout-hotkeys", out var arr))
						foreach (var el in arr.EnumerateArray())
							if (el.TryGetProperty("key", out var k) && k.TryGetInt32(out var key) &&
							    key is >= 0 and <= 9 &&
							    el.TryGetProperty("layout-id", out var id) &&
							    layouts.TryGetValue(Id(id.GetString()), out var l))
								l.Hotkey = key;

				// ── applied layouts, default fallbacks, edited-last-time
				int monitors = 0;
				// Stays null when the file or property is missing. Then no applied entry can
				// overwrite a monitor that is already set.
				string current = null;
				using (var doc = Open(folder, "last-used-virtual-desktop.json"))
					if (doc != null && doc.RootElement.TryGetProperty("last-used-virtual-desktop", out var v))
						current = v.GetString();

				using (var doc = Open(folder, "applied-layouts.json"))
					if (doc != null && doc.RootElement.TryGetProperty("applied-layouts", out var arr))
						foreach (var el in arr.EnumerateArray())
						{
							if (!el.TryGetProperty("device", out var dev) || !el.TryGetProperty("applied-layout", out var al))
								continue;
							string mon = Str(dev, "monitor"), inst = Str(dev, "monitor-instance");
							// Keys starting with a double backslash are skipped, as are entries
							// missing either part.
							if (string.IsNullOrEmpty(mon) || string.IsNullOrEmpty(inst) || mon.StartsWith(@"\\", StringComparison.Ordinal))
								continue;					// not a display device

							var applied = ResolveApplied(al, layouts);
							if (applied == null)
								continue;
							// TryAdd keeps the first layout for an id, so a synthesised built-in
							// is added once and then reused.
							layouts.TryAdd(applied.Id, applied);

							var key = "DISPLAY\\" + mon + "\\" + inst;
							// An entry on the last-used desktop always wins for its monitor. Any
							// other entry only fills a monitor that has no layout yet.
							if ((current != null && string.Equals(Str(dev, "virtual-desktop"), current, StringComparison.OrdinalIgnoreCase))
								|| !d.Monitors.ContainsKey(key))
							{
								// Counts distinct monitors newly added, not reassignments, for the
								// summary.
								if (!d.Monitors.ContainsKey(key)) monitors++;
								d.Monitors[key] = applied.Id;
							}
						}

				using (var doc = Open(folder, "default-layouts.json"))
					if (doc != null && doc.RootElement.TryGetProperty("default-layouts", out var arr))
						foreach (var el in arr.EnumerateArray())
							if (el.TryGetProperty("layout", out var al))
							{
								var ly = ResolveApplied(al, layouts);
								if (ly == null) continue;
								layouts.TryAdd(ly.Id, ly);
								// Only "vertical" sets the portrait default. Any other or missing
								// value sets the normal default.
								if (Str(el, "monitor-configuration") == "vertical")
									d.DefaultPortraitLayoutId = ly.Id;
								else
									d.DefaultLayoutId = ly.Id;
							}

				// ── reconcile with the layouts we keep
				var catalog = layouts.Values.OrderBy(l => l.Hotkey switch { null => 2, 0 => 1, _ => 0 })
					.ThenBy(l => l.Hotkey ?? 0).ThenBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

				// Older "fz-" layouts whose zones match a different catalog entry within tolerance
				// are dropped, and defaults pointing at them move to the matching entry.
				foreach (var l in d.Layouts.ToList())			// superseded copies of our own, from earlier imports
				{
					var again = catalog.FirstOrDefault(i => i.Id != l.Id && SameZones(i, l));
					if (again != null && l.Id != null && l.Id.StartsWith("fz-", StringComparison.Ordinal))
					{
						d.Layouts.Remove(l);
						if (d.DefaultLayoutId == l.Id) d.DefaultLayoutId = again.Id;
						if (d.DefaultPortraitLayoutId == l.Id) d.DefaultPortraitLayoutId = again.Id;
					}
				}
				// Layouts whose id is being imported again are removed here, since the fresh
				// copies are inserted below.
				d.Layouts.RemoveAll(l => layouts.ContainsKey(l.Id));

				// An existing layout loses its hotkey when an imported layout claims the same key.
				foreach (var l in d.Layouts)					// a hotkey is unique, so it goes to the new one
					if (l.Hotkey != null && catalog.Any(i => i.Hotkey == l.Hotkey))
						l.Hotkey = null;

				// Imported layouts go first, in catalog order: keys 1–9 ascending, then key 0,
				// then those without a hotkey by name.
				d.Layouts.InsertRange(0, catalog);
				d.ImportedFromFancyZones = DateTime.Now;

				summary = $"{catalog.Count} layouts, {catalog.Count(l => l.Hotkey != null)} hotkeys, {monitors} monitors";
				return true;
			}
			catch (Exception ex)
			{
				// Any other failure, such as an IO error, ends the import with false and the
				// exception message as the summary.
				CrashProbe.Fail("FancyZones import", ex);
				summary = ex.Message;
				return false;
			}
		}

		// ── flavours ───────────────────────────────────────────────────────────
		internal static ZoneLayout FromCustom(JsonElement el)
		{
			string uuid = Str(el, "uuid"), type = Str(el, "type");
			if (uuid == null || !el.TryGetProperty("info", out var info))
				return null;

			// The name falls back to "FancyZones" when missing or not a string.
			var l = new ZoneLayout { Id = Id(uuid), Name = Str(el, "name") ?? "FancyZones" };

			if (type == "grid")
			{
				var rows = Ints(info, "rows-percentage");
				var cols = Ints(info, "columns-percentage");
				if (rows.Count == 0 || cols.Count == 0 || !info.TryGetProperty("cell-child-map", out var map))
					return null;

				// Rows of the cell map hold zone indices, one per grid cell.
				var grid = map.EnumerateArray().Select(r => r.EnumerateArray().Select(c => c.GetInt32()).ToList()).ToList();
				l.Custom = GridToRects(rows, cols, grid);
			}
			else if (type == "canvas")
			{
				double refW = Num(info, "ref-width"), refH = Num(info, "ref-height");
				if (refW <= 0 || refH <= 0 || !info.TryGetProperty("zones", out var zones))
					return null;

				// Pixel zones become fractions of the reference size: X 960 with ref-width 1920
				// gives 0.5.
				foreach (var z in zones.EnumerateArray())
					l.Custom.Add(new ZoneFraction {
						X = Num(z, "X") / refW, Y = Num(z, "Y") / refH,
						W = Num(z, "width") / refW, H = Num(z, "height") / refH });
			}
			else
				return null;

			// A layout with no zones or more than 40 is rejected.
			if (l.Custom.Count == 0 || l.Custom.Count > 40)
				return null;

			bool spacing = info.TryGetProperty("show-spacing", out var sp) && sp.ValueKind == JsonValueKind.True;
			// Spacing counts only when show-spacing is literally true. It is truncated to an int
			// and clamped to 0–100.
			l.Spacing = spacing ? Math.Clamp((int)Num(info, "spacing"), 0, 100) : 0;
			return l;
		}

		// Each zone index in the cell map covers the bounding box of the cells that carry it.
		internal static List<ZoneFraction> GridToRects(List<int> rows, List<int> cols, List<List<int>> map)
		{
			// Max(1, …) avoids dividing by zero when every percentage is 0. Example: rows [50,50],
			// cols [50,50], map [[0,1],[0,2]]. Zone 0 spans both rows of column 0, giving X 0, Y
			// 0, W 0.5, H 1. Zone 2 gives X 0.5, Y 0.5, W 0.5, H 0.5.
			double sr = Math.Max(1, rows.Sum()), sc = Math.Max(1, cols.Sum());
			var re = Edges(rows, sr);
			var ce = Edges(cols, sc);

			var bounds = new SortedDictionary<int, (int minR, int maxR, int minC, int maxC)>();
			// The loops stop at the row and column counts, so maxR+1 and maxC+1 always index into
			// the edge lists.
			for (int a = 0; a < map.Count && a < rows.Count; a++)
				for (int b = 0; b < map[a].Count && b < cols.Count; b++)
				{
					int c = map[a][b];
					bounds[c] = bounds.TryGetValue(c, out var x)
						? (Math.Min(x.minR, a), Math.Max(x.maxR, a), Math.Min(x.minC, b), Math.Max(x.maxC, b))
						: (a, a, b, b);
				}

			// SortedDictionary emits the zones in ascending index order.
			return bounds.Values.Select(e => new ZoneFraction {
				X = ce[e.minC], Y = re[e.minR],
				W = ce[e.maxC + 1] - ce[e.minC],
				H = re[e.maxR + 1] - re[e.minR],
			}).ToList();
		}

		/// <summary>
		/// Returns parts.Count+1 cumulative fractions: [25,50,25] over 100 gives [0, 0.25, 0.75,
		/// 1].
		/// </summary>
		private static List<double> Edges(List<int> parts, double sum)
		{
			var e = new List<double> { 0 };
			double acc = 0;
			foreach (int p in parts) { acc += p; e.Add(acc / sum); }
			return e;
		}

		private static ZoneLayout ResolveApplied(JsonElement al, Dictionary<string, ZoneLayout> layouts)
		{
			string type = Str(al, "type") ?? "";
			if (type == "custom")
				return layouts.TryGetValue(Id(Str(al, "uuid")), out var l) ? l : null;

			int n = (int)Num(al, "zone-count");
			bool spacing = al.TryGetProperty("show-spacing", out var sp) && sp.ValueKind == JsonValueKind.True;
			int sp2 = spacing ? Math.Clamp((int)Num(al, "spacing"), 0, 100) : 0;

			// The id encodes type, count and spacing, so "columns" with 3 zones and no spacing
			// becomes "fz-columns-3-0" and is shared by every monitor using it.
			string sid = $"fz-{type}-{n}-{sp2}";
			if (layouts.TryGetValue(sid, out var have)) return have;

			var s = new ZoneLayout { Id = sid, Spacing = sp2 };
			switch (type)
			{
				case "columns" when n is >= 1 and <= 8:
					s.Name = "FancyZones: " + LangExtension.Get("zones_l_columns_n", "columns") + " " + n;
					s.Rows = new List<double> { 1 }; s.Columns = Enumerable.Repeat(1.0, n).ToList(); break;
				case "rows" when n is >= 1 and <= 8:
					s.Name = "FancyZones: " + LangExtension.Get("zones_l_rows_n", "rows") + " " + n;
					s.Columns = new List<double> { 1 }; s.Rows = Enumerable.Repeat(1.0, n).ToList(); break;
				case "priority-grid" when n is >= 1 and <= 3:
					s.Name = "FancyZones: priority " + n;
					// Priority-grid widths are relative weights: 2 zones split about two thirds
					// and one third, 3 zones split 25/50/25.
					s.Columns = n switch { 1 => new() { 100.0 }, 2 => new() { 66.67, 33.33 }, _ => new() { 25.0, 50, 25 } };
					s.Rows = new List<double> { 1 }; break;
				default:
					// Unknown types, or counts outside the ranges above, give null, and callers
					// skip the entry.
					return null;
			}
			return s;
		}

		internal static bool SameZones(ZoneLayout a, ZoneLayout b)
		{
			// Both layouts are laid out on the same 1000×1000 rect and sorted by top, then left.
			// They match when the counts agree and every coordinate pair is within 10 units.
			var ra = a.Compute(new ZoneRect(0, 0, 1000, 1000), 0).OrderBy(r => r.Y).ThenBy(r => r.X).ToList();
			var rb = b.Compute(new ZoneRect(0, 0, 1000, 1000), 0).OrderBy(r => r.Y).ThenBy(r => r.X).ToList();
			return ra.Count == rb.Count && ra.Zip(rb).All(p =>
				Math.Abs(p.First.X - p.Second.X) <= 10 && Math.Abs(p.First.Y - p.Second.Y) <= 10 &&
				Math.Abs(p.First.W - p.Second.W) <= 10 && Math.Abs(p.First.H - p.Second.H) <= 10);
		}

		// ── json ───────────────────────────────────────────────────────────────
		private static JsonDocument Open(string folder, string file)
		{
			var p = Path.Combine(folder, file);
			// A missing file, one over 4 MiB, or unparsable JSON all return null, which callers
			// treat as absent.
			if (!File.Exists(p) || new FileInfo(p).Length > 4 * 1024 * 1024)
				return null;
			try { return JsonDocument.Parse(File.ReadAllText(p)); }
			catch { return null; }
		}

		/// <summary>
		/// "{AB12-CD}" becomes "fz-ab12-cd", so braces and case in the source do not split one
		/// layout into two ids.
		/// </summary>
		private static string Id(string uuid) => "fz-" + (uuid ?? "").Trim('{', '}').ToLowerInvariant();
		private static string Str(JsonElement e, string name) =>
			e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
		/// <summary>
		/// Missing or non-numeric values read as 0, which callers reject as a size or treat as no
		/// spacing.
		/// </summary>
		private static double Num(JsonElement e, string name) =>
			e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : 0;
		/// <summary>
		/// Non-number entries are dropped. A fractional number makes GetInt32 throw, which rejects
		/// the custom layout.
		/// </summary>
		private static List<int> Ints(JsonElement e, string name) =>
			e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
				? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32()).ToList()
				: new List<int>();
	}
}
