/*
 * Builds the settings panel for the HUD badge's look and keeps it two-way bound to the shared
 * OverlayHudStyle store. Every control change goes through OverlayHudStyle.Set, and every store
 * change comes back through the Changed event to Sync, which rewrites all controls from
 * OverlayHudStyle.Current. While Sync runs, the _sync flag blocks handlers so these writes do not
 * echo back into the store. The preview is a bitmap rendered by
 * OverlayLayeredSurface.RenderHudPreview and copied into a WriteableBitmap; a 60 ms one-shot timer
 * coalesces bursts of changes into a single repaint. Preset cards are cached per active skin and
 * rebuilt only when the skin id changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;

namespace lanneren.Views;

// Settings card for the HUD's look: plate, font, colors and layout, with a
// live preview of the badge itself. Drives OverlayHudStyle; never paints the
// overlay.
public sealed class OverlayHudStyleCard : UserControl
{
    public OverlayHudStyleCard()
    {
        // Stretch.None keeps the bitmap at its own pixel size; Repaint also sets Width and Height
        // to the bitmap's dimensions.
        _preview = new Image { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left };
        _plate = Switch("overlay_hstyle_plate");
        _edge = Switch("overlay_hstyle_edge");
        _labels = Switch("overlay_hstyle_labels");
        // Snap to 5% steps so the readout below and the remembered value
        // always agree.
        _alpha = new Slider { Minimum = 0, Maximum = 100, StepFrequency = 5 };
        // Starts empty; Sync fills it with the caption plus the stored percentage, so it shows the
        // store's value rather than the slider's live position.
        _alphaLabel = Muted("");
        _font = new ComboBox { MinWidth = 180 };

        // Left empty here; the first Sync (from Loaded) fills it through FillPresets.
        _presets = new WrapPanel();

        var body = new StackPanel { Spacing = 14 };
        body.Children.Add(Title("overlay_hstyle_title", 14));
        body.Children.Add(Muted(LangExtension.Get("overlay_hstyle_hint", null)));
        // Fixed dark backdrop for the preview. The corner radius comes from the SwRadiusS resource
        // when it holds a CornerRadius, otherwise 10.
        _previewBox = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 14, 14, 18)),
            CornerRadius = Res("SwRadiusS") is CornerRadius c ? c : new CornerRadius(10),
            Padding = new Thickness(8), MinHeight = 80, Child = _preview,
        };
        body.Children.Add(_previewBox);

        // Presets follow the active skin.
        body.Children.Add(Section("overlay_hstyle_sec_presets"));
        body.Children.Add(Muted(LangExtension.Get("overlay_hstyle_presets_hint", null)));
        body.Children.Add(_presets);

        body.Children.Add(Section("overlay_hstyle_sec_plate"));
        body.Children.Add(Row("overlay_hstyle_plate", "overlay_hstyle_plate_hint", _plate));
        body.Children.Add(_alphaLabel);
        body.Children.Add(_alpha);
        body.Children.Add(Row("overlay_hstyle_edge", "", _edge));
        // One toggle per id in TextFxIds. The localized label falls back to the raw id, and the
        // empty icon makes Seg use plain text. Picking an id stores it as TextFx.
        body.Children.Add(Seg("fx", "overlay_hstyle_fx",
            OverlayHudStyle.TextFxIds.Select(id => (id, LangExtension.Get("overlay_hstyle_fx_" + id, id), "")).ToArray(),
            v => Apply(l => l with { TextFx = v })));

        body.Children.Add(Section("overlay_hstyle_sec_font"));
        body.Children.Add(Pick("overlay_hstyle_font", _font));
        body.Children.Add(Muted(LangExtension.Get("overlay_hstyle_font_hint", null)));

        // One theme cannot light every backdrop — a pale wallpaper drowns a
        // grey number. The override paints one part in one hue regardless of
        // the skin: Theme drops it, the swatches are a fixed palette, Custom
        // opens the full color picker.
        body.Children.Add(Section("overlay_hstyle_sec_colors"));
        body.Children.Add(ColorRow("value", "overlay_hstyle_ink_value"));
        body.Children.Add(ColorRow("label", "overlay_hstyle_ink_label"));
        body.Children.Add(ColorRow("accent", "overlay_hstyle_ink_accent"));
        body.Children.Add(ColorRow("plate", "overlay_hstyle_ink_plate"));

        body.Children.Add(Section("overlay_hstyle_sec_layout"));
        // The ids "row"/"column" are mapped to the bool Vertical here and mapped back in Sync's
        // MarkSeg call, so both places must use the same strings.
        body.Children.Add(Seg("dir", "overlay_hstyle_dir", new[]
        {
            ("row", LangExtension.Get("overlay_hstyle_dir_row", null), ""),
            ("column", LangExtension.Get("overlay_hstyle_dir_column", null), ""),
        }, v => Apply(l => l with { Vertical = v == "column" })));
        // Same scheme as direction: "compact" sets Compact true, any other id sets it false, and
        // Sync maps the bool back to "compact"/"full".
        body.Children.Add(Seg("density", "overlay_hstyle_density", new[]
        {
            ("full", LangExtension.Get("overlay_hstyle_density_full", null), ""),
            ("compact", LangExtension.Get("overlay_hstyle_density_compact", null), ""),
        }, v => Apply(l => l with { Compact = v == "compact" })));
        body.Children.Add(Row("overlay_hstyle_labels", "", _labels));
        // Whole-surface alignment. Each option is a typical align control:
        // icon plus word, so the direction the text moves in reads at a glance.
        body.Children.Add(Seg("textAlign", "overlay_hstyle_text_align", AlignOptions(),
            v => Apply(l => l with { TextAlign = v })));
        // Per-tile alignment: each metric tile pins its own value block to
        // this side regardless of the surface setting.
        body.Children.Add(Seg("tileAlign", "overlay_hstyle_tile_align", AlignOptions(),
            v => Apply(l => l with { TileAlign = v })));
        body.Children.Add(Muted(LangExtension.Get("overlay_hstyle_tile_align_hint", null)));
        body.Children.Add(Muted(LangExtension.Get("overlay_hstyle_layout_hint", null)));
        // Reset to the default style.
        var reset = Ghost("overlay_hstyle_reset", () => OverlayHudStyle.Reset(true));
        reset.HorizontalAlignment = HorizontalAlignment.Left;
        body.Children.Add(reset);

        // Each entry is drawn in its own family so the list previews the face; an empty family
        // keeps the default font. The item Tag holds the font id that Tag() and Select() match on,
        // and the "inter" id gets a localized "(default)" suffix.
        foreach (var (id, family, name) in OverlayHudStyle.Fonts)
        {
            var label = new TextBlock
            {
                Text = id == "inter"
                    ? name + " (" + LangExtension.Get("overlay_hstyle_default", "default") + ")"
                    : name,
            };
            if (family.Length > 0) label.FontFamily = new FontFamily(family);
            _font.Items.Add(new ComboBoxItem { Tag = id, Content = label });
        }

        // Every handler funnels into Apply, which drops the change while Sync is writing IsOn,
        // Value or SelectedItem. That keeps Sync's writes from being sent back to the store.
        _plate.Toggled += (_, _) => Apply(l => l with { Plate = _plate.IsOn });
        _edge.Toggled += (_, _) => Apply(l => l with { Edge = _edge.IsOn });
        _labels.Toggled += (_, _) => Apply(l => l with { Labels = _labels.IsOn });
        // The slider snaps to steps of 5, so the int cast stores whole percentages such as 35.
        _alpha.ValueChanged += (_, _) => Apply(l => l with { PlateAlpha = (int)_alpha.Value });
        // If nothing is selected, Tag returns the look's current Font, so the write leaves Font
        // unchanged.
        _font.SelectionChanged += (_, _) => Apply(l => l with { Font = Tag(_font, l.Font) });

        Content = body;
        // The handler subscribes to the static Changed event only while the card is loaded and
        // detaches on Unloaded. On load it syncs and repaints at once, without the timer, so the
        // first frame is current.
        Loaded += (_, _) =>
        {
            OverlayHudStyle.Changed += OnStyleChanged;
            Sync();
            Repaint();
        };
        Unloaded += (_, _) => OverlayHudStyle.Changed -= OnStyleChanged;
        SizeChanged += (_, e) =>
        {
            // Repaints only on width changes larger than 24 px, because the preview width follows
            // ActualWidth. For example, 560→580 is ignored and 560→600 repaints.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 24) QueueRepaint();
        };
    }

    /// <summary>
    /// Hands the store a transform of its current Look, written as a with-expression on one field.
    /// Calls made while Sync is running are dropped.
    /// </summary>
    private void Apply(Func<OverlayHudStyle.Look, OverlayHudStyle.Look> change)
    {
        if (_sync) return;
        OverlayHudStyle.Set(change);
    }

    private void OnStyleChanged()
    {
        // Store writes land on a worker thread; this view is all UI state.
        if (DispatcherQueue == null) return;
        // When already on the UI thread it updates inline; otherwise the same work is queued. With
        // no DispatcherQueue the notification is ignored.
        if (DispatcherQueue.HasThreadAccess)
        {
            Sync();
            QueueRepaint();
            return;
        }
        DispatcherQueue.TryEnqueue(() =>
        {
            Sync();
            QueueRepaint();
        });
    }

    /// <summary>
    /// Reads Current once and pushes every field into its control. _sync is cleared in finally, so
    /// an exception cannot leave the card ignoring user input. Edge and opacity are disabled while
    /// the plate is off.
    /// </summary>
    private void Sync()
    {
        var l = OverlayHudStyle.Current;
        _sync = true;
        try
        {
            _plate.IsOn = l.Plate;
            _edge.IsOn = l.Edge;
            _edge.IsEnabled = l.Plate;
            _alpha.IsEnabled = l.Plate;
            _labels.IsOn = l.Labels;
            _alpha.Value = l.PlateAlpha;
            _alphaLabel.Text = LangExtension.Get("overlay_hstyle_alpha", "Background opacity") + "  " + l.PlateAlpha + "%";
            // Runs inside the _sync window, so the preset buttons' own _sync check also filters
            // any clicks raised here.
            FillPresets(l);
            MarkSeg("fx", l.TextFx);
            Select(_font, l.Font);
            MarkSeg("dir", l.Vertical ? "column" : "row");
            MarkSeg("density", l.Compact ? "compact" : "full");
            MarkSeg("textAlign", l.TextAlign);
            MarkSeg("tileAlign", l.TileAlign);
            PaintSwatches("value", l.ValueInk);
            PaintSwatches("label", l.LabelInk);
            PaintSwatches("accent", l.AccentInk);
            PaintSwatches("plate", l.PlateInk);
        }
        finally { _sync = false; }
    }

    // ---- live preview -------------------------------------------------

    private void QueueRepaint()
    {
        if (DispatcherQueue == null) return;
        // Debounce: one non-repeating timer is created lazily and reused. Stop then Start restarts
        // the 60 ms countdown, so a burst of changes ends in a single Repaint 60 ms after the last
        // one. Removing the handler before adding it keeps exactly one Tick handler attached.
        _repaint ??= DispatcherQueue.CreateTimer();
        _repaint.IsRepeating = false;
        _repaint.Interval = TimeSpan.FromMilliseconds(60);
        _repaint.Tick -= Repaint_Tick;
        _repaint.Tick += Repaint_Tick;
        _repaint.Stop();
        _repaint.Start();
    }

    private void Repaint_Tick(DispatcherQueueTimer sender, object? args) => Repaint();

    // The same badge the live overlay draws, transparency included.
    private void Repaint()
    {
        // Any failure while rendering or copying is logged through CrashProbe, and the image keeps
        // its previous source.
        try
        {
            // Target width is ActualWidth minus 24, clamped to 240..760. Before layout ActualWidth
            // is 0, so 560 is used and gives 536. A width of 900 gives 876, capped to 760; a width
            // of 200 gives 176, raised to 240.
            int px = (int)Math.Max(240, Math.Min(760, (ActualWidth > 0 ? ActualWidth : 560) - 24));
            using var bmp = OverlayLayeredSurface.RenderHudPreview(px);
            int w = bmp.Width, h = bmp.Height;
            // 32bpp premultiplied ARGB lies in memory as B,G,R,A per pixel, the premultiplied
            // BGRA8 layout WriteableBitmap's pixel buffer uses, so the bytes are copied without
            // conversion.
            var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            // At 4 bytes per pixel each row is w*4 bytes, already a multiple of 4, so Stride*h
            // matches the WriteableBitmap's buffer size.
            var bytes = new byte[data.Stride * h];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            // The lock is released as soon as the bytes are copied; the GDI bitmap itself is
            // disposed by the using declaration when the method exits.
            bmp.UnlockBits(data);
            var wb = new WriteableBitmap(w, h);
            using (var stream = wb.PixelBuffer.AsStream())
                stream.Write(bytes, 0, bytes.Length);
            // Invalidate makes the image redraw from the buffer that was just written.
            wb.Invalidate();
            _preview.Source = wb;
            _preview.Width = w;
            _preview.Height = h;
        }
        catch (Exception ex) { CrashProbe.Line("HUD style preview: " + ex.Message); }
    }

    // ---- ink colors ---------------------------------------------------

    // Curated greys/white/black, then accents. Arbitrary picker colors are
    // reachable through Custom.
    private static readonly string[] Palette =
    {
        "#FFFFFF", "#E6E8E6", "#9AA09B", "#000000",
        "#2FEA15", "#7ECBFF", "#E84DFF", "#FFD24D", "#FF4D4D",
    };

    /// <summary>
    /// Builds one ink row: a Theme button (Tag ""), one swatch per Palette entry (Tag = hex) and a
    /// Custom button (Tag "own"). PaintSwatches marks the active choice by these Tags. An empty ink
    /// means no override, and PresetMock then falls back to the skin's color.
    /// </summary>
    private FrameworkElement ColorRow(string slot, string titleKey)
    {
        var row = new StackPanel { Spacing = 6 };
        row.Children.Add(new TextBlock
        {
            Text = LangExtension.Get(titleKey, null), FontSize = 12.5, Foreground = Brush("SwFgBrush"),
        });
        var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Registered by slot so PaintSwatches can find this row; a second row with the same slot
        // would replace the entry.
        _swatches[slot] = swatches;

        var theme = new Button
        {
            Tag = "", MinHeight = 28, Padding = new Thickness(10, 2, 10, 2),
            Style = (Style)Res("SwGhostButton"), Content = LangExtension.Get("overlay_hstyle_ink_theme", "Theme"),
        };
        theme.Click += (_, _) => SetInk(slot, "");
        swatches.Children.Add(theme);

        foreach (var hex in Palette)
        {
            var b = new Button
            {
                Tag = hex, Width = 28, Height = 28, Padding = new Thickness(0),
                CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(OverlayColorPick.FromHex(hex)),
                BorderBrush = Brush("SwLineBrush"), BorderThickness = new Thickness(1),
            };
            ToolTipService.SetToolTip(b, hex);
            b.Click += (_, _) => SetInk(slot, hex);
            swatches.Children.Add(b);
        }

        var own = new Button
        {
            Tag = "own", MinHeight = 28, Padding = new Thickness(10, 2, 10, 2),
            Style = (Style)Res("SwGhostButton"), Content = LangExtension.Get("overlay_hstyle_ink_own", "Custom"),
        };
        own.Click += (_, _) =>
        {
            // The picker is seeded with the slot's current ink, or white when the slot follows the
            // theme (empty string).
            string current = Ink(OverlayHudStyle.Current, slot);
            OverlayColorPick.Show(own, OverlayColorPick.FromHex(current.Length > 0 ? current : "#FFFFFF"),
                c => SetInk(slot, OverlayColorPick.ToHex(c)));
        };
        swatches.Children.Add(own);

        // The row holds eleven buttons, so it scrolls horizontally instead of wrapping on narrow
        // widths.
        row.Children.Add(new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = swatches,
        });
        return row;
    }

    // ---- presets ------------------------------------------------------

    // One badge each: the mock, its caption, current looks marked. Cards
    // build lazily per skin — the set changes with the active template, and
    // only the card states need a pass on every sync.
    private void FillPresets(OverlayHudStyle.Look cur)
    {
        // Resolves the active skin from the App's OverlaySkin. Cards are built when none exist or
        // the skin id differs from the one they were built for; otherwise only their borders are
        // refreshed.
        var theme = OverlayHudTheme.Find(OverlayPrefs.NormalizeSkin((Application.Current as App)?.OverlaySkin));
        if (_presetCards.Count == 0 || _presetSkin != theme.Id)
        {
            _presetSkin = theme.Id;
            _presetCards.Clear();
            _presets.Children.Clear();
            foreach (var (name, look) in OverlayHudStyle.Presets)
            {
                string label = LangExtension.Get("overlay_hstyle_preset_" + name, name);
                var card = new Border
                {
                    Width = 128, CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 6, 6, 4),
                    Background = Brush("SwCardHiBrush"),
                    Child = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            PresetMock(OverlayHudStyle.WithPreset(cur, look), theme),
                            new TextBlock { Text = label, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brush("SwFgBrush") },
                        },
                    },
                };
                var btn = new Button { Tag = name, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(0), Content = card };
                if (Res("SwGhostButton") is Style ghost) btn.Style = ghost;
                AutomationPropertiesName(btn, LangExtension.Get("overlay_hstyle_sec_presets", null) + ": " + label);
                // Applies the preset to the store's latest look, not to the cur captured at build
                // time.
                btn.Click += (_, _) => { if (!_sync) OverlayHudStyle.Set(l => OverlayHudStyle.WithPreset(l, look)); };
                _presetCards.Add((card, look));
                _presets.Children.Add(btn);
            }
        }
        foreach (var (card, look) in _presetCards)
        {
            // A card counts as picked when applying its preset to the current look changes nothing
            // (value comparison of Look). Each card is checked on its own, so any card that passes
            // this test is marked.
            bool picked = OverlayHudStyle.WithPreset(cur, look) == cur;
            card.BorderThickness = new Thickness(picked ? 2 : 1);
            card.BorderBrush = picked ? Brush("SwAccBrush") : Brush("SwLineBrush");
        }
    }

    private static FrameworkElement PresetMock(OverlayHudStyle.Look look, OverlayHudTheme theme)
    {
        // Each ink uses the look's override when TryInk accepts it; otherwise it uses the skin's
        // color, for example when the override is empty.
        var accent = OverlayHudStyle.TryInk(look.AccentInk, out var ca) ? ca : OverlayLayeredSurface.SkinAccent(theme.Id);
        var value = OverlayHudStyle.TryInk(look.ValueInk, out var cv) ? cv : OverlayHudTheme.Ink(theme);
        var label = OverlayHudStyle.TryInk(look.LabelInk, out var cm) ? cm : OverlayHudTheme.Muted(theme);
        var plate = OverlayHudStyle.TryInk(look.PlateInk, out var cp) ? cp : OverlayHudTheme.Plate(theme);
        string family = OverlayHudStyle.FontFamily(look);
        // An empty family falls back to the SwFontSemiBold resource. If that resource is missing
        // too, font stays null and the text keeps its default family.
        var font = family.Length > 0 ? new FontFamily(family) : (Res("SwFontSemiBold") as FontFamily);

        // Local text builder for the mock. Alpha is forced to 255, and sizes under 10 get a 2 px
        // bottom margin so small captions sit on the larger numbers' baseline.
        FrameworkElement Seg(string text, double size, System.Drawing.Color c, double left = 0)
        {
            var t = new TextBlock
            {
                Text = text, FontSize = size, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, c.R, c.G, c.B)),
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(left, 0, 0, size < 10 ? 2 : 0),
            };
            if (font != null) t.FontFamily = font;
            return t;
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        row.Children.Add(Seg("144", 14, accent));
        row.Children.Add(Seg("FPS", 8, label));
        row.Children.Add(Seg("23%", 12, value, 5));
        row.Children.Add(Seg("CPU", 8, label));

        // A custom accent also tints the edge at alpha 56 of 255; without one, the skin's edge
        // color is used.
        var edge = look.AccentInk.Length > 0 ? System.Drawing.Color.FromArgb(56, accent) : OverlayHudTheme.Edge(theme);
        var badge = new Border
        {
            CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 2, 7, 3),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = row,
        };
        // PlateAlpha is a percentage mapped to a byte: 35 → 89.25 → 89, and 100 → 255. A plate
        // that is off or at 0% gets no background.
        if (look.Plate && look.PlateAlpha > 0)
            badge.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(
                (byte)Math.Round(look.PlateAlpha * 2.55), plate.R, plate.G, plate.B));
        // The edge is drawn only on a visible plate, matching Sync, which disables the edge switch
        // when the plate is off.
        if (look.Plate && look.Edge)
        {
            badge.BorderThickness = new Thickness(1);
            badge.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(edge.A, edge.R, edge.G, edge.B));
        }
        // Backdrop so the plate's translucency reads against something.
        var backdrop = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1) };
        // Fixed two-color gradient behind the badge, independent of skin and theme.
        backdrop.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(255, 38, 58, 92), Offset = 0 });
        backdrop.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(255, 196, 172, 118), Offset = 1 });
        return new Border
        {
            Height = 36, CornerRadius = new CornerRadius(5),
            Background = backdrop, Child = badge,
        };
    }

    // ---- segmented toggles & swatches ---------------------------------

    // Alignment options: a three-line glyph that reads at a glance as "lines
    // snapped to this edge". Fluent glyphs live in Segoe Fluent Icons
    // (E8E2/E8E3/E8E4); the third element is its glyph, empty when none.
    private static (string Id, string Label, string Icon)[] AlignOptions() =>
        new[]
        {
            ("left", LangExtension.Get("overlay_hstyle_align_left", "Left"), "\uE8E4"),
            ("center", LangExtension.Get("overlay_hstyle_align_center", "Center"), "\uE8E3"),
            ("right", LangExtension.Get("overlay_hstyle_align_right", "Right"), "\uE8E2"),
        };

    /// <summary>
    /// Builds a labeled row of mutually exclusive toggle buttons and registers it in _segs under
    /// slot. MarkSeg later checks the one whose Tag equals the stored id.
    /// </summary>
    private FrameworkElement Seg(string slot, string titleKey, (string Id, string Label, string Icon)[] options,
        Action<string> pick)
    {
        var section = new StackPanel { Spacing = 6 };
        string title = LangExtension.Get(titleKey, null);
        section.Children.Add(new TextBlock
        {
            Text = title, FontSize = 12.5, Foreground = Brush("SwFgBrush"), TextWrapping = TextWrapping.Wrap,
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _segs[slot] = row;
        foreach (var (id, text, icon) in options)
        {
            // Icon + short label when the option has a glyph, the plain
            // label otherwise.
            object content = text;
            if (icon.Length > 0)
                content = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 6,
                    Children =
                    {
                        new FontIcon { Glyph = icon, FontSize = 13 },
                        new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
                    },
                };
            var b = new ToggleButton { Tag = id, MinHeight = 30, Padding = new Thickness(12, 3, 12, 3), Content = content };
            // The glyph is drawn, not text — name it for assistive tech.
            AutomationPropertiesName(b, title + ": " + text);
            // A ToggleButton flips its own state on click, so clicking the checked option would
            // uncheck it. Calling Sync right after the pick reapplies the marks from the store.
            b.Click += (_, _) => { if (_sync) return; pick(id); Sync(); };
            row.Children.Add(b);
        }

        section.Children.Add(new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = row,
        });
        return section;
    }

    private void MarkSeg(string slot, string current)
    {
        // An unknown slot is a no-op. Only the button whose id equals current exactly is checked,
        // so a stored value matching no option leaves all of them unchecked.
        if (!_segs.TryGetValue(slot, out var row)) return;
        foreach (var child in row.Children)
            if (child is ToggleButton b && b.Tag is string id) b.IsChecked = id == current;
    }

    private void PaintSwatches(string slot, string current)
    {
        if (!_swatches.TryGetValue(slot, out var row)) return;
        // An empty ink marks Theme and a palette hex marks its swatch. Any other value is treated
        // as a picker color and marks Custom.
        bool known = current.Length == 0 || Array.IndexOf(Palette, current) >= 0;
        foreach (var child in row.Children)
        {
            if (child is not Button b || b.Tag is not string tag) continue;
            bool on = tag == "own" ? !known : string.Equals(tag, current, StringComparison.OrdinalIgnoreCase);
            b.BorderThickness = new Thickness(on ? 2 : 1);
            b.BorderBrush = on ? Brush("SwAccBrush") : Brush("SwLineBrush");
        }
    }

    /// <summary>
    /// Any slot other than value, label or accent reads the plate ink.
    /// </summary>
    private static string Ink(OverlayHudStyle.Look l, string slot) => slot switch
    {
        "value" => l.ValueInk,
        "label" => l.LabelInk,
        "accent" => l.AccentInk,
        _ => l.PlateInk,
    };

    /// <summary>
    /// Writes straight to the store, outside Apply's _sync guard; it is reached only from button
    /// clicks and picker callbacks. Unknown slots write the plate ink, matching Ink.
    /// </summary>
    private static void SetInk(string slot, string hex) => OverlayHudStyle.Set(l => slot switch
    {
        "value" => l with { ValueInk = hex },
        "label" => l with { LabelInk = hex },
        "accent" => l with { AccentInk = hex },
        _ => l with { PlateInk = hex },
    });

    /// <summary>
    /// Returns the selected item's id, or fallback when nothing is selected or the Tag is not a
    /// string.
    /// </summary>
    private static string Tag(ComboBox box, string fallback) =>
        box.SelectedItem is ComboBoxItem item && item.Tag is string t ? t : fallback;

    private static void Select(ComboBox box, string tag)
    {
        // If no item carries the tag, the current selection is left as it is.
        foreach (var item in box.Items)
            if (item is ComboBoxItem c && c.Tag is string t && t == tag)
            {
                box.SelectedItem = item;
                return;
            }
    }

    // ---- builders -----------------------------------------------------

    private static FrameworkElement Row(string titleKey, string hintKey, ToggleSwitch toggle)
    {
        // Two columns: the star column holds the wrapping title and the optional hint, and the
        // auto column keeps the switch at its natural width on the right.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = LangExtension.Get(titleKey, null), FontSize = 13, Foreground = Brush("SwFgBrush"), TextWrapping = TextWrapping.Wrap,
        });
        // An empty hint key adds no hint line, which is how the edge and labels rows stay
        // single-line.
        if (hintKey.Length > 0) text.Children.Add(Muted(LangExtension.Get(hintKey, null)));
        grid.Children.Add(text);
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);
        return grid;
    }

    private static FrameworkElement Pick(string titleKey, ComboBox box)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock
        {
            Text = LangExtension.Get(titleKey, null), FontSize = 13, Foreground = Brush("SwFgBrush"),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
        });
        Grid.SetColumn(box, 1);
        // The visible title is a separate TextBlock, so the combo box gets the same text as its
        // accessible name.
        AutomationPropertiesName(box, LangExtension.Get(titleKey, null));
        grid.Children.Add(box);
        return grid;
    }

    private static void AutomationPropertiesName(DependencyObject o, string name) =>
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(o, name);

    private static ToggleSwitch Switch(string nameKey)
    {
        // Empty On/Off content hides the switch's own words, since the row's title names it; the
        // accessible name is set from the same key.
        var t = new ToggleSwitch { OnContent = "", OffContent = "", VerticalAlignment = VerticalAlignment.Center };
        if (Res("ToggleSwitchStyle") is Style s) t.Style = s;
        AutomationPropertiesName(t, LangExtension.Get(nameKey, null));
        return t;
    }

    private static Button Ghost(string key, Action click)
    {
        var b = new Button { MinHeight = 32, Padding = new Thickness(12, 4, 12, 4), Content = LangExtension.Get(key, null) };
        if (Res("SwGhostButton") is Style s) b.Style = s;
        b.Click += (_, _) => click();
        return b;
    }

    private static TextBlock Title(string key, double size) => new()
    {
        Text = LangExtension.Get(key, null), FontSize = size, FontFamily = (Res("SwFontSemiBold") as FontFamily)!,
        Foreground = Brush("SwFgBrush"), TextWrapping = TextWrapping.Wrap,
    };

    private static TextBlock Section(string key)
    {
        var t = Title(key, 13);
        t.Margin = new Thickness(0, 6, 0, 0);
        return t;
    }

    private static TextBlock Muted(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = Brush("SwMutedBrush"), TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Returns null for a missing key; every caller either pattern-matches the result or
    /// substitutes a default.
    /// </summary>
    private static object? Res(string key) =>
        Application.Current.Resources.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Falls back to a light grey brush, so a missing theme brush still renders visibly.
    /// </summary>
    private static Brush Brush(string key) => Res(key) as Brush
        ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 200, 200, 200));

    /// <summary>
    /// Created lazily by QueueRepaint and reused for every later debounce.
    /// </summary>
    private DispatcherQueueTimer? _repaint;
    /// <summary>
    /// True only while Sync writes controls; Apply, Seg clicks and preset clicks check it.
    /// </summary>
    private bool _sync;
    private readonly Border _previewBox;
    private readonly Image _preview;
    private readonly ToggleSwitch _plate;
    private readonly ToggleSwitch _edge;
    private readonly ToggleSwitch _labels;
    private readonly Slider _alpha;
    private readonly TextBlock _alphaLabel;
    private readonly ComboBox _font;
    /// <summary>
    /// Slot → swatch row, filled by ColorRow and read by PaintSwatches.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _swatches = new();
    /// <summary>
    /// Slot → toggle row, filled by Seg and read by MarkSeg.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _segs = new();
    private readonly WrapPanel _presets;
    /// <summary>
    /// Each preset's card border paired with its look, so FillPresets can re-mark cards without
    /// rebuilding them.
    /// </summary>
    private readonly List<(Border Card, OverlayHudStyle.Look Look)> _presetCards = new();
    /// <summary>
    /// Skin id the preset cards were built for. It starts empty, and the empty card list forces the
    /// first build anyway.
    /// </summary>
    private string _presetSkin = "";
}
