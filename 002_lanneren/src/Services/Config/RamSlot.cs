/*
 * Immutable records describing installed memory: per-slot size, maker, part and speed with
 * optional module details, grouped into a layout that carries a tip level, key, arguments and
 * mismatch flags.
 */
using System.Collections.Generic;
using System.Management;
using System.Runtime.Versioning;

namespace lanneren.Services.Config;

internal sealed record RamSlot(string Channel, int Index, string Name, bool Filled,
                               long Gb, string Maker, string Part, int Mhz,
                               RamInfo? Info = null);

internal sealed record RamInfo(int RatedMhz, int Mv, string Kind, string Locator);

internal sealed record RamLayout(IReadOnlyList<RamSlot> Slots, TipLevel Level, string Key, string Args,
                                 bool MixedCap = false, bool MixedMaker = false,
                                 bool MixedPart = false, bool MixedSpeed = false)
{
    /// <summary>
    /// True if any of the four mismatch flags is set; a layout built without them reports no mix.
    /// </summary>
    public bool Mixed => MixedCap || MixedMaker || MixedPart || MixedSpeed;
}
