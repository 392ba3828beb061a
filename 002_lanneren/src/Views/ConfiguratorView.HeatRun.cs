/*
 * Runs the thermal tests and starts a configuration run for the configurator view. LoadPicksAsync
 * builds the candidate picks on a worker thread, resets the per-name on/off map, and may begin
 * loading the BIOS guide. RunHeatAsync runs one CPU or GPU heat test at a time, with _heatCts
 * marking a test in progress. The GPU path measures idle, starts a "stress-gpu" bench, watches it
 * and stops it. Its finally block clears the shared heat state and rebuilds the start panel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Services.Bench;
using lanneren.Services.Config;

namespace lanneren.Views;

public sealed partial class ConfiguratorView : UserControl
{
    /// <summary>Postęp jednego kroku badania.</summary>
    private enum StepKind { Waiting, Measuring, Measured, Base, Final, Kept, Reverted, Same, Reference, Skipped }

    private async Task LoadPicksAsync(ConfigDiagnosis d)
    {
        try
        {
            // CandidateSource(d) returns a delegate, and both the lookup and the call run on the
            // thread pool.
            var picks = await Task.Run(() => CandidateSource(d)());
            _picks = picks;
            _pickOn.Clear();
            foreach (var g in _picks)
                _pickOn[g.P.Name] = g.Default && !g.OnList && !g.Catalog;
        }
        catch (Exception)
        {
        }
        // When loading throws, the previous picks and map stay as they were, but the BIOS guide
        // still loads at most once.
        if (d.Pro && _bios == null && !_biosBusy) _ = LoadBiosGuideAsync();
    }

    private async Task RunHeatAsync(ConfigDiagnosis d, HeatPart part)
    {
        // A non-null _heatCts means a test is already running, so a second call returns at once.
        if (_heatCts != null || Configurator.Running || !d.Pro) return;
        if (part == HeatPart.Gpu && (BenchController.Running || !d.BenchInstalled)) return;

        _heatCts = new CancellationTokenSource();
        _heatPart = part;
        _heatNow = default;
        // The peak starts at -1 so the first real reading replaces it.
        _heatPeakNow = -1f;
        if (part == HeatPart.Gpu) _gpuErr = "";
        // The handler is attached only once, so an unloaded view cancels the current test.
        if (!_heatHooked)
        {
            _heatHooked = true;
            Unloaded += (_, _) => _heatCts?.Cancel();
        }
        BuildStart();

        // Progress callbacks run on the context captured here, so the live view can be rebuilt
        // safely.
        var progress = new Progress<HeatSample>(p =>
        {
            _heatNow = p;
            if (p.Temp > _heatPeakNow) _heatPeakNow = p.Temp;
            if (_heatHost != null && _diag != null)
            {
                var gpu = _heatPart == HeatPart.Gpu;
                _heatHost.Child = LiveView(
                    gpu ? ConfigHeatTest.GpuLimit(_diag.Gpu) : ConfigHeatTest.Limit(_diag.Cpu).Item1,
                    gpu ? ConfigHeatTest.GpuSeconds : ConfigHeatTest.Seconds);
            }
        });
        var token = _heatCts.Token;

        try
        {
            try
            {
                if (part == HeatPart.Cpu)
                {
                    _cpuHeat = await ConfigHeatTest.RunAsync(d.Cpu, progress, token);
                }
                else
                {
                    var idle = await ConfigHeatTest.GpuIdleAsync(token);
                    var err = await BenchController.StartAsync("stress-gpu", 1, null, false, false, null, false, 1, false);
                    if (err != null)
                    {
                        _gpuErr = err;
                        // Returning here still runs the outer finally, which clears _heatCts.
                        return;
                    }
                    try
                    {
                        var result = await ConfigHeatTest.WatchGpuAsync(d.Gpu, idle, () => BenchController.Running, progress, token);
                        // Waits at most 10 × 200 ms = 2 s for the stopped bench to publish its
                        // result.
                        for (var i = 0; i < 10 && BenchController.LastResult == null && !BenchController.Running; i++)
                            await Task.Delay(200);
                        var last = BenchController.LastResult;
                        // The stop reason counts only when the last result came from the
                        // "stress-gpu" mode.
                        _gpuHeat = ConfigHeatTest.WithBenchStop(result, last?.Mode == "stress-gpu" ? last.Stopped : null);
                    }
                    finally
                    {
                        if (BenchController.Running) BenchController.Stop();
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            _heatCts?.Dispose();
            _heatCts = null;
            _heatHost = null;
            if (StartPanel.Visibility == Visibility.Visible) BuildStart();
        }
    }

    private async Task StartRunAsync()
    {
        if (_diag == null) return;
        AStep = 0;
        // Questions are asked only if not yet answered, and a declined dialog aborts the start.
        if (!_answered && !await AskAsync(true)) return;
        if (!await EsportPickAsync(_answers)) return;
        if (!Configurator.Start(_diag, CopyOf(_answers)))
        {
            // A refused start is recorded and shown on the rebuilt start panel.
            _startBlocked = true;
            BuildStart();
            return;
        }
        _startBlocked = false;
        _showResult = false;
        _shown = null;
        ResultPanel.Children.Clear();
        Refresh();
    }
}
