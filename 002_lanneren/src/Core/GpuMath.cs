namespace lanneren.Core;

/// <summary>Folding NVML write results ("ok" | "unsupported" | "admin" | "fail") into one.</summary>
internal static class GpuMath
{
    private static int Rank(string? r) => r switch { "ok" => 0, "unsupported" => 1, "admin" => 2, _ => 3 };

    /// <summary>The worse of two results; an earlier equal one is kept.</summary>
    public static string Worst(string worst, string result) => Rank(result) > Rank(worst) ? result : worst;
}
