/*
 * Loads the data behind the About view's PC panes and runs driver installs from Windows Update
 * after the user confirms. OpenAboutAsync shows the loading state, yields briefly and then calls
 * LoadAllDataAsync. That method runs specs and computer init in parallel with the hardware list,
 * and starts the monitor loop only if the view is still shown. LoadMonitorsAsync chains devices,
 * monitors and drivers, and redraws the Quick tiles as results arrive. Flags such as
 * _aboutDataLoadInProgress, _devicesLoading and _wuInstalling stop overlapping runs. Results are
 * stored in fields that the render methods read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;
using Windows.Storage;
using Windows.System;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Windows.UI;
using Microsoft.VisualBasic;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Task = System.Threading.Tasks.Task;
using Windows.Media.Core;
using QRCoder;
using LibreHardwareMonitor.Hardware;
using lanneren.Core;
using lanneren.Services.Hardware;
using lanneren.Services.Config;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Views;

public sealed partial class AboutV : UserControl, INotifyPropertyChanged, ITrayRestorable
{
    private async Task InstallWu(DriverUpdates.WuDriver w)
    {
        // Only one install runs at a time, because _wuInstalling holds the UpdateId in progress.
        // The dialog also cannot be shown without a XamlRoot.
        if (_wuInstalling != null || XamlRoot == null) return;
        var dlg = new ContentDialog
        {
            Title = LangExtension.Get("pc_wu_confirm_title", "Install driver?"),
            Content = new TextBlock
            {
                Text = string.Format(LangExtension.Get("pc_wu_confirm_body", "{0}"),
                    w.Title, WuDate(w)),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 440
            },
            PrimaryButtonText = LangExtension.Get("pc_wu_install", "Install"),
            CloseButtonText = LangExtension.Get("pc_wu_cancel", "Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        ContentDialogResult r;
        // If the dialog fails to show, the error is logged and nothing is installed.
        try { r = await dlg.ShowAsync(); }
        catch (Exception ex)
        {
            PcInfoLog.Add("drivers", "Okno potwierdzenia: " + ex.Message, true);
            return;
        }
        // Cancel, closing the dialog or pressing Enter (DefaultButton is Close) all leave without
        // installing.
        if (r != ContentDialogResult.Primary) return;
        // The update is marked as installing and the old status is cleared before rendering, so
        // the list shows this driver as busy.
        _wuInstalling = w.UpdateId; _wuStatus = null; RenderDriversIfVisible();
        try
        {
            // The install runs on a pool thread, and ConfigureAwait(true) brings the code back to
            // the UI thread for the field writes and rendering below.
            var res = await Task.Run(() => DriverUpdates.Install(w.UpdateId)).ConfigureAwait(true);
            _wuStatus = w.Title + ": " + res.Message; _wuStatusError = !res.Ok;
            PcInfoLog.Add("drivers", "Windows Update install " + w.Title + ": " + res.Message, !res.Ok);
            if (res.Ok)
            {
                // The installed update is dropped from the cached list at once, matched without
                // regard to case, while the background reload catches up.
                _wu?.RemoveAll(x => string.Equals(x.UpdateId, w.UpdateId, StringComparison.OrdinalIgnoreCase));
                _ = LoadDriversAsync(); // refresh list to show the new state
            }
        }
        catch (Exception ex)
        {
            _wuStatus = w.Title + ": " + DriverUpdates.FriendlyError(ex); _wuStatusError = true;
            PcInfoLog.Add("drivers", "Windows Update install: " + ex.GetType().Name + ": " + ex.Message, true);
        }
        finally { _wuInstalling = null; }
        RenderDriversIfVisible();
    }

    private async Task LoadAllDataAsync()
    {
        // A call made while a load is running returns at once. The flag is only reset in the
        // finally block.
        if (_aboutDataLoadInProgress) return;
        _aboutDataLoadInProgress = true;
        if (this.loadingdata != null) this.loadingdata.Visibility = Visibility.Visible;
        try
        {
            CrashProbe.Line("About load start");
            UpdateVersionDisplay();
            SetAboutLoad(22, "about_load_specs", "Reading the computer");
            CrashProbe.Line("About specs+sensors");

            // Start the hardware list in parallel; the overview only waits for
            // specs and computer init before continuing.
            var hwTask = LoadHardwareInfoAsync();
            await Task.WhenAll(LoadSpecsAsync(), InitComputerAsync()).ConfigureAwait(true);

            // Hiding or pausing the view during the awaits ends the load here. The finally block
            // still runs.
            if (_aboutLivePaused || !IsAboutActivelyShown()) return;
            CrashProbe.Line("About snapshot");
            RefreshPawnIoBanner();
            AskPawnIoIfMissing();
            CrashProbe.Line("About load done");
            // Errors from the hardware list are ignored so the rest of the load can go on.
            try { await hwTask.ConfigureAwait(true); } catch { }
            if (_aboutLivePaused || !IsAboutActivelyShown()) return;
            if (!_sensorPublishQueued) StartMonitorLoop();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            CrashProbe.Fail("About load", ex);
            PcInfoLog.Add("load", ex.GetType().Name + ": " + ex.Message, true);
        }
        finally
        {
            // While a sensor publish is still queued, the loading state stays up.
            if (!_sensorPublishQueued)
            {
                _aboutDataLoadInProgress = false;
                HideAboutLoad();
            }
        }
    }

    /// <summary>Devices, then monitors into <see cref="_pcMonitors"/>, then drivers; the Quick tiles render after monitors and after drivers.</summary>
    private async Task LoadMonitorsAsync()
    {
        await LoadDevicesAsync().ConfigureAwait(true);
        try
        {
            // If reading monitors fails, an empty list is used so the tiles can still render.
            _pcMonitors = await Task.Run(DisplayMonitors.Read);
        }
        catch (Exception ex)
        {
            PcInfoLog.Add("monitors", ex.GetType().Name + ": " + ex.Message, true);
            _pcMonitors = new List<DisplayMonitors.MonitorInfo>();
        }
        // The tiles are drawn once with the monitors and again after the drivers load, so monitor
        // info appears without waiting for the driver scan.
        RenderQuickTiles();
        await LoadDriversAsync().ConfigureAwait(true);
        RenderQuickTiles();
    }

    private async Task LoadDevicesAsync()
    {
        // Overlapping device reads are skipped, and _devicesLoading is reset in finally.
        if (_devicesLoading) return;
        _devicesLoading = true;
        // The loading placeholder is shown only when tab 3, which holds PcPaneDevices, is the one
        // selected.
        if (_pcTab == 3) ShowLoading(PcPaneDevices, LangExtension.Get("pc_dev_loading", "Reading devices"));
        // A fallback source is logged as information, not as an error.
        try { _devices = await Task.Run(DeviceInventory.ReadDevices); if (_devices.UsedFallback) PcInfoLog.Add("devices", string.Format(LangExtension.Get("pc_log_fallback", "Fallback: {0}"), _devices.Source), false); }
        catch (Exception ex) { PcInfoLog.Add("devices", ex.GetType().Name + ": " + ex.Message, true); _devices = new DeviceInventory.Result<DeviceInventory.DeviceEntry>(new List<DeviceInventory.DeviceEntry>(), "-", true); }
        finally { _devicesLoading = false; }
        UpdatePcHero();
        if (_pcTab == 3) RenderDevices();
    }

    private async Task OpenAboutAsync()
    {
        if (this.loadingdata != null) this.loadingdata.Visibility = Visibility.Visible;
        SetAboutLoad(8, "about_load_open", "Opening");
        // A 16 ms pause, about one frame at 60 Hz, lets the indicator draw. After it the control
        // may already be unloaded.
        await Task.Delay(16).ConfigureAwait(true);
        if (!this.IsLoaded)
        {
            HideAboutLoad();
            return;
        }
        await LoadAllDataAsync().ConfigureAwait(true);
    }

    private async Task LoadRamBoardAsync()
    {
        try
        {
            // The slot layout is read off the UI thread.
            var layout = await Task.Run(lanneren.Services.Config.ConfigRamSlots.Read).ConfigureAwait(true);
            if (this.RamBoardHost == null) return;
            while (this.RamBoardHost.Children.Count > 1) this.RamBoardHost.Children.RemoveAt(1);
            // With no layout or no slots, the whole board host is hidden.
            if (layout == null || layout.Slots.Count == 0)
            {
                this.RamBoardHost.Visibility = Visibility.Collapsed;
                return;
            }
            this.RamBoardHost.Children.Add(RamSlotsBoard.Build(layout));
            this.RamBoardHost.Visibility = Visibility.Visible;
        }
        catch (Exception) { }
    }
}
