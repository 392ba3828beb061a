/*
 * Turns crosshair settings into short text codes and back. Export copies settings from the App or
 * a preset into a Pack and picks a layout: version 4 for png images and for custom images wider or
 * taller than 32 pixels, version 3 otherwise. It then writes the bytes, appends a CRC-8 byte and
 * encodes them as unpadded URL-safe base64 after the prefix. Import strips the prefix and
 * whitespace, decodes, and checks length, CRC and every range for the version named in byte 0. It
 * then saves each setting through OverlayPrefs and, for image kinds, redraws the image into a PNG
 * file in the crosshair data folder. Versions 1 and 2 are still read, but the public export only
 * produces versions 3 and 4.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace lanneren.Services;

// Ma chia se: sw-<base64url> (phien ban 1-4, byte cuoi la CRC).
internal static class OverlayXhCode
{
    /// <summary>
    /// Every produced code starts with this. TryDecode strips it case-insensitively, so a pasted
    /// code also decodes without it.
    /// </summary>
    public static string Prefix = string.Concat(new char[] { 's', 'w', '-' });

    /// <summary>
    /// CustomCells is the side of the grid that 5-byte pixels (x, y, R, G, B) must fit in versions
    /// 2 and 3. PngCells caps a version 4 image side. V3Head is the offset where the image section
    /// begins after the 36-byte shared header; bytes 36 and 37 are never written and stay zero.
    /// </summary>
    private const int CustomCells = 32, PngCells = 128, V3Head = 38;

    /// <summary>
    /// A shape's position in this table is the number stored in codes (byte 1 in version 1, byte 31
    /// in versions 3 and 4). Reordering or inserting entries changes what existing codes decode to,
    /// while appending keeps them valid.
    /// </summary>
    static readonly string[] Shapes = { "cross", "plus", "dot", "circle", "t", "crossdot", "square", "quad" };

    /// <summary>
    /// Both public overloads flatten their source into a Pack, so one encoder serves live settings
    /// and presets alike.
    /// </summary>
    public static bool TryExport(App app, out string code) => TryExport(PackFrom(app), out code);
    public static bool TryExport(OverlayXhPreset preset, out string code) => TryExport(PackFrom(preset), out code);

    static bool TryExport(Pack row, out string code)
    {
        // png always goes to version 4 kind 2. custom goes to version 4 kind 1 only when its image
        // side exceeds 32. Otherwise custom and every built-in shape go to version 3, whose 5-byte
        // pixels cannot hold coordinates above 31.
        var shape = OverlayPrefs.NormalizeShape(row.Shape);
        if (shape == "png") return TryExportV4(row, 2, out code);
        if (shape == "custom" && ImageSide(row.Image) > CustomCells) return TryExportV4(row, 1, out code);
        return TryExportV3(row, out code);
    }

    /// <summary>
    /// Returns the larger of width and height. A blank, missing or unreadable path reports 32, so
    /// the caller keeps the version 3 layout. Example: a 48x20 file gives 48, which sends a custom
    /// shape to version 4.
    /// </summary>
    static int ImageSide(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return OverlayXhCode.CustomCells;
        try { using var source = new Bitmap(path); return Math.Max(source.Width, source.Height); }
        catch { return OverlayXhCode.CustomCells; }
    }

    /// <summary>
    /// Writes the fixed 24-byte version 1 layout and stores the CRC of bytes 0 to 22 in byte 23.
    /// Every value is clamped to the same range TryDecode checks, so this method's own output
    /// always validates.
    /// </summary>
    static bool TryPack(string shapeRaw, string color, int size, int gap, int thick, int opacity,
        int rot, int offX, int offY, int outlineMode, string outlineColor, int outlineThick,
        int outlineOpac, bool dot, int dotSize, string dotColor, out string code)
    {
        code = "";
        var shape = OverlayPrefs.NormalizeShape(shapeRaw);
        int idx = Array.IndexOf(Shapes, shape);
        // custom and png have no index in Shapes, so they cannot be written as version 1.
        if (idx < 0) return false;

        var buf = new byte[24];
        buf[0] = 1;
        buf[1] = (byte)idx;
        WriteRgb(buf, 2, color);
        buf[5] = (byte)Math.Clamp(size, 0, 80);
        // Negative values are stored as two's complement bytes: -12 becomes 0xF4, and FromS8 turns
        // it back into -12.
        buf[6] = ToS8(Math.Clamp(gap, -12, 32));
        buf[7] = (byte)Math.Clamp(thick, 1, 8);
        buf[8] = (byte)Math.Clamp(opacity, 0, 100);
        buf[9] = ToS8(Math.Clamp(rot, -45, 45));
        buf[10] = ToS8(Math.Clamp(offX, -80, 80));
        buf[11] = ToS8(Math.Clamp(offY, -80, 80));
        buf[12] = (byte)Math.Clamp(outlineMode, 0, 2);
        WriteRgb(buf, 13, outlineColor, "#08080A");
        buf[16] = (byte)Math.Clamp(outlineThick, 1, 4);
        buf[17] = (byte)Math.Clamp(outlineOpac, 0, 100);
        buf[18] = dot ? (byte)1 : (byte)0;
        buf[19] = (byte)Math.Clamp(dotSize, 1, 16);
        // The main color is passed as the fallback for the dot color.
        WriteRgb(buf, 20, dotColor, color);
        buf[23] = Crc(buf, 23);
        code = Prefix + ToBase64(buf);
        return true;
    }

    /// <summary>
    /// Version 2 layout: 12 setting bytes, a 16-bit little-endian pixel count in bytes 12 and 13,
    /// five bytes per kept pixel, then the CRC. With at most 1024 pixels from a 32x32 grid, the
    /// pixel body is at most 5120 bytes.
    /// </summary>
    static bool TryExportCustom(string path, int size, int opacity, int rot, int offX, int offY,
        int outlineMode, string outlineColor, int outlineThick, int outlineOpac, out string code)
    {
        code = "";
        if (!TryReadPixels(path, out var pixels)) return false;
        int count = pixels.Length / 5;
        var buf = new byte[14 + pixels.Length + 1];
        buf[0] = 2;
        buf[1] = (byte)Math.Clamp(size, 0, 80);
        buf[2] = (byte)Math.Clamp(opacity, 0, 100);
        buf[3] = ToS8(Math.Clamp(rot, -45, 45));
        buf[4] = ToS8(Math.Clamp(offX, -80, 80));
        buf[5] = ToS8(Math.Clamp(offY, -80, 80));
        buf[6] = (byte)Math.Clamp(outlineMode, 0, 2);
        WriteRgb(buf, 7, outlineColor, "#08080A");
        buf[10] = (byte)Math.Clamp(outlineThick, 1, 4);
        buf[11] = (byte)Math.Clamp(outlineOpac, 0, 100);
        buf[12] = (byte)count;
        buf[13] = (byte)(count >> 8);
        Buffer.BlockCopy(pixels, 0, buf, 14, pixels.Length);
        buf[buf.Length - 1] = Crc(buf, buf.Length - 1);
        code = Prefix + ToBase64(buf);
        return true;
    }

    /// <summary>
    /// Decoding and full validation happen first, so the dispatch below can index the buffer and
    /// the Shapes table without further checks. An invalid code returns false before any pref is
    /// touched.
    /// </summary>
    public static bool TryImport(App app, string raw)
    {
        if (!TryDecode(raw, out var buf)) return false;
        if (buf[0] == 4) return ImportV4(app, buf);
        if (buf[0] == 3) return ImportV3(app, buf);
        if (buf[0] == 2) return ImportCustom(app, buf);

        // An imported crossdot is saved as cross with the dot setting forced on.
        var shape = Shapes[buf[1]];
        OverlayPrefs.SaveString(app, "OverlayXhShape", shape == "crossdot" ? "cross" : shape);
        OverlayPrefs.SaveString(app, "OverlayXhColor", FormatRgb(buf, 2));
        // Size and offsets are saved as doubles, though version 1 carries whole numbers only.
        OverlayPrefs.SaveDouble(app, "OverlayXhSize", buf[5]);
        OverlayPrefs.SaveInt(app, "OverlayXhGap", FromS8(buf[6]));
        OverlayPrefs.SaveInt(app, "OverlayXhThick", buf[7]);
        OverlayPrefs.SaveInt(app, "OverlayXhOpacity", buf[8]);
        OverlayPrefs.SaveInt(app, "OverlayXhRot", FromS8(buf[9]));
        OverlayPrefs.SaveDouble(app, "OverlayXhOffX", FromS8(buf[10]));
        OverlayPrefs.SaveDouble(app, "OverlayXhOffY", FromS8(buf[11]));
        OverlayPrefs.SaveInt(app, "OverlayXhOutlineMode", buf[12]);
        OverlayPrefs.SaveString(app, "OverlayXhOutlineColor", FormatRgb(buf, 13));
        OverlayPrefs.SaveInt(app, "OverlayXhOutlineThick", buf[16]);
        OverlayPrefs.SaveInt(app, "OverlayXhOutlineOpac", buf[17]);
        OverlayPrefs.SaveBool(app, "OverlayXhDot", shape == "crossdot" || buf[18] == 1);
        OverlayPrefs.SaveInt(app, "OverlayXhDotSize", buf[19]);
        OverlayPrefs.SaveString(app, "OverlayXhDotColor", FormatRgb(buf, 20));
        return true;
    }

    // true neu HOP LE (dai, CRC, gia tri trong pham vi).
    static bool TryDecode(string raw, out byte[] buf)
    {
        // Returns true only when the buffer fits the layout its first byte names. The prefix may
        // appear in any letter case, and spaces, tabs and line breaks inside the code are removed
        // before base64 decoding. Anything shorter than 15 bytes is rejected before any version
        // check.
        buf = Array.Empty<byte>();
        var s = (raw ?? "").Trim();
        if (s.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) s = s.Substring(Prefix.Length);
        s = s.Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace("\t", "");
        if (s.Length == 0 || !FromBase64(s, out buf) || buf.Length < 15) return false;
        // Unknown first bytes fall through to the version 1 rules, where buf[0] != 1 rejects them.
        if (buf[0] == 4) return ValidV4(buf);
        if (buf[0] == 3) return ValidV3(buf);
        if (buf[0] == 2) return ValidCustom(buf);

        // Version 1 must be exactly 24 bytes, with a matching CRC and a shape index inside the
        // table.
        if (buf.Length != 24 || buf[0] != 1 || buf[23] != Crc(buf, 23) || buf[1] >= Shapes.Length) return false;
        if (buf[5] > 80 || buf[7] < 1 || buf[7] > 8 || buf[8] > 100) return false;
        // Signed fields are widened through sbyte before the range checks, so a stored 0xF4 is
        // checked as -12, not 244.
        int gap = FromS8(buf[6]), rot = FromS8(buf[9]), offX = FromS8(buf[10]), offY = FromS8(buf[11]);
        if (gap < -12 || gap > 32 || rot < -45 || rot > 45 || offX < -80 || offX > 80 || offY < -80 || offY > 80) return false;
        if (buf[12] > 2 || buf[16] < 1 || buf[16] > 4 || buf[17] > 100 || buf[18] > 1 || buf[19] < 1 || buf[19] > 16) return false;
        return true;
    }

    /// <summary>
    /// Checks the version 2 setting ranges. It then requires count to be at most 1024, the length
    /// to be exactly 14 + 5 * count + 1 and the CRC to match. Every pixel's x and y must be below
    /// 32, so ImportCustom can draw them on its 32x32 bitmap. Duplicate coordinates pass, and the
    /// later one wins when drawn.
    /// </summary>
    static bool ValidCustom(byte[] buf)
    {
        if (buf[0] != 2 || buf[1] > 80 || buf[2] > 100 || buf[6] > 2 || buf[10] < 1 || buf[10] > 4
            || buf[11] > 100) return false;
        int rot = FromS8(buf[3]), offX = FromS8(buf[4]), offY = FromS8(buf[5]);
        if (rot < -45 || rot > 45 || offX < -80 || offX > 80 || offY < -80 || offY > 80) return false;
        // The count is little-endian. Bytes 0x10, 0x02 give 16 + 512 = 528 pixels, which requires
        // a length of 14 + 2640 + 1 = 2655.
        int count = buf[12] | (buf[13] << 8);
        if (count > 1024 || buf.Length != 14 + count * 5 + 1 || buf[buf.Length - 1] != Crc(buf, buf.Length - 1)) return false;
        for (int i = 0; i < count; i++)
        {
            int at = 14 + i * 5;
            if (buf[at] >= 32 || buf[at + 1] >= 32) return false;
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the image on a new 32x32 ARGB bitmap, overwrites center.png in the crosshair data
    /// folder, then points the custom shape at that file. Version 2 pixels carry no alpha, so each
    /// listed pixel is drawn fully opaque.
    /// </summary>
    static bool ImportCustom(App app, byte[] buf)
    {
        try
        {
            var dir = Path.Combine(lanneren.Core.AppPaths.Data, "crosshair");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "center.png");
            using (var bmp = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                int count = buf[12] | (buf[13] << 8);
                for (int i = 0; i < count; i++)
                {
                    int at = 14 + i * 5;
                    bmp.SetPixel(buf[at], buf[at + 1], Color.FromArgb(255, buf[at + 2], buf[at + 3], buf[at + 4]));
                }
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            OverlayPrefs.SaveString(app, "OverlayXhCustom", path);
            OverlayPrefs.SaveString(app, "OverlayXhShape", "custom");
            // Saved size is raised to at least 8, so a code with size 3 imports as 8.
            OverlayPrefs.SaveDouble(app, "OverlayXhSize", Math.Max(8, (int)buf[1]));
            OverlayPrefs.SaveInt(app, "OverlayXhOpacity", buf[2]);
            OverlayPrefs.SaveInt(app, "OverlayXhRot", FromS8(buf[3]));
            OverlayPrefs.SaveDouble(app, "OverlayXhOffX", FromS8(buf[4]));
            OverlayPrefs.SaveDouble(app, "OverlayXhOffY", FromS8(buf[5]));
            OverlayPrefs.SaveInt(app, "OverlayXhOutlineMode", buf[6]);
            OverlayPrefs.SaveString(app, "OverlayXhOutlineColor", FormatRgb(buf, 7));
            OverlayPrefs.SaveInt(app, "OverlayXhOutlineThick", buf[10]);
            OverlayPrefs.SaveInt(app, "OverlayXhOutlineOpac", buf[11]);
            // Called only after the new file and every pref have been saved.
            OverlayHudService.ForgetCrosshairImage();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Builds the 5-byte pixel list for versions 2 and 3. Images up to 32x32 are copied as they
    /// are, and larger ones are scaled by FitCells. Pixels with alpha below 16 are dropped and the
    /// rest lose their alpha, so soft edges come back opaque after import. Returns false with an
    /// empty array on a missing path or any load error.
    /// </summary>
    static bool TryReadPixels(string path, out byte[] pixels)
    {
        pixels = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return false;
        try
        {
            using var src = new Bitmap(path);
            using var fit = src.Width <= 32 && src.Height <= 32 ? new Bitmap(src) : FitCells(src);
            var list = new List<byte>();
            // Coordinates stay below 32, matching the x and y checks in ValidCustom and ValidV3.
            int width = Math.Min(32, fit.Width), height = Math.Min(32, fit.Height);
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            {
                var px = fit.GetPixel(x, y);
                if (px.A < 16) continue;
                list.Add((byte)x); list.Add((byte)y); list.Add(px.R); list.Add(px.G); list.Add(px.B);
            }
            pixels = list.ToArray();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Scales src onto a transparent 32x32 canvas, keeping its aspect ratio and centering the short
    /// side. Example: a 64x32 image has ratio 2 and is drawn 32x16 at (0, 8). A 20x80 image has
    /// ratio 0.25 and is drawn 8x32 at (12, 0).
    /// </summary>
    static Bitmap FitCells(Bitmap src)
    {
        var fit = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(fit))
        {
            graphics.Clear(Color.Transparent);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // Max(1, ...) avoids dividing by a zero height.
            float ratio = src.Width / (float)Math.Max(1, src.Height);
            float dw, dh;
            if (ratio >= 1f) { dw = 32f; dh = 32f / ratio; } else { dh = 32f; dw = 32f * ratio; }
            float ox = (32f - dw) / 2f, oy = (32f - dh) / 2f;
            graphics.DrawImage(src, ox, oy, dw, dh);
        }
        return fit;
    }

    /// <summary>
    /// The color is normalized first, and characters 1-2, 3-4 and 5-6 are parsed as R, G and B.
    /// NormalizeColor must therefore return a '#RRGGBB' string, or Substring or ToByte throws.
    /// </summary>
    static void WriteRgb(byte[] buf, int at, string hex, string fallback = "#2FEA15")
    {
        hex = OverlayPrefs.NormalizeColor(hex, fallback);
        buf[at] = Convert.ToByte(hex.Substring(1, 2), 16);
        buf[at + 1] = Convert.ToByte(hex.Substring(3, 2), 16);
        buf[at + 2] = Convert.ToByte(hex.Substring(5, 2), 16);
    }

    /// <summary>
    /// Inverse of WriteRgb, always six uppercase hex digits: bytes 255, 0, 128 give #FF0080.
    /// </summary>
    static string FormatRgb(byte[] buf, int at) =>
        $"#{buf[at]:X2}{buf[at + 1]:X2}{buf[at + 2]:X2}";

    /// <summary>
    /// Unchecked casts keep -128..127 in one byte: ToS8(-1) is 0xFF and FromS8(0xFF) is -1. Every
    /// caller clamps first, so no value wraps.
    /// </summary>
    static byte ToS8(int value) => unchecked((byte)(sbyte)value);
    static int FromS8(byte value) => unchecked((sbyte)value);

    /// <summary>
    /// CRC-8 with polynomial 0x07, starting at zero with no final XOR, over the first len bytes.
    /// Each byte is XORed in, then each of eight shifts XORs in 0x07 when the top bit falls out.
    /// Every layout stores this CRC in its last byte and computes it over all the bytes before it.
    /// </summary>
    static byte Crc(byte[] buf, int len)
    {
        byte crc = 0;
        for (int i = 0; i < len; i++)
        {
            crc ^= buf[i];
            for (int b = 0; b < 8; b++) crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
        }
        return crc;
    }

    // ---------- pack source ----------

    sealed class Pack
    {
        public string Shape = "cross";
        public string Color = "#2FEA15";
        public double Size = 10;
        public int Gap = 3;
        public int Thick = 2;
        public int Opacity = 100;
        public int Rot = 0;
        public double OffX = 0;
        public double OffY = 0;
        public int OutlineMode = 1;
        public string OutlineColor = "#08080A";
        public int OutlineThick = 1;
        public int OutlineOpac = 90;
        public bool Dot = false;
        public int DotSize = 4;
        public string DotColor = "#2FEA15";
        public string Image = "";
        public bool Shadow;
        /// <summary>
        /// The shadow, rounding and PNG scale fields are only carried by versions 3 and 4.
        /// </summary>
        public int ShadowPos = 2, ShadowDist = 2, ShadowBlur = 1, ShadowOpac = 47;
        public bool RoundLines, RoundDot;
        public int RoundPct = 100;
        public bool PngKeep = true;
        public double PngScaleX = 100, PngScaleY = 100;
    }

    /// <summary>
    /// Copies the current App settings. Image takes the custom path for custom, the PNG path for
    /// png, and stays empty for built-in shapes, so no file is read for them.
    /// </summary>
    static Pack PackFrom(App app)
    {
        var shape = OverlayPrefs.NormalizeShape(app.OverlayXhShape);
        return new Pack
        {
            Shape = shape,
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
            Image = shape == "custom" ? app.OverlayXhCustom ?? ""
                : shape == "png" ? app.OverlayXhPng ?? "" : "",
            Shadow = app.OverlayXhShadow,
            ShadowPos = app.OverlayXhShadowPos,
            ShadowDist = app.OverlayXhShadowDist,
            ShadowBlur = app.OverlayXhShadowBlur,
            ShadowOpac = app.OverlayXhShadowOpac,
            RoundLines = app.OverlayXhRoundLines,
            RoundDot = app.OverlayXhRoundDot,
            RoundPct = app.OverlayXhRoundPct,
            PngKeep = app.OverlayXhPngKeep,
            PngScaleX = app.OverlayXhPngScaleX,
            PngScaleY = app.OverlayXhPngScaleY
        };
    }

    /// <summary>
    /// Preset counterpart of the App overload. Non-positive PNG scales become 100 here as well as
    /// in the encoders.
    /// </summary>
    static Pack PackFrom(OverlayXhPreset preset)
    {
        var shape = OverlayPrefs.NormalizeShape(preset.Shape);
        return new Pack
        {
            Shape = shape,
            Color = preset.Color,
            Size = preset.Size,
            Gap = preset.Gap,
            Thick = preset.Thick,
            Opacity = preset.Opacity,
            Rot = preset.Rot,
            OffX = preset.OffX,
            OffY = preset.OffY,
            OutlineMode = preset.OutlineMode,
            OutlineColor = preset.OutlineColor,
            OutlineThick = preset.OutlineThick,
            OutlineOpac = preset.OutlineOpac,
            Dot = preset.Dot,
            DotSize = preset.DotSize,
            DotColor = preset.DotColor,
            Image = shape == "custom" ? preset.Custom ?? "" : shape == "png" ? preset.Png ?? "" : "",
            Shadow = preset.Shadow,
            ShadowPos = preset.ShadowPos,
            ShadowDist = preset.ShadowDist,
            ShadowBlur = preset.ShadowBlur,
            ShadowOpac = preset.ShadowOpac,
            RoundLines = preset.RoundLines,
            RoundDot = preset.RoundDot,
            RoundPct = preset.RoundPct,
            PngKeep = preset.PngKeep,
            PngScaleX = preset.PngScaleX <= 0 ? 100 : preset.PngScaleX,
            PngScaleY = preset.PngScaleY <= 0 ? 100 : preset.PngScaleY
        };
    }

    /// <summary>
    /// Builds the same 36-byte header WriteHead produces for version 3. Kind 0 adds only the CRC,
    /// giving 39 bytes. custom and png add a 16-bit pixel count at byte 38 and then the 5-byte
    /// pixels. A failed image read leaves zero pixels, so the code is still produced with count 0.
    /// </summary>
    static bool TryExportV3(Pack row, out string code)
    {
        code = "";
        var shape = OverlayPrefs.NormalizeShape(row.Shape);
        int kind = shape == "custom" ? 1 : shape == "png" ? 2 : 0;
        // Image kinds store shape index 0.
        int shapeIndex = kind == 0 ? Array.IndexOf(Shapes, shape) : 0;
        if (kind == 0 && shapeIndex < 0) return false;
        byte[] pixels = Array.Empty<byte>();
        if (kind != 0) TryReadPixels(row.Image, out pixels);
        int count = pixels.Length / 5;
        var buf = new byte[kind == 0 ? V3Head + 1 : V3Head + 2 + pixels.Length + 1];
        buf[0] = 3;
        buf[1] = (byte)kind;
        // Size and offsets are stored as 16-bit half units, which keeps 0.5 steps: size 12.5
        // becomes 25.
        WriteI16(buf, 2, ToHalf(row.Size, 0, 800));
        WriteI16(buf, 4, ToHalf(row.OffX, -800, 800));
        WriteI16(buf, 6, ToHalf(row.OffY, -800, 800));
        buf[8] = (byte)Math.Clamp(row.Opacity, 0, 100);
        buf[9] = ToS8(Math.Clamp(row.Rot, -45, 45));
        buf[10] = ToS8(Math.Clamp(row.Gap, -12, 32));
        buf[11] = (byte)Math.Clamp(row.Thick, 1, 8);
        buf[12] = (byte)Math.Clamp(row.OutlineMode, 0, 2);
        WriteRgb(buf, 13, row.OutlineColor, "#08080A");
        buf[16] = (byte)Math.Clamp(row.OutlineThick, 1, 4);
        buf[17] = (byte)Math.Clamp(row.OutlineOpac, 0, 100);
        int flags = 0;
        if (row.Dot) flags |= 1;
        if (row.Shadow) flags |= 2;
        if (row.RoundLines) flags |= 4;
        if (row.RoundDot) flags |= 8;
        if (row.PngKeep) flags |= 16;
        buf[18] = (byte)flags;
        buf[19] = (byte)Math.Clamp(row.DotSize, 1, 16);
        WriteRgb(buf, 20, row.Color);
        WriteRgb(buf, 23, row.DotColor, row.Color);
        buf[26] = (byte)Math.Clamp(row.ShadowPos, 0, 4);
        buf[27] = (byte)Math.Clamp(row.ShadowDist, 0, 12);
        buf[28] = (byte)Math.Clamp(row.ShadowBlur, 0, 8);
        buf[29] = (byte)Math.Clamp(row.ShadowOpac, 0, 100);
        buf[30] = (byte)Math.Clamp(row.RoundPct, 0, 100);
        buf[31] = (byte)shapeIndex;
        // Scales are stored as half units between 20 and 800, which read back as 10 to 400.
        WriteI16(buf, 32, ToHalf(row.PngScaleX <= 0 ? 100 : row.PngScaleX, 20, 800));
        WriteI16(buf, 34, ToHalf(row.PngScaleY <= 0 ? 100 : row.PngScaleY, 20, 800));
        if (kind != 0)
        {
            buf[V3Head] = (byte)count;
            buf[V3Head + 1] = (byte)(count >> 8);
            if (pixels.Length > 0) Buffer.BlockCopy(pixels, 0, buf, V3Head + 2, pixels.Length);
        }
        buf[buf.Length - 1] = Crc(buf, buf.Length - 1);
        code = Prefix + ToBase64(buf);
        return true;
    }

    /// <summary>
    /// Version 4 carries an RGBA image up to 128x128. The header is followed by width, height, a
    /// 16-bit count at bytes 40-41, 6-byte pixels (x, y, R, G, B, A) and the CRC. An unreadable
    /// image yields width, height and count of 0, the 43-byte form that ValidV4 accepts as an empty
    /// image.
    /// </summary>
    static bool TryExportV4(Pack row, int kind, out string code)
    {
        code = "";
        TryReadPng(row.Image, out int width, out int height, out var pixels);
        int count = pixels.Length / 6;
        var buf = new byte[V3Head + 4 + pixels.Length + 1];
        // Shape index is 0 because the kind here is always 1 or 2.
        WriteHead(buf, row, 4, kind, 0);
        buf[V3Head] = (byte)Math.Clamp(width, 0, 128);
        buf[V3Head + 1] = (byte)Math.Clamp(height, 0, 128);
        buf[V3Head + 2] = (byte)count;
        buf[V3Head + 3] = (byte)(count >> 8);
        if (pixels.Length > 0) Buffer.BlockCopy(pixels, 0, buf, V3Head + 4, pixels.Length);
        buf[buf.Length - 1] = Crc(buf, buf.Length - 1);
        code = Prefix + ToBase64(buf);
        return true;
    }

    /// <summary>
    /// Layout of the 36-byte shared header: 0 version, 1 kind, 2-7 size and offsets as
    /// little-endian half units, 8 opacity, 9 rotation, 10 gap, 11 thickness, 12 outline mode,
    /// 13-15 outline RGB, 16-17 outline thickness and opacity, 18 flags, 19 dot size, 20-22 color,
    /// 23-25 dot color, 26-30 shadow and rounding values, 31 shape index, 32-35 PNG scales. The
    /// ranges match HeadOk.
    /// </summary>
    static void WriteHead(byte[] buf, Pack row, int version, int kind, int shapeIndex)
    {
        buf[0] = (byte)version;
        buf[1] = (byte)kind;
        WriteI16(buf, 2, ToHalf(row.Size, 0, 800));
        WriteI16(buf, 4, ToHalf(row.OffX, -800, 800));
        WriteI16(buf, 6, ToHalf(row.OffY, -800, 800));
        buf[8] = (byte)Math.Clamp(row.Opacity, 0, 100);
        buf[9] = ToS8(Math.Clamp(row.Rot, -45, 45));
        buf[10] = ToS8(Math.Clamp(row.Gap, -12, 32));
        buf[11] = (byte)Math.Clamp(row.Thick, 1, 8);
        buf[12] = (byte)Math.Clamp(row.OutlineMode, 0, 2);
        WriteRgb(buf, 13, row.OutlineColor, "#08080A");
        buf[16] = (byte)Math.Clamp(row.OutlineThick, 1, 4);
        buf[17] = (byte)Math.Clamp(row.OutlineOpac, 0, 100);
        // Flag bits: 1 dot, 2 shadow, 4 round lines, 8 round dot, 16 keep PNG aspect. They are
        // combined with OR, so dot plus shadow gives 3.
        int flags = 0;
        if (row.Dot) flags |= 1;
        if (row.Shadow) flags |= 2;
        if (row.RoundLines) flags |= 4;
        if (row.RoundDot) flags |= 8;
        if (row.PngKeep) flags |= 16;
        buf[18] = (byte)flags;
        buf[19] = (byte)Math.Clamp(row.DotSize, 1, 16);
        WriteRgb(buf, 20, row.Color);
        WriteRgb(buf, 23, row.DotColor, row.Color);
        buf[26] = (byte)Math.Clamp(row.ShadowPos, 0, 4);
        buf[27] = (byte)Math.Clamp(row.ShadowDist, 0, 12);
        buf[28] = (byte)Math.Clamp(row.ShadowBlur, 0, 8);
        buf[29] = (byte)Math.Clamp(row.ShadowOpac, 0, 100);
        buf[30] = (byte)Math.Clamp(row.RoundPct, 0, 100);
        buf[31] = (byte)shapeIndex;
        WriteI16(buf, 32, ToHalf(row.PngScaleX <= 0 ? 100 : row.PngScaleX, 20, 800));
        WriteI16(buf, 34, ToHalf(row.PngScaleY <= 0 ? 100 : row.PngScaleY, 20, 800));
    }

    /// <summary>
    /// OverlayXhImage.Detach receives the image and 128, and a null result counts as failure. Only
    /// fully transparent pixels are dropped and alpha is kept, unlike TryReadPixels. The catch
    /// resets every output, so a partly built list is not returned.
    /// </summary>
    static bool TryReadPng(string path, out int width, out int height, out byte[] pixels)
    {
        width = 0; height = 0; pixels = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return false;
        try
        {
            using var src = new Bitmap(path);
            using var fit = OverlayXhImage.Detach(src, PngCells);
            if (fit is null) return false;
            width = fit.Width; height = fit.Height;
            var list = new List<byte>();
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            {
                var px = fit.GetPixel(x, y);
                if (px.A == 0) continue;
                list.Add((byte)x); list.Add((byte)y); list.Add(px.R); list.Add(px.G); list.Add(px.B); list.Add(px.A);
            }
            pixels = list.ToArray();
            return true;
        }
        catch { width = 0; height = 0; pixels = Array.Empty<byte>(); return false; }
    }

    /// <summary>
    /// The CRC is checked before the kind. Kind 0 must be exactly 39 bytes with a shape index
    /// inside the table. Image kinds need a length of 38 + 2 + 5 * count + 1, a count of at most
    /// 1024 and coordinates below 32, because WriteImportedImage draws on a 32x32 bitmap.
    /// </summary>
    static bool ValidV3(byte[] buf)
    {
        if (buf.Length < V3Head + 1 || buf[0] != 3 || buf[buf.Length - 1] != Crc(buf, buf.Length - 1)) return false;
        int kind = buf[1];
        if (kind > 2 || !HeadOk(buf)) return false;
        if (kind == 0)
            return buf.Length == V3Head + 1 && buf[31] < Shapes.Length;
        int count = buf[V3Head] | (buf[V3Head + 1] << 8);
        if (count > 1024 || buf.Length != V3Head + 2 + count * 5 + 1) return false;
        for (int i = 0; i < count; i++)
        {
            int at = V3Head + 2 + i * 5;
            if (buf[at] >= 32 || buf[at + 1] >= 32) return false;
        }
        return true;
    }

    /// <summary>
    /// Mirrors the clamps used on export. Half-unit fields are read as signed 16-bit values, so
    /// size 801 (400.5) is rejected while 800 passes. Flag byte 18 and shape byte 31 are not
    /// checked here; ValidV3 checks byte 31 for built-in shapes.
    /// </summary>
    static bool HeadOk(byte[] buf)
    {
        int size = ReadI16(buf, 2), offX = ReadI16(buf, 4), offY = ReadI16(buf, 6);
        int sx = ReadI16(buf, 32), sy = ReadI16(buf, 34);
        if (size < 0 || size > 800 || offX < -800 || offX > 800 || offY < -800 || offY > 800) return false;
        if (sx < 20 || sx > 800 || sy < 20 || sy > 800) return false;
        if (buf[8] > 100 || buf[11] < 1 || buf[11] > 8) return false;
        int gap = FromS8(buf[10]), rot = FromS8(buf[9]);
        if (gap < -12 || gap > 32 || rot < -45 || rot > 45) return false;
        if (buf[12] > 2 || buf[16] < 1 || buf[16] > 4 || buf[17] > 100) return false;
        if (buf[19] < 1 || buf[19] > 16) return false;
        if (buf[26] > 4 || buf[27] > 12 || buf[28] > 8 || buf[29] > 100 || buf[30] > 100) return false;
        return true;
    }

    /// <summary>
    /// Kind must be 1 or 2, so ApplyImported never looks up Shapes[buf[31]] for a version 4 code. A
    /// zero width or height is accepted only as the 43-byte empty form. Otherwise each side is at
    /// most 128, count cannot exceed width times height, the length must be 38 + 4 + 6 * count + 1,
    /// and every x and y must lie inside the declared size. Example: 20x10 with 150 pixels needs
    /// 943 bytes.
    /// </summary>
    static bool ValidV4(byte[] buf)
    {
        if (buf.Length < V3Head + 5 || buf[0] != 4 || buf[buf.Length - 1] != Crc(buf, buf.Length - 1)) return false;
        if (buf[1] is < 1 or > 2 || !HeadOk(buf)) return false;
        int w = buf[V3Head], h = buf[V3Head + 1], count = buf[V3Head + 2] | (buf[V3Head + 3] << 8);
        if (w == 0 || h == 0)
            return w == 0 && h == 0 && count == 0 && buf.Length == V3Head + 5;
        if (w > 128 || h > 128 || count > w * h || buf.Length != V3Head + 4 + count * 6 + 1) return false;
        for (int i = 0; i < count; i++)
        {
            int at = V3Head + 4 + i * 6;
            if (buf[at] >= w || buf[at + 1] >= h) return false;
        }
        return true;
    }

    /// <summary>
    /// Settings are saved first. For image kinds the bitmap is then rebuilt, with kind 1 going to
    /// the custom file and kind 2 to the PNG file. An exception from either step becomes false.
    /// </summary>
    static bool ImportV3(App app, byte[] buf)
    {
        try
        {
            ApplyImported(app, buf);
            if (buf[1] != 0) WriteImportedImage(app, buf, buf[1] == 1);
            return true;
        }
        catch { return false; }
    }

    static bool ImportV4(App app, byte[] buf)
    {
        try
        {
            ApplyImported(app, buf);
            WriteImportedV4(app, buf);
            return true;
        }
        catch { return false; }
    }

    // V3 + v4 dung chung.
    static void ApplyImported(App app, byte[] buf)
    {
        // The shape comes from the kind for images and from byte 31 for kind 0. Codes written here
        // store 0 in byte 31 for image kinds, so their dot setting follows flag bit 1 alone. Byte
        // 31 holding the crossdot index also turns the dot on.
        int kind = buf[1];
        var shape = kind == 1 ? "custom" : kind == 2 ? "png" : Shapes[buf[31]];
        OverlayPrefs.SaveString(app, "OverlayXhShape", shape == "crossdot" ? "cross" : shape);
        OverlayPrefs.SaveString(app, "OverlayXhColor", FormatRgb(buf, 20));
        OverlayPrefs.SaveDouble(app, "OverlayXhSize", FromHalf(ReadI16(buf, 2)));
        OverlayPrefs.SaveInt(app, "OverlayXhGap", FromS8(buf[10]));
        OverlayPrefs.SaveInt(app, "OverlayXhThick", buf[11]);
        OverlayPrefs.SaveInt(app, "OverlayXhOpacity", buf[8]);
        OverlayPrefs.SaveInt(app, "OverlayXhRot", FromS8(buf[9]));
        OverlayPrefs.SaveDouble(app, "OverlayXhOffX", FromHalf(ReadI16(buf, 4)));
        OverlayPrefs.SaveDouble(app, "OverlayXhOffY", FromHalf(ReadI16(buf, 6)));
        OverlayPrefs.SaveInt(app, "OverlayXhOutlineMode", buf[12]);
        OverlayPrefs.SaveString(app, "OverlayXhOutlineColor", FormatRgb(buf, 13));
        OverlayPrefs.SaveInt(app, "OverlayXhOutlineThick", buf[16]);
        OverlayPrefs.SaveInt(app, "OverlayXhOutlineOpac", buf[17]);
        int flags = buf[18];
        bool dot = (flags & 1) != 0 || buf[31] == Array.IndexOf(Shapes, "crossdot");
        OverlayPrefs.SaveBool(app, "OverlayXhDot", dot);
        OverlayPrefs.SaveInt(app, "OverlayXhDotSize", buf[19]);
        OverlayPrefs.SaveString(app, "OverlayXhDotColor", FormatRgb(buf, 23));
        OverlayPrefs.SaveBool(app, "OverlayXhShadow", (flags & 2) != 0);
        OverlayPrefs.SaveInt(app, "OverlayXhShadowPos", buf[26]);
        OverlayPrefs.SaveInt(app, "OverlayXhShadowDist", buf[27]);
        OverlayPrefs.SaveInt(app, "OverlayXhShadowBlur", buf[28]);
        OverlayPrefs.SaveInt(app, "OverlayXhShadowOpac", buf[29]);
        OverlayPrefs.SaveBool(app, "OverlayXhRoundLines", (flags & 4) != 0);
        OverlayPrefs.SaveBool(app, "OverlayXhRoundDot", (flags & 8) != 0);
        OverlayPrefs.SaveInt(app, "OverlayXhRoundPct", buf[30]);
        // With keep aspect set, the Y scale copies X and the stored Y value is ignored.
        bool keep = (flags & 16) != 0;
        OverlayPrefs.SaveBool(app, "OverlayXhPngKeep", keep);
        double scaleX = FromHalf(ReadI16(buf, 32));
        double scaleY = keep ? scaleX : FromHalf(ReadI16(buf, 34));
        OverlayPrefs.SaveDouble(app, "OverlayXhPngScaleX", scaleX);
        OverlayPrefs.SaveDouble(app, "OverlayXhPngScaleY", scaleY);
    }

    static void WriteImportedImage(App app, byte[] buf, bool custom)
    {
        // A count of 0 writes no file and leaves the image path pref unchanged. Otherwise the
        // pixels are drawn opaque on a 32x32 ARGB bitmap and saved as center.png for custom or
        // png-code.png for png, overwriting any earlier import. The matching pref is then pointed
        // at that file.
        int count = buf[V3Head] | (buf[V3Head + 1] << 8);
        if (count <= 0) return;
        var dir = Path.Combine(lanneren.Core.AppPaths.Data, "crosshair");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, custom ? "center.png" : "png-code.png");
        using (var bmp = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        {
            for (int i = 0; i < count; i++)
            {
                int at = V3Head + 2 + i * 5;
                bmp.SetPixel(buf[at], buf[at + 1], Color.FromArgb(255, buf[at + 2], buf[at + 3], buf[at + 4]));
            }
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        if (custom) OverlayPrefs.SaveString(app, "OverlayXhCustom", path);
        else OverlayPrefs.SaveString(app, "OverlayXhPng", path);
        OverlayHudService.ForgetCrosshairImage();
    }

    static void WriteImportedV4(App app, byte[] buf)
    {
        // Rebuilds the image at its encoded size, using each pixel's own alpha. The 0x0 empty form
        // returns before any file or pref is touched.
        int width = buf[V3Head], height = buf[V3Head + 1], count = buf[V3Head + 2] | (buf[V3Head + 3] << 8);
        if (width < 1 || height < 1) return;
        bool custom = buf[1] == 1;
        var dir = Path.Combine(lanneren.Core.AppPaths.Data, "crosshair");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, custom ? "center.png" : "png-code.png");
        using (var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        {
            for (int i = 0; i < count; i++)
            {
                int at = V3Head + 4 + i * 6;
                bmp.SetPixel(buf[at], buf[at + 1], Color.FromArgb(buf[at + 5], buf[at + 2], buf[at + 3], buf[at + 4]));
            }
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        if (custom) OverlayPrefs.SaveString(app, "OverlayXhCustom", path);
        else OverlayPrefs.SaveString(app, "OverlayXhPng", path);
        OverlayHudService.ForgetCrosshairImage();
    }

    // so -> half-units nguyen
    static int ToHalf(double value, int min, int max) =>
        Math.Clamp((int)Math.Round(value * 2, MidpointRounding.AwayFromZero), min, max);
    /// <summary>
    /// ToHalf doubles, rounds away from zero and clamps: 10.3 becomes 21 and reads back as 10.5,
    /// and -2.25 becomes -5 and reads back as -2.5.
    /// </summary>
    static double FromHalf(int half) => half / 2.0;

    /// <summary>
    /// Little-endian 16-bit store: 21 is written as 0x15, 0x00 and -5 as 0xFB, 0xFF.
    /// </summary>
    static void WriteI16(byte[] buf, int at, int value)
    {
        short v = (short)value;
        buf[at] = (byte)v;
        buf[at + 1] = (byte)(v >> 8);
    }

    /// <summary>
    /// Casting through short restores the sign, so 0xFB, 0xFF reads as -5.
    /// </summary>
    static int ReadI16(byte[] buf, int at) => unchecked((short)(buf[at] | (buf[at + 1] << 8)));

    /// <summary>
    /// URL-safe base64 without padding: + becomes -, / becomes _ and trailing = is dropped, so
    /// codes contain only letters, digits, - and _.
    /// </summary>
    static string ToBase64(byte[] buf) =>
        Convert.ToBase64String(buf).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Restores the standard alphabet and the padding implied by the length: remainder 2 needs ==,
    /// remainder 3 needs =, and remainder 1 cannot come from any byte count, so it fails. Bad
    /// characters raise FormatException, which becomes false.
    /// </summary>
    static bool FromBase64(string text, out byte[] buf)
    {
        buf = Array.Empty<byte>();
        var s = text.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
            case 1: return false;
        }
        try { buf = Convert.FromBase64String(s); return true; }
        catch (FormatException) { return false; }
    }
}
