#if WINDOWS
#nullable enable
#pragma warning disable CS8602

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Common;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Scripts.SystemOpt;
using lanneren.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;

namespace lanneren.Views
{
    public sealed partial class OptimizeGpuV : UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private async Task ReadAsync()
        {
            // Only one read at a time, and only with pro catalog access.
            if (_readStarted || AppCurrent?.HasProCatalogAccess() != true) return;
            _readStarted = true;
            bool first = !_viewReady;
            if (first && GpuProBody != null) { GpuProBody.Visibility = Visibility.Visible; GpuProBody.IsHitTestVisible = false; }
            if (first && GpuSkeleton != null) GpuSkeleton.Visibility = Visibility.Visible;
            if (first && GpuLoadingPanel != null) GpuLoadingPanel.Visibility = Visibility.Visible;
            if (first && GpuReadyHost != null) GpuReadyHost.Visibility = Visibility.Collapsed;
            if (first) StartSkeleton();
            List<BiosGuideWindowsReads.BiosGpuLive> cards;
            try
            {
                var gpuTask = Task.Run(BiosGuideWindowsReads.ReadGpuCards);
                if (await Task.WhenAny(gpuTask, Task.Delay(ReadTimeoutMs)) != gpuTask) cards = new List<BiosGuideWindowsReads.BiosGpuLive>();
                else cards = await gpuTask;
            }
            catch (Exception ex) { ShowPageError(ex); cards = new List<BiosGuideWindowsReads.BiosGpuLive>(); }
            try
            {
                _cards.Clear();
                if (cards != null) _cards.AddRange(cards);
                if (_cardIndex < 0 || _cardIndex >= _cards.Count) _cardIndex = 0;
                Bind(_cards.Count > 0 ? _cards[_cardIndex] : default);
            }
            catch (Exception ex) { ShowPageError(ex); }
            finally
            {
                StopSkeleton();
                if (GpuLoadingPanel != null) GpuLoadingPanel.Visibility = Visibility.Collapsed;
                if (GpuSkeleton != null) GpuSkeleton.Visibility = Visibility.Collapsed;
                if (GpuProBody != null) { GpuProBody.Visibility = Visibility.Visible; GpuProBody.IsHitTestVisible = true; }
                if (GpuReadyHost != null) GpuReadyHost.Visibility = Visibility.Visible;
                _viewReady = true;
                _readStarted = false;
            }
        }
        private async void RefreshCardLive()
        {
            // One overlapping read at a time; on a slow machine the next tick catches up.
            if (_cardLiveBusy || string.IsNullOrWhiteSpace(_gpuName)) return;
            _cardLiveBusy = true;
            try
            {
                var name = _gpuName;
                var fresh = await Task.Run(() => BiosGuideWindowsReads.ReadGpuCard(name));
                // Discard results that arrived after the user switched to another GPU.
                if (!string.Equals(name, _gpuName, StringComparison.Ordinal)) return;
                if (fresh.Metrics == null) return;
                foreach (var (key, value) in fresh.Metrics)
                    SetLive(key, value);
            }
            catch { }
            finally { _cardLiveBusy = false; }
        }

        private async Task RunBootTestAsync(Button test)
        {
            if (_bootTesting) return;
            if (_coreSlider == null || _memSlider == null) return;
            try
            {
                await RunBootTestCoreAsync(test);
            }
            catch (Exception ex)
            {
                ShowPageError(ex);
                _bootTesting = false;
                test.IsEnabled = true;
            }
        }

        private async Task RunBootTestCoreAsync(Button test)
        {
            if (_coreSlider == null || _memSlider == null) return;
            var choice = await OptimizeConfirmWindow.ShowYesNoAsync(
                LangExtension.Get("gpu_boot_confirm_title"),
                LangExtension.Get("gpu_boot_confirm_body"));
            if (choice != OptimizePromptChoice.Yes) return;
            _tuneConfirmed = true; _bootTesting = true;
            test.IsEnabled = false;
            if (_tuneStatus != null) { _tuneStatus.Text = LangExtension.Get("gpu_boot_run"); _tuneStatus.Foreground = BrushOf("SwMutedBrush"); }
            var fallback = NvmlGpu.TryReadNamed(_gpuName);
            var preview = ApplySliders();
            if (preview != "ok")
            {
                ShowTuneResult(preview);
                _bootTesting = false;
                test.IsEnabled = true;
                return;
            }
            var started = DateTime.UtcNow;
            var gate = new ProbeGate();
            ContentDialog? probe = null;
            DispatcherTimer? timer = null;
            try
            {
                probe = BuildProbeDialog(gate);
                timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                timer.Tick += (_, _) => PaintProbe(gate, started);
                timer.Start(); PaintProbe(gate, started);
                var main = App.ResolveMainWindow(); main?.AppShell.HoldShellHere(); _ = probe.ShowAsync();
            }
            catch { }
            var stage = "fail";
            try { stage = await Task.Run(() => ProbeStress(started, gate)); }
            finally
            {
                gate.Done = true; PaintProbe(gate, started); timer?.Stop();
                var main = App.ResolveMainWindow(); main?.AppShell.HoldShellHere();
                if (gate.Stop) { gate.Stress?.Finish(stage); try { probe?.Hide(); } catch { } }
                else
                {
                    gate.Stress?.Finish(stage);
                    if (probe != null) probe.CloseButtonText = LangExtension.Get("gpu_stress_close", "Close");
                }
            }
            // The GPU must still be readable after the stress run.
            var verified = NvmlGpu.TryReadNamed(_gpuName).Ok;
            if (stage == "ok" && verified)
            {
                if (gate.Stress != null) _passPeak = (gate.Stress.PeakTempC, gate.Stress.PeakCoreMhz);
                int vPower = _powerSlider == null ? -1 : SliderValue(_powerSlider);
                GpuBootTune.Remember(_gpuName, vPower, SliderValue(_coreSlider), SliderValue(_memSlider), true, ClockValue());
                SyncBootSwitch();
                if (_tuneStatus != null) { _tuneStatus.Text = LangExtension.Get("gpu_boot_ok"); _tuneStatus.Foreground = BrushOf("SwMutedBrush"); }
                RefreshLive();
            }
            else
            {
                // Restore the values read before the test.
                if (fallback.Ok)
                {
                    if (fallback.Tune.Offsets) { NvmlGpu.TrySetCore(fallback.Tune.CoreOffset, _gpuName); NvmlGpu.TrySetMem(fallback.Tune.MemOffset, _gpuName); }
                    if (fallback.Tune.Power) NvmlGpu.TrySetPower(fallback.Tune.PowerW, _gpuName);
                    if (fallback.Tune.ClockLock) NvmlGpu.TrySetClockLimit(fallback.Tune.ClockLimitMhz, _gpuName);
                }
                GpuBootTune.SetOn(false);
                SyncBootSwitch();
                if (_tuneStatus != null) { _tuneStatus.Text = LangExtension.Get(stage == "unsupported" ? "gpu_boot_unsupported" : "gpu_boot_bad"); _tuneStatus.Foreground = BrushOf("SwWarnBrush"); }
                RefreshLive();
            }
            _bootTesting = false;
            test.IsEnabled = true;
        }

        private async void OptimizeView_Loaded(object sender, RoutedEventArgs e)
        {
            try { await new Functions().BTNTrial(); } catch { }
            ApplyLicenseGateUi();
            if (_isProLicense) await ReadAsync();
        }
    }
}
#endif
