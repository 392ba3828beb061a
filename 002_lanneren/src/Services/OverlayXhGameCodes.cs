/*
 * Converts the overlay crosshair settings to and from three text formats: a "CS"-prefixed base57
 * code holding 32 bytes, an older "CSGO"-prefixed code holding 18 bytes, and a ';'-delimited
 * key/value code, and also writes a line of console commands. TryImport picks a decoder by prefix,
 * the decoder fills a private Spec, and Apply clamps its values and saves them through
 * OverlayPrefs and OverlayXhExtra. The exporters read the App's current overlay values directly.
 * Both byte formats share the base57 codec and the byte-0 checksum.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace lanneren.Services;

// Read + write game crosshair codes: the base57 "CS…" format and the legacy
// "CSGO…" format, plus Valorant's ';'-delimited codes.
internal static class OverlayXhGameCodes
{
    private static string Dictionary;
    /// <summary>
    /// Holds the values a decoder produced, with defaults for anything its format does not carry.
    /// For example, the ';' decoder never sets Size, so 6 is applied, and the byte decoders keep
    /// the default Inner/Outer lines, which Apply ignores unless Shape is "valo".
    /// </summary>
    private sealed class Spec
    {
        public string Shape = "cross"; public bool Dot;
        public string Color = "#FFFFFF";
        public int Opacity = 100, OutlineMode;
        public int OutlineThick = 1, OutlineOpacity = 100, Thick = 2, Gap = 2, DotSize = 2;
        public string OutlineColor = "#000000";
        public double Size = 6;
        public OverlayXhLines Inner = OverlayXhExtra.DefaultInner, Outer = OverlayXhExtra.DefaultOuter;
    }

    // ---- Import ---------------------------------------------------------

    public static bool TryImport(App app, string raw, out string kind)
    {
        // kind is set right after a decoder returns, so it can name a format even when the result
        // is false because that decoder returned null.
        kind = "";
        string c = (raw ?? "").Trim();
        Spec s = null;
        try
        {
            // "CSGO" must be tested before "CS", since every "CSGO" code also starts with "CS" and
            // would otherwise reach the 32-byte decoder.
            if (c.StartsWith("CSGO", StringComparison.Ordinal)) { s = DecodeLegacy(c); kind = "CS2 (CSGO)"; }
            else if (c.StartsWith("CS", StringComparison.Ordinal)) { s = DecodeCs2(c); kind = "CS2"; }
            else if (c.Contains(';')) { s = DecodeValorant(c); kind = "Valorant"; }
        }
        catch { s = null; }
        // A null Spec covers three cases: an unknown prefix, a decoder that rejected the code, and
        // an exception from any decoder. Nothing is saved in any of them.
        if (s == null) return false;
        Apply(app, s);
        return true;
    }

    private static Spec DecodeCs2(string code)
    {
        // Dashes are only separators. The remaining 44 base57 digits give 57^44, about 2^256.6,
        // which is just enough for 32 bytes.
        string body = code.Substring(2).Replace("-", "", StringComparison.Ordinal);
        if (body.Length != 44) return null;
        byte[] b = CharsToBytes(body, 32);
        // The checksum and the version byte are checked before any field is read, so a mistyped
        // code fails instead of applying garbage.
        if (b == null || !ChecksumOk(b)) return null;
        if (b[1] != 1) return null;
        // bytes 2-3 hold the reference width; lengths are scaled to 1080.
        int refW = Math.Max(240, b[2] | (b[3] << 8));
        // For example, bytes 56 and 4 give 56 | 4<<8 = 1080 and a scale of 1. Widths below 240 are
        // raised to 240, which also keeps the divisor from being zero.
        double scale = 1080.0 / refW;
        // The gap is a signed 16-bit little-endian value; the cast to short restores negatives, so
        // bytes 0xFE,0xFF become -2.
        int gapR = (short)(b[14] | (b[15] << 8));
        // Bits 6-7 of byte 13 hold the outline mode and bits 0-5 the thickness. The mode is capped
        // at 2, but any nonzero value becomes outline mode 1.
        int outM = Math.Min((b[13] >> 6) & 3, 2);
        return new Spec
        {
            Shape = ((b[4] & 128) != 0) ? "t" : "cross",
            Dot = (b[4] & 64) != 0,
            Color = Hex(b[5], b[6], b[7]),
            Opacity = (int)Math.Round(b[8] / 2.55),
            OutlineColor = Hex(b[9], b[10], b[11]),
            OutlineOpacity = (int)Math.Round(b[12] / 2.55),
            OutlineMode = (outM != 0) ? 1 : 0,
            Thick = Math.Max(1, (int)Math.Round(Math.Min(b[13] & 63, 32) * scale)),
            Size = Math.Max(1, b[16] * scale),
            Gap = Math.Max(0, (int)Math.Round((gapR + 4) * scale / 2.0)),
            DotSize = Math.Max(2, (int)Math.Round(Math.Min(b[13] & 63, 32) * scale) + 1),
        };
    }

    private static Spec DecodeLegacy(string code)
    {
        // 25 base57 digits give about 145.8 bits, which covers the 18 bytes (144 bits) this format
        // holds.
        string body = code.Substring(4).Replace("-", "", StringComparison.Ordinal);
        if (body.Length != 25) return null;
        byte[] b = CharsToBytes(body, 18);
        if (b == null || !ChecksumOk(b)) return null;
        // The low three bits of byte 10 select a palette entry for values 0-4; values 5-7 fall
        // outside LegacyColors and use the RGB stored in bytes 4-6.
        int flag = b[10] & 7;
        string col = flag < LegacyColors.Length
            ? Hex((byte)LegacyColors[flag].Item1, (byte)LegacyColors[flag].Item2, (byte)LegacyColors[flag].Item3)
            : Hex(b[4], b[5], b[6]);
        // The high nibble of byte 13 packs flags: 8 means T shape, 4 means use the stored alpha
        // (otherwise opacity is 100), and 1 means dot.
        bool authAlpha = ((b[13] >> 4) & 4) == 4;
        // Gap and thickness are stored in tenths, and the gap is signed. For example, byte 236
        // gives -20/10 = -2.0 gap units, so the Gap below is round((-2+4)*2.25/2) = round(2.25) =
        // 2.
        double gap = (sbyte)b[2] / 10.0, thickness = b[12] / 10.0;
        return new Spec
        {
            Shape = ((b[13] >> 4) & 8) == 8 ? "t" : "cross",
            Dot = ((b[13] >> 4) & 1) == 1,
            Color = col,
            Opacity = authAlpha ? (int)Math.Round(b[7] / 2.55) : 100,
            OutlineMode = ((b[10] & 8) == 8) ? 1 : 0,
            OutlineThick = Math.Clamp((int)Math.Round(b[3] / 2.0), 1, 4),
            Thick = Math.Max(1, (int)Math.Round(thickness * LegacyUnit)),
            Size = Math.Max(1, (b[14] / 10.0) * LegacyUnit),
            Gap = Math.Max(0, (int)Math.Round((gap + 4) * LegacyUnit / 2.0)),
            DotSize = Math.Max(2, (int)Math.Round(thickness * LegacyUnit) + 1),
        };
    }

    // ---- Export ---------------------------------------------------------

    public static string ExportCs2(App app)
    {
        // Bytes 17 and 23-31 stay zero. Byte 0 is filled last because the checksum covers every
        // byte after it.
        byte[] b = new byte[32];
        b[1] = 1;
        b[2] = 56; b[3] = 4;                        // ref width 1080
        string shape = OverlayPrefs.NormalizeShape(app.OverlayXhShape);
        b[4] = (byte)(4 | (app.OverlayXhDot ? 64 : 0) | (shape == "t" ? 128 : 0));
        var fg = Rgb(app.OverlayXhColor); b[5] = fg.r; b[6] = fg.g; b[7] = fg.b;
        b[8] = (byte)Math.Clamp((int)Math.Round(app.OverlayXhOpacity * 2.55), 0, 255);
        var ol = Rgb(app.OverlayXhOutlineColor); b[9] = ol.r; b[10] = ol.g; b[11] = ol.b;
        b[12] = (byte)Math.Clamp((int)Math.Round(app.OverlayXhOutlineOpac * 2.55), 0, 255);
        // The outline mode goes into bits 6-7 of byte 13 and the thickness into bits 0-5,
        // mirroring DecodeCs2.
        int outline = OverlayPrefs.NormalizeOutlineMode(app.OverlayXhOutlineMode);
        b[13] = (byte)(Math.Clamp(app.OverlayXhThick, 0, 32) | (Math.Min(outline, 2) << 6));
        // This is the inverse of the decode formula at scale 1: Gap 2 is stored as 0, and decoding
        // gives (0+4)/2 = 2.
        short gapStored = (short)Math.Clamp(app.OverlayXhGap * 2 - 4, -3840, 3840);
        b[14] = (byte)(gapStored & 0xFF); b[15] = (byte)((gapStored >> 8) & 0xFF);
        b[16] = (byte)Math.Clamp((int)Math.Round(app.OverlayXhSize), 0, 255);
        uint noScope = 0x03C50007;
        b[18] = (byte)(noScope & 0xFF); b[19] = (byte)((noScope >> 8) & 0xFF);
        b[20] = (byte)((noScope >> 16) & 0xFF); b[21] = (byte)((noScope >> 24) & 0xFF);
        b[22] = 90;
        // Checksum sums bytes 1-31, so it must run after every other byte is written.
        b[0] = Checksum(b);
        return "CS" + BytesToChars(b, 44);
    }

    /// <summary>
    /// Builds console commands in the older units by dividing pixel values by LegacyUnit. For
    /// example, Gap 2 gives 4/2.25 - 4 = -2.22, written as "-2.2".
    /// </summary>
    public static string ExportCs2Console(App app)
    {
        var fg = Rgb(app.OverlayXhColor);
        string shape = OverlayPrefs.NormalizeShape(app.OverlayXhShape);
        int outline = OverlayPrefs.NormalizeOutlineMode(app.OverlayXhOutlineMode);
        var sb = new StringBuilder();
        sb.Append("cl_crosshairstyle 4; ");
        sb.Append("cl_crosshairsize ").Append(FormatOneDecimal(app.OverlayXhSize / LegacyUnit)).Append("; ");
        sb.Append("cl_crosshairthickness ").Append(FormatOneDecimal(app.OverlayXhThick / LegacyUnit)).Append("; ");
        sb.Append("cl_crosshairgap ").Append(FormatOneDecimal((app.OverlayXhGap * 2) / LegacyUnit - 4)).Append("; ");
        sb.Append("cl_crosshaircolor 5; cl_crosshaircolor_r ").Append(fg.r)
          .Append("; cl_crosshaircolor_g ").Append(fg.g)
          .Append("; cl_crosshaircolor_b ").Append(fg.b).Append("; ");
        sb.Append("cl_crosshairusealpha 1; cl_crosshairalpha ")
          .Append((int)Math.Round(app.OverlayXhOpacity * 2.55)).Append("; ");
        sb.Append("cl_crosshair_drawoutline ").Append(outline != 0 ? 1 : 0).Append("; ");
        sb.Append("cl_crosshair_outlinethickness ")
          .Append(Math.Clamp(app.OverlayXhOutlineThick, 0, 3)).Append("; ");
        sb.Append("cl_crosshairdot ").Append(app.OverlayXhDot ? 1 : 0).Append("; ");
        sb.Append("cl_crosshair_t ").Append(shape == "t" ? 1 : 0).Append(';');
        return sb.ToString();
    }

    // Valorant crosshairs are ';'-delimited key/value pairs; only the
    // primary ("P") section is read.
    private static Spec DecodeValorant(string code)
    {
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        // parts[0] is never read as a key (i starts at 1), so a leading version field such as
        // ExportValorant's "0" is skipped.
        string[] parts = code.Split(';', StringSplitOptions.TrimEntries);
        string section = "P";
        int i = 1;
        while (i < parts.Length)
        {
            // "P", "A" and "S" switch the current section. Keys are stored only while in "P", so
            // later sections cannot overwrite primary values.
            if (parts[i] is "P" or "A" or "S") { section = parts[i]; i++; continue; }
            // A key with no value at the end of the string is dropped.
            if (i + 1 >= parts.Length) break;
            if (section == "P") keys[parts[i]] = parts[i + 1];
            i += 2;
        }
        // If no primary keys were found, null is returned and the import fails instead of applying
        // all defaults.
        if (keys.Count == 0) return null;
        double V(string k, double fallback) =>
            double.TryParse(keys.GetValueOrDefault(k), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;
        // A flag counts as true for any present value except "0".
        bool B(string k, bool fallback) => keys.TryGetValue(k, out var s) ? s != "0" : fallback;
        // Reads one line group under prefix "0" (inner) or "1" (outer). If the "g" flag is off,
        // the vertical length equals the horizontal length. Opacity is stored as a fraction, so
        // "a" 0.5 becomes 50.
        OverlayXhLines L(string p, OverlayXhLines def)
        {
            int len = (int)Math.Round(V(p + "l", def.Length));
            bool split = B(p + "g", false);
            return new OverlayXhLines(B(p + "b", def.Show), len,
                split ? (int)Math.Round(V(p + "v", len)) : len,
                Math.Max(1, (int)Math.Round(V(p + "t", def.Thick))),
                (int)Math.Round(V(p + "o", def.Offset)),
                (int)Math.Round(V(p + "a", def.Opacity / 100.0) * 100));
        }
        int style = (int)V("c", 0);
        // Style 8 takes the first six hex digits of "u", dropping the alpha pair that
        // ExportValorant appends. Any other style indexes the palette, clamped so that, for
        // example, c=12 uses the last entry.
        string color = (style == 8 && keys.TryGetValue("u", out var u) && u.Length >= 6)
            ? "#" + u[..6].ToUpperInvariant()
            : "#" + ValorantColors[Math.Clamp(style, 0, ValorantColors.Length - 1)];
        return new Spec
        {
            Shape = "valo",
            Color = color,
            Opacity = 100,
            OutlineMode = B("h", true) ? 1 : 0,
            OutlineThick = Math.Clamp((int)Math.Round(V("t", 1)), 1, 4),
            OutlineColor = "#000000",
            OutlineOpacity = (int)Math.Round(V("o", 0.5) * 100),
            Dot = B("d", false),
            DotSize = Math.Max(1, (int)Math.Round(V("z", 2))),
            Inner = L("0", OverlayXhExtra.DefaultInner),
            Outer = L("1", OverlayXhExtra.DefaultOuter),
        };
    }

    // Exported with a custom colour (c=8). Non-Valorant shapes use their arms
    // as the inner lines and hide the outer lines.
    public static string ExportValorant(App app)
    {
        OverlayXhLines inner, outer;
        if (OverlayPrefs.NormalizeShape(app.OverlayXhShape) == "valo")
        {
            inner = OverlayXhExtra.Inner;
            outer = OverlayXhExtra.Outer;
        }
        else
        {
            // A non-"valo" shape is mapped onto the inner lines: its arm size becomes both
            // lengths, and its gap becomes the offset.
            int size = (int)Math.Round(app.OverlayXhSize);
            inner = new OverlayXhLines(true, size, size, app.OverlayXhThick, app.OverlayXhGap, app.OverlayXhOpacity);
            outer = OverlayXhExtra.DefaultOuter;
            outer = outer with { Show = false };
        }
        int outline = OverlayPrefs.NormalizeOutlineMode(app.OverlayXhOutlineMode);
        string color = OverlayPrefs.NormalizeColor(app.OverlayXhColor, "#2FEA15").TrimStart('#').ToUpperInvariant();
        // A custom colour is always written as style 8 with a full "FF" alpha suffix.
        var sb = new StringBuilder("0;P;c;8;u;").Append(color).Append("FF");
        sb.Append(";h;").Append(outline != 0 ? 1 : 0);
        // These clamps (1-6) differ from the ranges Apply enforces on import, so some values
        // change on a round trip.
        sb.Append(";t;").Append(Math.Clamp(app.OverlayXhOutlineThick, 1, 6));
        sb.Append(";o;").Append(FormatThreeDecimals(app.OverlayXhOutlineOpac / 100.0));
        sb.Append(";d;").Append(app.OverlayXhDot ? 1 : 0);
        sb.Append(";z;").Append(Math.Clamp(app.OverlayXhDotSize, 1, 6));
        Lines(sb, "0", inner); Lines(sb, "1", outer);
        return sb.ToString();
    }

    /// <summary>
    /// Writes one line group with the keys DecodeValorant reads. The "g"/"v" pair is written only
    /// when the vertical length differs from the horizontal one, which matches the decoder's
    /// default of equal lengths.
    /// </summary>
    private static void Lines(StringBuilder sb, string p, OverlayXhLines l)
    {
        sb.Append(';').Append(p).Append("b;").Append(l.Show ? 1 : 0);
        sb.Append(';').Append(p).Append("t;").Append(Math.Clamp(l.Thick, 0, 10));
        sb.Append(';').Append(p).Append("l;").Append(Math.Clamp(l.Length, 0, 20));
        if (l.Vertical != l.Length)
            sb.Append(';').Append(p).Append("g;1;").Append(p).Append("v;").Append(Math.Clamp(l.Vertical, 0, 20));
        sb.Append(';').Append(p).Append("o;").Append(Math.Clamp(l.Offset, 0, 20));
        sb.Append(';').Append(p).Append("a;").Append(FormatThreeDecimals(l.Opacity / 100.0));
        sb.Append(';').Append(p).Append("f;0");
    }

    // ---- Apply to the overlay settings ----------------------------------

    private static void Apply(App app, Spec s)
    {
        // Every value is clamped to the overlay's ranges here, not in the decoders, so all three
        // formats share one set of limits.
        OverlayPrefs.SaveString(app, "OverlayXhShape", s.Shape);
        OverlayPrefs.SaveString(app, "OverlayXhColor", s.Color);
        OverlayPrefs.SaveInt(app, "OverlayXhOpacity", Math.Clamp(s.Opacity, 0, 100));
        OverlayPrefs.SaveDouble(app, "OverlayXhSize", Math.Clamp(s.Size, 0, 400));
        OverlayPrefs.SaveInt(app, "OverlayXhGap", Math.Clamp(s.Gap, -12, 32));
        OverlayPrefs.SaveInt(app, "OverlayXhThick", Math.Clamp(s.Thick, 1, 8));
        OverlayPrefs.SaveInt(app, "OverlayXhOutlineMode", s.OutlineMode);
        OverlayPrefs.SaveBool(app, "OverlayXhOutline", s.OutlineMode != 0);
        OverlayPrefs.SaveInt(app, "OverlayXhOutlineThick", Math.Clamp(s.OutlineThick, 1, 4));
        OverlayPrefs.SaveString(app, "OverlayXhOutlineColor", s.OutlineColor);
        OverlayPrefs.SaveInt(app, "OverlayXhOutlineOpac", Math.Clamp(s.OutlineOpacity, 0, 100));
        OverlayPrefs.SaveBool(app, "OverlayXhDot", s.Dot);
        OverlayPrefs.SaveInt(app, "OverlayXhDotSize", Math.Clamp(s.DotSize, 1, 16));
        // The dot takes the main colour, and the rotation and offsets are reset so an imported
        // crosshair is centred and unrotated.
        OverlayPrefs.SaveString(app, "OverlayXhDotColor", s.Color);
        OverlayPrefs.SaveInt(app, "OverlayXhRot", 0);
        OverlayPrefs.SaveDouble(app, "OverlayXhOffX", 0);
        OverlayPrefs.SaveDouble(app, "OverlayXhOffY", 0);
        // Line groups are replaced only for the "valo" shape, so importing a byte code keeps the
        // existing inner/outer settings.
        if (s.Shape == "valo") { OverlayXhExtra.Inner = s.Inner; OverlayXhExtra.Outer = s.Outer; }
        OverlayXhExtra.ResScale = true;
        OverlayXhExtra.TwoTone = 0;
    }

    // ---- base57 big-number codec -----------------------------------------

    private static byte[] CharsToBytes(string chars, int length)
    {
        // The first character is the least significant digit, because the loop runs from the end
        // backward; BytesToChars writes digits in the same order.
        var n = BigInteger.Zero;
        for (int i = chars.Length - 1; i >= 0; i--)
        {
            int v = "ABCDEFGHJKLMNOPQRSTUVWXYZabcdefhijkmnopqrstuvwxyz23456789".IndexOf(chars[i]);
            if (v < 0) return null;
            n = n * 57 + v;
        }
        // The result is left-padded with zeros to the fixed length. A number needing more bytes
        // than that is rejected, since 44 digits can exceed 256 bits.
        byte[] raw = n.ToByteArray(isUnsigned: true, isBigEndian: true);
        if (raw.Length > length) return null;
        var b = new byte[length];
        Array.Copy(raw, 0, b, length - raw.Length, raw.Length);
        return b;
    }

    private static string BytesToChars(byte[] bytes, int count)
    {
        var n = new BigInteger(bytes, isUnsigned: true, isBigEndian: true);
        var sb = new StringBuilder(count);
        // Exactly count digits are written, including leading zero digits ('A'), so the output
        // length is fixed.
        for (int i = 0; i < count; i++) { sb.Append("ABCDEFGHJKLMNOPQRSTUVWXYZabcdefhijkmnopqrstuvwxyz23456789"[(int)(n % 57)]); n /= 57; }
        return sb.ToString();
    }

    /// <summary>
    /// The checksum is the sum of all bytes after index 0, modulo 256.
    /// </summary>
    private static byte Checksum(byte[] b)
    {
        int s = 0;
        for (int i = 1; i < b.Length; i++) s += b[i];
        return (byte)(s % 256);
    }

    private static bool ChecksumOk(byte[] b) => Checksum(b) == b[0];
    private static string Hex(byte r, byte g, byte b) => $"#{r:X2}{g:X2}{b:X2}";
    private static (byte r, byte g, byte b) Rgb(string hex)
    {
        // This expects NormalizeColor to give six hex digits after '#', falling back to the given
        // default colour, and parses each pair as one channel.
        string h = OverlayPrefs.NormalizeColor(hex, "#2FEA15").TrimStart('#');
        return (Convert.ToByte(h[..2], 16), Convert.ToByte(h[2..4], 16), Convert.ToByte(h[4..6], 16));
    }

    // ---- number formatting -----------------------------------------------

    internal static string FormatOneDecimal(double v) => Math.Round(v, 1).ToString("0.#", CultureInfo.InvariantCulture);
    /// <summary>
    /// Both formatters use the invariant culture so the decimal separator is always '.', and the
    /// '#' placeholders drop trailing zeros: 2.0 gives "2" and 0.125 gives "0.125".
    /// </summary>
    internal static string FormatThreeDecimals(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

    // ---- constants -------------------------------------------------------

    private const double LegacyUnit = 2.25;
    /// <summary>
    /// The legacy palette is indexed by the low three bits of byte 10. Its five entries set the
    /// cutoff where decoding switches to the stored RGB.
    /// </summary>
    private static readonly (int, int, int)[] LegacyColors =
        [(250, 50, 50), (50, 250, 50), (250, 250, 50), (50, 50, 250), (50, 250, 250)];
    /// <summary>
    /// The palette is indexed by the "c" style value. Its last index, 7, is the clamp limit for
    /// out-of-range styles.
    /// </summary>
    private static readonly string[] ValorantColors =
        ["FFFFFF", "00FF00", "7FFF00", "DFFF00", "FFFF00", "00FFFF", "FF00FF", "FF0000"];
}
