namespace lanneren.Platform.NividaOptimization;

/// <summary>Which optimizer session an NVIDIA session profile belongs to.</summary>
internal enum SessionKind
{
    Basic,
    Pro,
}
