using System.Runtime.InteropServices;

namespace LanneRen.Core.Engine.KernelTimer;

/// <summary>
/// The app's kernel timer request (App._timerService): high precision asks the kernel for its
/// finest timer interval (0.5 ms) until it is turned off again or the app exits.
/// </summary>
public sealed class TimerService
{
    /// <summary>0.5 ms in the kernel's 100 ns units.</summary>
    private const uint HighPrecision = 5000;
    private readonly object _sync = new();

    /// <summary>True while this app holds a high-precision request.</summary>
    public bool IsActive { get; private set; }

    public void EnableHighPrecision()
    {
        lock (_sync)
        {
            if (IsActive) return;
            try
            {
                // "minimum" is the finest interval the kernel offers; never ask below 0.5 ms.
                if (NtQueryTimerResolution(out _, out uint finest, out _) != 0 || finest == 0) finest = HighPrecision;
                IsActive = NtSetTimerResolution(Math.Max(finest, HighPrecision), true, out _) == 0;
            }
            catch (Exception) { IsActive = false; }
        }
    }

    public void DisableHighPrecision()
    {
        lock (_sync)
        {
            if (!IsActive) return;
            try { NtSetTimerResolution(HighPrecision, false, out _); }
            catch (Exception) { }
            IsActive = false;
        }
    }

    /// <summary>The system's current timer interval in milliseconds; 0 when it cannot be read.</summary>
    public double QueryCurrentMilliseconds()
    {
        try { return NtQueryTimerResolution(out _, out _, out uint current) == 0 ? current / 10000.0 : 0; }
        catch (Exception) { return 0; }
    }

    [DllImport("ntdll.dll")]
    private static extern int NtSetTimerResolution(uint desired, bool set, out uint current);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out uint maximum, out uint minimum, out uint current);
}
