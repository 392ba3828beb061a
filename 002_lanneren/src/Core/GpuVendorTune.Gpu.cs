using System.Threading.Tasks;

namespace lanneren.Core;

// Stand-in for the AMD (ADLX) / Intel (IGCL) driver writes of the GPU tab: those driver libraries are
// not in the sources nor served as packages, so every write answers "unsupported" and nothing on
// the card changes. The NVIDIA path (NvmlGpu.TrySet*) is the real one.
internal static partial class GpuVendorTune
{
    /// <summary>Manual fan speed in percent; "ok" | "unsupported" | "admin" | "fail".</summary>
    public static Task<string> SetFanAsync(State state, int percent) => Unsupported();

    /// <summary>The fan back to the driver's automatic curve.</summary>
    public static Task<string> SetFanAutoAsync(State state) => Unsupported();

    /// <summary>One knob (GpuKnob.Id) to the value.</summary>
    public static Task<string> SetAsync(State state, string knobId, int value) => Unsupported();

    /// <summary>Every knob and the fan back to the driver's defaults.</summary>
    public static Task<string> ResetAsync(State state) => Unsupported();

    private static Task<string> Unsupported() => Task.FromResult("unsupported");
}
