/*
 * Holds optional Forge, Fabric and NeoForge ids; each Has flag reports whether IsValidId accepts
 * its id, and HasAny combines them.
 */
namespace lanneren.Engine;

public sealed partial class McLoaderIds
{
    public string? ForgeId { get; set; }
    public string? FabricId { get; set; }
    public string? NeoForgeId { get; set; }

    public bool HasForge => IsValidId(ForgeId);
    public bool HasFabric => IsValidId(FabricId);
    public bool HasNeoForge => IsValidId(NeoForgeId);
    public bool HasAny => HasForge || HasFabric || HasNeoForge;
}
