/*
 * Shows an overlay card for tuning the GPU read through NvmlGpu, with power-limit, core and memory
 * offset, and fan rows built only for the features that the Tune snapshot reports. A 1500 ms timer
 * drives Refresh, which rebuilds the rows when the feature set changes and otherwise moves each
 * slider toward the hardware value through Push. Each *Hw field holds the last value written or
 * applied for its slider, and int.MinValue means the next reading is accepted without checks.
 * _sync is raised around code-driven slider writes so the row's ValueChanged handler ignores them.
 * Apply and Load buttons send values to the card and report the outcome in StatusText.
 */
using System;
using System.Globalization;
using lanneren.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Views;

/// <summary>
/// GPU control in the overlay: power limit, clock offsets and fan for an NVIDIA card.
/// </summary>
public sealed partial class OverlayOcCard
{
    /// <summary>
    /// Drives periodic re-reads while the card is loaded; Refresh applies its own 1500 ms throttle
    /// on top of this interval.
    /// </summary>
    readonly Microsoft.UI.Xaml.DispatcherTimer _tick = new()
    {
        Interval = TimeSpan.FromMilliseconds(1500),
    };

    /// <summary>
    /// True only while Push writes a slider value, so Row's ValueChanged handler skips that change.
    /// </summary>
    bool _sync;
    /// <summary>
    /// Feature signature of the rows now built, for example "pof" or "x"; a change triggers Build.
    /// </summary>
    string _shape = "";
    /// <summary>
    /// Environment.TickCount64 value in milliseconds from the last non-skipped Refresh, used for
    /// throttling.
    /// </summary>
    long _at;

    /// <summary>
    /// Control references are null until Build creates the matching row, and Build clears them
    /// again on each rebuild.
    /// </summary>
    Slider? _powerSlider, _coreSlider, _memSlider, _fanSlider;
    TextBlock? _powerValue, _coreValue, _memValue, _fanValue, _fanRpm;
    Border? _fanBadge;
    TextBlock? _coreWarn, _memWarn;
    ComboBox? _profiles;
    Button? _profilesLoad;

    /// <summary>
    /// Last value pushed from hardware or applied by the user for each slider; int.MinValue means
    /// Push will accept the next reading.
    /// </summary>
    int _powerHw = int.MinValue, _coreHw = int.MinValue, _memHw = int.MinValue, _fanHw = int.MinValue;
    /// <summary>
    /// GPU name from the latest snapshot, which FillProfiles uses to filter profiles.
    /// </summary>
    string _gpu = "";

    public OverlayOcCard()
    {
        InitializeComponent();
        // Timer ticks are not forced, so the width check and the time throttle both apply.
        _tick.Tick += (_, _) => Refresh(force: false);
    }

    void Card_Loaded(object sender, RoutedEventArgs e)
    {
        PaintCopy();
        // A forced refresh skips the width and time checks, so the rows are built and filled on
        // load.
        Refresh(force: true);
        // Runs again after Refresh has set _gpu, so the combo lists profiles for the GPU just
        // read.
        FillProfiles();
        _tick.Start();
    }

    /// <summary>
    /// Stopping the timer ends NVML reads while the card is off screen, and Loaded restarts it.
    /// </summary>
    void Card_Unloaded(object sender, RoutedEventArgs e) => _tick.Stop();

    /// <summary>Resolves this panel's copy.</summary>

    public void PaintCopy()
    {
        TitleText.Text = LangExtension.Get("bios_gpu_tune", "GPU control");
        HintText.Text = LangExtension.Get("gpu_tune_lead", "");
    }

    /// <summary>Refreshes the readout from NVML. Throttled and driven by the overlay tick.</summary>
    public void Refresh(bool force)
    {
        // A card with no width has not been laid out or is hidden, so non-forced reads are
        // skipped.
        if (!force && ActualWidth < 1) return;

        long now = Environment.TickCount64;
        // Example: a tick at 1400 ms after the last read returns here, and one at 1500 ms or later
        // goes ahead.
        if (!force && now - _at < 1500) return;
        _at = now;

        NvmlGpu.Snapshot snap = NvmlGpu.TryRead();
        NvmlGpu.Tune tune = snap.Tune;
        _gpu = snap.Name ?? "";

        // Example: power and fan supported without offsets gives "pf", and an unavailable card
        // gives "x".
        string shape = !tune.Available
            ? "x"
            : (tune.Power ? "p" : "") + (tune.Offsets ? "o" : "") + (tune.Fan ? "f" : "");
        if (shape != _shape)
        {
            _shape = shape;
            // New sliders must take the hardware value, so the markers are reset before Build.
            _powerHw = _coreHw = _memHw = _fanHw = int.MinValue;
            Build(tune);
        }

        if (!tune.Available) return;

        if (tune.Power)
        {
            Push(_powerSlider, _powerValue, ref _powerHw, tune.PowerW, " W");
            // Push writes a plain "N W" reading, so this replaces it with the PowerText form that
            // includes the default.
            if (_powerValue is not null) _powerValue.Text = NvmlGpu.PowerText(Shown(_powerSlider), tune.PowerDefaultW);
        }
        if (tune.Offsets)
        {
            Push(_coreSlider, _coreValue, ref _coreHw, tune.CoreOffset, " MHz");
            Push(_memSlider, _memValue, ref _memHw, tune.MemOffset, " MHz");
            // Uses the same thresholds that Build passes to Row: 100 for core and 500 for memory.
            if (_coreWarn is not null) _coreWarn.Visibility = Shown(_coreSlider) > 100
                ? Visibility.Visible : Visibility.Collapsed;
            if (_memWarn is not null) _memWarn.Visibility = Shown(_memSlider) > 500
                ? Visibility.Visible : Visibility.Collapsed;
        }
        if (tune.Fan)
        {
            // A negative percent is shown as 40, the same fallback BuildFanRow uses.
            int pct = tune.FanPercent < 0 ? 40 : tune.FanPercent;
            Push(_fanSlider, _fanValue, ref _fanHw, pct, "%");
            GpuFanBadge.Set(_fanBadge, tune.FanMode);
            if (_fanRpm is not null) _fanRpm.Text = tune.FanRpm > 0
                ? tune.FanRpm.ToString(CultureInfo.InvariantCulture) + " RPM" : "";
        }
    }

    /// <summary>The slider's own number.</summary>
    static int Shown(Slider? slider) => slider is null
        ? 0
        : (int)Math.Round(slider.Value);

    /// <summary>Followed unless the user is holding a different value.</summary>
    void Push(Slider? slider, TextBlock? read, ref int hw, int value, string unit)
    {
        // The row is absent when its feature is missing from the current build.
        if (slider is null) return;
        int shown = (int)Math.Round(slider.Value);
        // A shown value that differs from hw means the user has moved the slider without applying,
        // so the hardware value does not overwrite it. Example: hw 75 and shown 90 returns here,
        // and hw 75 and shown 75 follows the hardware.
        if (hw != int.MinValue && shown != hw) return;

        // Clamping uses the slider's range. Example: a range of 100 to 250 and a reading of 300
        // gives 250.
        int next = (int)Math.Clamp(value, slider.Minimum, slider.Maximum);
        // The flag wraps the assignment so Row's handler does not treat this write as user input.
        _sync = true;
        slider.Value = next;
        _sync = false;
        if (read is not null) read.Text = next.ToString(CultureInfo.InvariantCulture) + unit;
        // Recording the written value lets the next Push test whether the user has moved the
        // slider since then.
        hw = next;
    }

    void Build(NvmlGpu.Tune tune)
    {
        // Rows are rebuilt from scratch, and the old control references are dropped so Refresh
        // cannot update detached controls.
        Host.Children.Clear();

        _profiles = null;
        _powerSlider = _coreSlider = _memSlider = _fanSlider = null;
        _powerValue = _coreValue = _memValue = _fanValue = _fanRpm = null;
        _fanBadge = null;
        _coreWarn = _memWarn = null;

        if (!tune.Available)
        {
            Host.Children.Add(Note(LangExtension.Get("gpu_vendor_nv", "")));
            return;
        }

        // The profile picker is offered only when clock offsets can be set.
        if (tune.Offsets) Host.Children.Add(ProfilesCard());

        if (tune.Power) Host.Children.Add(Row(
            LangExtension.Get("bios_gpu_plimit", "Power"),
            LangExtension.Get("gpu_power_hint", ""),
            tune.PowerMinW, tune.PowerMaxW, Math.Clamp(tune.PowerW, tune.PowerMinW, tune.PowerMaxW), 1, " W",
            v => NvmlGpu.TrySetPower(v), 0, null,
            out _powerSlider, out _powerValue, out _));

        // The default wattage and readout are captured in locals so this handler keeps showing
        // PowerText for this build's row, even during Push writes.
        if (tune.Power && _powerSlider is not null && _powerValue is not null)
        {
            int def = tune.PowerDefaultW;
            TextBlock powerRead = _powerValue;
            powerRead.Text = NvmlGpu.PowerText(Shown(_powerSlider), def);
            _powerSlider.ValueChanged += (_, e) => powerRead.Text = NvmlGpu.PowerText((int)Math.Round(e.NewValue), def);
        }

        if (tune.Offsets)
        {
            Host.Children.Add(Row(
                LangExtension.Get("bios_gpu_core_off", "Core"),
                LangExtension.Get("gpu_core_hint", ""),
                tune.CoreMin, tune.CoreMax, Math.Clamp(tune.CoreOffset, tune.CoreMin, tune.CoreMax), 15, " MHz",
                value => NvmlGpu.TrySetCore(value), 100, "gpu_core_warn",
                out _coreSlider, out _coreValue, out _coreWarn));

            Host.Children.Add(Row(
                LangExtension.Get("bios_gpu_mem_off", "Memory"),
                LangExtension.Get("gpu_mem_hint", ""),
                tune.MemMin, tune.MemMax, Math.Clamp(tune.MemOffset, tune.MemMin, tune.MemMax), 50, " MHz",
                value => NvmlGpu.TrySetMem(value), 500, "gpu_mem_warn",
                out _memSlider, out _memValue, out _memWarn));
        }
        else
        {
            // Without offset support a note takes the place of the core and memory rows.
            Host.Children.Add(Note(LangExtension.Get("gpu_offset_old", "")));
        }

        if (tune.Fan) Host.Children.Add(BuildFanRow(tune));
    }

    Border BuildFanRow(NvmlGpu.Tune tune)
    {
        // Clamps the reported percent to the slider's 30 to 100 range, and a negative reading
        // becomes 40.
        int percent = tune.FanPercent < 0 ? 40 : Math.Clamp(tune.FanPercent, 30, 100);
        Border row = Row(
            LangExtension.Get("bios_gpu_fan", "Fan"),
            LangExtension.Get("gpu_fan_hint", ""),
            30, 100, percent, 1, "%",
            value => NvmlGpu.TrySetFan(value), 0, null,
            out _fanSlider, out _fanValue, out _);

        var auto = new Button
        {
            Content = LangExtension.Get("gpu_auto", "Auto"),
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwGhostButton"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 36,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // After switching the fan back to automatic, the marker is reset and a forced refresh lets
        // the slider follow the driver's value.
        auto.Click += (_, _) =>
        {
            StatusText!.Text = Line(LangExtension.Get("bios_gpu_fan", "Fan"), NvmlGpu.TrySetFanAuto());
            _fanHw = int.MinValue;
            Refresh(force: true);
        };

        _fanRpm = new TextBlock
        {
            FontSize = 12,
            Foreground = Microsoft.UI.Xaml.Application.Current.Resources["SwMutedBrush"] as Brush,
            Margin = new Thickness(0, 6, 0, 0),
        };

        // Mode beside the percentage instead of a line of its own.
        if (_fanValue?.Parent is Microsoft.UI.Xaml.Controls.Grid head)
        {
            head.Children.Remove(_fanValue);

            _fanBadge = GpuFanBadge.Create();
            GpuFanBadge.Set(_fanBadge, tune.FanMode);

            var readout = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
            readout.Children.Add(_fanValue);
            readout.Children.Add(_fanBadge);
            head.Children.Add(readout);
        }

        // Row's Border wraps a StackPanel, so the Auto button and RPM line are appended after the
        // Apply button.
        if (row.Child is StackPanel stack)
        {
            stack.Children.Add(auto);
            stack.Children.Add(_fanRpm);
        }
        return row;
    }

    Border Row(string label, string hint, int min, int max, int value, int step, string unit, Func<int, string> apply, int warnAbove, string? warnKey, out Slider slider, out TextBlock read, out TextBlock? warn)
    {
        // A reversed range collapses to the single value min.
        if (max < min) max = min;
        int shown = Math.Clamp(value, min, max);

        read = new TextBlock
        {
            Text = shown.ToString(CultureInfo.InvariantCulture) + unit,
            FontFamily = Microsoft.UI.Xaml.Application.Current.Resources["SwFontBold"] as FontFamily,
            FontSize = 16,
            Foreground = Microsoft.UI.Xaml.Application.Current.Resources["SwFgBrush"] as Brush,
            VerticalAlignment = VerticalAlignment.Center,
        };

        warn = string.IsNullOrEmpty(warnKey) ? null : new TextBlock
        {
            Text = LangExtension.Get(warnKey, ""),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Microsoft.UI.Xaml.Application.Current.Resources["SwWarnBrush"] as Brush,
            Margin = new Thickness(0, 4, 0, 0),
            Visibility = shown > warnAbove ? Visibility.Visible : Visibility.Collapsed,
        };

        var s = new Slider { Minimum = min, Maximum = Math.Max(min, max), StepFrequency = step, Value = shown, HorizontalAlignment = HorizontalAlignment.Stretch };
        slider = s;

        // Locals pinned for the handlers so each row's closures keep their own readout, unit,
        // warning and apply function.
        TextBlock liveRead = read;
        string liveUnit = unit;
        TextBlock? liveWarn = warn;
        int warnAboveLocal = warnAbove;
        string labelLocal = label;
        Func<int, string> applyLocal = apply;
        s.ValueChanged += (_, e) =>
        {
            // Writes made by Push leave the readout and warning for Push and Refresh to set.
            if (_sync) return;
            int v = (int)Math.Round(e.NewValue);
            liveRead.Text = v.ToString(CultureInfo.InvariantCulture) + liveUnit;
            if (liveWarn is not null)
                liveWarn.Visibility = v > warnAboveLocal ? Visibility.Visible : Visibility.Collapsed;
        };

        var applyButton = new Button
        {
            Content = LangExtension.Get("gpu_apply", "Apply"),
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwAccentButton"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 36,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Applying records the value as the hardware marker for whichever slider this is, so Push
        // resumes following the card afterwards.
        applyButton.Click += (_, _) =>
        {
            int val = (int)Math.Round(s.Value);
            StatusText!.Text = Line(labelLocal, applyLocal(val));
            // The comparison uses the fields, which hold this slider once Build or BuildFanRow has
            // stored the out value, before any click.
            if (s == _powerSlider) _powerHw = val;
            else if (s == _coreSlider) _coreHw = val;
            else if (s == _memSlider) _memHw = val;
            else if (s == _fanSlider) _fanHw = val;
        };

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = Microsoft.UI.Xaml.Application.Current.Resources["SwFontSemiBold"] as FontFamily,
            FontSize = 14,
            Foreground = Microsoft.UI.Xaml.Application.Current.Resources["SwFgBrush"] as Brush,
            TextWrapping = TextWrapping.Wrap,
        });
        if (!string.IsNullOrWhiteSpace(hint)) text.Children.Add(Note(hint));

        var head = new Microsoft.UI.Xaml.Controls.Grid { Margin = new Thickness(0, 8, 0, 4) };
        head.Children.Add(read);

        text.Children.Add(head);
        text.Children.Add(slider);
        if (warn is not null) text.Children.Add(warn);
        text.Children.Add(applyButton);

        return new Border
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwCard"],
            Padding = new Thickness(16, 12, 16, 12),
            Child = text,
        };
    }

    Border ProfilesCard()
    {
        _profiles = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };

        var load = new Button
        {
            Content = LangExtension.Get("gpu_prof_load", "Load"),
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwAccentButton"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 36,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Only a ComboBoxItem whose Tag is a Profile is applied, so an empty selection does
        // nothing.
        load.Click += (_, _) =>
        {
            if (_profiles?.SelectedItem is not ComboBoxItem { Tag: GpuOcProfiles.Profile profile })
                return;

            string status = GpuOcProfiles.Apply(profile);
            StatusText!.Text = Line(profile.Name, status);
            // Power, core and memory markers are reset so the forced refresh shows what the
            // profile set; the fan marker is left unchanged.
            _powerHw = _coreHw = _memHw = int.MinValue;
            Refresh(force: true);
        };

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock
        {
            Text = LangExtension.Get("gpu_prof_title", "Profiles"),
            FontFamily = Microsoft.UI.Xaml.Application.Current.Resources["SwFontSemiBold"] as FontFamily,
            FontSize = 14,
            Foreground = Microsoft.UI.Xaml.Application.Current.Resources["SwFgBrush"] as Brush,
        });
        stack.Children.Add(Note(LangExtension.Get("gpu_prof_overlay_hint", "")));

        _profiles.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(_profiles);
        stack.Children.Add(load);
        // Stored before FillProfiles so the Load button's enabled state is set together with the
        // combo.
        _profilesLoad = load;

        // _gpu is already set by Refresh before Build calls this, so the list matches the current
        // card.
        FillProfiles();

        return new Border
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwCard"],
            Padding = new Thickness(16, 12, 16, 12),
            Child = stack,
        };
    }

    /// <summary>Only the profiles whose GPU family matches, for the GPU actually in this machine.</summary>
    void FillProfiles()
    {
        if (_profiles is null) return;

        // Items are rebuilt on each call, so repeated calls from Build and Card_Loaded do not
        // duplicate entries.
        _profiles.Items.Clear();
        foreach (var p in GpuOcProfiles.For(_gpu))
            _profiles.Items.Add(new ComboBoxItem { Content = OptimizeGpuV.ProfileLabel(p), Tag = p });
        // An empty list disables the combo, and the Load button follows it.
        _profiles.IsEnabled = _profiles.Items.Count > 0;

        // The button tracks the combo, whose IsEnabled is set above.
        if (_profilesLoad is not null) _profilesLoad.IsEnabled = _profiles.IsEnabled;

        _profiles.PlaceholderText = LangExtension.Get(
            _profiles.Items.Count > 0 ? "gpu_prof_pick" : "gpu_prof_none",
            _profiles.Items.Count > 0 ? "Pick a profile" : "No saved profiles yet");
    }

    static TextBlock Note(string text) => new()
    {
        Text = text,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Microsoft.UI.Xaml.Application.Current.Resources["SwMutedBrush"] as Brush,
    };

    /// <summary>Outcome, prefixed with the name of the row or profile.</summary>
    static string Line(string name, string status)
    {
        // When the About_3 string begins with "Aktualna", the built-in status messages switch to
        // Polish.
        bool polish = LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);
        // Only "ok" and "unsupported" have their own text, and any other status reads as failed.
        // Example: Line("Core", "unsupported") gives "Core: card does not support this" in
        // English.
        return name + ": "
            + (status switch
            {
                "ok" => "ok",
                "unsupported" => polish ? "karta nie obsługuje" : "card does not support this",
                _ => polish ? "nie udało się" : "failed",
            });
    }
}
