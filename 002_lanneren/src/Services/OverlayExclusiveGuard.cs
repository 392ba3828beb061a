using System.Runtime.InteropServices;

namespace lanneren.Services;

// True while something else owns a D3D fullscreen exclusive surface. Windows' own
// QUERY_USER_NOTIFICATION_STATE says exactly that; quns == 3 is QUNS_RUNNING_D3D_FULL_SCREEN.
internal static class OverlayExclusiveGuard
{
    private const int QunsRunningD3dFullScreen = 3;

    public static bool IsExclusiveFullscreen()
    {
        // Only a successful HRESULT (0) counts; on failure or a missing export the overlay assumes
        // no exclusive game.
        try { return SHQueryUserNotificationState(out int q) == 0 && q == QunsRunningD3dFullScreen; }
        catch { return false; }
    }

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int pquns);
}
