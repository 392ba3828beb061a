namespace lanneren.Core;

/// <summary>
/// The "LanneRen" virtual camera (Windows 11) that shows the phone camera to other apps. It needs
/// the app's camera media source registered with Windows; that component is not in this tree, so
/// enabling answers "no_source" and the camera stays off.
/// </summary>
internal static class MobileVirtualCam
{
    public static bool IsEnabled { get; private set; }

    public static bool IsBusy { get; private set; }

    public static event Action? Changed;

    /// <summary>Null when the camera is on; an error code otherwise.</summary>
    public static string? Enable() => MobileWin11.CamSupported ? "no_source" : "win10";

    public static Task<string?> EnableAsync() => Task.Run(Enable);

    public static void Disable()
    {
        if (!IsEnabled) return;
        IsEnabled = false;
        Changed?.Invoke();
    }
}
