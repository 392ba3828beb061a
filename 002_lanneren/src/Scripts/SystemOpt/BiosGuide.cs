/*
 * Data shapes for a BIOS guide report: each row pairs a setting's current and recommended values
 * with a status, and the report bundles rows with platform flags and AMD dashboard inputs.
 */
using System.Text.RegularExpressions;
using lanneren.Core;

namespace lanneren.Scripts.SystemOpt;

// One traffic-light row.
public sealed class BiosGuideRow
{
    /// <summary>
    /// Each string property here defaults to empty and is settable only at initialization, so an
    /// unset field reads as "" rather than null.
    /// </summary>
    public string Id { get; init; } = "";
    public string Group { get; init; } = "";
    public string GroupKey { get; init; } = "";
    public string Name { get; init; } = "";
    public string Current { get; init; } = "";
    public string Recommended { get; init; } = "";
    public string Hint { get; init; } = "";
    public string StatusText { get; init; } = "";
    public BiosGuideStatus Status { get; init; }
}

public sealed class BiosGuideReport
{
    /// <summary>
    /// An empty array by default, so a report built without rows still enumerates.
    /// </summary>
    public IReadOnlyList<BiosGuideRow> Rows { get; init; } = Array.Empty<BiosGuideRow>();
    public string VendorUrl { get; init; } = "";
    public bool HasPawnIo { get; init; }
    public bool IsUefi { get; init; }
    public bool NeedsPawnIo { get; init; }
    public bool IsAmd { get; init; }
    // Dashboard inputs: memory-controller timings, RAM identity and the PBO snapshot.
    internal AmdUmcTimings Umc { get; init; }
    internal RamIdentityReport Ram { get; init; }
    internal AmdPboSnapshot Pbo { get; init; }
}
