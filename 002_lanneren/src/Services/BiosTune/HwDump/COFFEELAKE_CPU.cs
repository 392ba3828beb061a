/*
 * Carries the outcome of one platform probe as an immutable-after-init result object, pairing
 * flags and descriptive strings with a list of per-section records and a JSON tree.
 */
using System.Collections.Generic;

namespace lanneren.Services.BiosTune.HwDump;
/// <summary>
/// One dumped hardware section.
/// </summary>
internal sealed record HwDumpSection(string Name, string Status, string Note, int Count);
/// <summary>
/// Result of one platform probe.
/// </summary>
internal sealed class HwDumpResult
{
    public bool Laptop { get; init; }
    public bool PawnIo { get; init; }
    public HwCpuId Cpu { get; init; }
    /// <summary>
    /// Strings start empty rather than null when an initializer omits them.
    /// </summary>
    public string PlatformKey { get; init; } = "";
    public string CpuName { get; init; } = "";
    public string Board { get; init; } = "";
    public string RamType { get; init; } = "";
    /// <summary>
    /// Each result creates its own list and JSON object, so instances never share them by default.
    /// </summary>
    public List<HwDumpSection> Sections { get; init; } = new();
    public System.Text.Json.Nodes.JsonObject Json { get; init; } = new();
}
