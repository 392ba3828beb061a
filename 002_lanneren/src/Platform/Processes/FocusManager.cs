using lanneren.Engine;

namespace lanneren.Platform.Processes;

/// <summary>
/// Notifications while a Pro session runs: with the Pro "Focus Assist" option on, toasts are paused
/// (Focus Assist on) once the session is up.
/// </summary>
internal static class FocusManager
{
    public static void PauseProxy()
    {
        if (Microsoft.UI.Xaml.Application.Current is App app && app.FocusAssist_pro_onoff)
            ProSessionEnhancements.SetFocus(true);
    }
}
