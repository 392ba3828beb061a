using System.Runtime.Intrinsics.X86;
using LibreHardwareMonitor.PawnIo;

namespace lanneren.Core {
    /// <summary>
    /// The reading half: the SMN walk over the UMC channels (channel n at n &lt;&lt; 20), the timing
    /// registers of the first populated channel, and a 30 s cache.
    /// </summary>
    internal static partial class AmdUmcTimingsReader {
        /// <summary>The timings of the first populated channel, or null on a non-AMD CPU or when nothing reads.</summary>
        public static AmdUmcTimings? TryRead() {
            lock (Gate) {
                if (_cached != null && (DateTime.UtcNow - _cachedUtc).TotalSeconds < 30) return _cached;
                if (_notAmd || _smnFailed) return null;
                if (!IsAmd()) { _notAmd = true; return null; }
                try {
                    _smn ??= new AmdFamily17();
                    for (var ch = 0; ch < MaxChannels; ch++) {
                        var offset = (uint)ch << 20;
                        // Bit 19 of the channel's control word is set on a channel with no DIMM.
                        if (Bits(_smn.ReadSmn(offset | 0x50DF0), 19, 19) != 0) continue;
                        var t = ReadChannel(_smn, offset);
                        if (t == null) continue;
                        _cached = t;
                        _cachedUtc = DateTime.UtcNow;
                        return t;
                    }
                } catch (Exception) {
                    _smnFailed = true;
                }
                return null;
            }
        }

        private static bool IsAmd() {
            if (!X86Base.IsSupported) return false;
            var (_, b, c, d) = X86Base.CpuId(0, 0);
            // "AuthenticAMD" spread over EBX, EDX, ECX.
            return b == 0x68747541 && d == 0x69746E65 && c == 0x444D4163;
        }

        private static AmdUmcTimings? ReadChannel(AmdFamily17 smn, uint offset) {
            var config = smn.ReadSmn(offset | 0x50100);
            var ddr5 = Bits(config, 0, 0) == 1;
            var clock = smn.ReadSmn(offset | 0x50200);
            var t5 = smn.ReadSmn(offset | 0x50204);
            var cl = Bits(t5, 5, 0);
            if (cl == 0) return null;
            var t6 = smn.ReadSmn(offset | 0x50208);
            var t7 = smn.ReadSmn(offset | 0x5020C);
            var t8 = smn.ReadSmn(offset | 0x50210);
            var t9 = smn.ReadSmn(offset | 0x50214);
            var t10 = smn.ReadSmn(offset | 0x50218);
            var t12 = smn.ReadSmn(offset | 0x50220);
            var t13 = smn.ReadSmn(offset | 0x50224);
            var t14 = smn.ReadSmn(offset | 0x50228);
            var refi = smn.ReadSmn(offset | 0x50230);
            var rfc = ReadRfc(smn, offset, ddr5, out var rfc2);
            var ratio = ddr5 ? Bits(clock, 15, 0) / 100f : Bits(clock, 6, 0) / 3f;
            return new AmdUmcTimings {
                IsDdr5 = ddr5,
                FrequencyMt = ratio * 200f,
                Cmd2T = Bits(clock, 10, 10),
                GDM = Bits(clock, 11, 11),
                CL = cl, RAS = Bits(t5, 14, 8), RCDRD = Bits(t5, 21, 16), RCDWR = Bits(t5, 29, 24),
                RC = Bits(t6, 7, 0), RP = Bits(t6, 21, 16),
                RRDS = Bits(t7, 4, 0), RRDL = Bits(t7, 12, 8), RTP = Bits(t7, 28, 24),
                FAW = Bits(t8, 7, 0),
                CWL = Bits(t9, 5, 0), WTRS = Bits(t9, 12, 8), WTRL = Bits(t9, 22, 16),
                WR = Bits(t10, 7, 0),
                RDRDDD = Bits(t12, 3, 0), RDRDSD = Bits(t12, 11, 8), RDRDSC = Bits(t12, 19, 16), RDRDSCL = Bits(t12, 29, 24),
                WRWRDD = Bits(t13, 3, 0), WRWRSD = Bits(t13, 11, 8), WRWRSC = Bits(t13, 19, 16), WRWRSCL = Bits(t13, 29, 24),
                WRRD = Bits(t14, 3, 0), RDWR = Bits(t14, 13, 8),
                REFI = Bits(refi, 15, 0),
                RFC = rfc, RFC2 = rfc2,
                RefreshMode = rfc == 0 ? "" : ddr5 && rfc2 > 0 ? "tRFC " + rfc + " / tRFC2 " + rfc2 : "tRFC " + rfc,
            };
        }

        /// <summary>Bits hi..lo of the value, shifted down.</summary>
        private static uint Bits(uint value, int hi, int lo) {
            var width = hi - lo + 1;
            return width >= 32 ? value >> lo : (value >> lo) & ((1u << width) - 1);
        }
    }
}
