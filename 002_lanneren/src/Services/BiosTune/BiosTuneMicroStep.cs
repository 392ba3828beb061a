/*
 * Describes one micro-tuning step: its position among Count steps, group, ladder rung, test
 * length, milestone flag and the setting changes it carries.
 */
using System.Text.Json.Serialization;

namespace lanneren.Services.BiosTune;

/// <summary>Pojedynczy krok mikro-strojenia z listą zmian.</summary>
internal sealed partial class BiosTuneMicroStep
{
    public int Index { get; init; }
    public int Count { get; init; }
    public string Group { get; init; } = "";
    public string Ladder { get; init; } = "";
    public int Rung { get; init; }
    public int TestMinutes { get; init; }
    public bool Milestone { get; init; }
    public List<BiosTuneChange> Changes { get; init; } = [];
    /// <summary>
    /// Serialization skips this value, which is true when any change is not marked Same.
    /// </summary>
    [JsonIgnore] public bool HasChanges => Changes.Any(c => !c.Same);
}
