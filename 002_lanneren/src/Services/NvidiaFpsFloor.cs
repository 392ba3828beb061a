/*
 * Tracks process-wide state for applying an NVIDIA frame-rate setting; ResetAttempt atomically
 * clears the attempt flag and last-success time so a later call can try again.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace lanneren.Services;
internal static partial class NvidiaFpsFloor
{
    private static int _inFlight;
    private static long _lastOkUtcTicks;
    private static int _attemptedThisRun;
    public static void ResetAttempt()
    {
        Interlocked.Exchange(ref _attemptedThisRun, 0);
        Interlocked.Exchange(ref _lastOkUtcTicks, 0);
    }

    /// <summary>
    /// Defaults to true when the current application is not an App instance.
    /// </summary>
    private static bool WantVsyncOff() =>
        (Application.Current as App)?.BasicNvidiaVsyncOff ?? true;

    public static Task<bool> EnsureAppliedAsync() => EnsureAppliedAsync(null);
}
