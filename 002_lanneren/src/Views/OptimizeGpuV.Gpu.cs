using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;

namespace lanneren.Views;

// The members of the built generation that the page calls and the first commit lacks (its older
// generation of the same members stays out in OptimizeGpuV.Older.cs): the boot test on
// GpuLoadProbe.Run and NVML's string results, profile delete, the vendor read, and the handlers.
public sealed partial class OptimizeGpuV : UserControl
{
    private double _lastSysW; // width the system boards were last laid out for

    // Applies the sliders, puts the load on the card for the probe's budget and, when the card
    // comes through with the values still set, saves them as the logon curve.
    private async Task RunBootTestCoreAsync(Button test)
    {
        var testedGpu = _gpuName;
        var power = _powerSlider == null ? -1 : SliderValue(_powerSlider);
        var core = SliderValue(_coreSlider!);
        var mem = SliderValue(_memSlider!);
        var testedClock = ClockValue();
        // What the card runs before the test, put back when the test fails.
        var fallback = NvmlGpu.TryReadNamed(testedGpu);
        _passPeak = default;
        string applied = ApplySliders();
        if (applied != "ok")
        {
            ShowTuneResult(applied);
            return;
        }
        int peakTemp = 0, peakCore = 0;
        string outcome = await Task.Run(() => GpuLoadProbe.Run(TimeSpan.FromSeconds(GpuLoadProbe.MaxSeconds), DateTime.UtcNow,
            () => string.Equals(testedGpu, _gpuName, StringComparison.Ordinal), testedGpu, (_, _, _) =>
            {
                var snap = NvmlGpu.TryReadNamed(testedGpu);
                peakTemp = Math.Max(peakTemp, (int)Math.Max(0, Math.Round(NanToZero(MetricValue("temp", snap.Metrics)))));
                peakCore = Math.Max(peakCore, (int)Math.Max(0, Math.Round(NanToZero(MetricValue("core", snap.Metrics)))));
            }));
        if (_tuneStatus == null) return;
        // The card was switched away or the probe did not hold: nothing is saved.
        if (outcome != "ok" || !string.Equals(testedGpu, _gpuName, StringComparison.Ordinal))
        {
            // The untested curve does not stay on the card: the values read before the test go back.
            if (fallback.Ok)
            {
                if (fallback.Tune.Offsets) { NvmlGpu.TrySetCore(fallback.Tune.CoreOffset, testedGpu); NvmlGpu.TrySetMem(fallback.Tune.MemOffset, testedGpu); }
                if (fallback.Tune.Power) NvmlGpu.TrySetPower(fallback.Tune.PowerW, testedGpu);
                if (fallback.Tune.ClockLock) NvmlGpu.TrySetClockLimit(fallback.Tune.ClockLimitMhz, testedGpu);
            }
            string reason = outcome switch
            {
                "no-gpu" => LangExtension.Get("gpu_boot_why_nogpu"),
                "fail" => LangExtension.Get("gpu_boot_why_fail"),
                // "ok" gets here only when the card was switched during the test, as "cancel" does.
                "cancel" or "ok" => LangExtension.Get("bench_result_stopped"),
                _ => outcome
            };
            _tuneStatus.Text = string.Format(CultureInfo.CurrentCulture, LangExtension.Get("gpu_boot_fail"), reason, "");
            _tuneStatus.Foreground = BrushOf("SwWarnBrush");
            GpuBootTune.SetOn(false);
            return;
        }
        _passPeak = (peakTemp, peakCore);
        GpuBootTune.Save(testedGpu, power, core, mem, testedClock, peakTemp);
        _tuneStatus.Text = string.Format(CultureInfo.CurrentCulture, LangExtension.Get("gpu_boot_applied"),
            testedClock > 0 ? string.Format(CultureInfo.InvariantCulture, " (≤{0} MHz)", testedClock) : "");
        _tuneStatus.Foreground = BrushOf("SwMutedBrush");
    }

    private static double NanToZero(double v) => double.IsNaN(v) ? 0 : v;

    private Task DeleteProfileAsync()
    {
        if (_profileBox?.SelectedItem is not ComboBoxItem { Tag: GpuOcProfiles.Profile p }) return Task.CompletedTask;
        // Only profiles of the current card can be deleted, and not while a test or load runs.
        if (_tuneStatus == null || !GpuOcProfiles.SameGpu(p.Gpu, _gpuName) || _bootTesting || _profileLoading) return Task.CompletedTask;
        using var op = GpuOperationLocks.TryClaim(GpuOperationLocks.Bench(_gpuName));
        if (op == null)
        {
            _tuneStatus.Text = LangExtension.Get("gpu_bench_busy");
            _tuneStatus.Foreground = BrushOf("SwWarnBrush");
            return Task.CompletedTask;
        }
        GpuOcProfiles.Remove(p.Gpu, p.Name);
        FillProfiles(null);
        _tuneStatus.Text = string.Format(CultureInfo.CurrentCulture, LangExtension.Get("gpu_prof_deleted", "Deleted profile {0}."), p.Name);
        _tuneStatus.Foreground = BrushOf("SwMutedBrush");
        return Task.CompletedTask;
    }

    // The AMD / Intel knobs come from the vendor read (GpuVendorTune.ReadAsync).
    private Task LoadVendorTuneAsync(StackPanel host, FrameworkElement note, string card) => ReadVendorAsync(card, host, note);

    private void RefreshIdleCard() => RefreshCardLive();

    private void CardTabChanged(int index) => SelectCard(index);

    private void GpuReread_Click(object sender, RoutedEventArgs e)
    {
        ClearPageError();
        _ = ReadAsync();
    }

    // The trial button (shown while a trial can be offered): asks the server for the trial, then
    // the gate is applied again and the card is read once PRO access came with it.
    private async void TestPro_Click(object sender, RoutedEventArgs e)
    {
        try { await new lanneren.Engine.Functions().BTNTrial(); }
        catch { }
        ApplyLicenseGateUi();
        if (_isProLicense && !_viewReady) _ = ReadAsync();
    }

    private static Style? ContentDialogStyle()
        => Application.Current?.Resources.TryGetValue("DefaultContentDialogStyle", out var s) == true ? s as Style : null;
}
