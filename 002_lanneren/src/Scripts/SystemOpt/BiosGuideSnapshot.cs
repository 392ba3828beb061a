/*
 * Asks native code for the firmware type, returning true only for type 2 and marking types 1 and 2
 * as known.
 */
using lanneren.Core;

namespace lanneren.Scripts.SystemOpt;

public static partial class BiosGuideSnapshot
{
    private static bool TryIsUefi(out bool known)
    {
        known = false;
        try
        {
            if (!BiosFirmwareNative.GetFirmwareType(out var firmware)) return false;
            known = firmware == 1u || firmware == 2u;
            return firmware == 2u;
        }
        catch
        {
            // Any exception gives false, with known left false.
            return false;
        }
    }
}
