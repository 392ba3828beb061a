using System;
using System.Collections.Generic;
using System.Linq;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// Encoding and inspection of detailed timing descriptors in an EDID and its
    /// CTA-861 extension block.
    /// </summary>
    internal static partial class EdidBuilder
    {
        private const int Block = 128;

        /// <summary>
        /// Returns <paramref name="edid"/> with <paramref name="t"/> added as a
        /// detailed timing descriptor, or <c>null</c> if the EDID cannot carry it.
        /// </summary>
        /// <remarks>
        /// Without an extension a CTA-861 block is appended; otherwise the descriptor
        /// goes into the first empty slot of the existing block's descriptor area.
        /// </remarks>
        public static byte[] WithMode(byte[] edid, AmdCustomDisplay.CustomResolution t)
        {
            // The descriptor's clock field is 16 bits in 10 kHz units, so PixelClock must be
            // positive and at most 655350 before dividing by 10.
            if (!Valid(edid) || t.PixelClock <= 0 || t.PixelClock / 10 > 65535) return null;
            int ext = edid[126];
            // An existing first extension must be present in full and tagged as CTA-861, because
            // the slot search below treats it as one.
            if (ext > 0 && (edid.Length < Block * (1 + ext) || edid[Block] != 2)) return null;

            var imageMm = ImageSize(edid);
            var d = Encode(t, imageMm);

            byte[] result;
            if (ext == 0)
            {
                // The base block is copied and a single CTA block is added after it, so the
                // extension count becomes exactly one.
                result = new byte[2 * Block];
                Array.Copy(edid, result, Block);
                result[126] = 1;
                result[Block] = 2;               // tag: CTA-861 extension block
                result[Block + 1] = 3;           // revision 3
                result[Block + 2] = 4;           // offset of the first detailed timing: no data blocks
                Array.Copy(d, 0, result, Block + 4, 18);
            }
            else
            {
                result = (byte[])edid.Clone();
                int dtdStart = result[0x82];
                // A zero offset means the block has neither data blocks nor descriptors, so the
                // area is opened at byte 4, right after the header.
                if (dtdStart == 0) { dtdStart = 4; result[0x82] = 4; } // no data blocks and no descriptors yet
                if (dtdStart < 4 || dtdStart > 127) return null;

                int free = -1;
                // The limit of 255 keeps each 18-byte slot clear of the checksum byte at 255. With
                // offset 4, slots begin at 132, 150 and so on, up to 222.
                for (int at = Block + dtdStart; at + 18 <= 255; at += 18)
                    if (IsEmpty(result, at, 18)) { free = at; break; }
                if (free < 0) return null;
                Array.Copy(d, 0, result, free, d.Length);
            }

            // The limits are raised before checksumming because they change base-block bytes that
            // the checksum covers.
            RaiseRangeLimits(result, t);
            Checksum(result, 0);
            // Every extension counted in byte 126 is re-summed, not just the edited one. This
            // assumes all of them are present, which is checked above only for a non-zero count.
            for (int n = 1; n <= result[126]; n++) Checksum(result, n * Block);
            return result;
        }

        internal readonly record struct Dtd(int Width, int Height, double Hz, int ClockKhz);

        /// <summary>Active timings this EDID offers directly: the four base-block
        /// DTD slots and every DTD after the data blocks of each CTA-861 extension.</summary>
        public static List<Dtd> Dtds(byte[] edid)
        {
            var s = new List<Dtd>();
            if (!Valid(edid)) return s;
            // Base-block descriptor slots sit at 54, 72, 90 and 108. A slot whose clock is zero
            // holds a display descriptor and is skipped inside AddDtd.
            for (int o = 54; o <= 108; o += 18) AddDtd(edid, o, s);
            for (int n = 1; n <= edid[126] && (n + 1) * Block <= edid.Length; n++)
            {
                int b = n * Block, start = edid[b + 2];
                if (edid[b] != 2 || start < 4) continue;
                // Scanning stops before byte 127 of the block so the checksum is never read as
                // part of a descriptor.
                for (int o = b + start; o + 18 <= b + Block - 1; o += 18) AddDtd(edid, o, s);
            }
            return s;
        }

        private static void AddDtd(byte[] e, int o, List<Dtd> list)
        {
            // The clock is little-endian in 10 kHz units. For example, 14850 gives 148.5 MHz.
            int clock = e[o] | e[o + 1] << 8;
            if (clock == 0) return;
            // Active and blanking widths are 12 bits, with the upper nibbles packed into byte 4.
            // For example, 0x80 and 0x07 with byte 4 = 0x71 give 1920 active and 280 blanking.
            int ha = e[o + 2] | (e[o + 4] & 0xF0) << 4, hb = e[o + 3] | (e[o + 4] & 0x0F) << 8;
            int va = e[o + 5] | (e[o + 7] & 0xF0) << 4, vb = e[o + 6] | (e[o + 7] & 0x0F) << 8;
            int total = (ha + hb) * (va + vb);
            if (total <= 0) return;
            // Hz = clock×10 kHz / total. For example, 14850 over 2200×1125 gives 60 Hz.
            list.Add(new Dtd(ha, va, clock * 10000.0 / total, clock * 10));
        }

        internal static byte[] Encode(AmdCustomDisplay.CustomResolution t, (int W, int H) imageMm)
        {
            var ti = t.Timing;
            // The blanking values are derived from totals minus active sizes, because the
            // descriptor stores blanking rather than totals.
            int hBlank = ti.HTotal - ti.HDisplay, vBlank = ti.VTotal - ti.VDisplay;
            // The descriptor stores the pixel clock in units of 10 kHz.
            int pc = t.PixelClock / 10;
            // Fields are masked to their bit widths. Active size and blanking are limited to 12
            // bits, porch and sync widths to 10 or 6 bits, and higher bits are dropped silently.
            return new byte[]
            {
                (byte)pc, (byte)(pc >> 8),
                (byte)ti.HDisplay, (byte)hBlank,
                (byte)(((ti.HDisplay >> 8) & 15) << 4 | (hBlank >> 8) & 15),
                (byte)ti.VDisplay, (byte)vBlank,
                (byte)(((ti.VDisplay >> 8) & 15) << 4 | (vBlank >> 8) & 15),
                (byte)ti.HFrontPorch, (byte)ti.HSyncWidth,
                (byte)((ti.VFrontPorch & 15) << 4 | ti.VSyncWidth & 15),
                (byte)(((ti.HFrontPorch >> 8) & 3) << 6 | ((ti.HSyncWidth >> 8) & 3) << 4
                    | ((ti.VFrontPorch >> 4) & 3) << 2 | (ti.VSyncWidth >> 4) & 3),
                (byte)imageMm.W, (byte)imageMm.H,
                (byte)(((imageMm.W >> 8) & 15) << 4 | (imageMm.H >> 8) & 15),
                0, 0,                                    // border
                (byte)(0x18 | (ti.VPolarity == 0 ? 4 : 0) | (ti.HPolarity == 0 ? 2 : 0))
            };
        }

        /// <summary>Decodes a detailed timing descriptor; the timing standard is
        /// reported as CVT-RB.</summary>
        internal static AmdCustomDisplay.CustomResolution Decode(byte[] d)
        {
            // PixelClock is returned in kHz, so a stored 14850 gives 148500.
            int pc = (d[0] | d[1] << 8) * 10;
            int ha = d[2] | (d[4] & 0xF0) << 4, hb = d[3] | (d[4] & 0x0F) << 8;
            int va = d[5] | (d[7] & 0xF0) << 4, vb = d[6] | (d[7] & 0x0F) << 8;
            int hfp = d[8] | (d[11] & 0xC0) << 2, hsw = d[9] | (d[11] & 0x30) << 4;
            int vfp = d[10] >> 4 | (d[11] & 0x0C) << 2, vsw = (d[10] & 0x0F) | (d[11] & 0x03) << 4;
            // The polarity bits apply only when bits 3 and 4 are both set. Otherwise both
            // polarities decode as 0.
            bool sync = (d[17] & 0x18) == 0x18;
            int ht = ha + hb, vt = va + vb;
            var t = new AmdCustomDisplay.CustomResolution
            {
                Width = ha,
                Height = va,
                RefreshRate = (ht * vt > 0) ? (int)Math.Round(pc * 1000.0 / ((double)ht * vt)) : 0,
                Presentation = (d[17] & 0x80) != 0 ? 1 : 0,
                TimingStandard = 4,
                PixelClock = pc,
                Timing = new AmdCustomDisplay.TimingInfo
                {
                    HTotal = ht, VTotal = vt, HDisplay = ha, VDisplay = va,
                    HFrontPorch = hfp, VFrontPorch = vfp, HSyncWidth = hsw, VSyncWidth = vsw,
                    // Polarity is only meaningful when bits 3-4 select digital separate sync.
                    HPolarity = !sync || (d[17] & 0x02) != 0 ? 0 : 1,
                    VPolarity = !sync || (d[17] & 0x04) != 0 ? 0 : 1,
                },
            };

            return t;
        }

        /// <summary>The image size in millimetres: from the first base-block descriptor
        /// if it is a timing, otherwise the EDID's basic screen size converted from
        /// centimetres.</summary>
        private static (int W, int H) ImageSize(byte[] e)
        {
            // A non-zero clock in the first slot means it holds a timing, and its image size in mm
            // sits at bytes 12–14 of that slot.
            if ((e[54] | e[55]) != 0) return (e[66] | (e[68] & 0xF0) << 4, e[67] | (e[68] & 0x0F) << 8);
            // Bytes 21 and 22 hold the screen size in cm, and ×10 converts it to mm. Either may be
            // 0.
            return (e[21] * 10, e[22] * 10);
        }

        /// <summary>Raises the maxima of the base block's range limits descriptor so
        /// that they cover the mode's rates and pixel clock.</summary>
        private static void RaiseRangeLimits(byte[] e, AmdCustomDisplay.CustomResolution t)
        {
            // The new maxima are rounded up so the mode never falls outside the declared range.
            int maxV = (int)Math.Ceiling(t.PixelClock * 1000.0 / ((double)t.Timing.HTotal * t.Timing.VTotal));
            int maxH = (int)Math.Ceiling((double)t.PixelClock / t.Timing.HTotal);
            // The clock is rounded up to 10 MHz units. For example, 148500 kHz becomes 15.
            int maxClock = (t.PixelClock + 9999) / 10000;
            for (int o = 54; o <= 108; o += 18)
            {
                // Only display descriptors with tag 0xFD, the range limits, are touched.
                if (e[o] != 0 || e[o + 1] != 0 || e[o + 3] != 0xFD) continue;
                int flags = e[o + 4];
                // Flag bit 0x02 adds 255 to the maximum vertical rate. A value above 255 sets the
                // flag and stores maxV−255, for example 300 → 45.
                if (maxV > e[o + 6] + ((flags & 0x02) != 0 ? 255 : 0))
                    if (maxV > 255) { e[o + 4] = (byte)(e[o + 4] | 0x02); e[o + 6] = (byte)Math.Min(255, maxV - 255); }
                    else if ((flags & 0x02) == 0) e[o + 6] = (byte)maxV;
                if (maxH > e[o + 8] + ((flags & 0x08) != 0 ? 255 : 0))
                    if (maxH > 255) { e[o + 4] = (byte)(e[o + 4] | 0x08); e[o + 8] = (byte)Math.Min(255, maxH - 255); }
                    else if ((flags & 0x08) == 0) e[o + 8] = (byte)maxH;
                // The field is in 10 MHz units, so round up and saturate rather than wrap.
                if (maxClock > e[o + 9]) e[o + 9] = (byte)Math.Min(255, maxClock);
            }
        }

        private static bool IsEmpty(byte[] e, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++) if (e[i] != 0) return false;
            return true;
        }

        private static void Checksum(byte[] e, int start)
        {
            int sum = 0;
            for (int i = start; i < start + 127; i++) sum += e[i];
            // The 128 bytes of the block must sum to 0 mod 256. For example, a sum of 300 gives
            // 212.
            e[start + 127] = (byte)((256 - sum % 256) % 256);
        }
    }
}
