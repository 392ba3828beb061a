namespace lanneren.Services;

internal static partial class FpsGainFloor
{
    /// <summary>Applies the NVIDIA FPS floor (NvidiaFpsFloor); a failed pass is logged when notifyOnFailure.</summary>
    public static async Task EnsureAppliedAsync(bool notifyOnFailure)
    {
        bool ok = await NvidiaFpsFloor.EnsureAppliedAsync(null).ConfigureAwait(false);
        if (!ok && notifyOnFailure)
            AppLog.Info("NVIDIA FPS floor not applied (no NVIDIA GPU, a pass running, or the profile write failed)");
    }

    private sealed partial class XboxOptionRunner
    {
        /// <summary>The Xbox switch changed the services the floor's profile was written under: with the floor on, it is written again.</summary>
        public async Task RunXboxOptionAsync()
        {
            if (Microsoft.UI.Xaml.Application.Current is not App app || !app.BasicNvidiaFloor) return;
            NvidiaFpsFloor.ResetAttempt();
            await EnsureAppliedAsync(false).ConfigureAwait(false);
        }
    }
}
