/*
 * Event handlers for a GPU tuning page. Each tuning action first awaits a confirmation, then calls
 * either a vendor tuning backend or the NVML-based one. It shows the returned status string, where
 * "ok" means success. Successful resets clear stored boot settings and move sliders back to their
 * defaults, and successful vendor fan changes update the fan badges. Size-change handlers
 * rearrange grids, and registry toggles flip the switch back on failure, using a sync flag so the
 * flip does not re-run the handler.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using lanneren.Core;

namespace lanneren.Views;

public sealed partial class OptimizeGpuV : UserControl
{
    private void Guide_Click(object s, RoutedEventArgs a)
    {
        Guide("read");
    }

    /// <summary>
    /// Despite its name, this performs a reset. Only an "ok" result clears the boot tune, zeroes
    /// the core and memory offsets, restores the default power value and re-syncs the boot switch.
    /// </summary>
    private async void Enable_Click(object s, RoutedEventArgs e)
    {
        try
        {
            if (!await ConfirmTuneAsync()) return;
            var result = lanneren.Core.NvmlGpu.TryReset(_tune, _gpuName);
            ShowTuneResult(result);
            if (result == "ok")
            {
                lanneren.Core.GpuBootTune.Clear();
                SetSlider(_coreSlider, 0);
                SetSlider(_memSlider, 0);
                if (_powerSlider != null) SetSlider(_powerSlider, _tune.PowerDefaultW);
                // Maximum is the "no limit" position: ClockText shows it as no limit and
                // SetClockLimit sends 0 for it.
                if (_clockSlider != null) SetSlider(_clockSlider, (int)_clockSlider.Maximum);
                SyncBootSwitch();
            }
        }
        catch (Exception ex) { ShowPageError(ex); }
    }

    private static void ShowFanPercent(TextBlock read, RangeBaseValueChangedEventArgs e)
    {
        read.Text = Math.Round(e.NewValue).ToString(CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// A non-null vendor state routes the fan change to the vendor backend; otherwise NVML is used.
    /// Badges are updated only on a successful vendor call.
    /// </summary>
    private async void ApplyFan(Slider slider, lanneren.Core.GpuVendorTune.State? vendor)
    {
        try
        {
            if (!await ConfirmTuneAsync()) return;
            // The slider value is rounded before it is sent, so 54.6 becomes 55 percent.
            var pct = (int)Math.Round(slider.Value);
            string r;
            if (vendor != null)
                r = await lanneren.Core.GpuVendorTune.SetFanAsync(vendor, pct);
            else
                r = lanneren.Core.NvmlGpu.TrySetFan(pct, _gpuName);
            if (vendor != null && r == "ok") SetFanBadges(1);
            ShowTuneResult(r);
        }
        catch (Exception ex) { ShowPageError(ex); }
    }

    /// <summary>
    /// Same routing as ApplyFan, but a successful vendor call sets the badges to 0 instead of 1.
    /// </summary>
    private async void AutoFan(lanneren.Core.GpuVendorTune.State? vendor)
    {
        try
        {
            if (!await ConfirmTuneAsync()) return;
            string r;
            if (vendor != null)
                r = await lanneren.Core.GpuVendorTune.SetFanAutoAsync(vendor);
            else
                r = lanneren.Core.NvmlGpu.TrySetFanAuto(_gpuName);
            if (vendor != null && r == "ok") SetFanBadges(0);
            ShowTuneResult(r);
        }
        catch (Exception ex) { ShowPageError(ex); }
    }

    /// <summary>
    /// Only signed knobs with a positive value get a plus sign. For example, 50 with " MHz" gives
    /// "+50 MHz", while -50 and 0 carry no added sign.
    /// </summary>
    private static string KnobText(GpuKnob knob, string unit, int v)
        => (knob.Signed && v > 0 ? "+" : "") + v.ToString(CultureInfo.InvariantCulture) + unit;

    private static Task<string> SetKnobAsync(GpuVendorTune.State state, GpuKnob knob, int v)
        => GpuVendorTune.SetAsync(state, knob.Id, v);

    /// <summary>
    /// The vendor panel is reloaded only after an "ok" reset, so a failed reset leaves the current
    /// controls as they are.
    /// </summary>
    private async void ResetVendorAsync(GpuVendorTune.State state, StackPanel host, FrameworkElement note, string card)
    {
        try
        {
            if (!await ConfirmTuneAsync()) return;
            var res = await lanneren.Core.GpuVendorTune.ResetAsync(state);
            ShowTuneResult(res);
            if (res != "ok") return;
            await LoadVendorTuneAsync(host, note, card);
        }
        catch (Exception ex) { ShowPageError(ex); }
    }

    private void ShowBiosMiss(StackPanel list, Button button, List<lanneren.Scripts.SystemOpt.BiosGuideRow> missed)
    {
        ShowMiss(list, button, missed.Count);
    }

    private void ReflowFanSplit(FrameworkElement board, FrameworkElement fan, Grid split, SizeChangedEventArgs e)
    {
        try
        {
            // At 760 or wider, the fan panel sits beside the board in column 1 at a fixed 240
            // width. Narrower, it drops to row 1 and column 1 becomes star-sized. The split grid
            // must have two column definitions.
            bool wide = e.NewSize.Width >= 760;
            Grid.SetColumn(board, 0);
            Grid.SetRow(board, 0);
            Grid.SetColumn(fan, wide ? 1 : 0);
            Grid.SetRow(fan, wide ? 0 : 1);
            split.ColumnDefinitions[1].Width = wide ? new GridLength(240) : new GridLength(1, GridUnitType.Star);
        }
        catch (Exception ex) { ShowPageError(ex); }
    }

    /// <summary>
    /// Columns: 1 below width 460, 2 below 780, otherwise the requested count with a minimum of 1.
    /// Example: 5 cells in 2 columns need (5+1)/2 = 3 rows, and cell 4 lands in column 0, row 2.
    /// </summary>
    private static void LayoutCells(Grid grid, List<FrameworkElement> made, int columns, ref int placed, double width)
    {
        int cols = width < 460 ? 1 : width < 780 ? 2 : Math.Max(1, columns);
        // A rebuild is skipped when the column count is unchanged and the grid still holds every
        // cell. Placed is passed by ref so the caller keeps the count between calls.
        if (cols == placed && grid.Children.Count == made.Count) return;
        placed = cols;
        grid.Children.Clear();
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        for (int c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int rows = (made.Count + cols - 1) / cols;
        for (int r = 0; r < rows; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < made.Count; i++)
        {
            Grid.SetColumn(made[i], i % cols);
            Grid.SetRow(made[i], i / cols);
            grid.Children.Add(made[i]);
        }
    }

    private void ReflowCells(Grid grid, List<FrameworkElement> made, int columns, ref int placed, SizeChangedEventArgs e)
    {
        try
        {
            // Widths of 1 or less are ignored, so a zero-size layout pass does not collapse the
            // grid.
            if (e.NewSize.Width > 1) LayoutCells(grid, made, columns, ref placed, e.NewSize.Width);
        }
        catch (Exception ex) { ShowPageError(ex); }
    }

    private static lanneren.Scripts.SystemOpt.BiosGuideWindowsReads.BiosGpuLive ReadGpuLive(string name)
        => lanneren.Scripts.SystemOpt.BiosGuideWindowsReads.ReadGpuCard(name);

    private void SelectCard(int index)
    {
        // The call is ignored while cards are syncing, when the same card is chosen again, or when
        // the index is past the end. Live readings stop before the new card is bound.
        if (_cardSync || index == _cardIndex || index >= _cards.Count) return;
        _cardIndex = index;
        StopLive();
        Bind(_cards[index]);
    }

    private void RegistryRow_Toggled(string gpuName, TextBlock status, GpuPowerRegistry.Row row, ToggleSwitch sw)
    {
        if (_regSync) return;
        string r;
        try
        {
            r = GpuPowerRegistry.Set(gpuName, row, sw.IsOn);
        }
        catch (Exception ex)
        {
            ShowPageError(ex);
            r = "fail";
        }
        if (r == "ok")
        {
            status.Text = LangExtension.Get("gpu_reg_saved", null);
            status.Foreground = BrushOf("SwMutedBrush");
            var appNow = Application.Current as App;
            // A saved registry change takes effect only after a restart, so both the app flag and
            // the shell are marked.
            if (appNow != null) appNow.RestartIsNeeded = true;
            App.ResolveMainWindow()?.AppShell.MarkRestartNeeded();
            return;
        }
        // Setting IsOn raises Toggled again, and _regSync makes that nested call return at once.
        _regSync = true;
        sw.IsOn = !sw.IsOn;
        _regSync = false;
        // Any result other than "admin" or "miss", including a caught exception, shows the generic
        // failure text.
        status.Text = LangExtension.Get(r == "admin" ? "gpu_apply_admin" : r == "miss" ? "gpu_reg_miss" : "gpu_reg_fail", null);
        status.Foreground = BrushOf("SwWarnBrush");
    }

    private string SetPower(int value) => lanneren.Core.NvmlGpu.TrySetPower(value, _gpuName);

    private static string PowerLabel(int w, NvmlGpu.Tune tune) => NvmlGpu.PowerText(w, tune.PowerDefaultW);

    private string SetCore(int value) => lanneren.Core.NvmlGpu.TrySetCore(value, _gpuName);

    private string SetMem(int value) => lanneren.Core.NvmlGpu.TrySetMem(value, _gpuName);

    // At the top of the hardware's range, drop the limit instead of pinning it there.
    private string SetClockLimit(int value, int top)
        => lanneren.Core.NvmlGpu.TrySetClockLimit(value >= top ? 0 : value, _gpuName);

    private static string ClockText(int v, int top)
        => v >= top ? LangExtension.Get("gpu_clock_none", "No limit") : v.ToString(CultureInfo.InvariantCulture) + " MHz";

    private static string UnitText(int v, string unit) => v.ToString(CultureInfo.InvariantCulture) + unit;

    /// <summary>
    /// The warning appears only when the rounded value is strictly above warnAbove. Every change
    /// calls NoteBootDrift.
    /// </summary>
    private void SliderRow_Changed(TextBlock read, Func<int, string> show, TextBlock warn, int warnAbove,
        RangeBaseValueChangedEventArgs e)
    {
        int v = (int)Math.Round(e.NewValue);
        read.Text = show(v);
        warn.Visibility = v > warnAbove ? Visibility.Visible : Visibility.Collapsed;
        NoteBootDrift();
    }
}
