using System;
using System.Threading.Tasks;

namespace lanneren.Services;

internal static partial class FpsGainFloor
{
    /// <summary>
    /// Applies the NVIDIA FPS floor. Not immediate: waits a moment so the driver writes of the
    /// steps before it have landed. A failed apply is logged unless the caller retries on its own.
    /// </summary>
    public static async Task EnsureAppliedAsync(bool immediate = true, bool notifyOnFailure = true)
    {
        if (!immediate) await Task.Delay(1500).ConfigureAwait(false);
        bool ok;
        try { ok = await NvidiaFpsFloor.EnsureAppliedAsync().ConfigureAwait(false); }
        catch (Exception ex) { ok = false; if (notifyOnFailure) AppLog.Error("FPS floor: " + ex.Message); return; }
        if (!ok && notifyOnFailure) AppLog.Error("FPS floor: the NVIDIA profile was not applied");
    }

    private sealed partial class XboxOptionRunner
    {
        /// <summary>Xbox off takes the floor profile; Xbox back on restores the driver profile backup.</summary>
        internal Task RunXboxOptionAsync()
            => xboxOff ? TaskDelegates.Instance.RunEnsureAppliedAsync() : TaskDelegates.Instance.RunRestoreBackupAsync();
    }
}
