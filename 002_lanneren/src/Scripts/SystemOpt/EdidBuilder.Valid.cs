namespace lanneren.Scripts.SystemOpt
{
    internal static partial class EdidBuilder
    {
        private static readonly byte[] Header = { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 };

        /// <summary>A base block is present: at least 128 bytes, the fixed header, and a base
        /// block whose bytes sum to 0 mod 256.</summary>
        public static bool Valid(byte[] edid)
        {
            if (edid == null || edid.Length < Block) return false;
            for (int i = 0; i < Header.Length; i++) if (edid[i] != Header[i]) return false;
            int sum = 0;
            for (int i = 0; i < Block; i++) sum += edid[i];
            return sum % 256 == 0;
        }
    }
}
