/*
 * Holds one benchmark history entry as a flat set of settable properties: per-category scores, run
 * details, log lines, per-part results as BenchPartRow items, and upload and hardware details.
 * Strings start empty and lists start as empty collections, so a newly created row has no null
 * text or list to guard against.
 */
namespace lanneren.Services.Bench;

/// One entry of the local benchmark history.
public sealed partial class BenchHistoryRow
{
    public DateTime AtUtc { get; set; }
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Version { get; set; } = "";
    public string Suite { get; set; } = "";
    public bool Provisional { get; set; }
    /// <summary>
    /// The scores are nullable, so a row can hold no value for a category without that being read
    /// as a score of zero.
    /// </summary>
    public int? Overall { get; set; }
    public int? Gaming { get; set; }
    public int? Tasks { get; set; }
    public int? Gpu3d { get; set; }
    public int? Cpu1t { get; set; }
    public int? Cpuall { get; set; }
    public int? Ram { get; set; }
    public int? Browser { get; set; }
    public int? Esport { get; set; }
    public int? Aaa { get; set; }
    public int? Gamecpu { get; set; }
    public int? Arena { get; set; }
    public string Verdict { get; set; } = "";
    public string Stopped { get; set; } = "";
    public long Errors { get; set; }
    public List<string> Lines { get; set; } = [];
    public List<string> ErrorLines { get; set; } = [];
    public List<BenchPartRow> Parts { get; set; } = [];
    public double Minutes { get; set; }
    public string Path { get; set; } = "";
    public string Untrusted { get; set; } = "";
    public string Profile { get; set; } = "";
    public string Upload { get; set; } = "";
    public string HwJson { get; set; } = "";
    public string Board { get; set; } = "";
    public int UploadRank { get; set; }
    public int UploadTotal { get; set; }
    public string Cpu { get; set; } = "";
    public string Gpu { get; set; } = "";
    public bool Pro { get; set; }
}

/// <summary>
/// One part of a run: a whole-number score, two optional measurements that may be null, a Cv value
/// and a throttle note.
/// </summary>
public sealed class BenchPartRow
{
    public string Id { get; set; } = "";
    public int Score { get; set; }
    public double? Main { get; set; }
    public double? Second { get; set; }
    public double Cv { get; set; }
    public string Throttle { get; set; } = "";
}
