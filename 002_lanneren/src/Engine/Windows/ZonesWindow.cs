/*
 * Builds the window zones settings page and writes every change straight into ZoneSettings. Render
 * reads one ZoneSettings.Snapshot and rebuilds the whole page from it. The page holds the enable
 * switch, the how-to text, the gap, the shortcut rows, the overlay look card, one row per monitor,
 * the import row and one row per layout. Handlers call ZoneSettings.Update and then rebuild, so
 * controls are recreated rather than kept in step. Some handlers call Render directly and others
 * queue it on the DispatcherQueue. Layout edits come back from ZoneEditorWindow or from the
 * EditAsync dialog, and both end in Replace, which updates or adds a layout by Id. Two things
 * outlive a rebuild: the _digitMoved notes and the debounce timer _lookSave.
 */
using System.Diagnostics;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Scripts.SystemOpt;
using lanneren.Services.Zones;
using lanneren.Views;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using Windows.Graphics;
using System.Runtime.CompilerServices;
using Lang = lanneren.Core.LangExtension;

namespace lanneren.Engine.Windows;

public sealed partial class ZonesWindow : AppWindowBase
{
    private const string IcoZones = "M4.5,3 H19.5 A2.5,2.5 0 0 1 22,5.5 V18.5 A2.5,2.5 0 0 1 19.5,21 H4.5 A2.5,2.5 0 0 1 2,18.5 V5.5 A2.5,2.5 0 0 1 4.5,3 Z M4,5 V19 H11.25 V5 Z M12.75,5 V11.25 H20 V5 Z M12.75,12.75 V19 H20 V12.75 Z M5.5,6.5 H9.75 V17.5 H5.5 Z";

    // Slider drags fire a lot: save once, shortly after the last step.
    private DispatcherTimer? _lookSave;

    // Layouts that lost their digit to another layout, with the note shown in their row.
    private readonly Dictionary<string, string> _digitMoved = new();

    public ZonesWindow()
    {
        InitializeComponent();
        // Set before the title bar and size so the window opens with this chrome from the start.
        UsePopupChromeBelowOthers(true); // belongs behind its parent dialog
        SetTitleBar(TitleBar);  // No native titlebar: use the custom one (draggable)
        SetSize(860, 820);
        SetMinSize(640, 560);
        CenterOnScreen();
        // The presenter is only adjusted when it is an OverlappedPresenter; any other presenter
        // keeps its defaults.
        if (AppWindow.Presenter is OverlappedPresenter op) { op.IsResizable = true; op.IsMaximizable = true; }
        // Called before the first Render, so the page is built after it.
        ZoneTheme.Capture();
        // The first build of the page; later builds come from the change handlers.
        Render();
    }

    /// <summary>The settings page, rebuilt after every change so it never shows a stale value.</summary>
    private void Render()
    {
        // One try covers every section, so a failure anywhere replaces the whole page with a
        // single error row instead of leaving it half built.
        try
        {
            // Render runs again after most changes; without this Clear each rebuild would append a
            // second copy of every section.
            Body.Children.Clear();
            // One snapshot feeds the whole build and every row builder gets it; handlers that need
            // the latest values read a new snapshot themselves.
            var s = ZoneSettings.Snapshot();

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            header.Children.Add(SwUi.HeroTitle(Lang.Get("zones_title", "Window zones")));
            // Each tuple is the chip text, the Border style key and the TextBlock style key.
            foreach (var (tag, fill, foreground) in new[] {
                ("PRO", "SwPbadge", "SwPbadgeText"), ("BETA", "SwPageBetaChip", "SwNavBetaText") })
                header.Children.Add(new Border { Style = SwUi.StyleOf(fill), VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = tag, Style = SwUi.StyleOf(foreground) } });

            Body.Children.Add(SwUi.Hero(new Viewbox { Width = 26, Height = 26, Child = SwUi.Icon(IcoZones, "SwAccHiBrush") },
                header, Lang.Get("zones_desc", "Snap windows into zones like PowerToys FancyZones. Hold Shift while dragging a window.")));

            // — Switch
            var toggle = new ToggleSwitch
            {
                IsOn = s.Enabled, OnContent = "", OffContent = ""
            };
            AutomationProperties.SetAutomationId(toggle, "ZonesEnabled");
            // IsOn is read once, then Enabled is stored and ZoneEngine.Start is called, so the
            // engine sees the new setting.
            toggle.Toggled += (_, _) => { bool on = toggle.IsOn; ZoneSettings.Update(d => d.Enabled = on); ZoneEngine.Start(); };
            Body.Children.Add(SwUi.Row(IcoZones, Lang.Get("zones_enable", "Enable window zones"),
                Lang.Get("zones_enable_hint", "Works in the background while LanneRen runs (also in the tray)."), toggle));

            // — How to use (changes with the configured keys)
            Body.Children.Add(new Border { Style = SwUi.StyleOf("SwSetRow"), Child = new TextBlock
            {
                Text = HowTo(s), Style = SwUi.StyleOf("SwSetRowHint"), TextWrapping = TextWrapping.Wrap
            } });

            // — Spacing
            var spacing = new NumberBox
            {
                Value = s.Spacing, Minimum = 0, Maximum = 50, SmallChange = 2,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                ValidationMode = NumberBoxValidationMode.InvalidInputOverwritten,
                MinWidth = 110
            };
            AutomationProperties.SetAutomationId(spacing, "ZonesSpacing");
            spacing.ValueChanged += (_, _) =>
            {
                // NumberBox reports NaN when its text is cleared; returning keeps the stored gap
                // instead of saving a NaN cast to int.
                if (double.IsNaN(spacing.Value)) return;
                // Math.Round uses banker's rounding: 7.6 gives 8, but 2.5 gives 2 and 3.5 gives 4.
                int v = (int)Math.Round(spacing.Value);
                // Unlike the other settings, the page is not rebuilt here, so the box keeps focus
                // while the user types.
                ZoneSettings.Update(d => d.Spacing = v);
            };
            Body.Children.Add(SwUi.Row(IcoZones, Lang.Get("zones_spacing", "Gap between zones (px)"),
                Lang.Get("zones_spacing_hint", "0 = windows touch each other."), spacing));

            // — Keys
            Body.Children.Add(SwUi.Section(Lang.Get("zones_shortcuts", "Shortcuts")));
            // ShortcutRows is an iterator, so each row is built only as this loop asks for it.
            foreach (var row in ShortcutRows(s))
                Body.Children.Add(row);

            // — Overlay look
            Body.Children.Add(SwUi.Section(Lang.Get("zones_look", "Overlay look")));
            Body.Children.Add(LookCard(s));

            // — Per monitor layout
            Body.Children.Add(SwUi.Section(Lang.Get("zones_monitors", "Layout per monitor")));
            // Cloned displays are skipped, so a mirrored screen gets no row of its own.
            foreach (var mon in DisplayMonitors.Read().Where(x => !x.IsClone))
                Body.Children.Add(MonitorRow(s, mon));

            // — Layouts
            Body.Children.Add(SwUi.Section(Lang.Get("zones_layouts", "Layouts (numpad digit = layout number)")));
            // The import row appears only when FancyZonesImport.Available is true.
            if (FancyZonesImport.Available)
                Body.Children.Add(ImportRow(s));
            // The index goes on to the row builder for automation ids and for the digit combo.
            for (int i = 0; i < s.Layouts.Count; i++) Body.Children.Add(LayoutRow(s, i));

            var add = new Button
            {
                Content = Lang.Get("zones_add", "Add layout"), Style = SwUi.StyleOf("SwBtn2"), HorizontalAlignment = HorizontalAlignment.Left
            };
            AutomationProperties.SetAutomationId(add, "ZonesAdd");
            // A layout with two 50 % columns and one 100 % row opens in the editor; if its Id
            // matches no stored layout, Replace appends it on save.
            add.Click += (_, _) => OpenEditor(new ZoneLayout { Name = Lang.Get("zones_new_name", "My layout"), Columns = { 50, 50 }, Rows = { 100 } }, s.Spacing);
            Body.Children.Add(add);
        }
        catch (Exception ex)
        {
            // Keep the window alive and say what happened, so a report can include it.
            CrashProbe.Fail("Zones window render", ex);
            // Clear removes whatever the failed build had already added, so only the error row is
            // left.
            Body.Children.Clear();
            Body.Children.Add(SwUi.Row(IcoZones, Lang.Get("zones_title", "Window zones"),
                ex.Message, null!, true));
        }
    }

    // ---------------------------------------------------------------------
    //  FancyZones import (E1)
    // ---------------------------------------------------------------------

    /// <summary>
    /// Imports FancyZones' layouts, keys and per monitor assignment.
    /// Nothing of PowerToys' setup changes.
    /// </summary>
    private FrameworkElement ImportRow(ZoneSettings.Data s)
    {
        // The import runs from this row's button; the row itself only shows state.
        var button = new Button { Content = Lang.Get("zones_import", "Import from FancyZones"), Style = SwUi.StyleOf("SwBtn2") };
        AutomationProperties.SetAutomationId(button, "ZonesImport");
        button.Click += (_, _) =>
        {
            bool ok = false;
            string summary = "";
            // TryImport writes into the data being updated inside the Update delegate; ok and
            // summary are captured from the closure for the log line below.
            ZoneSettings.Update(d => ok = FancyZonesImport.TryImport(d, out summary));
            // Rebuilt so the imported layouts, monitor choices and the dated hint show at once.
            Render();
            CrashProbe.Line("Zones import: " + ok + " " + summary); // a crash report has to say what came over
        };
        // Once ImportedFromFancyZones has a value the hint shows it with the "g" format, the short
        // date and time of the current culture.
        string hint = s.ImportedFromFancyZones is DateTime t
            ? string.Format(Lang.Get("zones_import_done",
                "Imported {0:g}: layouts, numpad digits (Win+Ctrl+Alt+digit there) and the layout of each monitor."), t)
            : Lang.Get("zones_import_hint",
                "Takes your layouts, their digits (Win+Ctrl+Alt+digit there) and the layout of each monitor. PowerToys itself is not changed.");
        return SwUi.Row(IcoZones, Lang.Get("zones_import_title", "PowerToys FancyZones found"), hint, button);
    }

    // ---------------------------------------------------------------------
    //  Per monitor layout (D14)
    // ---------------------------------------------------------------------

    private FrameworkElement MonitorRow(ZoneSettings.Data s, DisplayMonitors.MonitorInfo m)
    {
        // Instance may be null; the row then still shows, but a selection is ignored and the hint
        // says the layout cannot be saved.
        string instance = DisplayMonitors.MonitorInstanceOf(m.Device);
        // The last argument is true for portrait: a 1080 × 1920 monitor passes true, a 1920 × 1080
        // one false.
        var layout = ZoneSettings.LayoutFor(s, instance, m.Height > m.Width);

        var combo = new ComboBox { MinWidth = 230 };
        // The automation id strips the \\.\ prefix from the device name.
        AutomationProperties.SetAutomationId(combo, "ZonesMonitor_" + m.Device.Replace("\\\\.\\", ""));
        for (int i = 0; i < s.Layouts.Count; i++)
            combo.Items.Add(new ComboBoxItem { Content = Label(s, s.Layouts[i]), Tag = s.Layouts[i].Id });
        // FindIndex gives -1 when the layout's Id is not in the list; Math.Max turns that into the
        // first item. The index is set before the handler is attached, so this does not save
        // anything.
        combo.SelectedIndex = Math.Max(0, s.Layouts.FindIndex(l => l.Id == layout.Id));
        combo.SelectionChanged += (_, _) =>
        {
            if (instance == null) return;
            if (combo.SelectedItem is not ComboBoxItem { Tag: string id }) return;
            // The monitor instance maps to the layout Id; the rebuild redraws this row's preview
            // with the new layout.
            ZoneSettings.Update(d => d.Monitors[instance] = id);
            Render();
        };

        var shape = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // The miniature uses the monitor's real aspect ratio and the layout's own gap, falling
        // back to the global one.
        shape.Children.Add(Preview(layout, layout.Spacing ?? s.Spacing, m.Width, m.Height, 120));
        shape.Children.Add(combo);

        return SwUi.Row(IcoZones,
            m.Name,
            m.Width + " × " + m.Height + (m.Primary ? " · " + Lang.Get("disp_mon_primary", "Primary") : "")
                + (instance == null ? " · " + Lang.Get("zones_no_instance", "layout cannot be saved for this monitor") : ""),
            shape, instance == null);
    }

    // ---------------------------------------------------------------------
    //  Layouts
    // ---------------------------------------------------------------------

    private FrameworkElement LayoutRow(ZoneSettings.Data s, int index)
    {
        var layout = s.Layouts[index];
        // Custom layouts have no column and row percentages, so the hint names them instead of
        // listing sizes.
        string spec = layout.IsCustom
            ? Lang.Get("zones_custom", "custom zones")
            : string.Format(Lang.Get("zones_sizes", "columns {0} · rows {1}"), Percents(layout.Columns), Percents(layout.Rows));
        string hint = string.Format(Lang.Get("zones_layout_hint", "{0} zones · {1}"), layout.ZoneCount, spec);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // A layout row is not tied to a monitor, so its miniature always uses a 1920 × 1080
        // screen.
        actions.Children.Add(Preview(layout, layout.Spacing ?? s.Spacing, 1920, 1080, 96));

        // The key for this layout: a digit or nothing. A digit another layout holds moves over to this one.
        actions.Children.Add(DigitChoice(s, layout, index));

        var edit = new Button { Content = Lang.Get("edid_edit", "Edit"), Style = SwUi.StyleOf("SwBtn2") };
        AutomationProperties.SetAutomationId(edit, "ZonesEdit_" + index);
        // The editor gets the global gap from this build's snapshot.
        edit.Click += (_, _) => OpenEditor(layout, s.Spacing);
        actions.Children.Add(edit);

        // Sizes % only makes sense for grid layouts; the dialog would only show the name for a
        // custom one.
        if (!layout.IsCustom)
        {
            var percent = new Button { Content = Lang.Get("zones_percent", "Sizes %"), Style = SwUi.StyleOf("SwBtn2") };
            AutomationProperties.SetAutomationId(percent, "ZonesPercent_" + index);
            percent.Click += async (_, _) =>
            {
                // EditAsync returns null on Cancel. Otherwise it returns a new layout built by
                // Compose, which carries only Id, name, Custom and sizes.
                var changed = await EditAsync(layout);
                if (changed == null) return;
                // These two belong to the layout, not to the dialog fields.
                changed.Hotkey = layout.Hotkey;
                changed.Spacing = layout.Spacing;
                // Replace overwrites the stored layout by Id and rebuilds the page.
                Replace(changed);
            };
            actions.Children.Add(percent);
        }

        // The last layout stays, or the next drag has nothing to show.
        var delete = new Button { Content = Lang.Get("edid_delete", "Delete"), Style = SwUi.StyleOf("SwBtn2"), IsEnabled = s.Layouts.Count > 1 };
        AutomationProperties.SetAutomationId(delete, "ZonesDelete_" + index);
        delete.Click += async (_, _) =>
        {
            // The dialog defaults to Cancel, so only an explicit Delete goes on.
            if (!await ConfirmDeleteAsync(layout)) return;
            // Gone for good, so it takes its digit and any note about it with it.
            string id = layout.Id;
            // The layout is removed by Id rather than by index, so it still works if the list
            // changed while the dialog was open.
            ZoneSettings.Update(d => d.Layouts.RemoveAll(l => l.Id == id));
            // A note about a lost digit would otherwise stay in the dictionary for an Id that no
            // longer exists.
            _digitMoved.Remove(id);
            Render();
        };
        actions.Children.Add(delete);

        // A digit note replaces the normal hint, and the row is flagged while the note is there.
        bool moved = _digitMoved.TryGetValue(layout.Id, out var note);
        return SwUi.Row(IcoZones, Label(s, layout), moved ? note! : hint, actions, moved);
    }

    /// <summary>Delete is irreversible: ask instead of dropping the layout silently.</summary>
    private async Task<bool> ConfirmDeleteAsync(ZoneLayout layout)
    {
        // A new snapshot, read only for the global gap used in the preview.
        var s = ZoneSettings.Snapshot();
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(new TextBlock
        {
            Text = string.Format(Lang.Get("zones_delete_body", "Layout \"{0}\" will be removed. This cannot be undone."), layout.Name)
                + (layout.Hotkey is int n ? " " + string.Format(Lang.Get("zones_delete_digit", "Digit {0} becomes free."), n) : ""),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 380
        });
        var preview = Preview(layout, layout.Spacing ?? s.Spacing, 1920, 1080, 200);
        preview.HorizontalAlignment = HorizontalAlignment.Left; // Don't stretch in the dialog
        body.Children.Add(preview);
        // DefaultButton is Close, so Enter cancels rather than deletes.
        var result = await new ContentDialog
        {
            Title = Lang.Get("zones_delete_title", "Delete layout?"),
            Content = body,
            PrimaryButtonText = Lang.Get("edid_delete", "Delete"),
            CloseButtonText = Lang.Get("mon_oc_cancel", "Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        }.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    // ---------------------------------------------------------------------
    //  Overlay look (B7)
    // ---------------------------------------------------------------------

    private FrameworkElement LookCard(ZoneSettings.Data s)
    {
        // What you edit is a picture of the overlay itself: percentages on their own say nothing.
        var look = ZoneOverlay.Style.Of(s);
        // A null instance and landscape pick the layout used for the preview; no monitor is
        // involved.
        var layout = ZoneSettings.LayoutFor(s, null!, false);
        var image = new Image { Width = 480, Height = 270, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        AutomationProperties.SetAutomationId(image, "ZonesLookPreview");
        var frame = new Border
        {
            Child = image, Background = SwUi.Brush("SwPanelBrush"), BorderBrush = SwUi.Brush("SwLineBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Left
        };

        // Draws the overlay as it will look, with zone 1 highlighted.
        async void Render()
        {
            try
            {
                // A 960 × 540 canvas; the gap is halved and rounded, so spacing 10 gives 5 and
                // spacing 5 gives 2 with banker's rounding.
                var monitor = new ZoneRect(0, 0, 960, 540);
                var zones = layout.Compute(monitor, (int)Math.Round((layout.Spacing ?? s.Spacing) / 2.0));
                // Zone index 0, the first zone, is drawn highlighted.
                using var bitmap = ZoneOverlay.Render(monitor, zones, 0, layout.Name,
                    Lang.Get("zones_look_preview_hint", "Preview: zone 1 highlighted"), look);
                using var stream = new MemoryStream();
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                // The stream is rewound after Save; otherwise the BitmapImage would start reading
                // at the end and get no data.
                stream.Position = 0;
                var source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                // This is async void, so errors are caught here and logged rather than left to
                // escape the caller.
                await source.SetSourceAsync(stream.AsRandomAccessStream());
                image.Source = source;
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("Zones look preview", ex);
            }
        }
        Render();

        // Every look change goes through Next: it replaces the local look, redraws the preview and
        // restarts the save timer.
        ZoneOverlay.Style Next(Func<ZoneOverlay.Style, ZoneOverlay.Style> change)
        {
            look = change(look);
            Render();
            // One timer per window, created on first use and kept across rebuilds. A slider drag
            // of many steps ends in a single save 400 ms after the last step.
            _lookSave ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _lookSave.Stop();
            // Removing before adding keeps this card's Save attached only once, however many steps
            // arrive.
            _lookSave.Tick -= Save;
            _lookSave.Tick += Save;
            _lookSave.Start();
            return look;
        }
        void Save(object sender, object e)
        {
            // Stopped first, so one burst of changes gives one save, not one every 400 ms.
            _lookSave?.Stop();
            // The look is copied so the Update delegate writes the values as they are when the
            // timer fires.
            var l = look;
            ZoneSettings.Update(d =>
            {
                d.HighlightOpacity = l.HighlightOpacity;
                d.ZoneOpacity = l.ZoneOpacity;
                d.HighlightColor = l.HighlightColor;
                d.BorderColor = l.BorderColor;
                d.ZoneColor = l.ZoneColor;
                d.ShowNumbers = l.ShowNumbers;
            });
        }

        // The maximum is always 100; the minimum is 10 for the highlight slider and 0 for the
        // other zones.
        Slider Opacity(string id, int value, int min, Func<ZoneOverlay.Style, int, ZoneOverlay.Style> with)
        {
            var slider = new Slider { Minimum = min, Maximum = 100, StepFrequency = 1, Value = value, Width = 220,
                VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(slider, id);
            // Slider values are rounded to whole percents before they go into the style.
            slider.ValueChanged += (_, e) => Next(style => with(style, (int)Math.Round(e.NewValue)));
            return slider;
        }
        ComboBox Color(string id, string current, Func<ZoneOverlay.Style, string, ZoneOverlay.Style> with)
        {
            var combo = new ComboBox { MinWidth = 200, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(combo, id);
            foreach (var value in ZoneSettings.ColorPresets)
            {
                var swatch = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(4),
                    BorderBrush = SwUi.Brush("SwLineBrush"), BorderThickness = new Thickness(1),
                    Background = value.Length == 7
                        ? new Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(255,
                            Convert.ToByte(value[1..3], 16), Convert.ToByte(value[3..5], 16), Convert.ToByte(value[5..7], 16)))
                        : SwUi.Brush("SwAccBrush") };
                string name = ColorName(value);
                var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                panel.Children.Add(swatch);
                panel.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
                var item = new ComboBoxItem { Content = panel, Tag = value };
                // Screen readers get the colour name, because the item content is a panel rather
                // than text.
                AutomationProperties.SetName(item, name);
                combo.Items.Add(item);
            }
            // A stored colour that is not a preset gives -1, so the first preset shows. The index
            // is set before the handler is attached, so nothing is saved here.
            combo.SelectedIndex = Math.Max(0, Array.IndexOf(ZoneSettings.ColorPresets, current));
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is ComboBoxItem { Tag: string v }) Next(style => with(style, v));
            };
            return combo;
        }

        var show = new ToggleSwitch { IsOn = look.ShowNumbers, OnContent = "", OffContent = "", MinWidth = 0 };
        AutomationProperties.SetAutomationId(show, "ZonesLookNumbers");
        // "with" makes a new style record that differs only in ShowNumbers.
        show.Toggled += (_, _) => Next(l => l with { ShowNumbers = show.IsOn });

        var reset = new Button { Content = Lang.Get("zones_look_reset", "Restore default look"), Style = SwUi.StyleOf("SwBtn2") };
        AutomationProperties.SetAutomationId(reset, "ZonesLookReset");
        reset.Click += (_, _) =>
        {
            // A new Data gives the default values, from which the default style is taken.
            var d = new ZoneSettings.Data();
            look = ZoneOverlay.Style.Of(d);
            // Saved at once instead of through the timer, because the rebuild that follows starts
            // from a new snapshot.
            Save(null!, null!);
            // Rebuild the page so every control shows the defaults.
            this.Render();
        };

        // The preview frame comes first, above the controls that change it.
        var panel = new StackPanel { Spacing = 8, Children = { frame } };
        panel.Children.Add(SwUi.Row(IcoZones, Lang.Get("zones_look_hi_opacity", "Highlight opacity"),
            Lang.Get("zones_look_hi_opacity_hint", "How solid the zone under the window is."),
            Opacity("ZonesLookHiOpacity", look.HighlightOpacity, 10, (l, v) => l with { HighlightOpacity = v })));
        panel.Children.Add(SwUi.Row(IcoZones, Lang.Get("zones_look_zone_opacity", "Other zones opacity"),
            Lang.Get("zones_look_zone_opacity_hint", "0 = only the frames of the other zones."),
            Opacity("ZonesLookZoneOpacity", look.ZoneOpacity, 0, (l, v) => l with { ZoneOpacity = v })));
        panel.Children.Add(SwUi.Row(IcoZones, Lang.Get("zones_look_hi_color", "Highlight colour"),
            Lang.Get("zones_look_color_hint", "'App theme' follows the LanneRen theme."),
            Color("ZonesLookHiColor", look.HighlightColor, (l, v) => l with { HighlightColor = v })));
        panel.Children.Add(SwUi.Row(IcoZones, Lang.Get("zones_look_border_color", "Border colour"),
            Lang.Get("zones_look_border_hint", "Frames of the zones that are not highlighted."),
            Color("ZonesLookBorderColor", look.BorderColor, (l, v) => l with { BorderColor = v })));
        panel.Children.Add(SwUi.Row(IcoZones, Lang.Get("zones_look_zone_color", "Other zones colour"),
            Lang.Get("zones_look_zone_hint", "Fill of the zones that are not highlighted."),
            Color("ZonesLookZoneColor", look.ZoneColor, (l, v) => l with { ZoneColor = v })));
        panel.Children.Add(SwUi.Row(IcoZones, Lang.Get("zones_look_numbers", "Zone numbers"),
            Lang.Get("zones_look_numbers_hint", "Big digit in the middle of each zone."), show));
        panel.Children.Add(reset);
        return panel;
    }

    /// <summary>Human name for a palette value: colour words first, the value itself as fallback.</summary>
    private static string ColorName(string hex) => hex switch
    {
        "" => Lang.Get("zones_c_theme", "App theme"),
        "#5BD64F" => Lang.Get("zones_c_green", "Green"),
        "#3B82F6" => Lang.Get("zones_c_blue", "Blue"),
        "#8B5CF6" => Lang.Get("zones_c_purple", "Purple"),
        "#EC4899" => Lang.Get("zones_c_pink", "Pink"),
        "#EF4444" => Lang.Get("zones_c_red", "Red"),
        "#F59E0B" => Lang.Get("zones_c_orange", "Orange"),
        "#14B8A6" => Lang.Get("zones_c_teal", "Teal"),
        "#FFFFFF" => Lang.Get("zones_c_white", "White"),
        "#9CA3AF" => Lang.Get("zones_c_grey", "Grey"),
        "#1F2937" => Lang.Get("zones_c_graphite", "Graphite"),
        _ => hex
    };

    // ---------------------------------------------------------------------
    //  Keys (E3)
    // ---------------------------------------------------------------------

    /// <summary>The layout's digit: 0-9 or none; digits other layouts hold show that layout's name.</summary>
    private FrameworkElement DigitChoice(ZoneSettings.Data s, ZoneLayout layout, int index)
    {
        var combo = new ComboBox { MinWidth = 72, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(combo, "ZonesDigit_" + index);
        AutomationProperties.SetName(combo, Lang.Get("zones_digit_tip", "Layout digit"));
        ToolTipService.SetToolTip(combo, Lang.Get("zones_digit_tip", "Layout digit"));
        // The "-" item is tagged -1, which the handler turns into no digit.
        combo.Items.Add(new ComboBoxItem { Content = "-", Tag = -1 });
        for (int digit = 0; digit <= 9; digit++)
        {
            // The layout that already keeps this digit is said out loud.
            var taken = s.Layouts.FirstOrDefault(l => l.Hotkey == digit && l.Id != layout.Id);
            object content = digit.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (taken != null)
                content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = {
                    new TextBlock { Text = (string)content },
                    new TextBlock { Text = taken.Name, Foreground = SwUi.Brush("SwMutedBrush") } } };
            var item = new ComboBoxItem { Content = content, Tag = digit };
            // The automation name is just the digit, even when the item also shows the name of
            // another layout.
            AutomationProperties.SetName(item, digit.ToString(System.Globalization.CultureInfo.InvariantCulture));
            combo.Items.Add(item);
        }
        // Item 0 is "-", so digit d sits at index d + 1.
        combo.SelectedIndex = (layout.Hotkey is int h && h >= 0 && h <= 9) ? h + 1 : 0;
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is not ComboBoxItem { Tag: int digit }) return;
            // -1 becomes null, meaning no digit.
            int? value = digit >= 0 ? digit : null;
            // Picking the digit the layout already has does nothing, so no write happens and no
            // note is made.
            if (value == layout.Hotkey) return;
            // The current holder is looked up in a fresh snapshot before SetDigit runs, because
            // afterwards it no longer has the digit.
            var taken = value == null ? null
                : ZoneSettings.Snapshot().Layouts.FirstOrDefault(l => l.Hotkey == value && l.Id != layout.Id);
            string id = layout.Id;
            // Moving the digit keeps it unique: the layout it was on afterwards has none (D2).
            ZoneSettings.Update(d => ZoneSettings.SetDigit(d, id, value));
            // This layout has just chosen its own digit, so any old note about it losing one is
            // dropped.
            _digitMoved.Remove(id);
            if (taken != null)
                _digitMoved[taken.Id] = string.Format(Lang.Get("zones_digit_moved",
                    "No digit now: {0} went to \"{1}\". Pick another one here if you want."), value, layout.Name);
            // Queued rather than called, so the page is rebuilt after this handler returns and not
            // while its own combo is being removed.
            DispatcherQueue.TryEnqueue(Render);
        };
        return combo;
    }

    private static string HowTo(ZoneSettings.Data s)
    {
        // DragKeyName returns null when no drag key is set; the first and last steps then use the
        // sentences without a key.
        string shift = ZoneSettings.DragKeyName(s.DragKey);
        var steps = new List<string>
        {
            shift != null
                ? string.Format(Lang.Get("zones_howto_1", "Grab a window by its title bar and hold {0}: the zones of that monitor show up."), shift)
                : Lang.Get("zones_howto_1a", "Grab a window by its title bar: the zones of that monitor show up.")
        };
        // DigitRange gets false for zone keys and true for layout keys; null means those keys are
        // off and the shorter sentence is used.
        string keys = ZoneSettings.DigitRange(s.ZoneKeys, false);
        steps.Add(keys != null
            ? string.Format(Lang.Get("zones_howto_2", "Drop the window on a zone, or press {0} (zone number) and drop anywhere."), keys)
            : Lang.Get("zones_howto_2b", "Drop the window on a zone."));
        var extra = new List<string>();
        string switching = ZoneSettings.DigitRange(s.LayoutKeys, true);
        if (switching != null) extra.Add(switching);
        if (s.WheelLayouts) extra.Add(Lang.Get("zones_key_wheel", "mouse wheel"));
        // The layout switching step appears only if digits or the wheel switch layouts; with both
        // it reads "keys / mouse wheel".
        if (extra.Count > 0)
            steps.Add(string.Format(Lang.Get("zones_howto_3", "{0} switches the layout of that monitor."), string.Join(" / ", extra)));
        steps.Add(shift != null
            ? string.Format(Lang.Get("zones_howto_4", "Release {0} to move the window freely."), shift)
            : Lang.Get("zones_howto_4a", "Hold Shift to move the window freely."));
        // Steps are numbered from 1 and split by newlines, e.g. "1. …\n2. …".
        return string.Join("\n", steps.Select((t, i) => (i + 1) + ". " + t));
    }

    // ---------------------------------------------------------------------
    //  Building blocks
    // ---------------------------------------------------------------------

    /// <summary>The shortcut rows: drag key, digits, mouse wheel and the global layout keys.</summary>
    private IEnumerable<FrameworkElement> ShortcutRows(ZoneSettings.Data s)
    {
        string shift = ZoneSettings.DragKeyName(s.DragKey);
        yield return ShortcutRow("drag",
            Lang.Get("zones_k_drag", "Show zones while dragging a window"),
            Lang.Get("zones_k_drag_hint", "Key held while you drag a window."),
            shift != null
                ? Keys(shift, "+", Lang.Get("zones_key_drag", "drag window"))
                : Keys(Lang.Get("zones_key_drag", "drag window")),
            Choice("ZonesKeyDrag", ZoneSettings.DragKeys, s.DragKey, ModifierName,
                (d, v) => d.DragKey = v));

        // Combined: every digit picks a layout. Split: separate digits for zone and layout.
        bool combined = ZoneSettings.Combined(s);
        var digits = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        // Combined shows both digit rows, each 0–9, labelled as layout keys.
        if (combined)
        {
            var keyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            keyRow.Children.Add(DigitKeys("top", withZero: true));
            keyRow.Children.Add(new TextBlock { Text = "/", Style = SwUi.StyleOf("SwSetRowHint"), VerticalAlignment = VerticalAlignment.Center });
            keyRow.Children.Add(DigitKeys("numpad", withZero: true));
            digits.Children.Add(Labeled(keyRow, Lang.Get("zones_key_layout", "layout")));
        }
        else
        {
            if (ZoneSettings.DigitRange(s.ZoneKeys, false) != null)
                digits.Children.Add(Labeled(DigitKeys(s.ZoneKeys, false), Lang.Get("zones_key_zone", "zone")));
            if (ZoneSettings.DigitRange(s.LayoutKeys, true) != null)
                digits.Children.Add(Labeled(DigitKeys(s.LayoutKeys, true), Lang.Get("zones_key_layout", "layout")));
            // When neither the zone keys nor the layout keys are on, a single "-" keycap fills the
            // space.
            if (digits.Children.Count == 0) digits.Children.Add(Keys("-"));
        }
        var split = new ToggleSwitch
        {
            IsOn = !combined, OnContent = "", OffContent = "", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(split, "ZonesKeySplit");
        AutomationProperties.SetName(split, Lang.Get("zones_k_split", "Split: separate digits for picking a zone"));
        ToolTipService.SetToolTip(split, Lang.Get("zones_k_split", "Split: separate digits for picking a zone"));
        split.Toggled += (_, _) =>
        {
            bool on = split.IsOn;
            // Split on stores top row keys for zones and numpad keys for layouts; off stores zones
            // off and layouts on any digits.
            ZoneSettings.Update(d => { d.ZoneKeys = on ? "top" : "off"; d.LayoutKeys = on ? "numpad" : "any"; });
            DispatcherQueue.TryEnqueue(Render);
        };
        var choices = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        // The presets only apply while the digits are split.
        if (!combined)
            choices.Children.Add(Choice("ZonesKeyDigits", ZoneSettings.DigitPresets, s.ZoneKeys + "-" + s.LayoutKeys, DigitPresetText,
                (d, v) => { string[] parts = v.Split('-'); d.ZoneKeys = parts[0]; d.LayoutKeys = parts[1]; }));
        choices.Children.Add(new TextBlock { Text = Lang.Get("zones_k_split_short", "Split"),
            Style = SwUi.StyleOf("SwSetRowHint"), VerticalAlignment = VerticalAlignment.Center });
        choices.Children.Add(split);
        yield return ShortcutRow("digits",
            Lang.Get("zones_k_digits", "Digits while dragging"),
            combined
                ? Lang.Get("zones_k_digits_hint_combined",
                    "Any digit (above the letters or numpad) picks a layout from the list below. It stays on that monitor; the window goes into the zone under the cursor. Split: separate digits that pick a zone.")
                : Lang.Get("zones_k_digits_hint", "Zone = where in the current layout the window goes. Layout = how the monitor is split (e.g. 2 columns, 3 rows)."),
            digits, choices);

        var wheel = new ToggleSwitch
        {
            IsOn = s.WheelLayouts, OnContent = "", OffContent = "", MinWidth = 0
        };
        AutomationProperties.SetAutomationId(wheel, "ZonesKeyWheel");
        AutomationProperties.SetName(wheel, Lang.Get("zones_k_wheel", "Mouse wheel switches layout"));
        // Only the flag is written; the engine is not restarted here, but the page is rebuilt so
        // the keycap changes.
        wheel.Toggled += (_, _) => { bool on = wheel.IsOn; ZoneSettings.Update(d => d.WheelLayouts = on); DispatcherQueue.TryEnqueue(Render); };
        yield return ShortcutRow("wheel",
            Lang.Get("zones_k_wheel", "Mouse wheel switches layout (while dragging)"),
            Lang.Get("zones_k_wheel_hint", "Next / previous layout from the list."),
            s.WheelLayouts ? Keys(Lang.Get("zones_key_wheel", "mouse wheel")) : Keys("-"), wheel);

        // Only two modifier sets get keycaps; any other value shows "-".
        FrameworkElement global = s.GlobalLayoutKeys switch
        {
            "ctrl+win+alt" => Keys("Ctrl", "+", "Win", "+", "Alt", "+", "0-9"),
            "ctrl+shift+alt" => Keys("Ctrl", "+", "Shift", "+", "Alt", "+", "0-9"),
            _ => Keys("-")
        };
        yield return ShortcutRow("global",
            Lang.Get("zones_k_global", "Switch layout without dragging"),
            Lang.Get("zones_k_global_hint", "Shortcut + layout digit at any time, for the monitor under the cursor."),
            global, Choice("ZonesKeyGlobal", ZoneSettings.GlobalKeys, s.GlobalLayoutKeys, ModifierName,
                (d, v) => d.GlobalLayoutKeys = v));
    }

    /// <summary>One shortcut row: the keys, then the choice that sets them (E3).</summary>
    private static FrameworkElement ShortcutRow(string id, string title, string hint, FrameworkElement keys, FrameworkElement choice)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(keys, "ZonesKeys_" + id);
        panel.Children.Add(keys);
        panel.Children.Add(choice);
        return SwUi.Row(IcoZones, title, hint, panel);
    }

    private ComboBox Choice(string automationId, string[] values, string current,
        Func<string, string> text, Action<ZoneSettings.Data, string> apply)
    {
        var combo = new ComboBox { MinWidth = 200, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(combo, automationId);
        foreach (var value in values)
            combo.Items.Add(new ComboBoxItem { Content = text(value), Tag = value });
        // A current value that is not in the list selects the first item. The index is set before
        // the handler, so building the combo saves nothing.
        combo.SelectedIndex = Math.Max(0, Array.IndexOf(values, current));
        combo.SelectionChanged += (_, _) =>
        {
            // A selection equal to the value the page was built with is ignored, so nothing is
            // written and the engine is not restarted.
            if (combo.SelectedItem is not ComboBoxItem { Tag: string v } || v == current) return;
            ZoneSettings.Update(d => apply(d, v));
            // The engine takes the new global layout keys.
            ZoneEngine.Start();
            // Queued so the combo whose event is running is not destroyed inside its own handler.
            DispatcherQueue.TryEnqueue(Render);
        };
        return combo;
    }

    /// <summary>1–9 / 0–9 (with zero) / off as a single choice (E3).</summary>
    private static string DigitPresetText(string preset) => preset switch
    {
        "top-numpad" => Lang.Get("zones_opt_d_top_numpad", "1-9 zone · Num 0-9 layout"),
        "numpad-top" => Lang.Get("zones_opt_d_numpad_top", "Num 1-9 zone · 0-9 layout"),
        "top-off" => Lang.Get("zones_opt_d_top_off", "Zone only (1-9)"),
        "off-numpad" => Lang.Get("zones_opt_d_off_numpad", "Layout only (Num 0-9)"),
        _ => Lang.Get("zones_opt_off", "Off")
    };

    /// <summary>
    /// The keycaps sit above a small centred label such as "zone" or "layout".
    /// </summary>
    private static FrameworkElement Labeled(FrameworkElement keys, string label) => new StackPanel
    {
        Spacing = 2, VerticalAlignment = VerticalAlignment.Center,
        Children = { keys, new TextBlock { Text = label, Style = SwUi.StyleOf("SwSetRowHint"), HorizontalAlignment = HorizontalAlignment.Center } }
    };

    /// <summary>
    /// Used for drag keys and global keys alike; any value not listed reads as Off.
    /// </summary>
    internal static string ModifierName(string v) => v switch
    {
        "shift" => "Shift",
        "ctrl" => "Ctrl",
        "alt" => "Alt",
        "always" => Lang.Get("zones_opt_always", "Always (Shift hides)"),
        "ctrl+win+alt" => "Ctrl + Win + Alt",
        "ctrl+shift+alt" => "Ctrl + Shift + Alt",
        _ => Lang.Get("zones_opt_off", "Off")
    };

    /// <summary>Keycaps 0–9: separate Border per key plus plain labels between them.</summary>
    private static FrameworkElement DigitKeys(string mode, bool withZero)
    {
        // withZero false with "top" gives the keycaps 1, … and 9; with "numpad" it gives Num 1 …
        // Num 9.
        string start = withZero ? "0" : "1";
        return mode switch
        {
            "top" => Keys(start, "…", "9"),
            "numpad" => Keys("Num " + start, "…", "Num 9"),
            _ => Keys("-") // For a range that has no key in this position
        };
    }

    private static FrameworkElement Keys(params string[] keys)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // A key of "-" means no key: it gets the line border and muted text instead of the accent
        // colours.
        foreach (string key in keys)
        {
            // "+" and "…" are separators, not keys.
            if (key is "+" or "…") panel.Children.Add(new TextBlock { Text = key, Style = SwUi.StyleOf("SwSetRowHint"), VerticalAlignment = VerticalAlignment.Center });
            else panel.Children.Add(new Border
            {
                Background = SwUi.Brush("SwCardBrush"), BorderBrush = SwUi.Brush(key == "-" ? "SwLineBrush" : "SwAccBrush"),
                BorderThickness = new Thickness(1, 1, 1, 3), CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8, 3, 8, 2), MinWidth = 28,
                Child = new TextBlock { Text = key, FontFamily = SwUi.Font("SwFontBold"), FontSize = 12,
                    Foreground = SwUi.Brush(key == "-" ? "SwMutedBrush" : "SwFgBrush"), HorizontalAlignment = HorizontalAlignment.Center }
            });
        }
        return panel;
    }

    // ---------------------------------------------------------------------
    //  Editor (E10)
    // ---------------------------------------------------------------------

    private void OpenEditor(ZoneLayout layout, int globalSpacing)
    {
        // The editor is sized to the primary display that is not a clone, or 1920 × 1080 when none
        // is found.
        var primary = DisplayMonitors.Read().FirstOrDefault(m => m.Primary && !m.IsClone);
        int w = primary?.Width ?? 1920, h = primary?.Height ?? 1080;
        // The editor hands back the changed layout, and Replace runs through this window's
        // dispatcher queue.
        var editor = new ZoneEditorWindow(layout, w, h, globalSpacing, changed => DispatcherQueue.TryEnqueue(() => Replace(changed)));
        editor.ActivatePainted();
    }

    private void Replace(ZoneLayout changed)
    {
        // Update by Id: the stored layout is replaced in place, keeping its position in the list;
        // an unknown Id is added at the end.
        ZoneSettings.Update(d =>
        {
            int index = d.Layouts.FindIndex(l => l.Id == changed.Id);
            if (index >= 0) d.Layouts[index] = changed; else d.Layouts.Add(changed);
        });
        Render();
    }

    /// <summary>One layout drawn in miniature.</summary>
    private static FrameworkElement Preview(ZoneLayout layout, int spacing, int monW, int monH, double width)
    {
        // Height keeps the monitor's aspect ratio: width 96 on 1920 × 1080 gives 54. Math.Max(1,
        // …) avoids dividing by zero.
        double height = Math.Round(width * monH / Math.Max(1, monW));
        var canvas = new Canvas { Width = width, Height = height, Background = SwUi.Brush("SwPanelBrush") };
        double factor = width / Math.Max(1, monW);
        // A visible gap in the miniature: 3 px with spacing, 1 px without.
        int gap = (int)Math.Round((spacing > 0 ? 3 : 1) / Math.Max(factor, 0.01));
        var zones = layout.Compute(new ZoneRect(0, 0, monW, monH), gap);
        for (int i = 0; i < zones.Count; i++)
        {
            var rect = zones[i];
            var shape = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = Math.Max(2, rect.W * factor), Height = Math.Max(2, rect.H * factor),
                Fill = SwUi.Brush("SwAccSoftBrush"), Stroke = SwUi.Brush("SwAccBrush"),
                StrokeThickness = 1, RadiusX = 3, RadiusY = 3
            };
            Canvas.SetLeft(shape, rect.X * factor);
            Canvas.SetTop(shape, rect.Y * factor);
            canvas.Children.Add(shape);
            var number = new TextBlock { Text = (i + 1).ToString(), FontSize = 10, Foreground = SwUi.Brush("SwFgBrush") };
            // The number is moved 3 px left and 7 px up from the zone centre to roughly centre the
            // 10 pt digit.
            Canvas.SetLeft(number, rect.X * factor + rect.W * factor / 2 - 3);
            Canvas.SetTop(number, rect.Y * factor + rect.H * factor / 2 - 7);
            canvas.Children.Add(number);
        }
        return new Border { Child = canvas, CornerRadius = new CornerRadius(4),
            BorderBrush = SwUi.Brush("SwLineBrush"), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center};
    }

    /// <summary>Edits the name and, for grid layouts, the column and row sizes in percent.</summary>
    private async Task<ZoneLayout?> EditAsync(ZoneLayout source)
    {
        // MaxLength caps the name at 40 characters while typing.
        var name = new TextBox { Header = Lang.Get("zones_f_name", "Name"), Text = source.Name, MaxLength = 40 };
        var cols = new TextBox { Header = Lang.Get("zones_f_cols", "Column widths in % (e.g. 25, 50, 25)"), Text = Percents(source.Columns) };
        var rows = new TextBox { Header = Lang.Get("zones_f_rows", "Row heights in % (e.g. 50, 50)"), Text = Percents(source.Rows) };
        AutomationProperties.SetAutomationId(name, "ZonesFName");
        AutomationProperties.SetAutomationId(cols, "ZonesFCols");
        AutomationProperties.SetAutomationId(rows, "ZonesFRows");
        var problem = new TextBlock { Style = SwUi.StyleOf("SwSetRowHint"), TextWrapping = TextWrapping.Wrap, Foreground = SwUi.Brush("SwWarnBrush") };
        var previewHost = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        var body = new StackPanel { Spacing = 10, MinWidth = 420 };
        body.Children.Add(name);
        // Custom layouts only offer the name; their zones are not edited here.
        if (!source.IsCustom) { body.Children.Add(cols); body.Children.Add(rows); }
        body.Children.Add(previewHost);
        body.Children.Add(problem);
        var dialog = new ContentDialog
        {
            Title = Lang.Get("zones_edit_title", "Layout"), Content = body,
            PrimaryButtonText = Lang.Get("edid_ok", "OK"), CloseButtonText = Lang.Get("mon_oc_cancel", "Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Builds the layout from the fields; null while the sizes are not valid.
        ZoneLayout? Compose()
        {
            var changed = new ZoneLayout
            {
                Id = source.Id,
                Name = string.IsNullOrWhiteSpace(name.Text) ? source.Name : name.Text.Trim(),
                Custom = source.Custom
            };
            // Custom layouts skip the size check, so their result is never null.
            if (source.IsCustom) return changed;
            var columns = Parse(cols.Text);
            var rowValues = Parse(rows.Text);
            // Each axis needs 1 to 8 parsed values; otherwise the result is null and OK stays
            // disabled.
            if (columns == null || rowValues == null || columns.Count < 1 || columns.Count > 8 || rowValues.Count < 1 || rowValues.Count > 8)
                return null;
            changed.Columns = columns;
            changed.Rows = rowValues;
            return changed;
        }
        void Update()
        {
            var composed = Compose();
            // 1 to 8 values per axis, shown as they are typed.
            problem.Text = composed == null
                ? Lang.Get("zones_bad_sizes", "Enter 1 to 8 positive numbers separated by commas.")
                : "";
            // The live preview uses a fixed gap of 8 on 1920 × 1080; it disappears while the input
            // is invalid.
            previewHost.Child = composed == null ? null : Preview(composed, 8, 1920, 1080, 200);
            dialog.IsPrimaryButtonEnabled = composed != null;
        }
        name.TextChanged += (_, _) => Update();
        cols.TextChanged += (_, _) => Update();
        rows.TextChanged += (_, _) => Update();
        // Run once before showing, so the dialog opens with the right preview, message and OK
        // state.
        Update();

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return null;
        // Compose runs again on the final text; OK could only be pressed while it was valid.
        return Compose();
    }

    /// <summary>Enter either <c>25, 75</c> or full accuracy like <c>29.81496, 70.18504</c>.</summary>
    internal static List<double>? Parse(string? text)
    {
        // Commas, semicolons and spaces all separate values, so "25, 75", "25;75" and "25 75" all
        // give two parts.
        string[] parts = (text ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var values = new List<double>();
        foreach (string p in parts)
        {
            // Any part that is not a number, or is 0 or below or above 10000, makes the whole
            // input invalid.
            if (!double.TryParse(p.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) || v <= 0 || v > 10000) return null;
            values.Add(v);
        }
        // Empty input gives null, not an empty list, so callers only check for null.
        return values.Count > 0 ? values : null;
    }

    private static string Label(ZoneSettings.Data s, ZoneLayout l)
    {
        int? digit = ZoneSettings.DigitOf(s, l);
        // Digits 0–9 put a prefix before the name, e.g. "Num 3 · Two columns"; no digit shows the
        // name alone.
        return digit is >= 0 and <= 9
            ? string.Format(Lang.Get("zones_label", "Num {0} · {1}"), digit, l.Name)
            : l.Name;
    }

    private static string Percents(List<double> values)
        => values.Count == 0 ? "100" : string.Join(", ", values.Select(v => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
}
