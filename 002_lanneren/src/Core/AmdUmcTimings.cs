/*
 * Holds one read of AMD memory-controller timings as plain public fields, plus a Primary string
 * built from four of them for display.
 */
namespace lanneren.Core
{
    /// <summary>Read-only AMD UMC timing snapshot for the RAM timings UI.</summary>
    internal sealed class AmdUmcTimings
    {
        public uint Gear;
        public bool IsDdr5;
        public float FrequencyMt;
        public uint CL, RCDRD, RCDWR, RP, RAS, RC;
        public uint RRDS, RRDL, FAW, WTRS, WTRL, WR, CWL, RTP;
        public uint RFC, REFI;
        public uint Cmd2T;
        public uint GDM, PDM;
        public uint RFC2, RFCsb;
        public uint RDRDSCL, WRWRSCL;
        public uint RDWR, WRRD;
        public uint RDRDSC, RDRDSD, RDRDDD;
        public uint WRWRSC, WRWRSD, WRWRDD;
        /// <summary>
        /// Recomputed on each access, so CL 30, RCDRD 36, RP 36, RAS 76 gives "30-36-36-76"; RCDWR
        /// and RC are left out.
        /// </summary>
        public string Primary => $"{CL}-{RCDRD}-{RP}-{RAS}";
        public string Source = "AMD";
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string RefreshMode = "";
    }
}
