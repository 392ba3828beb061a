using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.Threading;

namespace lanneren.Domain.Tools;

/// <summary>
/// Controls whether the crash reporter can read the Windows Event log.
/// </summary>
internal static partial class CrashLogAccess
{
    // Unlock state, read and written through Volatile because threads race on it.
    private static long _okUntilUtc;

    private static DateTime _secondStamp;

    private static nint[] _secondSlots;

    private static nint[] _firstSlots;

    private static DateTime _firstStamp;

    /// <summary>
    /// The dispatcher queue of the calling thread.
    /// </summary>
    private static DispatcherQueue CurrentQueue()
    {
        return DispatcherQueue.GetForCurrentThread();
    }

    /// <summary>
    /// Whether the two queues are the same.
    /// </summary>
    private static bool SameQueue(DispatcherQueue first, DispatcherQueue second)
    {
        // The queues are compared as references, which shows whether two calls came from the same
        // dispatcher thread.
        return first == second;
    }

    /// <summary>
    /// Whether the unlock is active right now.
    /// </summary>
    private static bool Unlocked()
    {
        return Recent();
    }

    /// <summary>
    /// The running application.
    /// </summary>
    private static Application CurrentApplication()
    {
        return Application.Current;
    }

    /// <summary>
    /// Whether that entitlement checks out.
    /// </summary>
    private static bool HasEntitlement(App app)
    {
        return app.HasProCatalogAccess();
    }

    /// <summary>
    /// Runs once, before the first use of any member, on whichever thread touches the class first.
    /// </summary>
    static CrashLogAccess()
    {
        RemoveOnCMSTIMEUNITTYPEWEEKS();
        DestinationSMALLRECT();
    }

    /// <summary>
    /// UTC keeps the deadline steady when the local clock shifts, for example at a daylight saving
    /// change.
    /// </summary>
    private static DateTime NowUtc()
    {
        return DateTime.UtcNow;
    }

    private static long TicksOf(ref DateTime time)
    {
        return time.Ticks;
    }

    /// <summary>
    /// Both overloads ignore their arguments and return the same field, so every caller shares one
    /// unlock deadline.
    /// </summary>
    private static ref long UntilRef(object owner, nint slot, object[] args)
    {
        return ref _okUntilUtc;
    }

    /// <summary>
    /// A volatile read makes a deadline written by another thread visible here instead of a stale
    /// cached value.
    /// </summary>
    private static long ReadTicks(ref long ticks)
    {
        return Volatile.Read(in ticks);
    }

    private static ref long UntilRef(object owner, nint slot, object[] args, sbyte[] extra)
    {
        return ref _okUntilUtc;
    }

    private static DateTime CurrentUtc()
    {
        return DateTime.UtcNow;
    }

    /// <summary>
    /// Adding minutes to a UTC time keeps it UTC, so its ticks compare directly with the current
    /// UtcNow ticks.
    /// </summary>
    private static DateTime AddMinutes(ref DateTime time, double minutes)
    {
        return time.AddMinutes(minutes);
    }

    private static long ToTicks(ref DateTime time)
    {
        return time.Ticks;
    }

    /// <summary>
    /// Pairs with ReadTicks. The field holds UTC ticks, so now plus 5 minutes is now's ticks plus
    /// 3,000,000,000.
    /// </summary>
    private static void WriteTicks(ref long target, long value)
    {
        Volatile.Write(ref target, value);
    }
}
