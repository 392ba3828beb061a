/*
 * Builds the GPU tuning section of the view at runtime: a power-advice card from GpuPowerRegistry
 * rows, and a tuning card from an NvmlGpu.Tune snapshot. When the snapshot says tuning is
 * unavailable, the tuning card shows vendor text instead, and for AMD and Arc it also loads vendor
 * controls beneath that text. Otherwise it fills a tile grid with slider, fan, boot, profile and
 * reset tiles. Each tile goes through AddTuneTile into both _tuneTiles and _tuneGrid, and
 * ReflowTune re-indexes them into one to four columns whenever the grid width changes. Slider
 * tiles run their apply delegate off the UI thread and report into the shared _tuneStatus line,
 * which TuneCard adds after the tiles.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using UiColors = Windows.UI.Color;
using static lanneren.Core.LangExtension;

namespace lanneren.Views;

// GPU driver tuning.
public sealed partial class OptimizeGpuV : UserControl
{
    // GPU power advice card, built at runtime from GpuPowerRegistry rows.
    FrameworkElement PowerStateCard(string gpuName)
    {
        // The vendor derived from the GPU name picks the row set. With no rows for that vendor
        // there is no card, and the caller receives null instead of an element.
        var rows = GpuPowerRegistry.Rows(GpuPowerRegistry.Vendor(gpuName));
        if (rows.Count == 0) return null;

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = Get("gpu_reg_title"), Foreground = BrushOf("SwFgBrush"),
            FontFamily = FontFrom("SwFontBold"), FontSize = 22,
            Margin = new Thickness(0, 0, 0, 6)});

        // One status line is shared by every row and added below them all. Each switch's handler
        // is given this block so it can write that row's outcome there.
        var status = new TextBlock
        {
            Foreground = BrushOf("SwWarnBrush"), FontFamily = FontFrom("SwFont"),
            FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)};

        foreach (var copy in rows)
        {
            // The recommended flag only adds the badge next to the title. The switch's starting
            // position comes from the registry read below.
            bool recommended = Recommend(gpuName, copy.TitleKey);
            bool on = false;
            // If reading the current state throws, the switch starts off and the card is still
            // built, rather than one bad row dropping the whole card.
            try { on = GpuPowerRegistry.IsOn(gpuName, copy); } catch { on = false; }

            var sw = new ToggleSwitch
            {
                IsOn = on, OnContent = "", OffContent = "",
                MinWidth = 0, VerticalAlignment = VerticalAlignment.Center
            };
            // The write, its status text, the restart mark and the switch put back after a failed write.
            sw.Toggled += (_, _) => RegistryRow_Toggled(gpuName, status, copy, sw);

            var labelStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            head.Children.Add(new TextBlock
            {
                Text = Get(copy.TitleKey), Foreground = BrushOf("SwFgBrush"),
                FontFamily = FontFrom("SwFontSemiBold"), FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            // The badge uses one RGB colour at three alphas: a faint fill, a stronger border and
            // opaque text. AdvancedChip builds its chip the same way.
            if (recommended) head.Children.Add(new Border
            {
                Background = new SolidColorBrush(UiColors.FromArgb(34, 61, 220, 151)),
                BorderBrush = new SolidColorBrush(UiColors.FromArgb(102, 61, 220, 151)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = Get("gpu_reg_rec"),
                    Foreground = new SolidColorBrush(UiColors.FromArgb(255, 200, 248, 226)),
                    FontFamily = FontFrom("SwFontSemiBold"), FontSize = 11
                }
            });
            labelStack.Children.Add(head);
            labelStack.Children.Add(new TextBlock
            {
                Text = Get(copy.BodyKey), Foreground = BrushOf("SwMutedBrush"),
                FontFamily = FontFrom("SwFont"), FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 12, 0)});
            labelStack.Children.Add(new TextBlock
            {
                Text = Get("gpu_reg_fps_one"), Foreground = BrushOf("SwMutedBrush"),
                FontFamily = FontFrom("SwFont"), FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 12, 0)});

            // The star column gives the label stack all remaining width so its text wraps. The
            // Auto column keeps the switch at its natural size at the right edge.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(labelStack);
            Grid.SetColumn(sw, 1);
            row.Children.Add(sw);
            stack.Children.Add(row);
        }

        stack.Children.Add(status);
        return new Border
        {
            Style = Resources["SystemCard"] as Style, Child = stack
        };
    }

    /// <summary>
    /// Reduces a GPU name to one of five kinds: "amd", "nvidia", "arc", "igpu" or "other". Intel
    /// names are split by a case-insensitive "Arc" match, so "Intel Arc A770" gives "arc" and
    /// "Intel UHD Graphics" gives "igpu". A null name is matched as empty.
    /// </summary>
    static string VendorKind(string name)
    {
        string vendor = GpuPowerRegistry.Vendor(name);
        if (vendor == "amd") return "amd";
        if (vendor == "nvidia") return "nvidia";
        if (vendor != "intel") return "other";
        return (name ?? "").Contains("Arc", StringComparison.OrdinalIgnoreCase) ? "arc" : "igpu";
    }

    Border AdvancedChip()
    {
        // The fallback colour is used only when the warn resource is not a SolidColorBrush. The
        // chip then reuses that RGB with alpha 34 for the fill, 102 for the border and 255 for the
        // text.
        var orange = UiColors.FromArgb(255, 240, 178, 67);
        if (BrushOf("SwWarnBrush") is SolidColorBrush brush) orange = brush.Color;

        var chip = new Border
        {
            Background = new SolidColorBrush(UiColors.FromArgb(34, orange.R, orange.G, orange.B)),
            BorderBrush = new SolidColorBrush(UiColors.FromArgb(102, orange.R, orange.G, orange.B)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center
        };
        chip.Child = new TextBlock
        {
            Text = Get("gpu_tune_advanced"),
            Foreground = new SolidColorBrush(UiColors.FromArgb(255, orange.R, orange.G, orange.B)),
            FontFamily = FontFrom("SwFontSemiBold"), FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        HintToolTip.SetTextTip(chip, Get("gpu_tune_advanced_tip"), 360);
        return chip;
    }

    // (i) next to the boot toggle: explains what the boot switch does.
    FrameworkElement CheckInfo()
    {
        var info = new Border
        {
            Width = 28, Height = 28, Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            // Transparent brush so hit-testing covers the whole 28px square;
            // a null Background means only the drawn glyph pixels catch hover.
            Background = new SolidColorBrush(UiColors.FromArgb(1, 255, 255, 255))
        };
        info.Child = new FontIcon
        {
            Glyph = "\uE946", // "i" info icon
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16, Foreground = BrushOf("SwMutedBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        HintToolTip.SetTextTip(info, Get("gpu_boot_test_tip"), 420);
        return info;
    }

    /// <summary>
    /// Starts with a title row holding the Advanced chip, followed by the lead hint. The rest
    /// depends on tune.Available: vendor text when tuning is unavailable, the tile grid when it is
    /// available. Both paths end with _tuneStatus and a note.
    /// </summary>
    FrameworkElement TuneCard(NvmlGpu.Tune tune)
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(0, 4, 0, 4) };
        title.Children.Add(new TextBlock
        {
            Text = Get("bios_gpu_tune"), Foreground = BrushOf("SwFgBrush"),
            FontFamily = FontFrom("SwFontBold"), FontSize = 22,
            VerticalAlignment = VerticalAlignment.Center
        });
        title.Children.Add(AdvancedChip());
        stack.Children.Add(title);
        stack.Children.Add(Hint(Get("gpu_tune_lead")));

        if (!tune.Available)
        {
            // Builds the text key from the vendor kind, with nvidia shortened, so nvidia gives
            // "gpu_vendor_nv" and amd gives "gpu_vendor_amd". The "_t" suffix selects the heading
            // text.
            string vendor = VendorKind(_gpuName);
            string vendorKey = "gpu_vendor_" + (vendor == "nvidia" ? "nv" : vendor);
            // Removes the title, chip and lead hint added above, so this path shows only the
            // vendor heading and vendor text.
            stack.Children.Clear();
            stack.Children.Add(new TextBlock
            {
                Text = Get(vendorKey + "_t"), Foreground = BrushOf("SwFgBrush"),
                FontFamily = FontFrom("SwFontBold"), FontSize = 22,
                Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap
            });
            var vendorText = new TextBlock
            {
                Text = Get(vendorKey), Foreground = BrushOf("SwFgBrush"),
                FontFamily = FontFrom("SwFont"), FontSize = 14, TextWrapping = TextWrapping.Wrap
            };
            var tuneSurface = TuneSurface(vendorText);
            stack.Children.Add(tuneSurface);

            // AMD and Arc load their vendor tuning controls below the card.
            if (vendor == "amd" || vendor == "arc")
            {
                var extra = new StackPanel { Spacing = 12 };
                stack.Children.Add(extra);
                // The card is returned straight away while this call fills the extra panel. It
                // receives tuneSurface and the GPU name together with the panel.
                LoadVendorTuneAsync(extra, tuneSurface, _gpuName);
            }
        }
        else
        {
            // Custom tile grid: the cards reflow with the width instead of being pinned to a
            // narrow left column, so the Optimize workspace keeps all its width and height.
            _tuneTiles.Clear();
            _clockSlider = null;   // a rebuild must not leave a dead handle to a removed slider
            // -1 matches no real column count, so the first ReflowTune call after a rebuild always
            // rebuilds the columns.
            _tuneCols = -1;
            _tuneGrid = new Grid { ColumnSpacing = 12, RowSpacing = 12, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Every size change calls ReflowTune. It returns early unless the new width crosses
            // into a different column count.
            _tuneGrid.SizeChanged += (_, e) => ReflowTune(e.NewSize.Width);

            // Power tile: 1 W steps and a warnAbove of int.MaxValue, so its warning never shows.
            // Its readout looks like "≈ 250 W", and its extra hint is the percentage line from
            // PowerPctHint.
            if (tune.Power)
                AddTuneTile(TuneRow(Get("bios_gpu_plimit"), Get("gpu_power_hint"),
                    tune.PowerMinW, tune.PowerMaxW, tune.PowerW, 1, " W",
                    value => SetPower(value),
                    int.MaxValue, null, slider => _powerSlider = slider,
                    value => "≈ " + value + " W",
                    PowerPctHint(tune), beta: false));
            if (tune.Offsets)
            {
                AddTuneTile(TuneRow(Get("bios_gpu_core_off"), Get("gpu_core_hint"),
                    tune.CoreMin, tune.CoreMax, tune.CoreOffset, 15, " MHz",
                    value =>
                    {
                        string result = SetCore(value);
                        // The warning is appended after a space so that TuneRow's click handler
                        // can split the driver's code from it at the first space.
                        if (Math.Abs(value) > CoreWarnMhz)
                            result += "  (" + string.Format(CultureInfo.InvariantCulture, Get("gpu_past_warn"), value) + ")";
                        return result;
                    }, CoreWarnMhz, "gpu_core_warn", slider => _coreSlider = slider,
                    beta: false));
                AddTuneTile(TuneRow(Get("bios_gpu_mem_off"), Get("gpu_mem_hint"),
                    tune.MemMin, tune.MemMax, tune.MemOffset, 50, " MHz",
                    value =>
                    {
                        string result = SetMem(value);
                        if (Math.Abs(value) > MemWarnMhz)
                            result += "  (" + string.Format(CultureInfo.InvariantCulture, Get("gpu_past_warn"), value) + ")";
                        return result;
                    }, MemWarnMhz, "gpu_mem_warn", slider => _memSlider = slider,
                    beta: false));
                if (tune.ClockLock)
                {
                    // Clock cap: the top of the slider means no lock.
                    int top = tune.ClockMaxMhz;
                    // The clock slider spans half the top clock, but never less than 300, up to
                    // the top clock. For example, top 2100 gives 1050..2100, and top 500 gives
                    // 300..500. A stored limit of 0 starts the slider at the top, where the
                    // readout says Off.
                    AddTuneTile(TuneRow(Get("gpu_clock_title", "Undervolt"), Get("gpu_clock_hint", ""),
                        Math.Max(300, top / 2), top, tune.ClockLimitMhz > 0 ? tune.ClockLimitMhz : top, 15, " MHz",
                        value => SetClockLimit(value, top),
                        int.MaxValue, null, slider => _clockSlider = slider,
                        value => value >= top ? Get("gpu_clock_off", "Off") : value + " MHz",
                        null, beta: true));
                }
            }
            else
                stack.Children.Add(Hint(Get("gpu_offset_old")));

            if (tune.Fan)
                AddTuneTile(FanRow(tune.FanPercent, null));
            // Profiles/Boot tiles.
            if (tune.Offsets)
            {
                // Boot and profile tiles are added only when offsets are supported, which is the
                // same condition the core and memory sliders need.
                AddTuneTile(BootRow());
                AddTuneTile(ProfilesRow());
            }
            AddTuneTile(ResetTile());                          // reset last

            stack.Children.Add(_tuneGrid);
            // A width of 0 falls into the not-laid-out case, so the tiles start in two columns
            // until the first SizeChanged event.
            ReflowTune(0);                                     // initial layout from current values
        }

        // Created after the tiles, but before any Apply click can run. Slider tiles append their
        // warning text to it after the result words.
        _tuneStatus = new TextBlock { Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFont"),
            FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 8) };
        stack.Children.Add(_tuneStatus);
        // The closing note's key follows availability, so each path gets its own note.
        stack.Children.Add(new TextBlock { Text = Get(tune.Available ? "gpu_tune_note" : "bios_gpu_note_body"),
            Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFont"), FontSize = 13,
            TextWrapping = TextWrapping.Wrap });
        return stack;
    }

    // Wraps a tile body in the same SystemCard surface the rows used, sitting in a grid cell.
    void AddTuneTile(FrameworkElement body)
    {
        // Only the available path creates _tuneGrid. Before that, tiles passed in here are
        // discarded.
        if (_tuneGrid == null) return;
        var tile = TuneSurface(body);
        // _tuneTiles keeps insertion order, and ReflowTune lays tiles out in reading order from
        // it. This is why the reset tile, added last, ends up last.
        _tuneTiles.Add(tile);
        _tuneGrid.Children.Add(tile);
    }

    Border TuneSurface(FrameworkElement body) => new()
    {
        Style = Resources["SystemCard"] as Style, Margin = new Thickness(0),
        Padding = new Thickness(16, 14, 16, 14),
        VerticalAlignment = VerticalAlignment.Stretch,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Child = body
    };

    // ---- responsive tile reflow -------------------------------------------------------
    // One card per row when narrow, up to four as the workspace widens, by re-indexing
    // the cells into a new column count.
    void ReflowTune(double width)
    {
        if (_tuneGrid == null || _tuneTiles.Count == 0) return;
        // Width thresholds select the column count. For example, a width of 1200 gives 3 columns,
        // and 7 tiles then fill rows 0 to 2, with tile 5 at row 1, column 2.
        int cols = width >= 1560 ? 4 : width >= 1000 ? 3 : width >= 480 ? 2 : 1;
        // Overrides any width below 1, including the 0 from TuneCard's initial call, because the
        // grid has no real size yet.
        if (width < 1) cols = 2;                           // not laid out yet: assume desktop width
        if (cols == _tuneCols) return;
        _tuneCols = cols;

        // Every tile is first moved to cell 0,0, so none points at a column that is about to
        // disappear while the definitions are rebuilt.
        foreach (var tile in _tuneTiles) { Grid.SetRow(tile, 0); Grid.SetColumn(tile, 0); }
        _tuneGrid.ColumnDefinitions.Clear();
        for (int c = 0; c < cols; c++)
            _tuneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < _tuneTiles.Count; i++)
        {
            Grid.SetRow(_tuneTiles[i], i / cols);
            Grid.SetColumn(_tuneTiles[i], i % cols);
        }

        // Rounds up: 7 tiles in 3 columns give (7 + 2) / 3 = 3 rows. The loops below then add or
        // trim Auto-height row definitions to exactly that count.
        int rows = Math.Max(1, (_tuneTiles.Count + cols - 1) / cols);
        while (_tuneGrid.RowDefinitions.Count < rows)
            _tuneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        while (_tuneGrid.RowDefinitions.Count > rows)
            _tuneGrid.RowDefinitions.RemoveAt(_tuneGrid.RowDefinitions.Count - 1);
    }

    FrameworkElement ResetTile()
    {
        var btn = new Button
        {
            Content = Get("gpu_reset"), Style = TryStyle("SwGhostButton"),
            HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 36, MinWidth = 0
        };
        // The reset (confirm, NvmlGpu.TryReset, sliders and boot tune back to stock) is Enable_Click.
        btn.Click += Enable_Click;
        // The reset tile has a label, a hint and a button only; it gets no readout, slider or
        // warning.
        return RowShell(Get("gpu_reset"), Get("gpu_reset_hint"), null, null, btn, null, null);
    }

    // One slider tile: live readout, optional warning past a threshold, and an Apply button.
    FrameworkElement TuneRow(string label, string hint, int min, int max, int value, int step, string unit,
        Func<int, string> apply, int warnAbove, string warnKey, Action<Slider> keep,
        Func<int, string> text = null, string extraHint = null, bool beta = false,
        Func<int, Task<string>> applyAsync = null)
    {
        // The starting value is clamped into the slider's range, so a reported value of 400 with a
        // maximum of 350 starts at 350. The readout and the warning both use this clamped value.
        int start = Math.Clamp(value, min, max);
        // Without a custom formatter, the readout is the value followed by the unit, e.g. "-100
        // MHz".
        Func<int, string> show = text ?? (v => v + unit);
        // The extra hint replaces a blank hint, or is appended after a space to a non-blank one.
        if (!string.IsNullOrEmpty(extraHint))
            hint = string.IsNullOrWhiteSpace(hint) ? extraHint : hint + " " + extraHint;

        var read = new TextBlock
        {
            Text = show(start), Foreground = BrushOf("SwFgBrush"),
            FontFamily = FontFrom("SwFontBold"), FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0)
        };
        // The warning starts visible only when the clamped start exceeds warnAbove.
        // SliderRow_Changed receives the same threshold so it can update visibility while
        // dragging.
        var warn = new TextBlock
        {
            Text = string.IsNullOrEmpty(warnKey) ? "" : Get(warnKey),
            Foreground = BrushOf("SwWarnBrush"), FontFamily = FontFrom("SwFont"), FontSize = 12,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
            Visibility = start > warnAbove ? Visibility.Visible : Visibility.Collapsed
        };
        var slider = new Slider
        {
            Minimum = min, Maximum = max, StepFrequency = step, Value = start,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Hands the slider to the caller's field, such as _clockSlider, which ClockValue later
        // reads.
        keep(slider);
        slider.ValueChanged += (_, e) => SliderRow_Changed(read, show, warn, warnAbove, e);

        var btn = new Button
        {
            Content = Get("gpu_apply"), Style = TryStyle("SwAccentButton"),
            MinHeight = 36, MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        // applyAsync takes precedence when given. Otherwise the synchronous apply runs on the
        // thread pool so the driver call does not block the UI, and the await resumes on the UI
        // thread for the text update.
        btn.Click += async (_, _) =>
        {
            int v = SliderValue(slider);
            string result = applyAsync != null ? await applyAsync(v) : await Task.Run(() => apply(v));
            // The driver answers a code ("ok", "admin", ...), which ShowTuneResult words; the
            // warning the core and memory rows add after the code stays behind those words.
            int cut = result.IndexOf(' ');
            // For example, "ok  (past ...)" is cut at index 2: "ok" goes to ShowTuneResult and "
            // (past ...)" is appended to the status. A result with no space is passed through
            // whole.
            ShowTuneResult(cut < 0 ? result : result[..cut]);
            if (cut >= 0 && _tuneStatus != null) _tuneStatus.Text += result[cut..];
        };
        return RowShell(label, hint, read, slider, btn, null, warn, null, beta);
    }

    /// <summary>
    /// Expresses the power range as percentages of the default wattage. For example, a 300 W
    /// default with 150..360 W gives "100% = 300 W. This card allows 50-120%." A default of 0 or
    /// less yields an empty hint.
    /// </summary>
    static string PowerPctHint(NvmlGpu.Tune tune)
    {
        if (tune.PowerDefaultW <= 0) return "";
        int Pct(int watts) => (int)Math.Round(watts * 100.0 / tune.PowerDefaultW);
        return string.Format(CultureInfo.CurrentCulture,
            Get("gpu_power_pct", "100% = {0} W. This card allows {1}-{2}%."),
            tune.PowerDefaultW, Pct(tune.PowerMinW), Pct(tune.PowerMaxW));
    }

    // Current clock cap from the slider; 0 when it sits at the top (no lock).
    int ClockValue()
    {
        // The maximum is rounded to an int so it compares cleanly with SliderValue. Anything below
        // the top counts as a cap, while the top itself, or no slider at all, means no lock.
        if (_clockSlider != null && SliderValue(_clockSlider) < (int)Math.Round(_clockSlider.Maximum))
            return SliderValue(_clockSlider);
        return 0;
    }
}
