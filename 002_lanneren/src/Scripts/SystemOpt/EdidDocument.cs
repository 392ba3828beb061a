using System;
using System.Collections.Generic;
using System.Linq;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// Reads and writes the structured mode sections of an EDID: the four base
    /// block descriptor slots and the type-2 (CTA-861) extension block's
    /// descriptor area.
    /// </summary>
    /// <remarks>
    /// Every other extension and any non-mode base descriptor is carried through
    /// untouched.
    /// </remarks>
    internal sealed class EdidDocument
    {
        private const int Block = 128;
        private static readonly int[] BaseSlots = new[] { 54, 72, 90, 108 };

        private readonly byte[] _original;
        private readonly List<byte[]> _baseOther = new();
        private readonly int _ctaIndex = -1, _ctaDataEnd;

        /// <summary>Active descriptors of the base block, in slot order — at most
        /// four.</summary>
        public List<Mode> BaseModes { get; } = new();

        /// <summary>Active descriptors of the CTA block's descriptor area.</summary>
        public List<Mode> CtaModes { get; } = new();

        internal sealed record Mode(byte[] Raw)
        {
            public AmdCustomDisplay.CustomResolution Timing => EdidBuilder.Decode(Raw);
            public double Hz => Timing.Timing.HTotal * Timing.Timing.VTotal is { } n and > 0
                ? Timing.PixelClock * 1000.0 / n : 0;
            /// <summary>True if the descriptor's interlaced flag is set.</summary>
            public bool Interlaced => (Raw[17] & 0x80) != 0;
        }

        private EdidDocument(byte[] edid)
        {
            _original = (byte[])edid.Clone();

            foreach (var o in BaseSlots)
            {
                var d = edid.AsSpan(o, 18).ToArray();
                // A non-zero clock marks a timing. Tag 0x10 is a dummy descriptor and is dropped
                // so its slot counts as free.
                if ((d[0] | d[1]) != 0) BaseModes.Add(new Mode(d));
                else if (d[3] != 0x10) _baseOther.Add(d); // serial, text, range — carried along unread
            }

            for (int n = 1; n <= edid[126] && (n + 1) * Block <= edid.Length; n++)
            {
                if (edid[n * Block] != 2) continue;
                int b = n * Block, start = edid[b + 2];
                // Only the first CTA block is used, and a block with an unusable offset ends the
                // search rather than falling back to a later one.
                if (start != 0 && (start < 4 || start > 127)) break;
                _ctaIndex = n;
                // With offset 0 the descriptor area is taken to begin at byte 4, matching the
                // handling in EdidBuilder.WithMode.
                _ctaDataEnd = start == 0 ? 4 : start;
                for (int o = b + _ctaDataEnd; o + 18 <= b + 127; o += 18)
                    if ((edid[o] | edid[o + 1]) != 0) CtaModes.Add(new Mode(edid.AsSpan(o, 18).ToArray()));
                break;
            }
        }

        public static EdidDocument Parse(byte[] edid) =>
            EdidBuilder.Valid(edid) && edid.Length % Block == 0 && edid.Length >= Block * (1 + edid[126])
                ? new EdidDocument(edid) : null;

        /// <summary>False when no usable CTA block was found.</summary>
        public bool HasCta => _ctaIndex > 0;

        /// <summary>How many modes the base block can hold beside its other
        /// descriptors (its physical maximum is four).</summary>
        public int BaseCapacity => BaseSlots.Length - _baseOther.Count;

        /// <summary>How many modes the CTA block's descriptor area can hold.</summary>
        public int CtaCapacity => HasCta ? (127 - _ctaDataEnd) / 18 : 0;

        public int Extensions => _original[126];
        public string Manufacturer
        {
            get
            {
                int v = _original[8] << 8 | _original[9];
                // Each letter is 5 bits, where 1 maps to 'A'.
                return $"{(char)('@' + (v >> 10 & 31))}{(char)('@' + (v >> 5 & 31))}{(char)('@' + (v & 31))}";
            }
        }
        public int ProductCode => _original[10] | _original[11] << 8;
        /// <summary>
        /// Byte 17 counts years from 1990, and 0 is reported as 0.
        /// </summary>
        public int Year => _original[17] is > 0 ? 1990 + _original[17] : 0;
        public string Version => $"{_original[18]}.{_original[19]}";

        /// <summary>The monitor name from its name descriptor, or empty.</summary>
        public string Name => TextDescriptor(0xFC);

        public IEnumerable<string> ExtensionTypes => Enumerable.Range(1, Extensions)
            .Where(n => (n + 1) * Block <= _original.Length).Select(n =>
            {
                byte t = _original[n * Block];
                return t switch { 2 => "CTA-861", 0x70 => "DisplayID", 0xF0 => "Block map", _ => $"0x{t:X2}" };
            });

        /// <summary>The monitor's Display Range Limits (minimum/maximum rates,
        /// bandwidth), or null if it declares none.</summary>
        public (int MinV, int MaxV, int MinH, int MaxH, int MaxClockMhz)? Range
        {
            get
            {
                var d = RangeDescriptor();
                if (d == null) return null;
                int offsets = d[4];
                // Offset bits 0–1 equal to 3 mean the minimum vertical value is also +255. Bit 1
                // alone applies +255 to the maximum only. The horizontal pair uses bits 2–3 in the
                // same way.
                return (d[5] + ((offsets & 0x03) == 0x03 ? 255 : 0), d[6] + ((offsets & 0x02) != 0 ? 255 : 0),
                    d[7] + ((offsets & 0x0C) == 0x0C ? 255 : 0), d[8] + ((offsets & 0x08) != 0 ? 255 : 0), d[9] * 10);
            }
        }

        /// <summary>Rewrites the Display Range Limits; false if there is no range
        /// descriptor or the values cannot be encoded.</summary>
        public bool SetRange(int minV, int maxV, int minH, int maxH, int maxClockMhz)
        {
            var d = RangeDescriptor();
            // A minimum of at least 1 and the 255+255 ceiling follow from the one-byte fields and
            // the +255 offset flags. The clock is limited to 255 units of 10 MHz.
            if (d == null || minV < 1 || maxV < minV || minH < 1 || maxH < minH || maxV > 510 || maxH > 510 || maxClockMhz > 2550) return false;
            // The upper four bits of byte 4 are kept so that only the offset flags are replaced.
            int offsets = d[4] & 0xF0;
            // A minimum above 255 requires the maximum offset flag too, so it is set only inside
            // the maxV > 255 branch.
            if (maxV > 255) offsets |= minV > 255 ? 3 : 2;
            if (maxH > 255) offsets |= minH > 255 ? 12 : 8;
            d[4] = (byte)offsets;
            d[5] = (byte)(minV > 255 ? minV - 255 : minV); d[6] = (byte)(maxV > 255 ? maxV - 255 : maxV);
            d[7] = (byte)(minH > 255 ? minH - 255 : minH); d[8] = (byte)(maxH > 255 ? maxH - 255 : maxH);
            // Rounding up to 10 MHz with a floor of 1 keeps the field non-zero. For example, 600
            // MHz becomes 60.
            d[9] = (byte)Math.Max(1, (maxClockMhz + 9) / 10);
            return true;
        }

        /// <summary>Null if the base block would hold no mode or either section holds
        /// more modes than it can carry.</summary>
        public byte[] ToBytes()
        {
            // Modes are written before other descriptors, so the base block needs at least one
            // mode and every retained non-mode descriptor must still fit.
            if (BaseModes.Count == 0 || BaseModes.Count > BaseCapacity || CtaModes.Count > CtaCapacity) return null;
            var e = (byte[])_original.Clone();
            int slot = 0;
            foreach (var m in BaseModes) { Array.Copy(m.Raw, 0, e, BaseSlots[slot++], 18); }
            foreach (var d in _baseOther) { Array.Copy(d, 0, e, BaseSlots[slot++], 18); }
            // Leftover base slots become dummy descriptors with tag 0x10, which the constructor
            // then skips on reparse.
            for (; slot < BaseSlots.Length; slot++) { Array.Clear(e, BaseSlots[slot], 18); e[BaseSlots[slot] + 3] = 0x10; }

            if (HasCta)
            {
                int b = _ctaIndex * Block;
                // The whole descriptor area is cleared first so that removed modes leave zero
                // padding.
                Array.Clear(e, b + _ctaDataEnd, 127 - _ctaDataEnd);
                int o = b + _ctaDataEnd;
                foreach (var m in CtaModes) { Array.Copy(m.Raw, 0, e, o, 18); o += 18; }
                e[b + 2] = e[b + 2] == 0 && CtaModes.Count > 0 ? (byte)_ctaDataEnd : e[b + 2]; // there is a descriptor area to point at
                // The low nibble of byte 3 counts native DTDs and is lowered to match, never
                // raised.
                if ((e[b + 3] & 0x0F) > CtaModes.Count) e[b + 3] = (byte)((e[b + 3] & 0xF0) | CtaModes.Count);
            }
            Checksum(e, 0);
            for (int n = 1; n <= e[126] && (n + 1) * Block <= e.Length; n++) Checksum(e, n * Block);
            return e;
        }

        /// <summary>
        /// A document that cannot be serialised reports as unchanged.
        /// </summary>
        public bool Changed => ToBytes() is { } bytes && !bytes.AsSpan().SequenceEqual(_original);

        /// <summary>A new CVT-RB mode row.</summary>
        public Mode NewMode(int width, int height, int hz) =>
            new(EdidBuilder.Encode(AmdCustomDisplay.CvtRb(width, height, hz, 0), ImageSizeMm()));

        /// <summary>A new mode row from a full timing.</summary>
        public Mode NewMode(AmdCustomDisplay.CustomResolution t) => new(EdidBuilder.Encode(t, ImageSizeMm()));

        private (int W, int H) ImageSizeMm()
        {
            // As EdidBuilder.ImageSize: from the first base-block mode if there is one.
            if (BaseModes.Count > 0)
            {
                var d = BaseModes[0].Raw;
                return (d[12] | (d[14] & 0xF0) << 4, d[13] | (d[14] & 0x0F) << 8);
            }
            return (_original[21] * 10, _original[22] * 10); // cm → mm
        }

        private byte[] RangeDescriptor() => _baseOther.FirstOrDefault(d => d[0] == 0 && d[1] == 0 && d[3] == 0xFD);

        private string TextDescriptor(byte tag)
        {
            // EDID text descriptors share the 13 bytes at offsets 5–17, terminated
            // by a newline and padded with spaces.
            var d = _baseOther.FirstOrDefault(x => x[0] == 0 && x[1] == 0 && x[3] == tag);
            return d == null ? "" : new string(d.Skip(5).Take(13).TakeWhile(b => b != 0x0A && b != 0).Select(b => (char)b).ToArray()).Trim();
        }

        private static void Checksum(byte[] e, int start)
        {
            int sum = 0;
            for (int i = start; i < start + 127; i++) sum += e[i];
            e[start + 127] = (byte)((256 - sum % 256) % 256);
        }
    }
}
