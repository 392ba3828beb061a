using Microsoft.UI.Xaml;

namespace lanneren.Views;

public sealed partial class MobileApp
{
    /// <summary>
    /// The shell kept the page alive behind another one and its tab is back: the status timer and
    /// the switches are synced again, as when the page becomes visible.
    /// </summary>
    public void ResumeLiveIfStillVisible()
    {
        if (Visibility != Visibility.Visible) return;
        EnsureServerStatusTimer();
        SyncAutostartFromApp();
        ApplyServerSwitchLock();
    }
}
