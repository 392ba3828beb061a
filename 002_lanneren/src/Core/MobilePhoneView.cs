namespace lanneren.Core;

/// <summary>
/// Phone screen shown on the PC (feat "share"). WantVcam: the phone stream also feeds the virtual
/// camera instead of only the viewer window.
/// </summary>
internal static class MobilePhoneView
{
    public static bool WantVcam { get; set; }

    /// <summary>Ends the phone view: the phone stream and its decoder stop.</summary>
    public static void Stop()
    {
        WantVcam = false;
        MobileCamPump.StopPhone();
    }
}
