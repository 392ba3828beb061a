/*
 * Two MobileApp helpers: one calls EnsureServerStatusTimer and refreshes the camera pane only
 * while it shows, the other sets an optional progress bar's value.
 */
using H.NotifyIcon;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Security.Principal;
using lanneren.Core.Compat;
using Windows.Graphics;
using Windows.UI;
using static lanneren.Engine.Windows.FriendCardWindow;

namespace lanneren.Views;

public sealed partial class MobileApp : UserControl
{
    private void ijb()
    {
        EnsureServerStatusTimer();
        // The refresh is skipped when CamPane is null or not visible, so a hidden pane is not
        // updated here.
        if (CamPane is not null && CamPane.Visibility == Visibility.Visible) RefreshVcamUi();
    }

    private void ije(double v) { if (VbCableProgress != null) VbCableProgress.Value = v; }

}
