/*
 * Holds the identity data read for installed memory modules: one init-only record per module, with
 * text fields defaulting to "", and a report flagging whether SPD was read.
 */
using System;

namespace lanneren.Core
{
    public sealed class RamModuleIdentity
    {
        public string Slot { get; init; } = "";
        public string ModuleMaker { get; init; } = "";   // 模组厂商
        public string PartNumber { get; init; } = "";    // 模组料号
        public string Revision { get; init; } = "";      // 模组/PCB 版本
        public string DramMaker { get; init; } = "";     // 颗粒厂商
        public string Die { get; init; } = "";           // 颗粒 die
        public string IcPart { get; init; } = "";        // 可推出的颗粒料号
        public string DensityText { get; init; } = "";   // 每颗颗粒容量
        public string Profiles { get; init; } = "";      // XMP/EXPO profile
        public string Source { get; init; } = "";        // 数据来源
        public uint ConfiguredMhz { get; init; }
        /// <summary>
        /// Stays null when no PMIC voltages were read; the details builder checks for that.
        /// </summary>
        public DimmPmicVoltages Pmic { get; init; }
    }

    public sealed class RamIdentityReport
    {
        public bool SpdRead { get; init; }
        /// <summary>
        /// Defaults to an empty array so an unset report has zero modules; the details builder
        /// still guards against null.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<RamModuleIdentity> Modules { get; init; }
            = Array.Empty<RamModuleIdentity>();
    }

}
