using System.Collections.Generic;
using System.Globalization;
using lanneren.Core;

namespace lanneren.Services.BiosTune;

/// <summary>What the read (and the user's answers) say about this PC: platform, parts, memory
/// timings and clocks, PBO limits, the dashboard rows and the stage strip.</summary>
internal sealed partial class BiosTuneDiagnosis
{
    public BiosTunePlatform Platform { get; init; }
    public string PlatformText { get; init; } = "";
    public string PlatformDetail { get; init; } = "";
    public bool Supported { get; init; }
    public string Cpu { get; init; } = "";
    public string CpuMeta { get; init; } = "";
    public string Board { get; init; } = "";
    public string BoardMeta { get; init; } = "";
    public string Vendor { get; init; } = "";
    public string Ram { get; init; } = "";
    public string RamMeta { get; init; } = "";
    public BiosTuneSource RamSource { get; init; } = BiosTuneSource.Read;
    public string Clock { get; init; } = "";
    public string ClockMeta { get; init; } = "";
    public bool ExpoOn { get; init; }
    public bool HasPawnIo { get; init; }
    public bool X3d7000 { get; init; }
    public bool HasCurveOptimizer { get; init; } = true;
    public AmdUmcTimings? Timings { get; init; }
    public float? Fclk { get; init; }
    public float? Uclk { get; init; }
    public float? Mclk { get; init; }
    public float? Vsoc { get; init; }
    public float? Ppt { get; init; }
    public float? Tdc { get; init; }
    public float? Edc { get; init; }
    public float? Scalar { get; init; }
    public int? BoostMhz { get; init; }
    public int? CoMin { get; init; }
    public int? CoMax { get; init; }
    public BiosTuneIntelInfo? Intel { get; init; }
    public Ddr4Die? Ddr4 { get; init; }
    /// <summary>What the user said in the questions (key → value), from the session store.</summary>
    public Dictionary<string, BiosTuneDeclared> Declared { get; init; } = new();
    public List<BiosTuneItem> Items { get; init; } = new();
    public List<BiosTuneStep> Steps { get; init; } = new();
    /// <summary>0 low, 1 medium, 2 or more high.</summary>
    public int Confidence { get; init; }
    /// <summary>Inputs still missing, as names for the plan text.</summary>
    public string[] Missing { get; init; } = System.Array.Empty<string>();

    /// <summary>A voltage as typed: "1.35", "1,35 V" or "1350 mV". 0 when it does not parse.</summary>
    public static double Volt(string raw)
    {
        string s = (raw ?? "").Trim().Replace(',', '.');
        bool milli = s.EndsWith("mv", System.StringComparison.OrdinalIgnoreCase);
        s = s.TrimEnd('V', 'v', 'M', 'm', ' ');
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || v <= 0) return 0;
        // A bare number of 100 or more can only be millivolts.
        return milli || v >= 100 ? v / 1000.0 : v;
    }
}
