using System.Runtime.InteropServices;
using lanneren.Core;

namespace lanneren.Services;

/// <summary>
/// Keeps upsell windows and toasts off a game: while a fullscreen app (borderless or exclusive)
/// is in front, the action waits until the desktop is back.
/// </summary>
internal static class UpsellDeferralHelper
{
    // QUERY_USER_NOTIFICATION_STATE: 2 = QUNS_BUSY (a fullscreen app), 3 = QUNS_RUNNING_D3D_FULL_SCREEN.
    private const int QunsBusy = 2, QunsRunningD3dFullScreen = 3;
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(5);

    public static bool IsForegroundFullscreenGame()
    {
        // On failure or a missing export nothing counts as fullscreen, so the action runs.
        try { return SHQueryUserNotificationState(out int q) == 0 && q is QunsBusy or QunsRunningD3dFullScreen; }
        catch { return false; }
    }

    /// <summary>Runs the action now, or on the thread pool once no fullscreen app is in front.</summary>
    public static void RunOrDefer(Action action)
    {
        if (action == null) return;
        if (!IsForegroundFullscreenGame()) { action(); return; }
        LiveTraceLog.Log("upsell", "deferred: fullscreen app in front");
        _ = Task.Run(async () =>
        {
            while (IsForegroundFullscreenGame())
                await Task.Delay(PollEvery).ConfigureAwait(false);
            try { action(); }
            catch (Exception ex) { LiveTraceLog.Log("upsell", "deferred action failed: " + ex.GetType().Name); }
        });
    }

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int pquns);
}
