using System;
using System.Collections.Generic;

namespace lanneren.Core
{
    /// <summary>
    /// One read of an AMD CPU's SMU: the power table's version, limits and rails, the fabric and
    /// memory clocks and SoC voltages it holds, and the Curve Optimizer margins, scalar and boost
    /// override read through the RSMU mailbox. Each half says in its Issue why it is empty; a
    /// snapshot nobody has read is DeviceUnavailable.
    /// </summary>
    internal sealed class AmdPboSnapshot
    {
        public uint TableVersion { get; set; }
        public AmdPboReadIssue LimitsIssue { get; set; } = AmdPboReadIssue.DeviceUnavailable;
        public AmdPboReadIssue CurveIssue { get; set; } = AmdPboReadIssue.DeviceUnavailable;

        public AmdSmuPowerReader.Sample[] Limits { get; set; } = Array.Empty<AmdSmuPowerReader.Sample>();
        public AmdSmuPowerReader.Sample[] Rails { get; set; } = Array.Empty<AmdSmuPowerReader.Sample>();

        public float? FclkMhz { get; set; }
        public float? UclkMhz { get; set; }
        public float? MclkMhz { get; set; }
        public float? VsocSetV { get; set; }
        public float? VddpV { get; set; }
        public float? VddgIodV { get; set; }
        public float? VddgCcdV { get; set; }

        public IReadOnlyList<AmdCurveMargin> Curve { get; set; } = Array.Empty<AmdCurveMargin>();
        public float? Scalar { get; set; }
        public uint? BoostMhz { get; set; }
    }

    /// <summary>The Curve Optimizer margin of one core (null when it could not be read).</summary>
    internal readonly record struct AmdCurveMargin(int Ccd, int Core, int? Steps);
}
