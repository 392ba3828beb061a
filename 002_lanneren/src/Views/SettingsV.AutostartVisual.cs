/*
 * Reads whether autostart is registered on a worker thread, then mirrors that state into the
 * Autostart toggle and the app's autostart field while _syncing is raised.
 */
using System;
using System.Runtime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Microsoft.Win32;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Management;
using lanneren.Engine.Management;
using Windows.Graphics;
using Windows.System;
using LibreHardwareMonitor.Hardware;
namespace lanneren.Views;

public sealed partial class SettingsV : UserControl
{
    private async Task ApplyAutostartVisualAsync()
    {
        var app = AppCurrent;
        if (app == null) return;
        bool onTask;
        try
        {
            // CheckAutoStart runs off the UI thread, and ConfigureAwait(true) resumes on the UI
            // context so the toggle can be set afterwards. Any exception leaves both the toggle
            // and the field unchanged.
            onTask = await Task.Run(() => app.CheckAutoStart()).ConfigureAwait(true);
        }
        catch { return; }
        // The control is checked again after the await, because it may be null by then.
        if (Autostart == null) return;
        _syncing = true;
        // The finally block lowers _syncing even if setting IsOn throws.
        try
        {
            Autostart.IsOn = onTask;
            app.autostart = onTask;
        }
        finally { _syncing = false; }
    }
}
