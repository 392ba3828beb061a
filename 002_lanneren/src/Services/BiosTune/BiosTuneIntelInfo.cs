using System.Management;
using Microsoft.Win32;

namespace lanneren.Services.BiosTune
{
    /// <summary>
    /// Detected Intel platform identity used by the BIOS tuning steps: CPU
    /// generation and model, memory type and die, chipset, microcode and XMP state.
    /// Guided tuning applies only to Alder Lake / Raptor Lake desktop models on a
    /// supported chipset.
    /// </summary>
    internal sealed record BiosTuneIntelInfo(string Key, string Gen, int Model,
        bool Ddr5, string Chipset, bool ChipsetOk, uint Microcode, bool XmpOn,
        Ddr4Die Ddr4, bool Hynix5, string Die5)
    {
        /// <summary>
        /// Only these three CPU model numbers count as desktop parts; any other model reports
        /// false, which also makes Guided false.
        /// </summary>
        public bool DesktopModel => Model is 151 or 183 or 191;
        /// <summary>
        /// Needs all three: generation "adl" or "rpl", a desktop model, and an accepted chipset.
        /// </summary>
        public bool Guided => Gen is "adl" or "rpl" && DesktopModel && ChipsetOk;
        public bool Raptor => Gen == "rpl";
    }
}
