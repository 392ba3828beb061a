namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// Hints scraped from a readable ACPI DMAR/IVRS dump.
/// </summary>
internal readonly struct BiosIommuHint
{
    /// <summary>
    /// When false, Table carries no scraped value and the hint says nothing about IOMMU state.
    /// </summary>
    public bool AcpiReadable { get; init; }

    public string? Table { get; init; }
}

/// <summary>
/// Resizable BAR hint from firmware and driver registry.
/// </summary>
internal readonly struct BiosRebarHint
{
    /// <summary>
    /// Enabled only has meaning when Known is true.
    /// </summary>
    public bool Known { get; init; }

    public bool Enabled { get; init; }

    public string Source { get; init; }
}

/// <summary>
/// Display adapter for BIOS planning (not an in-scan-list SystemOpt row).
/// </summary>
internal readonly struct BiosGpuAdapter
{
    public string Name { get; init; }

    public BiosGpuKind Kind { get; init; }
}

/// <summary>
/// CPU package identity resolved once for a BIOS scan.
/// </summary>
internal readonly struct BiosCpuPackage
{
    public string Name { get; init; }

    public string Detail { get; init; }

    /// <summary>
    /// Unsigned here, while BiosCpuClocks uses int, so copying between them needs a conversion.
    /// </summary>
    public uint BaseMhz { get; init; }
}

/// <summary>
/// Clock snapshot from LHM and the fallback poller.
/// </summary>
internal readonly struct BiosCpuClocks
{
    public int LiveMhz { get; init; }

    public int PeakMhz { get; init; }

    public int BaseMhz { get; init; }
}

/// <summary>
/// Fan tach/PWM scraped from LHM without mutating scan state.
/// </summary>
internal readonly struct BiosFanLive
{
    public string Name { get; init; }

    /// <summary>
    /// Null means the sensor gave no reading, which is distinct from zero.
    /// </summary>
    public int? Rpm { get; init; }

    public int? Pwm { get; init; }
}

/// <summary>
/// One DIMM row as body text; the renderer builds styled runs from it.
/// </summary>
internal sealed class BiosDimmCard
{
    /// <summary>
    /// Both properties default to an empty string, so the renderer never receives null.
    /// </summary>
    public string Title { get; init; } = "";

    public string Body { get; init; } = "";
}
