using System.Collections.Generic;

namespace lanneren.Engine;

/// <summary>What ProRecommendedProfilesBootstrap.Apply wrote: profiles made and updated, and the freeze list size.</summary>
public sealed class ProRecommendedSeedResult
{
    public int Created { get; init; }
    public int Updated { get; init; }
    public int FreezeCount { get; init; }
    public ProHardwareAdvice? Advice { get; init; }
    public List<string> ProfileNames { get; init; } = new();

    /// <summary>Profiles written in all (made + updated).</summary>
    public int Total => Created + Updated;
}
