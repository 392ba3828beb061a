namespace lanneren.Scripts.SystemOpt;

/// <summary>The graphics adapter class the BIOS planner advises for; Skip for adapters it ignores
/// (virtual and remote display adapters).</summary>
public enum BiosGpuKind
{
    Skip,
    Nvidia,
    AmdDgpu,
    AmdIgpu,
    IntelArc,
    IntelIgpu,
    Other
}
