using LibreHardwareMonitor.PawnIo;
namespace lanneren.Core {
    /// <summary>
    /// Reads AMD Zen UMC (memory-controller) timings by talking directly to the SMN registers over the
    /// PawnIO driver, with a WMI fallback.
    /// </summary>
    internal static partial class AmdUmcTimingsReader {
        private const int MaxChannels = 12;
        private static readonly object Gate = new();
        private static AmdFamily17? _smn;
        private static AmdUmcTimings? _cached;
        private static DateTime _cachedUtc;
        private static bool _notAmd;
        private static bool _smnFailed;

        /// <summary>
        /// Returns the first refresh-cycle value for the channel at offset and sets rfc2 from the
        /// same register; both stay 0 when nothing usable is read.
        /// </summary>
        private static uint ReadRfc(AmdFamily17 smn, uint offset, bool ddr5, out uint rfc2) {
            rfc2 = 0;
            if (ddr5) {
                // DDR5 checks four consecutive registers and takes the first that is not a
                // sentinel; if all four are, tRFC and rfc2 are 0.
                foreach (var f in new uint[] { 0x50260, 0x50264, 0x50268, 0x5026C }) {
                    var v = smn.ReadSmn(offset | f);
                    if (v == 0 || v == 0xC00138) continue;   // "not populated" sentinels
                    rfc2 = Bits(v, 31, 16);
                    return Bits(v, 15, 0);
                }
                return 0;
            }
            var a = smn.ReadSmn(offset | 0x50260);
            var b = smn.ReadSmn(offset | 0x50264);
            // When the two DDR4 registers differ, the one that is not 0x21060138 wins; when they
            // match, either serves.
            var line = a != b ? (a != 0x21060138 ? a : b) : a;
            return line == 0 ? 0 : Bits(line, 10, 0);
        }
    }
}
