using System.Runtime.InteropServices;

namespace lanneren.Services;

/// <summary>
/// Timer resolution (PRO "KernelTimerPROONOFF"): asks the kernel for its finest timer (0.5 ms)
/// for as long as this process runs; Windows drops the request when the app exits.
/// </summary>
public static class TimerResolutionHelper
{
    [DllImport("ntdll.dll")]
    private static extern int NtSetTimerResolution(uint desired, bool set, out uint current);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out uint maximum, out uint minimum, out uint current);

    public static void Normal()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // "minimum" is the finest interval the kernel offers, in 100 ns units (5000 = 0.5 ms).
            if (NtQueryTimerResolution(out _, out uint finest, out _) != 0 || finest == 0) finest = 5000;
            NtSetTimerResolution(Math.Max(finest, 5000u), true, out _);
        }
        catch (Exception)
        {
        }
    }
}
