using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

// The Monitors page's resolution, scale and HDR rows: the resolution goes through the same
// confirm-or-revert flow as a mode change; scale and HDR are applied directly (Windows keeps no
// picture-losing state for them).
internal static partial class RefreshRateFlow
{
    /// <summary>A new resolution at the current refresh rate, kept only when the user confirms it.</summary>
    public static Task<Result> ApplyResolutionAsync(DisplayMonitors.MonitorInfo m,
        int width, int height, XamlRoot root, DispatcherQueue queue) =>
        ApplyModeAsync(m, width, height, 0, root, queue);

    /// <summary>Windows scaling to one of the offered percentages.</summary>
    public static async Task<Result> ApplyScaleAsync(DisplayMonitors.MonitorInfo m,
        int percent, XamlRoot root, DispatcherQueue queue)
    {
        int rc = await Task.Run(() => DisplayMonitors.SetScale(m, percent));
        CrashProbe.Line("DISP scale " + m.Device + " " + percent + "% code=" + rc);
        return rc == 0 ? new Result(true, null, false) : new Result(false, ErrorText(rc), true);
    }

    /// <summary>HDR on or off; when Windows refuses, the switch is put back to the state it had.</summary>
    public static async Task<Result> ApplyHdrAsync(DisplayMonitors.MonitorInfo m,
        bool on, XamlRoot root, ToggleSwitch? toggle)
    {
        int rc = await Task.Run(() => DisplayMonitors.SetHdr(m, on));
        CrashProbe.Line("DISP hdr " + m.Device + " on=" + on + " code=" + rc);
        if (rc == 0) return new Result(true, null, false);
        if (toggle != null && toggle.IsOn == on) toggle.IsOn = !on;
        return new Result(false, ErrorText(rc), true);
    }
}
