/*
 * Builds two parts of a GPU tuning page. The first is a boot-test card that benches the current
 * offset sliders and lets a passing curve be applied at logon. The second is a profiles panel that
 * lists, loads, deletes and saves tested curves for the current card. Both read the single record
 * in GpuBootTune. SyncBootSwitch and RefreshProfileGate recompute which controls are enabled from
 * whether the sliders still match that record. The _bootTesting, _bootSync and _profileLoading
 * flags keep test runs, programmatic switch changes and profile loads from re-triggering that
 * bookkeeping. ApplyCurve writes values to the driver, both from the sliders and at startup
 * through ApplyBootTune.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using lanneren.Core;

namespace lanneren.Views
{
    public sealed partial class OptimizeGpuV : UserControl
    {
        private FrameworkElement BootRow()
        {
            var test = new Button
            {
                Content = LangExtension.Get("gpu_boot_test"),
                Style = TryStyle("SwAccentButton"),
                MinHeight = 36, MinWidth = 120, VerticalAlignment = VerticalAlignment.Center,
            };
            // The returned task is discarded. RunBootTestAsync guards against re-entry itself and
            // restores the button in its finally block.
            test.Click += (_, _) => _ = RunBootTestAsync(test);
            var sw = new ToggleSwitch { OnContent = "", OffContent = "", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
            // SyncBootSwitch sets IsOn from code while _bootSync is true, and that raises Toggled.
            // The guard keeps those programmatic changes from being written back to GpuBootTune as
            // if the user had flipped the switch.
            sw.Toggled += (_, _) =>
            {
                if (_bootSync) return;
                if (sw.IsOn) RefreshProfileGate();
                GpuBootTune.SetOn(sw.IsOn);
            };
            // The field is stored before syncing so SyncBootSwitch can set the switch from the
            // saved record at once. The switch starts disabled unless the sliders match that
            // record.
            _bootSwitch = sw;
            SyncBootSwitch();
            var switchLabel = new TextBlock
            {
                Text = LangExtension.Get("gpu_boot_switch"),
                Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            };
            sw.Margin = new Thickness(0, 0, 8, 0);
            var switchPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 0),
                Children = { sw, switchLabel },
            };
            // The test button fills the star column and shrinks as needed. The check info keeps
            // its natural width in the auto column beside it.
            test.HorizontalAlignment = HorizontalAlignment.Stretch;
            test.MinWidth = 0;
            var actions = new Grid { VerticalAlignment = VerticalAlignment.Center };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.Children.Add(test);
            var check = CheckInfo();
            Grid.SetColumn(check, 1);
            actions.Children.Add(check);
            // Rows: 0 is the title, 1 the hint, 2 an empty star filler, 3 the actions and 4 the
            // switch. No child is placed in row 2.
            var card = new Grid { VerticalAlignment = VerticalAlignment.Stretch };
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Flex filler: pushes the actions and the switch to the bottom of the card.
            card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 8 });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var title = new TextBlock
            {
                Text = LangExtension.Get("gpu_boot_title"),
                Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
            };
            var hint = Hint(LangExtension.Get("gpu_boot_note"));
            hint.Margin = new Thickness(0, 2, 0, 0);
            hint.FontSize = 12; // caption size, same as the row hints elsewhere
            Grid.SetRow(title, 0);
            Grid.SetRow(hint, 1);
            Grid.SetRow(actions, 3);
            Grid.SetRow(switchPanel, 4);
            card.Children.Add(title);
            card.Children.Add(hint);
            card.Children.Add(actions);
            card.Children.Add(switchPanel);
            return card;
        }

        // Bench → verify → save. Only a load that passes the probe and round-trips against the
        // driver's readback becomes eligible for 'apply at logon'; everything else disables it.
        private async Task RunBootTestAsync(Button test)
        {
            // Re-entry guard: a second click while a test runs, or a click before the offset sliders
            // and status exist, does nothing. A card without a power limit has no power slider and
            // tests without one, as the curve it saves (power -1) and its match allow.
            if (_bootTesting || _coreSlider == null || _memSlider == null || _tuneStatus == null) return;
            // The flag is set and the button disabled before any await, so a second click during
            // the awaits below is rejected by the guard.
            _bootTesting = true;
            test.IsEnabled = false;
            _tuneStatus.Text = LangExtension.Get("gpu_boot_testing");
            _tuneStatus.Foreground = BrushOf("SwMutedBrush");
            // Logon apply is switched off before testing, so an aborted or failed run never leaves
            // an old curve armed. Only a pass turns it back on.
            GpuBootTune.SetOn(false);
            // The whole test holds the exclusive driver-settings slot: an overlapping run flattens the
            // other one's sliders to driver defaults and saves a curve that was never actually tested.
            var bench = GpuOperationLocks.TryClaim(GpuOperationLocks.Bench(_gpuName));
            // When the slot is held elsewhere, this path resets the flag, button and switch
            // exactly as the finally block below would.
            if (bench == null)
            {
                _tuneStatus.Text = LangExtension.Get("gpu_bench_busy");
                _tuneStatus.Foreground = BrushOf("SwWarnBrush");
                GpuBootTune.SetOn(false);
                _bootTesting = false;
                test.IsEnabled = true;
                SyncBootSwitch();
                return;
            }
            try
            {
                await RunBootTestCoreAsync(test);
            }
            finally
            {
                // The finally block runs even if the core test throws, so the driver slot is
                // always released and the button re-enabled. SyncBootSwitch then reconciles the
                // switch with whatever record the test left behind.
                bench.Dispose();
                _bootTesting = false;
                test.IsEnabled = true;
                SyncBootSwitch();
            }
        }

        // Pushes every present slider to the driver and returns the worst result.
        private string ApplySliders() => ApplyCurve(_gpuName,
            _powerSlider == null ? null : SliderValue(_powerSlider),
            _coreSlider == null ? null : SliderValue(_coreSlider),
            _memSlider == null ? null : SliderValue(_memSlider),
            _clockSlider == null ? null : ClockValue());

        // Writes each value given to the card; a missing one (no slider for it) is left alone.
        private static string ApplyCurve(string gpu, int? power, int? core, int? mem, int? clock)
        {
            // Each driver result is folded into worst through GpuMath.Worst, starting from "ok".
            // The method returns the most severe outcome, not the last one.
            var worst = "ok";
            if (power != null) Lift(NvmlGpu.TrySetPower(power.Value, gpu));
            if (core != null) Lift(NvmlGpu.TrySetCore(core.Value, gpu));
            if (mem != null) Lift(NvmlGpu.TrySetMem(mem.Value, gpu));
            // No cap asked for: a card that cannot lock clocks has none to take off (as GpuOcProfiles.Apply).
            if (clock != null) { var l = NvmlGpu.TrySetClockLimit(clock.Value, gpu); Lift(clock <= 0 && l == "unsupported" ? "ok" : l); }
            return worst;

            // The local function captures and updates worst, so each Lift call sees the result
            // folded so far.
            void Lift(string r) { worst = Core.GpuMath.Worst(worst, r); }
        }

        /// <summary>At start: the saved logon curve, when it is switched on and the licence opens the page, goes onto its card ("" otherwise).</summary>
        internal static string ApplyBootTune() => AppCurrent?.HasProCatalogAccess() == true && GpuBootTune.Read() is { On: true } s
            ? ApplyCurve(s.Gpu, s.Power > 0 ? s.Power : null, s.Core, s.Mem, s.Clock)
            : "";

        // === Profiles ===========================================================================
        // A curve that passed the load probe, remembered per card so one click can put it back.

        private FrameworkElement ProfilesRow()
        {
            // The 8-pixel spacing separates every child. The hint below uses a negative top margin
            // to sit closer to the title.
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock
            {
                Text = LangExtension.Get("gpu_prof_title", "Profiles"),
                Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
            });
            var hint = Hint(LangExtension.Get("gpu_prof_hint", ""));
            hint.FontSize = 12;
            // A top margin of -6 against a spacing of 8 leaves about 2 pixels between title and
            // hint, matching the boot card's hint margin.
            hint.Margin = new Thickness(0, -6, 0, 0);
            panel.Children.Add(hint);
            _profileBox = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                PlaceholderText = LangExtension.Get("gpu_prof_pick", "Pick a profile"),
            };
            panel.Children.Add(_profileBox);
            var load = new Button { Content = LangExtension.Get("gpu_prof_load", "Load"), Style = TryStyle("SwAccentButton") };
            var delete = new Button { Content = LangExtension.Get("gpu_prof_delete", "Delete"), Style = TryStyle("SwGhostButton") };
            load.Click += async (_, _) => await LoadProfileAsync();
            delete.Click += async (_, _) => await DeleteProfileAsync();
            _profileLoad = load;
            _profileDelete = delete;
            panel.Children.Add(TwoButtons(load, delete));
            _profileName = new TextBox
            {
                PlaceholderText = LangExtension.Get("gpu_prof_name", "Profile name"),
                MaxLength = 32,
                Margin = new Thickness(0, 6, 0, 0),
            };
            // Each keystroke re-evaluates whether Save may be enabled.
            _profileName.TextChanged += (_, _) => RefreshProfileGate();
            panel.Children.Add(_profileName);
            _profileSave = new Button
            {
                Content = LangExtension.Get("gpu_prof_save", "Save profile"),
                Style = TryStyle("SwGhostButton"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 36,
            };
            _profileSave.Click += (_, _) => SaveProfile();
            panel.Children.Add(_profileSave);
            _profileGate = new TextBlock
            {
                Foreground = BrushOf("SwWarnBrush"), FontFamily = FontFrom("SwFont"), FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            };
            panel.Children.Add(_profileGate);
            // The list is filled with nothing selected. The gate is evaluated once so Save starts
            // disabled until a tested curve and a name exist.
            FillProfiles(null);
            RefreshProfileGate();
            return panel;
        }

        /// <summary>
        /// Splits a row into two equal star columns. Setting MinWidth to 0 lets each button shrink
        /// to half the width instead of overflowing.
        /// </summary>
        private static Grid TwoButtons(Button first, Button second)
        {
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foreach (var (button, column) in new[] { (first, 0), (second, 1) })
            {
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.MinHeight = 36;
                button.MinWidth = 0;
                Grid.SetColumn(button, column);
                grid.Children.Add(button);
            }
            return grid;
        }

        /// <summary>
        /// Builds one combo entry. For example, power 250 and clock 1800 add "  ·  250 W  ·  ≤1800
        /// MHz". A power of -1 (no power slider) and a clock of 0 (no cap) are simply left out.
        /// </summary>
        internal static string ProfileLabel(GpuOcProfiles.Profile p)
        {
            var label = p.Name + "  ·  " + SignedMhz(p.Core) + " / " + SignedMhz(p.Mem);
            if (p.Power >= 0) label = label + "  ·  " + p.Power.ToString(CultureInfo.InvariantCulture) + " W";
            if (p.Clock > 0) label = label + "  ·  ≤" + p.Clock.ToString(CultureInfo.InvariantCulture) + " MHz";
            if (p.PeakTempC > 0) label = label + "  ·  max " + p.PeakTempC.ToString(CultureInfo.InvariantCulture) + " °C";
            return label;
        }

        /// <summary>
        /// Rebuilds the list from scratch for _gpuName. The name match ignores case under the
        /// current culture, and if several profiles match, the last one stays selected.
        /// </summary>
        private void FillProfiles(string? select)
        {
            if (_profileBox == null) return;
            _profileBox.Items.Clear();
            foreach (var p in GpuOcProfiles.For(_gpuName))
            {
                var item = new ComboBoxItem { Content = ProfileLabel(p), Tag = p };
                _profileBox.Items.Add(item);
                if (select != null && string.Equals(p.Name, select, StringComparison.CurrentCultureIgnoreCase))
                    _profileBox.SelectedItem = item;
            }
            // With no profiles, the box, Load and Delete are all disabled and the placeholder
            // switches to the empty-list text.
            _profileBox.IsEnabled = _profileBox.Items.Count > 0;
            if (_profileLoad != null) _profileLoad.IsEnabled = _profileBox.IsEnabled;
            if (_profileDelete != null) _profileDelete.IsEnabled = _profileBox.IsEnabled;
            _profileBox.PlaceholderText = LangExtension.Get(_profileBox.Items.Count > 0 ? "gpu_prof_pick" : "gpu_prof_none",
                _profileBox.Items.Count > 0 ? "Pick a profile" : "No saved profiles yet");
        }

        /// <summary>
        /// Compares against the single saved boot record only. A curve counts as tested only if it
        /// is the one the last passing test stored.
        /// </summary>
        private bool SlidersTested()
        {
            var saved = Core.GpuBootTune.Read();
            return saved.HasValue && SlidersMatch(saved.Value);
        }

        // Save stays disabled until the sliders match the tested curve and a name is typed.
        private void RefreshProfileGate()
        {
            // Returns early until ProfilesRow has built all three controls. Calls from
            // SyncBootSwitch can arrive before that.
            if (_profileSave == null || _profileGate == null || _profileName == null) return;
            var tested = SlidersTested();
            var named = _profileName.Text.Trim().Length > 0;
            _profileSave.IsEnabled = tested && named;
            // The missing test is reported before the missing name. When both conditions hold, the
            // text is empty and the gate collapses.
            _profileGate.Text = !tested ? LangExtension.Get("gpu_prof_need_test", "") : named ? "" : LangExtension.Get("gpu_prof_need_name", "");
            _profileGate.Foreground = BrushOf(tested ? "SwMutedBrush" : "SwWarnBrush");
            _profileGate.Visibility = _profileGate.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SaveProfile()
        {
            // These checks repeat the gate's conditions so a stale enabled state cannot save an
            // untested or unnamed curve.
            if (_profileName == null || _coreSlider == null || _memSlider == null || !SlidersTested()) return;
            var name = _profileName.Text.Trim();
            if (name.Length == 0) return;
            // Power is stored as -1 when the card has no power slider. ProfileLabel hides it and
            // ApplyBootTune skips the power write for that value.
            GpuOcProfiles.AppendForGpu(new GpuOcProfiles.Profile(name, _gpuName,
                _powerSlider == null ? -1 : SliderValue(_powerSlider),
                SliderValue(_coreSlider), SliderValue(_memSlider),
                _passPeak.PowerW, _passPeak.CoreMhz, DateTime.UtcNow, ClockValue()));
            // Clearing the name fires TextChanged, which disables Save again through
            // RefreshProfileGate. The refill then selects the new entry by name.
            _profileName.Text = "";
            FillProfiles(name);
            if (_tuneStatus != null)
            {
                _tuneStatus.Text = string.Format(CultureInfo.CurrentCulture, LangExtension.Get("gpu_prof_saved", "Saved profile {0}."), name);
                _tuneStatus.Foreground = BrushOf("SwMutedBrush");
            }
        }


        /// <summary>
        /// Does nothing during a test or a profile load, because those set the sliders themselves.
        /// </summary>
        private void NoteBootDrift()
        {
            if (_bootTesting || _profileLoading || _bootSwitch == null) return;
            var wasOn = _bootSwitch.IsOn;
            var saved = GpuBootTune.Read();
            // The stored flag is only cleared when the switch was on and the sliders have left the
            // saved curve. The record itself is kept, so moving back re-enables the switch.
            if (wasOn && saved.HasValue && !SlidersMatch(saved.Value)) GpuBootTune.SetOn(false);
            SyncBootSwitch();
            // The stale warning appears only when this call turned an armed switch off, not when
            // it was already off.
            if (wasOn && !_bootSwitch.IsOn && _tuneStatus != null)
            {
                _tuneStatus.Text = LangExtension.Get("gpu_boot_stale");
                _tuneStatus.Foreground = BrushOf("SwWarnBrush");
            }
        }

        private void SyncBootSwitch()
        {
            RefreshProfileGate();
            if (_bootSwitch == null) return;
            var saved = GpuBootTune.Read();
            var match = saved.HasValue && SlidersMatch(saved.Value);
            // Programmatic changes are bracketed by _bootSync so the Toggled handler ignores them.
            _bootSync = true;
            _bootSwitch.IsEnabled = match;
            // The null-forgiving operator holds here because match is true only when
            // saved.HasValue is true.
            _bootSwitch.IsOn = match && saved!.Value.On;
            _bootSync = false;
        }

        private bool SlidersMatch(GpuBootTune.Saved saved)
        {
            // A card without a power slider passes the saved power back into the comparison, so
            // power always compares equal. The boolean flag also tells Same that power was not set
            // from a slider.
            if (_coreSlider == null || _memSlider == null) return false;
            return GpuBootTune.Same(saved, _gpuName,
                _powerSlider == null ? saved.Power : SliderValue(_powerSlider),
                SliderValue(_coreSlider), SliderValue(_memSlider),
                _powerSlider != null, ClockValue());
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default. A value of 2.5 becomes 2 and 3.5 becomes
        /// 4.
        /// </summary>
        private static int SliderValue(Slider slider) => (int)Math.Round(slider.Value);

        private static void SetSlider(Slider? slider, int value)
        {
            if (slider == null) return;
            // A null slider is ignored. Out-of-range values are clamped, so 300 on a slider with a
            // maximum of 250 sets 250.
            slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);
        }
    }
}
