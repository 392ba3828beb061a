using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Properties.Langs;
using lanneren.Services.Hardware;

namespace lanneren.Views;

public sealed partial class AboutV : UserControl, INotifyPropertyChanged, ITrayRestorable
{
    // ================================
    //   RAM IDENTITY (XMP/SPD)
    // ================================

    private async Task LoadLiveSensorsAsync()
    {
        try
        {
            var frame = await Task.Run(() => CollectFrameFromMonitor()).ConfigureAwait(true);
            if (frame == null) return;
            ApplyLiveFrame(frame);
            // Set only after a frame is applied, so a null frame or an exception leaves sensors
            // marked uninitialized.
            _sensorsInitialized = true;
        }
        catch { }
    }

    private async Task OnMonitorTickAsync()
    {
        try
        {
            await CollectAndApplyAsync(MonitorCollectToken, true).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* expected on Unloaded cancel */ }
        catch { }
        finally { Interlocked.Exchange(ref _monitorTickBusy, 0); }
    }

    private async Task SearchWindowsUpdateDriversAsync()
    {
        // A second call while a search runs returns at once instead of starting a parallel search.
        if (_wuSearching) return;
        _wuSearching = true;
        _wuStatus = null;
        // Renders once with the cleared status so the view shows the search in progress.
        RenderDriversIfVisible();
        try
        {
            // Devices load first when they are not yet known, so update results can be matched to
            // them.
            if (_devices == null)
                await LoadDevicesAsync().ConfigureAwait(true);

            _wu = await Task.Run(() => DriverUpdates.Search()).ConfigureAwait(true);
            _wuSearchedAt = DateTime.Now;
            PcInfoLog.Add("drivers",
                string.Format(LangExtension.Get("pc_wu_log_found", "Windows Update: {0}"), _wu.Count),
                false);
        }
        catch (Exception ex)
        {
            _wuStatus = DriverUpdates.FriendlyError(ex);
            // The error flag is set only here; it is not cleared when a later search succeeds.
            _wuStatusError = true;
            PcInfoLog.Add("drivers", "Windows Update: " + ex.GetType().Name + ": " + ex.Message, true);
        }
        finally
        {
            _wuSearching = false;
        }
        // Runs after the finally block so the view sees _wuSearching already false.
        RenderDriversIfVisible();
    }
}
