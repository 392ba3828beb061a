/*
 * Holds the zone settings in one shared in-memory copy that is loaded lazily from zones.json and
 * guarded by a lock. The first load can fall back to a FancyZones import. Readers get a deep copy
 * from Snapshot. Writers go through Update, which clones, edits, normalizes, saves and then raises
 * Changed. Import and export move layouts as JSON, and Sanitize and Normalize clamp every value
 * into the ranges the rest of the code expects. The static helpers turn key modes into the text of
 * the overlay hint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using lanneren.Core;

namespace lanneren.Services.Zones;

/// The zone settings: layouts, keys and overlay look, persisted as JSON.
internal static class ZoneSettings
{
    public static string CombinedPreset = new string(new[]
    {
        unchecked((char)(458887963u ^ 458888052u)),
        unchecked((char)(526032056u ^ 526032094u)),
        unchecked((char)(828254470u ^ 828254560u)),
        unchecked((char)(1625764600u ^ 1625764565u)),
        unchecked((char)(514197929u ^ 514197960u)),
        unchecked((char)(1886309364u ^ 1886309274u)),
        unchecked((char)(1994373739u ^ 1994373650u)),
    });

    public static readonly string[] ColorPresets =
    {
        "", "#5BD64F", "#3B82F6", "#8B5CF6", "#EC4899", "#EF4444", "#F59E0B", "#14B8A6", "#FFFFFF", "#9CA3AF", "#1F2937"
    };

    public static readonly string[] DragKeys = { "shift", "ctrl", "alt", "always" };

    public static readonly string[] DigitKeys = { "top", "numpad", "off" };

    public static readonly string[] DigitPresets = { "top-numpad", "numpad-top", "top-off", "off-numpad", "off-off" };

    public static readonly string[] GlobalKeys = { "off", "ctrl+win+alt", "ctrl+shift+alt" };

    /// <summary>
    /// Cap on the number of layouts, used both when an import is filtered and when imported layouts
    /// are merged into the existing ones.
    /// </summary>
    private const int MaxLayouts = 60;

    /// <summary>
    /// Serializes every read and write of _data, so Snapshot and Update never see a half-edited
    /// copy.
    /// </summary>
    private static readonly object Gate = new object();

    private static Data _data;

    public static event Action Changed;

    private static string FilePath => Path.Combine(AppPaths.Data, "zones.json");

    /// Returns the colour upper-cased when it is a valid "#RRGGBB" value, otherwise an empty string.
    public static string Hex(string s)
    {
        // The parse is a check only. A string such as "#12G456" fails TryParse and yields "",
        // while "#5bd64f" becomes "#5BD64F".
        if (s == null || s.Length != 7 || s[0] != '#' ||
            !int.TryParse(s.AsSpan(1), NumberStyles.HexNumber, null, out _))
            return "";
        return s.ToUpperInvariant();
    }

    /// <summary>
    /// The pair "off-any" is not in DigitPresets, so Normalize uses this test to keep it instead of
    /// resetting it.
    /// </summary>
    public static bool Combined(Data d) => d.ZoneKeys + "-" + d.LayoutKeys == "off-any";

    /// <summary>
    /// Any value that is not recognized, including null, falls back to "Shift". "always" returns
    /// null, which OverlayHint treats as having no key to hold.
    /// </summary>
    public static string DragKeyName(string mode)
    {
        switch (mode)
        {
            case "ctrl":
                return "Ctrl";
            case "alt":
                return "Alt";
            case "always":
                return null;
            default:
                return "Shift";
        }
    }

    /// <summary>
    /// "any" gives the same text as "top". Modes such as "off" return null, and the hint then
    /// leaves that part out.
    /// </summary>
    public static string DigitRange(string mode, bool withZero)
    {
        switch (mode)
        {
            case "top":
                return withZero ? "0-9" : "1-9";
            case "numpad":
                return withZero ? "Num 0-9" : "Num 1-9";
            case "any":
                return withZero ? "0-9" : "1-9";
            default:
                return null;
        }
    }

    /// <summary>
    /// Builds the hint from parts. With the defaults (ZoneKeys "off", LayoutKeys "any",
    /// WheelLayouts on, DragKey "shift") it reads "Drop on a zone · 0-9 / wheel: layout · release
    /// Shift: free move".
    /// </summary>
    public static string OverlayHint(Data d)
    {
        var parts = new List<string> { L("zones_hint_drop", "Drop on a zone") };

        string zoneRange = DigitRange(d.ZoneKeys, false);
        if (zoneRange != null)
            parts.Add(string.Format(L("zones_hint_zone", "{0}: zone"), zoneRange));

        var layoutParts = new List<string>();
        string layoutRange = DigitRange(d.LayoutKeys, true);
        if (layoutRange != null)
            layoutParts.Add(layoutRange);
        if (d.WheelLayouts)
            layoutParts.Add(L("zones_hint_wheel", "wheel"));
        if (layoutParts.Count > 0)
            parts.Add(string.Format(L("zones_hint_layout", "{0}: layout"), string.Join(" / ", layoutParts)));

        string dragKey = DragKeyName(d.DragKey);
        parts.Add(dragKey != null
            ? string.Format(L("zones_hint_free", "release {0}: free move"), dragKey)
            : L("zones_hint_free_always", "Shift: free move"));

        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// Any failure in the localization lookup falls back to the English text, so the hint always
    /// gets built.
    /// </summary>
    private static string L(string key, string fallback)
    {
        try
        {
            return LangExtension.Get(key, fallback);
        }
        catch
        {
            return fallback;
        }
    }

    /// Gives the layout the digit and takes it away from any other layout that held it.
    public static void SetDigit(Data d, string layoutId, int? digit)
    {
        // Within each pass the old digit is cleared before the match on Id, so the target keeps
        // the digit. For example, with A=3 and B unset, SetDigit(B, 3) leaves A unset and B=3. A
        // null digit clears only the target.
        foreach (ZoneLayout layout in d.Layouts)
        {
            if (digit.HasValue && layout.Hotkey == digit)
                layout.Hotkey = null;
            if (layout.Id == layoutId)
                layout.Hotkey = digit;
        }
    }

    public static string ExportJson()
    {
        // Snapshot returns a copy, so the fields blanked here for export do not touch the stored
        // settings.
        Data data = Snapshot();
        data.Enabled = false;
        data.Monitors.Clear();
        data.ImportedFromFancyZones = null;
        return JsonSerializer.Serialize(data);
    }

    public static bool ImportJson(string json, bool addAsNew)
    {
        Data src;
        try
        {
            // Empty input or input over 512000 characters is treated like bad JSON, and the method
            // returns false.
            src = !string.IsNullOrWhiteSpace(json) && json.Length <= 512000
                ? JsonSerializer.Deserialize<Data>(json)
                : null;
        }
        catch
        {
            return false;
        }

        if (src?.Layouts == null)
            return false;

        var accepted = new List<ZoneLayout>();
        foreach (ZoneLayout layout in src.Layouts)
        {
            // The first layout with a given Id wins, and at most MaxLayouts layouts are kept after
            // sanitizing.
            if (Sanitize(layout) && accepted.All(x => x.Id != layout.Id) && accepted.Count < MaxLayouts)
                accepted.Add(layout);
        }

        if (accepted.Count == 0)
            return false;

        src.Layouts = accepted;
        Normalize(src);

        Update(d =>
        {
            if (addAsNew)
            {
                foreach (ZoneLayout layout in src.Layouts)
                {
                    // Merge mode skips layouts whose zones match an existing one. It gives a fresh
                    // Id when the Id is already taken and drops a hotkey that another layout
                    // already holds, counting layouts added earlier in this same loop.
                    if (d.Layouts.Count >= MaxLayouts || d.Layouts.Any(x => FancyZonesImport.SameZones(x, layout)))
                        continue;
                    if (d.Layouts.Any(x => x.Id == layout.Id))
                        layout.Id = "imp-" + Guid.NewGuid().ToString("N").Substring(0, 12);
                    if (layout.Hotkey.HasValue && d.Layouts.Any(x => x.Hotkey == layout.Hotkey))
                        layout.Hotkey = null;
                    d.Layouts.Add(layout);
                }
                return;
            }

            // Replace mode copies everything except Enabled, Monitors and the import date. A
            // default Id that does not point to an imported layout falls back to the first one for
            // landscape, or to null for portrait.
            d.Layouts = src.Layouts;
            d.Spacing = src.Spacing;
            d.DefaultLayoutId = src.Layouts.Any(l => l.Id == src.DefaultLayoutId)
                ? src.DefaultLayoutId
                : src.Layouts[0].Id;
            d.DefaultPortraitLayoutId = src.Layouts.Any(l => l.Id == src.DefaultPortraitLayoutId)
                ? src.DefaultPortraitLayoutId
                : null;
            d.DragKey = src.DragKey;
            d.ZoneKeys = src.ZoneKeys;
            d.LayoutKeys = src.LayoutKeys;
            d.WheelLayouts = src.WheelLayouts;
            d.GlobalLayoutKeys = src.GlobalLayoutKeys;
            d.HighlightOpacity = src.HighlightOpacity;
            d.ZoneOpacity = src.ZoneOpacity;
            d.HighlightColor = src.HighlightColor;
            d.BorderColor = src.BorderColor;
            d.ZoneColor = src.ZoneColor;
            d.ShowNumbers = src.ShowNumbers;
        });
        return true;
    }

    /// Brings an imported layout into range; false when it has no usable zones.
    internal static bool Sanitize(ZoneLayout l)
    {
        if (l == null)
            return false;

        // Ids that are blank or longer than 64 characters are replaced with a random "imp-" Id of
        // 12 hex digits.
        l.Id = !string.IsNullOrWhiteSpace(l.Id) && l.Id.Length <= 64
            ? l.Id
            : "imp-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        l.Name = string.IsNullOrWhiteSpace(l.Name)
            ? "?"
            : l.Name.Trim().Substring(0, Math.Min(40, l.Name.Trim().Length));
        l.Hotkey = l.Hotkey is int hotkey && hotkey >= 0 && hotkey <= 9 ? l.Hotkey : null;
        l.Spacing = l.Spacing is int spacing ? Math.Clamp(spacing, 0, 100) : null;
        // Keeps only positive sizes below 100000 and at most 20 of them. Values that fail the test
        // are dropped, not clamped.
        l.Rows = (l.Rows ?? new List<double>()).Where(v => v > 0d && v < 100000d).Take(20).ToList();
        l.Columns = (l.Columns ?? new List<double>()).Where(v => v > 0d && v < 100000d).Take(20).ToList();

        var custom = new List<ZoneFraction>();
        foreach (ZoneFraction f in l.Custom ?? new List<ZoneFraction>())
        {
            // A NaN in any of the four values makes the sum NaN, so the fraction is skipped.
            if (f == null || double.IsNaN(f.X + f.Y + f.W + f.H))
                continue;
            // X and Y are capped at 0.98, so 1 - x is always at least 0.02 and the clamp range for
            // W and H stays valid. For example, x=0.9 and W=0.5 gives w=0.1.
            double x = Math.Clamp(f.X, 0d, 0.98);
            double y = Math.Clamp(f.Y, 0d, 0.98);
            double w = Math.Clamp(f.W, 0.01, 1d - x);
            double h = Math.Clamp(f.H, 0.01, 1d - y);
            custom.Add(new ZoneFraction { X = x, Y = y, W = w, H = h });
            if (custom.Count == 40)
                break;
        }
        l.Custom = custom;

        int count = l.ZoneCount;
        return count >= 1 && count <= 40;
    }

    public static ZoneLayout LayoutByDigit(Data d, int digit) =>
        d.Layouts.FirstOrDefault(l => l.Hotkey == digit);

    /// <summary>
    /// Returns -1 when the layout has no hotkey. The Data argument is not used.
    /// </summary>
    public static int DigitOf(Data d, ZoneLayout layout) => layout.Hotkey.GetValueOrDefault(-1);

    public static Data Snapshot()
    {
        lock (Gate)
        {
            if (_data == null)
                _data = Load();
            // Callers get a deep copy and can change it freely, because changes reach the store
            // only through Update.
            return Clone(_data);
        }
    }

    public static void Update(Action<Data> edit)
    {
        lock (Gate)
        {
            // The edit works on a copy, and _data is replaced only after the edit and Normalize
            // finish. If edit throws, the stored settings stay as they were and nothing is saved.
            Data copy = Clone(_data ?? (_data = Load()));
            edit(copy);
            Normalize(copy);
            _data = copy;
            Save(copy);
        }

        // Changed is raised outside the lock, so handlers can call Snapshot or Update without
        // deadlocking. A handler that throws is reported instead of being passed to the caller.
        try
        {
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("Zones settings changed", ex);
        }
    }

    public static ZoneLayout LayoutFor(Data d, string monitor, bool portrait = false)
    {
        // Order of lookup is the per-monitor mapping (case-insensitive), then the portrait or
        // landscape default, then the first layout, then the built-in defaults.
        string fallbackId = portrait && d.DefaultPortraitLayoutId != null
            ? d.DefaultPortraitLayoutId
            : d.DefaultLayoutId;
        string id = monitor != null && d.Monitors.TryGetValue(monitor, out string mapped) ? mapped : fallbackId;
        return d.Layouts.FirstOrDefault(l => l.Id == id)
               ?? d.Layouts.FirstOrDefault()
               ?? ZoneLayout.Defaults()[0];
    }

    private static Data Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file that deserializes to null falls through to the first-run path below.
                Data loaded = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath));
                if (loaded != null)
                {
                    Normalize(loaded);
                    return loaded;
                }
            }
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("Zones settings load", ex);
            // A corrupt or unreadable file gives defaults that are not written back, so the bad
            // file stays on disk until the next Update saves.
            return new Data();
        }

        var data = new Data();
        // The result is saved only when the import succeeds. Otherwise the defaults live only in
        // memory.
        if (FancyZonesImport.TryImport(data, out string summary))
        {
            CrashProbe.Line("Zones first run import: " + summary);
            Normalize(data);
            Save(data);
        }
        return data;
    }

    private static void Save(Data d)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Writes to a temp file and then moves it over the target, so a failed write leaves
            // the previous file in place.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, true);
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("Zones settings save", ex);
        }
    }

    private static void Normalize(Data d)
    {
        d.Spacing = Math.Clamp(d.Spacing, 0, 100);
        // Highlight opacity has a floor of 10, while zone opacity may go down to 0.
        d.HighlightOpacity = Math.Clamp(d.HighlightOpacity, 10, 100);
        d.ZoneOpacity = Math.Clamp(d.ZoneOpacity, 0, 100);
        d.HighlightColor = Hex(d.HighlightColor);
        d.BorderColor = Hex(d.BorderColor);
        d.ZoneColor = Hex(d.ZoneColor);

        if (Array.IndexOf(DragKeys, d.DragKey) < 0)
            d.DragKey = "shift";
        if (!Combined(d) && Array.IndexOf(DigitPresets, d.ZoneKeys + "-" + d.LayoutKeys) < 0)
        {
            d.ZoneKeys = "off";
            d.LayoutKeys = "any";
        }
        if (Array.IndexOf(GlobalKeys, d.GlobalLayoutKeys) < 0)
            d.GlobalLayoutKeys = "off";

        d.Layouts ??= new List<ZoneLayout>();
        // Loaded layouts are not passed through Sanitize, so this is the only zone-count check
        // they get. An empty list is refilled with the defaults.
        d.Layouts.RemoveAll(l => l == null || l.ZoneCount < 1 || l.ZoneCount > 40);
        if (d.Layouts.Count == 0)
            d.Layouts = ZoneLayout.Defaults();

        d.Monitors ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A deserialized or replaced dictionary may use the default case-sensitive comparer, so it
        // is rebuilt to keep monitor lookups case-insensitive.
        if (!ReferenceEquals(d.Monitors.Comparer, StringComparer.OrdinalIgnoreCase))
            d.Monitors = new Dictionary<string, string>(d.Monitors, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A JSON round trip gives a deep copy that shares no lists or layouts with the source.
    /// </summary>
    private static Data Clone(Data d) =>
        JsonSerializer.Deserialize<Data>(JsonSerializer.Serialize(d)) ?? new Data();

    internal sealed class Data
    {
        public bool Enabled { get; set; }

        public int Spacing { get; set; }

        public DateTime? ImportedFromFancyZones { get; set; }

        public List<ZoneLayout> Layouts { get; set; } = ZoneLayout.Defaults();

        public Dictionary<string, string> Monitors { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string DefaultLayoutId { get; set; } = "cols2";

        public string DefaultPortraitLayoutId { get; set; } = "rows3";

        public string DragKey { get; set; } = "shift";

        public string ZoneKeys { get; set; } = "off";

        public string LayoutKeys { get; set; } = "any";

        public bool WheelLayouts { get; set; } = true;

        public string GlobalLayoutKeys { get; set; } = "off";

        public int HighlightOpacity { get; set; } = 59;

        public int ZoneOpacity { get; set; } = 47;

        public string HighlightColor { get; set; } = "";

        public string BorderColor { get; set; } = "";

        public string ZoneColor { get; set; } = "";

        public bool ShowNumbers { get; set; } = true;
    }
}
