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
            // The task is discarded, so RunBootTestAsync must handle all of its own state,
            // including the re-enabling of this button.
            test.Click += (_, _) => _ = RunBootTestAsync(test);
            var sw = new ToggleSwitch { OnContent = "", OffContent = "", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
            sw.Toggled += (_, _) =>
            {
                // SyncBootSwitch sets _bootSync while it moves the switch itself, so a change made
                // in code returns here and is never written back to GpuBootTune as a user choice.
                if (_bootSync) return;
                // The profile gate is refreshed before the switch state is stored, so Save
                // reflects whether the sliders still match the tested curve.
                if (sw.IsOn) RefreshProfileGate();
                GpuBootTune.SetOn(sw.IsOn);
            };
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
            test.HorizontalAlignment = HorizontalAlignment.Stretch;
            test.MinWidth = 0;
            var actions = new Grid { VerticalAlignment = VerticalAlignment.Center };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.Children.Add(test);
            var check = CheckInfo();
            Grid.SetColumn(check, 1);
            actions.Children.Add(check);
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
            // Re-entry guard: a second click while a test runs, or a click before the sliders and
            // status exist, does nothing.
            if (_bootTesting || _powerSlider == null || _coreSlider == null || _memSlider == null || _tuneStatus == null) return;
            _bootTesting = true;
            test.IsEnabled = false;
            _tuneStatus.Text = LangExtension.Get("gpu_boot_testing");
            _tuneStatus.Foreground = BrushOf("SwMutedBrush");
            // Logon apply is switched off before anything is touched, so any failure path below
            // leaves it off unless the test reaches the end.
            GpuBootTune.SetOn(false);
            // The whole test holds the exclusive driver-settings slot: an overlapping run flattens the
            // other one's sliders to driver defaults and saves a curve that was never actually tested.
            var bench = GpuOperationLocks.TryClaim(GpuOperationLocks.Bench(_gpuName));
            // A null claim means another operation holds the bench slot for this card. The
            // try/finally below has not started yet, so this branch resets the flag, the button
            // and the switch itself.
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
                // The slot is released and the button re-enabled even if the core test throws.
                bench.Dispose();
                _bootTesting = false;
                test.IsEnabled = true;
                SyncBootSwitch();
            }
        }

        private async Task RunBootTestCoreAsync(Button test)
        {
            // The tested card and values are captured before the first await. Later lines compare
            // against them, and the sliders are changed by the probe.
            var testedGpu = _gpuName;
            var power = SliderValue(_powerSlider!);
            var core = SliderValue(_coreSlider!);
            var mem = SliderValue(_memSlider!);
            var testedClock = ClockValue();

            var powerNow = _powerSlider?.Value ?? NvmlGpu.GetPowerLimitW(null);
            var preheat = await GpuLoadProbe.CurrentTempAsync();
            // Warm the card up first when a power target is available.
            if (powerNow > 0 && (NvmlGpu.TrySetPower((int)powerNow, null) == NvmlGpu.ApplyResult.Ok || preheat >= 65))
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(15, powerNow / 10d)));
            var current = new GpuCurve(power, core, mem);
            var curves = GpuLoadProbe.Escalate(current);
            // Under a debugger the thresholds drop from 82 + 10 = 92 to 78 + 8 = 86, so the rung
            // trimming below triggers at a lower peak.
            var pre = Debugger.IsAttached ? 78 : 82;
            var used = Debugger.IsAttached ? 8 : 10;
            // Trimming only happens when the hottest rung reaches that threshold. Otherwise the
            // full escalation runs.
            if (curves.Count > 0 && curves[^1].Peak >= pre + used)
            {
                var budget = GpuLoadProbe.PeakBudget(GpuLoadProbe.BalancedTempC);
                // A card already near the peak budget only runs the rungs that still fit.
                if (preheat >= budget) curves = [curves[^1]];
                else if (preheat >= budget - used) curves = [curves[0]];
                else curves = [.. curves.Where(c => c.Peak < preheat + used)];
                // When the filter leaves nothing, a fixed ladder is used so that curves[0] and
                // curves[^1] below never index an empty list.
                if (curves.Count == 0) curves = Debugger.IsAttached
                    ? [new GpuCurve(-1, 120, 100), new GpuCurve(-1, 170, 140)]
                    : [new GpuCurve(-1, 220, 140), new GpuCurve(-1, 330, 200), new GpuCurve(-1, 420, 250), new GpuCurve(-1, 520, 300)];
            }
            FormatSpec.Add($"boot: probe curves n={curves.Count} pre={preheat} first=({curves[0].Core:+#;-#;0},{curves[0].Mem:+#;-#;0}) last peak={curves[^1].Peak}");
            const long second = 1000L * TimeSpan.TicksPerMillisecond;
            // Each rung is weighted as its own duration plus 2 s and 4 s of margin. For example,
            // three 30 s rungs give 3 × 36 s = 108 s.
            var weight = curves.Sum(c => c.Duration.Ticks + 2 * second + 4 * second);
            var started = DateTime.UtcNow;
            var gate = new ProbeGate
            {
                TotalMs = (int)Math.Ceiling((GpuLoadProbe.StabilityTicks
                    + Math.Max((long)curves.Count * (2 * second + 4 * second), weight)) * 1000d
                    / TimeSpan.TicksPerSecond),
                Planned = false,
            };
            // The previous pass peak is cleared so a profile saved after a failed test cannot
            // carry an old peak.
            _passPeak = default;
            var dialog = BuildProbeDialog(gate);
            PaintProbe(gate, started);
            var timer = this.DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(0.25);
            timer.Tick += (_, _) => PaintProbe(gate, started);
            timer.Start();

            GpuLoadTester.LoadProbeResult probe;
            try { probe = await GpuLoadProbe.ProbeAsync(_gpuName, apply: true, schedule: curves); }
            finally { timer.Stop(); gate.Done = true; dialog.Hide(); }
            if (probe.Outcome == GpuLoadTester.LoadProbeOutcome.Stable && probe.PeakTempC > 0)
            {
                // The setting is useless if the screen stops answering while it is applied.
                var alive = await GpuSession.ProveAliveAsync(_gpuName, Core.GpuCrash.Read());
                if (!alive)
                {
                    var paused = NvmlGpu.CalibratePause(_gpuName);
                    probe = new GpuLoadTester.LoadProbeResult(
                        GpuLoadTester.LoadProbeOutcome.NotApplied, null, null, probe.PeakTempC, 0, 0,
                        probe.Cards, $"Crash watchdog lost the screen for {paused.PausedMs / 1000d:0.0}s. Nothing was saved.");
                    FormatSpec.Add($"boot: probe passed, watchdog lost the screen {paused.PausedMs}ms — nothing saved");
                }
            }
            _bootTesting = false;
            test.IsEnabled = true;

            // The probe applied its own rung curves. The sliders go back to the values that were
            // tested before any comparison or save.
            SetSlider(_powerSlider, power);
            SetSlider(_coreSlider, core);
            SetSlider(_memSlider, mem);
            if (probe.Cards.HasValue)
            {
                var r = probe.Cards.Value;
                // No samples maps to (-1, -1) rather than (0, 0), so a saved profile can tell "not
                // measured" apart from a zero reading.
                _passPeak = r.Samples == 0 ? ((int Peak, int Load))(-1, -1)
                    : (Peak: r.PeakCores, Load: (int)Math.Round(r.MeanLoadPct));
            }
            // Driver safety notes are reported even on a clean pass.
            var note = NvmlGpu.SafetyNotes();
            FormatSpec.Add($"boot: probe {probe.Outcome}: {probe.Reason}" + (note.Length > 0 ? $" ({note})" : ""));
            // Only happens with a debugger attached, no replay task installed, and a non-stable
            // outcome. In any other case residual is null and the normal paths run.
            var residual = Debugger.IsAttached && !GpuBootReplay.Has()
                && probe.Outcome != GpuLoadTester.LoadProbeOutcome.Stable
                ? DebugPersistBootTest(testedGpu, note)
                : null;
            if (residual != null)
            {
                (_tuneStatus.Text, _tuneStatus.Foreground) = (residual, BrushOf("SwMutedBrush"));
                GpuBootTune.SetOn(false);
                SyncBootSwitch();
                RefreshProfileGate();
                return;
            }
            if (probe.Outcome != GpuLoadTester.LoadProbeOutcome.Stable)
            {
                _tuneStatus.Text = string.Format(CultureInfo.CurrentCulture,
                    (note.Length > 0 ? LangExtension.Get("gpu_boot_fail_noted") : LangExtension.Get("gpu_boot_fail")),
                    CleanReason(probe.Reason), note);
                _tuneStatus.Foreground = BrushOf("SwWarnBrush");
                GpuBootTune.SetOn(false);
                SyncBootSwitch();
                RefreshProfileGate();
                return;
            }
            _lastGpuClock = ClockValue();
            // The clock is captured first because CommitSliders and the later apply use
            // _lastGpuClock. Nothing is saved unless the commit succeeds.
            if (!CommitSliders(CancellationToken.None))
            {
                _tuneStatus.Text = string.Format(CultureInfo.CurrentCulture, LangExtension.Get("gpu_boot_fail"), CleanReason(probe.Reason), note + "read-back failed");
                _tuneStatus.Foreground = BrushOf("SwWarnBrush");
                GpuBootTune.SetOn(false);
                SyncBootSwitch();
                RefreshProfileGate();
                return;
            }
            // The tuning is saved before the replay task is installed, so the task never runs
            // without a stored curve.
            GpuBootTune.Save(_gpuName, power, core, mem, testedClock, probe.PeakTempC);
            GpuBootReplay.Install();
            this._actLogSnapshot = GpuCrash.LogStats();
            // The same debugger-only early exit as above. Here it re-applies the tested values and
            // leaves logon apply off.
            var backoff = Debugger.IsAttached && !GpuBootReplay.Has() ? DebugPersistBootTest(testedGpu, note) : null;
            if (backoff != null)
            {
                (_tuneStatus.Text, _tuneStatus.Foreground) = (backoff, BrushOf("SwMutedBrush"));
                SetSlider(_powerSlider, power);
                SetSlider(_coreSlider, core);
                SetSlider(_memSlider, mem);
                // The clock slider is only restored when a positive clock was tested.
                if (testedClock > 0 && _clockSlider != null) ((RangeBase)_clockSlider).Value = testedClock;
                // Values are only committed when the tested card is still the selected device.
                if (!string.IsNullOrEmpty(testedGpu) && (_gpu == null || _gpu.Name == testedGpu)) CommitSliders(CancellationToken.None);
                GpuBootTune.SetOn(false);
                SyncBootSwitch();
                RefreshProfileGate();
                return;
            }
            // 'Applied' is only said once the scheduled task actually exists.
            var persisted = GpuBootReplay.Has();
            _flashDone = true;
            _quickDone = true;
            _restoreNote = null;
            // An anchor exists only when the replay task exists, no debugger is attached, and the
            // clock limit actually applied. Otherwise the stored clamp is removed on line 265.
            var at = persisted && !Debugger.IsAttached
                && NvmlGpu.TrySetClockLimit(_lastGpuClock, _gpuName) == NvmlGpu.ApplyResult.Ok
                ? NvmlGpu.Fingerprint(_gpuName) : null;
            if (at != null) GpuClampBoot.Save(at, _lastGpuClock);
            // Reports a back-off when the applied clock is unlimited or above the tested clock.
            // For example, tested 1800 with applied 1900 gives true, and tested 1800 with applied
            // 0 also gives true.
            var backedOff = testedClock > 0 && (_lastGpuClock <= 0 || _lastGpuClock > testedClock);
            if (at == null && !Debugger.IsAttached) GpuClampBoot.Remove();
            FormatSpec.Add($"boot: anchor at start card={_gpuName}, applying clock {_lastGpuClock} (dialog settings)");
            var applied = lanneren.Services.GpuService.ApplyInMemory(_gpuName, power, core, mem, at?.Gpu, at?.VramMb,
                _lastGpuClock, Core.GpuPstateAsk.From(_lastGpuPstates));
            FormatSpec.Add($"boot: anchor at APPLY result reason={applied.LimitReason} persistent={applied.PersistentClock}MHz at={applied.AtLogonAnchor?.Gpu ?? "null"}"
                + (Debugger.IsAttached ? " (debugger: ONLOGON disabled, task history untouched)" : ""));
            _tuneStatus.Text = string.Format(CultureInfo.CurrentCulture,
                    LangExtension.Get(persisted ? "gpu_boot_applied" : "gpu_boot_applied_warn"),
                    testedClock > 0
                        ? string.Format(CultureInfo.InvariantCulture, " (≤{0} MHz)", testedClock)
                        : "") +
                    SafeTuneNoteDigits(probe.Reason, note, applied.LimitReason) +
                    (backedOff ? $" {string.Format(CultureInfo.CurrentCulture, LangExtension.Get("gpu_tune_backoff"), ClockSuffix())}" : "");
            _tuneStatus.Foreground = BrushOf("SwMutedBrush");
            NoteClampOutcome();
            SyncBootSwitch();
        }

        /// <summary>
        /// Builds the progress dialog and wires its bar, time-left text and stress panel into gate,
        /// which PaintProbe updates.
        /// </summary>
        private ContentDialog BuildProbeDialog(ProbeGate gate)
        {
            var bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = gate.TotalMs,
                Value = 0,
                Height = 8,
            };
            var left = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0),
                Foreground = BrushOf("SwFgBrush"),
                FontFamily = FontFrom("SwFont"),
                FontSize = 14,
            };
            bar.VerticalAlignment = VerticalAlignment.Center;
            gate.Bar = bar;
            gate.Stress = new GpuStressPanel();
            gate.Left = left;
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(bar);
            Grid.SetColumn(left, 1);
            row.Children.Add(left);
            var content = new StackPanel { Spacing = 14, MinWidth = 440 };
            content.Children.Add(gate.Stress.Root);
            content.Children.Add(row);
            var dialog = new ContentDialog
            {
                Title = LangExtension.Get("gpu_probe_title"),
                Content = content,
                CloseButtonText = LangExtension.Get("gpu_probe_close"),
                XamlRoot = XamlRoot,
            };
            // The stress panel is disposed when the dialog closes, whether the user closed it or
            // Hide was called.
            dialog.Closing += (_, _) => gate.Stress.Dispose();
            return dialog;
        }

        private void PaintProbe(ProbeGate gate, DateTime started)
        {
            var now = DateTime.UtcNow;
            var elapsed = Math.Max(0, (now - started).TotalMilliseconds);
            // An unplanned total is only an estimate: once it runs out, push it out again so the
            // bar never sits full while the probe is still working.
            var planned = gate.Planned;
            // A total below 1 ms falls back to the probe's maximum duration.
            var total = gate.TotalMs < 1
                ? GpuLoadProbe.MaxSeconds * 1000d : gate.TotalMs;
            // Within 200 ms of the estimate, the total moves to 27.8 s past now. For example, at
            // 60 000 ms elapsed the total becomes 87 800 ms.
            if (!planned && elapsed + 200 >= total)
                total = elapsed + 20000d + 7800d;
            if (elapsed > total) elapsed = total;
            if (gate.Bar is not null)
            {
                var shown = Math.Min(elapsed, total);
                // Value is lowered before Maximum shrinks, so the bar never holds a value above
                // its maximum.
                if (gate.Bar.Value > total) gate.Bar.Value = shown;
                gate.Bar.Maximum = total;
                gate.Bar.Value = shown;
            }
            if (gate.Left is not null)
            {
                // Remaining time is rounded up to whole seconds. For example, 74 200 ms left shows
                // "1:15".
                var seconds = (int)Math.Ceiling(Math.Max(0, total - elapsed) / 1000d);
                var left = $"{seconds / 60}:{seconds % 60:00}";
                gate.Left.Text = string.Format(CultureInfo.CurrentCulture, LangExtension.Get("gpu_probe_left", "{0}"), left);
            }
            // Once Done is set, no more sensor reads are made, even if a queued tick still fires.
            if (gate.Stress is null || gate.Done) return;
            var snap = NvmlGpu.TryReadNamed(_gpuName);
            // Temp is first: the budget is defined in degrees and the degrees must be on screen.
            gate.Stress.Push(
                Loads.ReadTempC(snap), Loads.ReadCore(snap), Loads.ReadMem(snap),
                Loads.ReadLoad(snap), Loads.ReadPower(snap));
        }

        // Pushes every present slider to the driver and returns the worst result.
        private string ApplySliders()
        {
            // Starts at "ok" and only gets worse, so with no sliders present the result is "ok".
            var worst = "ok";
            if (_powerSlider != null) Lift(NvmlGpu.TrySetPower(SliderValue(_powerSlider), _gpuName));
            if (_coreSlider != null) Lift(NvmlGpu.TrySetCore(SliderValue(_coreSlider), _gpuName));
            if (_memSlider != null) Lift(NvmlGpu.TrySetMem(SliderValue(_memSlider), _gpuName));
            // Clock is always written explicitly on this path.
            if (_clockSlider != null) Lift(NvmlGpu.TrySetClockLimit(ClockValue(), _gpuName));
            return worst;

            void Lift(NvmlGpu.ApplyResult r) { worst = Core.GpuMath.Worst(worst, r); }
        }

        // === Profiles ===========================================================================
        // A curve that passed the load probe, remembered per card so one click can put it back.

        private FrameworkElement ProfilesRow()
        {
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock
            {
                Text = LangExtension.Get("gpu_prof_title", "Profiles"),
                Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
            });
            var hint = Hint(LangExtension.Get("gpu_prof_hint", ""));
            hint.FontSize = 12;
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
            FillProfiles(null);
            RefreshProfileGate();
            return panel;
        }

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

        internal static string ProfileLabel(GpuOcProfiles.Profile p)
        {
            // Example: "Daily  ·  +150 MHz / +500 MHz  ·  250 W  ·  ≤1900 MHz". Power is shown
            // when 0 or more, while clock and peak are shown only when above 0.
            var label = p.Name + "  ·  " + SignedMhz(p.Core) + " / " + SignedMhz(p.Mem);
            if (p.Power >= 0) label = label + "  ·  " + p.Power.ToString(CultureInfo.InvariantCulture) + " W";
            if (p.Clock > 0) label = label + "  ·  ≤" + p.Clock.ToString(CultureInfo.InvariantCulture) + " MHz";
            if (p.PeakTempC > 0) label = label + "  ·  max " + p.PeakTempC.ToString(CultureInfo.InvariantCulture) + " °C";
            return label;
        }

        private void FillProfiles(string? select)
        {
            if (_profileBox == null) return;
            _profileBox.Items.Clear();
            foreach (var p in GpuOcProfiles.For(_gpuName))
            {
                var item = new ComboBoxItem { Content = ProfileLabel(p), Tag = p };
                _profileBox.Items.Add(item);
                // Names match case-insensitively, so the just-saved profile is selected whatever
                // case it was typed in.
                if (select != null && string.Equals(p.Name, select, StringComparison.CurrentCultureIgnoreCase))
                    _profileBox.SelectedItem = item;
            }
            // With no profiles, the box and both buttons are disabled.
            _profileBox.IsEnabled = _profileBox.Items.Count > 0;
            if (_profileLoad != null) _profileLoad.IsEnabled = _profileBox.IsEnabled;
            if (_profileDelete != null) _profileDelete.IsEnabled = _profileBox.IsEnabled;
            _profileBox.PlaceholderText = LangExtension.Get(_profileBox.Items.Count > 0 ? "gpu_prof_pick" : "gpu_prof_none",
                _profileBox.Items.Count > 0 ? "Pick a profile" : "No saved profiles yet");
        }

        private bool SlidersTested()
        {
            var saved = Core.GpuBootTune.Read();
            return saved.HasValue && SlidersMatch(saved.Value);
        }

        // Save stays disabled until the sliders match the tested curve and a name is typed.
        private void RefreshProfileGate()
        {
            if (_profileSave == null || _profileGate == null || _profileName == null) return;
            var tested = SlidersTested();
            // A name made only of spaces counts as empty.
            var named = _profileName.Text.Trim().Length > 0;
            _profileSave.IsEnabled = tested && named;
            _profileGate.Text = !tested ? LangExtension.Get("gpu_prof_need_test", "") : named ? "" : LangExtension.Get("gpu_prof_need_name", "");
            _profileGate.Foreground = BrushOf(tested ? "SwMutedBrush" : "SwWarnBrush");
            _profileGate.Visibility = _profileGate.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SaveProfile()
        {
            // The tested state is checked again here because the sliders can move between the gate
            // refresh and the click.
            if (_profileName == null || _coreSlider == null || _memSlider == null || !SlidersTested()) return;
            var name = _profileName.Text.Trim();
            if (name.Length == 0) return;
            GpuOcProfiles.Save(new GpuOcProfiles.Profile(name, _gpuName,
                _powerSlider == null ? -1 : SliderValue(_powerSlider),
                SliderValue(_coreSlider), SliderValue(_memSlider),
                _passPeak.Peak, _passPeak.Load, DateTime.UtcNow, ClockValue()));
            // Clearing the name raises TextChanged, which disables Save again until a new name is
            // typed.
            _profileName.Text = "";
            FillProfiles(name);
            if (_tuneStatus != null)
            {
                _tuneStatus.Text = string.Format(CultureInfo.CurrentCulture, LangExtension.Get("gpu_prof_saved", "Saved profile {0}."), name);
                _tuneStatus.Foreground = BrushOf("SwMutedBrush");
            }
        }

        // Loading stages the profile's values, re-runs the load probe, and restores the previous
        // settings if the probe fails.

        private async Task DeleteProfileAsync()
        {
            if (_profileBox?.SelectedItem is not ComboBoxItem { Tag: GpuOcProfiles.Profile p }) return;
            // Only profiles of the current card can be deleted.
            if (_tuneStatus == null || p.Gpu != _gpuName) return; // never erase a profile for another pinned card
            if (_bootTesting || _profileLoading) return;
            using var op = GpuOperationLocks.TryClaim(GpuOperationLocks.Bench(_gpuName));
            if (op == null)
            {
                _tuneStatus.Text = LangExtension.Get("gpu_bench_busy");
                _tuneStatus.Foreground = BrushOf("SwWarnBrush");
                return;
            }
            if (!GpuOcProfiles.Delete(p.Gpu, p.Name))
            {
                await MsgInfoAsync(string.Format(CultureInfo.CurrentCulture, LangExtension.Get("gpu_prof_delete_refused"), p.Name));
                return;
            }
            FillProfiles(null);
            // The count is read after the delete and is reported as the number of pins still held
            // at stock.
            var pinnedCount = GpuOcProfiles.PinsFor(_gpuName).Count;
            var pinHeld = pinnedCount > 0;
            _tuneStatus.Text = string.Format(CultureInfo.CurrentCulture,
                pinHeld ? LangExtension.Get("gpu_prof_deleted_count", "Deleted profile {0}. {1} kept it at stock defaults during a suspension.")
                : LangExtension.Get("gpu_prof_deleted", "Deleted profile {0}."), p.Name, pinnedCount);
            _tuneStatus.Foreground = BrushOf("SwMutedBrush");
        }

        private void NoteBootDrift()
        {
            if (_bootTesting || _profileLoading || _bootSwitch == null) return;
            var wasOn = _bootSwitch.IsOn;
            var saved = GpuBootTune.Read();
            // A switch that is on is turned off when the sliders no longer match the stored curve.
            // The message below is shown only if that actually turned it off.
            if (wasOn && saved.HasValue && !SlidersMatch(saved.Value)) GpuBootTune.SetOn(false);
            SyncBootSwitch();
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
            // The flag suppresses the Toggled handler while the switch is set in code.
            _bootSync = true;
            _bootSwitch.IsEnabled = match;
            // match is true only when saved has a value, so the ! never fails here.
            _bootSwitch.IsOn = match && saved!.Value.On;
            _bootSync = false;
        }

        private bool SlidersMatch(GpuBootTune.Saved saved)
        {
            if (_coreSlider == null || _memSlider == null) return false;
            return GpuBootTune.Same(saved, _gpuName,
                _powerSlider == null ? saved.Power : SliderValue(_powerSlider),
                SliderValue(_coreSlider), SliderValue(_memSlider),
                _powerSlider != null, ClockValue());
        }

        /// <summary>
        /// Slider values are rounded, not truncated. For example, 149.6 becomes 150.
        /// </summary>
        private static int SliderValue(Slider slider) => (int)Math.Round(slider.Value);

        private static void SetSlider(Slider? slider, int value)
        {
            if (slider == null) return;
            // The value is clamped to the slider range, so an out-of-range stored value cannot
            // throw or go past the limits.
            slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);
        }
    }
}
