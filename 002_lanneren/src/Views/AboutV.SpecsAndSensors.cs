/*
 * Fills the About view's spec panels and live sensor readouts. Hardware reads run on background
 * threads, and results are applied back on the UI context through ConfigureAwait(true).
 * LoadSpecsAsync reads pipe-delimited CPU, RAM and GPU strings from the App, splits them into
 * fixed-length part arrays and writes them into text blocks. It then starts the RAM identity load
 * without awaiting it and finally awaits the slot and board loads in order. Most failures are
 * swallowed, so a missing reading leaves a field unchanged instead of faulting the view.
 */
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

    private async Task LoadRamIdentityAsync()
    {
        try
        {
            // Prefer the cached report; fall back to the WMI-backed read
            // when reading the cache throws.
            var report = await Task.Run(() =>
            {
                try { return RamIdentityReader.GetCached(); }
                catch { return RamIdentityReader.GetCachedOrWmi(); }
            }).ConfigureAwait(true);

            // Returning here leaves the values written earlier by ApplyRamIdentityFallback on
            // screen when no modules were reported.
            if (report == null || report.Modules == null || report.Modules.Count == 0) return;

            // Painting errors are swallowed separately so a bad report cannot escape through the
            // outer handler path.
            try { PaintRamIdentity(report); } catch { }
        }
        catch { }
    }

    private async Task LoadSpecsAsync()
    {
        App? app = Application.Current as App;
        string cpuinfo = app?.CPUInfo ?? "";
        string raminfo = app?.RAMInfo ?? "";
        string gpuinfo = app?.GPUInfo ?? "";
        ExtraSpecLines extra = default;

        // The lambda assigns the captured local, which is read only after this await completes.
        await Task.Run(() =>
        {
            extra = CollectExtraSpecLines(cpuinfo, raminfo, gpuinfo);
        }).ConfigureAwait(true);

        // After the background work, a non-blank App value replaces the snapshot; otherwise the
        // snapshot taken before Task.Run is kept.
        if (app != null)
        {
            cpuinfo = string.IsNullOrWhiteSpace(app.CPUInfo) ? cpuinfo : app.CPUInfo;
            raminfo = string.IsNullOrWhiteSpace(app.RAMInfo) ? raminfo : app.RAMInfo;
            gpuinfo = string.IsNullOrWhiteSpace(app.GPUInfo) ? gpuinfo : app.GPUInfo;
        }

        // Each placeholder has as many "NULL" fields as the split count below (6, 8, 3), so every
        // index read later exists and is treated as missing.
        if (string.IsNullOrWhiteSpace(cpuinfo)) cpuinfo = "NULL|NULL|NULL|NULL|NULL|NULL";
        if (string.IsNullOrWhiteSpace(raminfo)) raminfo = "NULL|NULL|NULL|NULL|NULL|NULL|NULL|NULL";
        if (string.IsNullOrWhiteSpace(gpuinfo)) gpuinfo = "NULL|NULL|NULL";

        // The counts match the indices used below: CPU 0 to 5, RAM 0 to 7, GPU 0 to 2.
        string[] cpuParts = PadSplit(cpuinfo, 6);
        string[] ramParts = PadSplit(raminfo, 8);
        string[] gpuParts = PadSplit(gpuinfo, 3);

        // Nothing is written to any text block when cpu is null.
        if (cpu == null) return;

        if (MAINNAME != null) MAINNAME.Text = lang.SpecHeader;
        PCName.Text = DisplayOrDash(cpuParts[5]);
        UpdatePcHero();

        cpu.Text = DisplayOrDash(cpuParts[0]);
        cpufreqmax.Text = LangExtension.Get("pc_spec_cpu_base", "Base") + ": " + DisplayOrDash(cpuParts[1]) + " MHz";
        cores.Text = lang.CpuCoresLabel + ": " + DisplayOrDash(cpuParts[2]);
        threads.Text = lang.CpuThreadsLabel + ": " + DisplayOrDash(cpuParts[3]);
        socket.Text = lang.CpuSocketLabel + ": " + DisplayOrDash(cpuParts[4]);

        // Blank or "NULL" becomes "N/A" for the summary, e.g. cores "8" and threads "NULL" give "8
        // / N/A".
        string coresText = !string.IsNullOrWhiteSpace(cpuParts[2]) && cpuParts[2] != "NULL" ? cpuParts[2] : "N/A";
        string threadsText = !string.IsNullOrWhiteSpace(cpuParts[3]) && cpuParts[3] != "NULL" ? cpuParts[3] : "N/A";
        CpuCoresThreads = coresText + " / " + threadsText;
        // CpuName is only replaced by a real value and otherwise keeps what it had.
        if (!string.IsNullOrWhiteSpace(cpuParts[0]) && cpuParts[0] != "NULL") CpuName = cpuParts[0];

        Ram_Channels.Text = FormatSemicolonList(ramParts[2], null, false);
        Ram_Banklabel.Text = FormatSemicolonList(ramParts[1], null, true);
        Ram_ManuFac.Text = FormatSemicolonList(ramParts[4], null, true);
        Ram_PartNumber.Text = FormatSemicolonList(ramParts[5], LangExtension.Get("pc_spec_ram_models", "Models"), true);
        Ram_basespeed.Text = FormatSemicolonList(ramParts[6], null, true);
        Ram_speed.Text = FormatSemicolonList(ramParts[3], null, true);
        ApplyXmpExpoStatus(ramParts[6], ramParts[3]);
        Ram_voltage.Text = FormatRamVoltageSpec(ramParts[7]);
        ApplyRamCapacityAndUsage(ramParts[0]);
        // The fallback is applied first, and the unawaited identity load may overwrite it later if
        // it finds modules.
        ApplyRamIdentityFallback(ramParts);
        _ = LoadRamIdentityAsync();

        GPU_Company.Text = FormatSemicolonList(gpuParts[0], null, true);
        GPU_Model.Text = FormatSemicolonList(gpuParts[2], null, true);
        GPU_Drivers.Text = FormatGpuDriverMapping(gpuParts[2], gpuParts[1]);
        // Only the first semicolon-separated model is kept, e.g. "A ; B" gives "A".
        if (!string.IsNullOrWhiteSpace(gpuParts[2]) && gpuParts[2] != "NULL")
            GpuName = gpuParts[2].Split(';')[0].Trim();

        SetSpecBlocksVisible(new TextBlock[]
        {
            cpu, cores, threads, socket, cpufreqmax,
            Ram_Channels, Ram_Banklabel, Ram_ManuFac, Ram_PartNumber, Ram_Revision,
            Ram_DramMaker, Ram_Die, Ram_Profiles, Ram_basespeed, Ram_speed,
            Ram_timings, Ram_voltage, Ram_capacity,
            GPU_Company, GPU_Model, GPU_Drivers,
        });
        ApplyExtraSpecLines(extra);

        try
        {
            // TickCount64 is milliseconds since boot, e.g. 90061000 formats as "1.01:01:01".
            SystemUptimeText = TimeSpan.FromMilliseconds(Environment.TickCount64).ToString(@"d\.hh\:mm\:ss");
        }
        catch
        {
            SystemUptimeText = "N/A";
        }

        string processCount = "N/A";
        try
        {
            // Process enumeration runs off the UI thread, and a failure leaves "N/A".
            processCount = await Task.Run(() => Process.GetProcesses().Length.ToString()).ConfigureAwait(true);
        }
        catch { }
        SystemProcessCountText = processCount;

        // Slots are loaded before the board, one after the other.
        await LoadRamSlotsAsync().ConfigureAwait(true);
        await LoadRamBoardAsync().ConfigureAwait(true);
    }

    private async Task LoadLiveSensorsAsync()
    {
        try
        {
            var frame = await Task.Run(() => CollectFrameFromMonitor()).ConfigureAwait(true);
            if (frame == null) return;
            ApplyLiveFrame(frame);
            // The flag is set only after a non-null frame has been applied.
            _sensorsInitialized = true;
        }
        catch { }
    }

    private async Task OnMonitorTickAsync()
    {
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread. Only the handlers
            // and the finally block follow it.
            await CollectAndApplyAsync(MonitorCollectToken, true).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* expected on Unloaded cancel */ }
        catch { }
        finally { Interlocked.Exchange(ref _monitorTickBusy, 0); }
    }

    private async Task SearchWindowsUpdateDriversAsync()
    {
        // The flag blocks a second search while one runs and is cleared in the finally block.
        if (_wuSearching) return;
        _wuSearching = true;
        // The old status is cleared before the first render, so the list shows the searching state
        // without a stale message.
        _wuStatus = null;
        RenderDriversIfVisible();
        try
        {
            // The device list is loaded first if it has not been loaded yet.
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
            _wuStatusError = true;
            PcInfoLog.Add("drivers", "Windows Update: " + ex.GetType().Name + ": " + ex.Message, true);
        }
        finally
        {
            _wuSearching = false;
        }
        // This render runs after the flag is cleared, so it shows the final results or the error
        // status.
        RenderDriversIfVisible();
    }
}
