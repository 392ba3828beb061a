/*
 * Holds a snapshot of one GPU's vendor, card, vendor-specific tuning state, adjustable knobs and
 * fan settings; these properties are init-only, so they are set when the object is created.
 */
using System.Collections.Generic;
using System.Text.Json;
using lanneren.Engine;

namespace lanneren.Core;

internal static partial class GpuVendorTune
{
    private const int AdlxNotSupported = 12;

    public sealed partial class State
    {
        public string Vendor { get; init; } = "";
        public string Card { get; init; } = "";
        /// <summary>
        /// Defaults to -1 when the initializer leaves it unset.
        /// </summary>
        public int AmdIndex { get; init; } = -1;
        public IntelGpuTune.State Intel { get; init; }
        public List<GpuKnob> Knobs { get; init; } = new();
        public bool Fan { get; init; }
        public int FanMin { get; init; }
        public int FanMax { get; init; }
        public int FanPercent { get; init; }
        public int FanMode { get; init; }
    }
}
