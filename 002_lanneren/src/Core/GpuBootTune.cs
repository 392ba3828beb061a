namespace lanneren.Core
{
    // Boot-time GPU power and clock settings, saved to disk and reapplied through NVML.
    internal static partial class GpuBootTune
    {
        /// <summary>
        /// Clock defaults to 0 when not supplied; Power, Core and Mem have no default.
        /// </summary>
        public readonly record struct Saved(bool On, string Gpu, int Power, int Core, int Mem, int Clock = 0);
    }
}
