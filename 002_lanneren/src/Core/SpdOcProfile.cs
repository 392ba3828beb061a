/*
 * Holds one overclock profile read from SPD (kind label, speed, CAS latency) and renders it as the
 * text used for a module's profile column.
 */
using System.Globalization;

namespace lanneren.Core;

internal readonly struct SpdOcProfile
{
    public SpdOcProfile()
    {
        Present = false;
        Kind = "";
        Mt = 0;
        Cl = 0;
    }

    public bool Present { get; init; }
    public string Kind { get; init; }
    public uint Mt { get; init; }
    public uint Cl { get; init; }

    /// <summary>
    /// Kind EXPO, Mt 6000 and Cl 30 give "EXPO 6000 CL30"; zero values are omitted, and an absent
    /// profile gives empty.
    /// </summary>
    public string Text
    {
        get
        {
            if (!Present) return "";
            var s = Kind;
            if (Mt > 0) s += " " + Mt.ToString(CultureInfo.InvariantCulture);
            if (Cl > 0) s += " CL" + Cl.ToString(CultureInfo.InvariantCulture);
            return s.Trim();
        }
    }
}
