using System;
using System.Threading;
using Microsoft.UI.Xaml;

namespace lanneren.Domain.Tools;

/// <summary>
/// The gate of the crash log reader: reading dumps is a Pro feature. The entitlement is asked of
/// the app on its UI thread and then trusted for a few minutes, so background reads that follow
/// a check pass without touching the app.
/// </summary>
internal static partial class CrashLogAccess
{
    private const double UnlockMinutes = 10;

    /// <summary>
    /// True while an entitlement check passed within the last minutes; otherwise, on the UI thread,
    /// asks the app and remembers a pass. Off the UI thread nothing is asked and the answer is no.
    /// </summary>
    public static bool Allowed()
    {
        if (Unlocked()) return true;
        if (CurrentQueue() is null) return false;
        if (CurrentApplication() is not App app) return false;
        bool ok;
        try { ok = HasEntitlement(app); }
        catch { ok = false; }
        if (!ok) return false;
        var now = CurrentUtc();
        var until = AddMinutes(ref now, UnlockMinutes);
        WriteTicks(ref _okUntilUtc, ToTicks(ref until));
        return true;
    }

    /// <summary>A pass that has not run out yet.</summary>
    private static bool Recent()
    {
        var now = NowUtc();
        return ReadTicks(ref _okUntilUtc) > TicksOf(ref now);
    }

    /// <summary>Fills the first table: the clock and the remembered-pass readers.</summary>
    private static unsafe void RemoveOnCMSTIMEUNITTYPEWEEKS()
    {
        _firstStamp = DateTime.UtcNow;
        _firstSlots = new nint[]
        {
            (nint)(delegate*<DateTime>)&NowUtc,
            (nint)(delegate*<ref DateTime, long>)&TicksOf,
            (nint)(delegate*<ref long, long>)&ReadTicks,
        };
    }

    /// <summary>Fills the second table: the clock and the pass writers.</summary>
    private static unsafe void DestinationSMALLRECT()
    {
        _secondStamp = DateTime.UtcNow;
        _secondSlots = new nint[]
        {
            (nint)(delegate*<DateTime>)&CurrentUtc,
            (nint)(delegate*<ref DateTime, double, DateTime>)&AddMinutes,
            (nint)(delegate*<ref DateTime, long>)&ToTicks,
            (nint)(delegate*<ref long, long, void>)&WriteTicks,
        };
    }
}
