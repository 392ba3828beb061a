/*
 * Builds the vendor (Intel/AMD) tuning panel of the GPU page and loads saved overclock profiles
 * into its sliders. OnLoaded starts one read for the view, and ReadVendorAsync asks the driver
 * what the selected card allows. If the card is still selected when that answer arrives, it builds
 * a grid of tiles: one per knob, a fan tile when present, and a reset tile. LoadProfileAsync
 * confirms with the user, applies the chosen profile to the card and only then mirrors its values
 * on the sliders. Exceptions from either path go to ShowPageError.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Engine.Windows;

namespace lanneren.Views;

public sealed partial class OptimizeGpuV : UserControl
{
    private async void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Loaded can fire more than once, so a read that has already begun is not started again.
        if (_readStarted) return;
        _viewReady = false;
        await ReadAsync().ConfigureAwait(true);
    }

#region GPU: vendor control (Intel/AMD)

    private async Task ReadVendorAsync(string card, StackPanel host, FrameworkElement note)
    {
        try
        {
            host.Children.Clear();
            host.Children.Add(Hint(Core.LangExtension.Get("gpu_x_reading", "Checking what the driver allows...")));
            var st = await lanneren.Core.GpuVendorTune.ReadAsync(card).ConfigureAwait(true);
            // The card name is compared ordinally, so the result is dropped whenever the selection
            // changed during the await, and _vendor keeps its previous value.
            if (!string.Equals(card, _gpuName, StringComparison.Ordinal)) return; // card was switched during the read
            _vendor = st;
            host.Children.Clear();
            if (st == null || !st.Any)
            {
                // A null state means no driver answered, while a state with Any false means the
                // driver exposes nothing tunable; each gets its own text.
                host.Children.Add(Hint(Core.LangExtension.Get(st == null ? "gpu_x_no_driver" : "gpu_x_none", "")));
                return;
            }
            note.Visibility = Visibility.Collapsed; // the auto-check note goes once a vendor adapter proves it tunes
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            header.Children.Add(new TextBlock
            {
                Text = Core.LangExtension.Get(st.Vendor == "intel" ? "gpu_x_title_intel" : "gpu_x_title_amd", "Tuning"),
                Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontSemiBold"),
                FontSize = 16, VerticalAlignment = VerticalAlignment.Center,
            });
            header.Children.Add(new Border
            {
                Style = TryStyle("SwPageBetaChip"), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "BETA", Style = TryStyle("SwNavBetaText") },
            });
            host.Children.Add(header);
            host.Children.Add(Hint(Core.LangExtension.Get("gpu_x_beta", "")));
            _tuneTiles.Clear();
            // The old tiles and column count are cleared so the new card's grid is laid out from
            // scratch.
            _tuneCols = -1;
            _tuneGrid = new Grid { ColumnSpacing = 12, RowSpacing = 12, HorizontalAlignment = HorizontalAlignment.Stretch };
            // The handler is attached to the new grid, so the tiles reflow whenever the page width
            // changes.
            _tuneGrid.SizeChanged += (_, e) => ReflowTune(e.NewSize.Width);
            foreach (var k in st.Knobs) AddTuneTile(VendorKnobRow(st, k));
            if (st.Fan) { AddTuneTile(FanRow(st.FanPercent, st)); SetFanBadges(st.FanMode); }
            // Reset tile sits in the same grid as the tuned values.
            AddTuneTile(VendorResetTile(st, host, note, card));
            host.Children.Add(_tuneGrid);
            // Width 0 gives the tiles a first layout before any SizeChanged has arrived.
            ReflowTune(0);
        }
        catch (Exception ex) { ShowPageError(ex); }
    }
#endregion
    private async Task LoadProfileAsync()
    {
        // With no selection, or a tag that isn't a Profile, the method returns without doing
        // anything.
        object prof = (_profileBox as Selector)?.SelectedItem is ComboBoxItem it ? it.Tag : null;
        var profile = prof as GpuOcProfiles.Profile;
        if (profile == null) return;
        try
        {
            if (!await ConfirmTuneAsync().ConfigureAwait(true)) return;
            string r = GpuOcProfiles.Apply(profile, _gpuName);
            // When the result isn't "ok", the sliders are left untouched, so they still show what
            // the card was last given.
            if (r != "ok") { ShowTuneResult(r); return; }
            // Keep the sliders' change handlers from re-applying while the profile is set.
            _profileLoading = true;
            try
            {
                // A negative Power leaves the power slider alone. A Clock of 0 or less moves the
                // clock slider to its Maximum, so Clock 0 with a Maximum of 2500 sets it to 2500.
                if (profile.Power >= 0) SetSlider(_powerSlider, profile.Power);
                SetSlider(_coreSlider, profile.Core);
                SetSlider(_memSlider, profile.Mem);
                if (_clockSlider != null) SetSlider(_clockSlider, profile.Clock > 0 ? profile.Clock : (int)_clockSlider.Maximum);
            }
            finally { _profileLoading = false; }
            // Carry the profile's own recorded peak as the first pass.
            _passPeak = (profile.PeakTempC, profile.PeakCoreMhz);
            SyncBootSwitch();
            RefreshLive();
            if (_tuneStatus != null)
            {
                _tuneStatus.Text = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Core.LangExtension.Get("gpu_prof_loaded", "Loaded profile {0}."), profile.Name);
                _tuneStatus.Foreground = BrushOf("SwMutedBrush");
            }
        }
        catch (Exception ex) { ShowPageError(ex); }
    }

}
