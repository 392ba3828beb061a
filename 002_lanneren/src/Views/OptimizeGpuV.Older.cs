// stays out of the build: the older generation of OptimizeGpuV's members (NvmlGpu.ApplyResult results,
// the GpuLoadTester/GpuSession/GpuCrash/GpuBootReplay/GpuClampBoot boot test, profile pins, the
// TuneTasks/GpuKnobKind vendor probe). The built generation uses NvmlGpu's string results
// (TrySet* "ok"|"unsupported"|"admin"|"fail"), GpuLoadProbe.Run and GpuVendorTune.ReadAsync; its
// members of the same names are in OptimizeGpuV.cs, OptimizeGpuV.Rows.cs and OptimizeGpuV.Gpu.cs.
// Moved here unchanged from OptimizeGpuV.cs and OptimizeGpuV.Rows.cs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using lanneren.Core;

namespace lanneren.Views
{
    public sealed partial class OptimizeGpuV : UserControl
    {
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

        /// <summary>启动补读供应商调节。</summary>
        private async Task LoadVendorTuneAsync(StackPanel host, FrameworkElement note, string card)
        {
            // The loaded flag is cleared first, so a probe that throws leaves it false and leaves
            // host and note as they were.
            this._vendorLoaded = false;
            GpuVendorTune.State vendor;
            try { vendor = await TuneTasks.ProbeVendorAsync(card); } catch { return; }

            // When the vendor cannot be driven, the knob host is hidden and the explanatory note
            // is shown in its place.
            if (!vendor.Ok)
            {
                host.Visibility = Visibility.Collapsed;
                note.Visibility = Visibility.Visible;
                return;
            }
            // A clock reading of 0 or below counts as having no reading (null), not as a real 0
            // MHz.
            double? reader(GpuKnobKind k) => k switch
            {
                GpuKnobKind.Core => vendor.CoreMhz > 0 ? vendor.CoreMhz : (double?)null,
                GpuKnobKind.Memory => vendor.MemMhz > 0 ? vendor.MemMhz : (double?)null,
                GpuKnobKind.CoreOffset => vendor.CoreOffsetLive,
                GpuKnobKind.MemoryOffset => vendor.MemOffsetLive,
                GpuKnobKind.PowerLimit => vendor.PowerNowW,
                GpuKnobKind.TargetFan => vendor.FanNow is null ? (double?)null : vendor.FanNow.Value,
                _ => (double?)null,
            };

            // Only a result of exactly true maps to "ok"; false or null both map to "unsupported".
            Func<GpuKnobKind, int, Task<string>> writer = async (k, pct) => await vendor.TryApplyAsync(k, pct) is true ? "ok" : "unsupported";
            // The sequence list is rebuilt from scratch so that a reload does not add the same
            // profiles twice. The host's existing children are not cleared here.
            _vendorSeq.Clear();

            foreach (var p in vendor.Profiles())
            {
                vendor.Fill(p, reader, writer);
                _vendorSeq.Add(p.Seq);
                host.Children.Add(VendorKnobRow(vendor, p));
            }
            // The reset tile always comes after every knob row.
            host.Children.Add(VendorResetTile(vendor, host, note, card));
            host.Visibility = Visibility.Visible;
            note.Visibility = Visibility.Collapsed;
            // The flag is set only after all rows and the reset tile exist.
            this._vendorLoaded = true;
        }
    }
}
