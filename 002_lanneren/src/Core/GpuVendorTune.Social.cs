using System;
using System.Threading.Tasks;

namespace lanneren.Core;

// Stand-in for the AMD (ADLX) / Intel Arc driver read of the GPU tab: the driver calls behind it are not
// in the sources, so no driver answers a read (null, "no driver" on the GPU tab, "not offered" in the
// chat's status). VendorOf still names the vendor, so the callers list the card.
internal static partial class GpuVendorTune
{
    /// <summary>"amd" for a Radeon / AMD card, "intel" for an Intel Arc card, "" for a card not tuned this way.</summary>
    public static string VendorOf(string card)
    {
        string name = card ?? "";
        if (name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || name.Contains("AMD", StringComparison.OrdinalIgnoreCase)) return "amd";
        if (name.Contains("Intel", StringComparison.OrdinalIgnoreCase) && name.Contains("Arc", StringComparison.OrdinalIgnoreCase)) return "intel";
        return "";
    }

    /// <summary>The card's tuning state from its driver; null when no driver answers (always, here).</summary>
    public static Task<State> ReadAsync(string card) => Task.FromResult<State>(null);

    public sealed partial class State
    {
        /// <summary>Something on this card can be tuned: a knob or the fan.</summary>
        public bool Any => Knobs.Count > 0 || Fan;
    }
}
