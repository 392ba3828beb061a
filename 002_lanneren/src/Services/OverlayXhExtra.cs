/*
 * Stores extra crosshair overlay settings as strings in UserDataVault and checks each one when it
 * is read back. Colors are normalized, integers are clamped, stretch ids are matched against a
 * table, and line sets are unpacked from six comma-separated integers. Every setter goes through
 * Write, which upserts the string and raises Changed only if the upsert did not throw. Read
 * returns an empty string when the vault is not initialized or throws, so getters then fall back
 * to their defaults.
 */
using System;
using System.Globalization;
using System.Linq;
using lanneren.Engine.Management;

namespace lanneren.Services
{
    // Valorant-inspired two-line crosshair: an always-on tight X (center, like conventional)
    // plus a wider X + small vertical tick ring around it. Only used when the XH shape is "valo".
    internal record struct OverlayXhLines(bool Show, int Length, int Vertical, int Thick, int Offset, int Opacity);

    internal static class OverlayXhExtra
    {
        /// <summary>
        /// TwoTone clamps into the range Off..Tips, so these values must stay contiguous with Off
        /// lowest and Tips highest.
        /// </summary>
        public const int TwoToneOff = 0;
        public const int TwoToneGradient = 1;
        public const int TwoToneTips = 2;

        // Fires on any change of these values.
        public static event Action Changed;

        public static string Color2
        {
            get => OverlayPrefs.NormalizeColor(Read("OverlayXhColor2"), "#FFFFFF");
            // The color is normalized on write and again on read, with white as the fallback both
            // times.
            set => Write("OverlayXhColor2", OverlayPrefs.NormalizeColor(value, "#FFFFFF"));
        }

        public static int TwoTone
        {
            // A stored "5" reads back as 2 (Tips), and a missing or non-numeric value reads as
            // Off.
            get => Math.Clamp(ReadInt("OverlayXhTwoTone", TwoToneOff), TwoToneOff, TwoToneTips);
            set => Write("OverlayXhTwoTone", Math.Clamp(value, TwoToneOff, TwoToneTips).ToString(CultureInfo.InvariantCulture));
        }

        // Stretch factors by id; "none" keeps the geometry unchanged on any monitor.
        public static readonly (string Id, double Factor)[] Stretches =
        {
            ("none", 1.0),
            ("43_169", 4.0 / 3.0),      // 4:3 -> 16:9
            ("43_1610", 1.2000000000000002),  // 4:3 -> 16:10
            ("54_169", 1.422222222222222),  // 5:4 -> 16:9
        };

        public static string Stretch
        {
            get
            {
                string raw = Read("OverlayXhStretch");
                // Unknown or empty ids resolve to "none", so StretchFactor has a table entry to
                // look up.
                return Array.Exists(Stretches, s => s.Id == raw) ? raw : "none";
            }
            // The setter stores the value unchecked; the getter does the filtering.
            set => Write("OverlayXhStretch", value);
        }

        public static double StretchFactor
        {
            get
            {
                // If no id matches, Array.Find yields a default tuple whose factor is 0, and the
                // guard below turns that into 1.0.
                double f = Array.Find(Stretches, s => s.Id == Stretch).Factor;
                return f > 0 ? f : 1.0;
            }
        }

        public static bool ResScale
        {
            get
            {
                string raw = Read("OverlayXhResScale");
                // Only these three spellings count as on; empty or any other text is off.
                return raw == "1" || raw == "true" || raw == "True";
            }
            set => Write("OverlayXhResScale", value ? "true" : "false");
        }

        public static readonly OverlayXhLines DefaultInner = new(true, 6, 6, 2, 3, 80);
        /// <summary>
        /// With these defaults Reach gives max(6,6)+3+2+2 = 13 for the inner set and
        /// max(2,2)+10+2+2 = 16 for the outer set, so the "valo" extent is 16.
        /// </summary>
        public static readonly OverlayXhLines DefaultOuter = new(true, 2, 2, 2, 10, 35);

        public static OverlayXhLines Inner
        {
            // Every access re-reads and re-parses the vault; nothing is cached.
            get => ReadLines("OverlayXhValoInner", DefaultInner);
            set => Write("OverlayXhValoInner", Pack(value));
        }

        public static OverlayXhLines Outer
        {
            get => ReadLines("OverlayXhValoOuter", DefaultOuter);
            set => Write("OverlayXhValoOuter", Pack(value));
        }

        // Half-extent of the drawn image for the shape, measured from its center.
        public static int Extent(string shape, double size, int gap, int thick) => shape switch
        {
            "valo" => Math.Max(Reach(Inner), Reach(Outer)),
            "scope" => (int)Math.Ceiling(size * 1.3) + thick + 2,
            "ring" => (int)Math.Ceiling(size) + thick + 2,
            "bracket" => (int)Math.Ceiling(size * 0.6) + gap + thick + (int)Math.Ceiling(size * 0.8) + 2,
            "chevron" or "triangle" => (int)Math.Ceiling(size) + Math.Max(0, gap) + thick + 2,
            _ => 0,
        };

        // Bounding reach of one line-set from center: longest arm + offset + thickness + 2,
        // or 0 when the set is hidden.
        private static int Reach(OverlayXhLines l) =>
            l.Show ? Math.Max(l.Length, l.Vertical) + l.Offset + l.Thick + 2 : 0;

        /// <summary>
        /// The field order must match the indices in ReadLines; DefaultInner packs to
        /// "1,6,6,2,3,80".
        /// </summary>
        private static string Pack(OverlayXhLines l) => string.Join(",",
            l.Show ? 1 : 0, l.Length, l.Vertical, l.Thick, l.Offset, l.Opacity);

        private static OverlayXhLines ReadLines(string key, OverlayXhLines fallback)
        {
            string[] t = Read(key).Split(',');
            // Both a wrong field count and any unparsable token drop the whole stored value in
            // favor of the fallback.
            if (t.Length != 6) return fallback;
            int[] v = new int[6];
            for (int i = 0; i < 6; i++)
                if (!int.TryParse(t[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v[i])) return fallback;
            // Out-of-range numbers are clamped rather than rejected, and Thick never goes below 1.
            return new OverlayXhLines(
                v[0] != 0,
                Math.Clamp(v[1], 0, 40),   // Length
                Math.Clamp(v[2], 0, 40),   // Vertical
                Math.Clamp(v[3], 1, 10),   // Thick
                Math.Clamp(v[4], 0, 40),   // Offset
                Math.Clamp(v[5], 0, 100)); // Opacity
        }

        private static string Read(string key)
        {
            // An uninitialized vault, a null value or an exception all yield "".
            try { return UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : ""; }
            catch { return ""; }
        }

        private static int ReadInt(string key, int fallback) =>
            int.TryParse(Read(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;

        private static void Write(string key, string value)
        {
            // A failed upsert is swallowed and Changed is not raised.
            try { UserDataVault.UpsertSettingValue(key, value); }
            catch { return; }
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot leave a null to invoke.
            Action handler = Changed;
            handler?.Invoke();
        }
    }
}
