/*
 * Builds a settings card that edits the PRO badge preferences stored in OverlayProStatusPrefs and
 * shows a bitmap preview of that badge. The constructor assembles the controls from small static
 * factories, then Wire routes every control event through Save, which writes one preference and
 * calls Refresh. On Loaded, Pull copies the stored preferences into the controls under the _sync
 * guard and subscribes to OverlayProStatusPrefs.Changed; Unloaded unsubscribes. Refresh updates
 * the percent labels, dims the shadow and outline rows while the background plate is on, and calls
 * Repaint. Repaint draws the badge with OverlayProStatusChip over a dark and a bright gradient,
 * then copies the pixels into the WriteableBitmap shown by _preview.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

// "PRO status" options: the look of the small PRO badge drawn on the
// overlay (OverlayProStatusChip) while a PRO session runs. The preview
// stacks the same art over a dark and a bright scene so the readability
// of each shadow and outline choice is visible.
public sealed class OverlayProStatusCard : UserControl
{
    private readonly ToggleSwitch _bg;
    private readonly ComboBox _shadow;
    private readonly ToggleSwitch _outline;
    private readonly ComboBox _color;
    private readonly ComboBox _logoColor;
    private readonly ToggleSwitch _line;
    private readonly ComboBox _when;
    private readonly Slider _scale;
    private readonly Slider _alpha;
    private readonly Slider _hover;
    private readonly TextBlock _scaleLabel;
    private readonly TextBlock _alphaLabel;
    private readonly TextBlock _hoverLabel;
    /// <summary>
    /// Kept so Refresh can dim the whole shadow and outline rows (label and control), not just the
    /// control.
    /// </summary>
    private FrameworkElement _shadowRow;
    private FrameworkElement _outlineRow;
    /// <summary>
    /// True only while Pull pushes stored values into the controls; Save checks it so the events
    /// those assignments raise are not written back.
    /// </summary>
    private bool _sync;

    // Margin kept around the badge in the preview bitmap.
    private const int PreviewPad = 18;
    /// <summary>
    /// Its Source is replaced on every Repaint; Stretch.None plus the explicit Width and Height set
    /// there show the bitmap at its pixel size.
    /// </summary>
    private readonly Image _preview;

    /// <summary>
    /// Empty On/Off content leaves only the knob, because the visible label lives in the Row. The
    /// localized text still becomes the accessible name. The style is applied only if the app
    /// defines that resource.
    /// </summary>
    private static ToggleSwitch Switch(string key, string fallback)
    {
        var t = new ToggleSwitch { OnContent = "", OffContent = "", VerticalAlignment = VerticalAlignment.Center };
        if (Res("ToggleSwitchStyle") is Style s) t.Style = s;
        AutomationProperties.SetName(t, LangExtension.Get(key, fallback));
        return t;
    }

    private static ComboBox Combo()
    {
        return new ComboBox { MinWidth = 180 };
    }

    /// <summary>
    /// StepFrequency 5 moves the value in steps of five from the minimum, e.g. 70, 75 … 150 for the
    /// size slider.
    /// </summary>
    private static Slider Range(int min, int max)
    {
        return new Slider { Minimum = min, Maximum = max, StepFrequency = 5, Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
    }

    /// <summary>
    /// Tag holds the value that is stored in the preferences, and Content holds only localized
    /// display text, so saving and selecting never depend on the language.
    /// </summary>
    private static void Add(ComboBox box, string tag, string key, string fallback) =>
        box.Items.Add(new ComboBoxItem { Tag = tag, Content = LangExtension.Get(key, fallback) });

    /// <summary>
    /// Returns the fallback when nothing is selected or the selected item has no string tag.
    /// </summary>
    private static string TagOf(ComboBox box, string fallback) =>
        (box.SelectedItem as ComboBoxItem)?.Tag as string ?? fallback;

    /// <summary>
    /// Matches by Tag. If no item carries the stored tag, the current selection is left as it is,
    /// which is nothing on first load. Setting SelectedItem raises SelectionChanged, which is why
    /// Pull runs this under _sync.
    /// </summary>
    private static void Select(ComboBox box, string tag)
    {
        foreach (var item in box.Items)
        {
            if (item is ComboBoxItem c && c.Tag is string t && t == tag)
            {
                box.SelectedItem = item;
                return;
            }
        }
    }

    // One labelled row: title and hint on the left, the switch at the right.
    private static FrameworkElement Row(string key, string fallback, string hintKey, string hintFallback, ToggleSwitch toggle)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock
        {
            Text = LangExtension.Get(key, fallback),
            FontSize = 13,
            Foreground = Brush("SwFgBrush"),
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        left.Children.Add(Muted(LangExtension.Get(hintKey, hintFallback)));
        grid.Children.Add(left);
        // The switch goes into the Auto column, so it stays at the right edge while the star
        // column lets the title and hint wrap.
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);
        return grid;
    }

    /// <summary>
    /// Label on the left, combo at the right. The same localized text also becomes the combo's
    /// accessible name.
    /// </summary>
    private static FrameworkElement Pick(string key, string fallback, ComboBox box)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new TextBlock
        {
            Text = LangExtension.Get(key, fallback),
            FontSize = 13,
            Foreground = Brush("SwFgBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords,
        };
        grid.Children.Add(label);
        Grid.SetColumn(box, 1);
        AutomationProperties.SetName(box, LangExtension.Get(key, fallback));
        grid.Children.Add(box);
        return grid;
    }

    // Slider with its value label beside it, e.g. "100%".
    private static FrameworkElement SliderRow(Slider slider, TextBlock label)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { slider },
        };
        label.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(label);
        return panel;
    }

    /// <summary>
    /// The click action is called with no arguments. The ghost style is used only if the resource
    /// exists.
    /// </summary>
    private static Button Ghost(string key, string fallback, Action click)
    {
        var b = new Button
        {
            MinHeight = 32,
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 4, 0, 0),
            Content = LangExtension.Get(key, fallback),
        };
        if (Res("SwGhostButton") is Style s) b.Style = s;
        b.Click += (_, _) => click();
        return b;
    }

    private static TextBlock Title(string key, string fallback, double size) =>
        new()
        {
            Text = LangExtension.Get(key, fallback),
            FontSize = size,
            FontFamily = Res("SwFontSemiBold") as FontFamily,
            Foreground = Brush("SwFgBrush"),
            TextWrapping = TextWrapping.WrapWholeWords,
        };

    /// <summary>
    /// A section heading is a 13 px title with 6 px of extra space above it to separate groups.
    /// </summary>
    private static TextBlock Section(string key, string fallback)
    {
        var t = Title(key, fallback, 13);
        t.Margin = new Thickness(0, 6, 0, 0);
        return t;
    }

    private static TextBlock Muted(string text) =>
        new()
        {
            Text = text,
            FontSize = 12,
            Foreground = Brush("SwMutedBrush"),
            TextWrapping = TextWrapping.WrapWholeWords,
        };

    /// <summary>
    /// Yields null for a missing key, so the callers' `is` and `as` checks fall back to their
    /// defaults.
    /// </summary>
    private static object Res(string key) =>
        Application.Current.Resources.TryGetValue(key, out var r) ? r : null;

    /// <summary>
    /// Falls back to opaque light grey (200, 200, 200) when the key is missing or the resource is
    /// not a Brush.
    /// </summary>
    private static Brush Brush(string key) =>
        Res(key) as Brush ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 200, 200, 200));

    /// <summary>
    /// Controls start with default values; the stored preferences are applied only by Pull once the
    /// card is loaded.
    /// </summary>
    public OverlayProStatusCard()
    {
        _bg = Switch("overlay_prostatus_bg", "Background");
        _shadow = Combo();
        _outline = Switch("overlay_prostatus_outline", "Outline");
        _color = Combo();
        _logoColor = Combo();
        _line = Switch("overlay_prostatus_line", "Status line");
        _when = new ComboBox { MinWidth = 260 };
        // Ranges in percent: size 70–150, opacity 20–100, and opacity under the cursor 0–100.
        _scale = Range(70, 150);
        _alpha = Range(20, 100);
        _hover = Range(0, 100);
        // Left empty here; Refresh fills them with the stored value plus "%".
        _scaleLabel = Muted("");
        _alphaLabel = Muted("");
        _hoverLabel = Muted("");
        _preview = new Image { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left };

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(Title("overlay_tab_pro_status", "PRO session", 14));
        stack.Children.Add(Muted(LangExtension.Get("overlay_prostatus_hint",
            "The app logo with PRO while the PRO session runs, optionally with the session line: "
            + "game, time, paused apps and RAM gained. In game open Alt+I to drag it; resize from the "
            + "bottom-right corner.")));
        stack.Children.Add(BuildPreview());

        stack.Children.Add(Section("overlay_prostatus_look", "Look"));
        stack.Children.Add(Row("overlay_prostatus_bg", "Background", "overlay_prostatus_bg_hint",
            "A dark plate under the badge. Off: just the logo and text.", _bg));
        Add(_shadow, "none", "overlay_prostatus_shadow_none", "None");
        Add(_shadow, "soft", "overlay_prostatus_shadow_soft", "Soft");
        Add(_shadow, "strong", "overlay_prostatus_shadow_strong", "Strong");
        _shadowRow = Pick("overlay_prostatus_shadow", "Logo and text shadow", _shadow);
        stack.Children.Add(_shadowRow);
        _outlineRow = Row("overlay_prostatus_outline", "Logo and text outline", "overlay_prostatus_outline_hint",
            "A dark edge, easy to read on bright maps.", _outline);
        stack.Children.Add(_outlineRow);
        Add(_color, "accent", "overlay_prostatus_color_accent", "Overlay colour");
        Add(_color, "white", "overlay_prostatus_color_white", "White");
        Add(_color, "gold", "overlay_prostatus_color_gold", "Gold");
        stack.Children.Add(Pick("overlay_prostatus_color", "PRO text colour", _color));

        Add(_logoColor, "white", "overlay_prostatus_logo_white", "Original (white)");
        Add(_logoColor, "pro", "overlay_prostatus_logo_pro", "Same as PRO");
        stack.Children.Add(Pick("overlay_prostatus_logo", "Logo colour", _logoColor));

        stack.Children.Add(Row("overlay_prostatus_line", "Status line", "overlay_prostatus_line_hint",
            "Game, session time, paused apps and RAM gained under PRO.", _line));

        stack.Children.Add(Section("overlay_prostatus_when", "When to show"));
        Add(_when, "session", "overlay_prostatus_when_session", "While the PRO session runs");
        Add(_when, "engine", "overlay_prostatus_when_engine", "Also while PRO waits for a game (grey)");
        Add(_when, "flash", "overlay_prostatus_when_flash", "For a few seconds after a game is detected");
        stack.Children.Add(_when);

        stack.Children.Add(Section("overlay_prostatus_size", "Size"));
        stack.Children.Add(SliderRow(_scale, _scaleLabel));

        stack.Children.Add(Section("overlay_prostatus_opacity", "Opacity"));
        stack.Children.Add(SliderRow(_alpha, _alphaLabel));

        stack.Children.Add(Section("overlay_prostatus_hover", "Opacity under the cursor"));
        stack.Children.Add(SliderRow(_hover, _hoverLabel));

        // Calls the HUD service directly and changes none of the card's controls or preferences.
        stack.Children.Add(Ghost("overlay_prostatus_reset", "Reset position", OverlayHudService.ResetProStatusPosition));

        // Runs after every combo has its items, so each handler is attached once to a finished
        // control.
        Wire();
        Content = stack;

        Loaded += (_, _) =>
        {
            // Pull runs on every Loaded before subscribing, so the card shows the current values
            // each time it appears.
            Pull();
            OverlayProStatusPrefs.Changed += OnPrefs;
        };
        // Removing the handler stops the preferences class from holding and calling a card that is
        // no longer shown.
        Unloaded += (_, _) => OverlayProStatusPrefs.Changed -= OnPrefs;
    }

    /// <summary>
    /// Every handler goes through Save. When a combo has no selection, the fallback tags written
    /// are strong, accent, white and session. Slider values are truncated to int before storing.
    /// </summary>
    private void Wire()
    {
        _bg.Toggled += (_, _) => Save(() => OverlayProStatusPrefs.Background = _bg.IsOn);
        _outline.Toggled += (_, _) => Save(() => OverlayProStatusPrefs.Outline = _outline.IsOn);
        _line.Toggled += (_, _) => Save(() => OverlayProStatusPrefs.ShowLine = _line.IsOn);
        _shadow.SelectionChanged += (_, _) => Save(() => OverlayProStatusPrefs.Shadow = TagOf(_shadow, "strong"));
        _color.SelectionChanged += (_, _) => Save(() => OverlayProStatusPrefs.ProColor = TagOf(_color, "accent"));
        _logoColor.SelectionChanged += (_, _) => Save(() => OverlayProStatusPrefs.LogoColor = TagOf(_logoColor, "white"));
        _when.SelectionChanged += (_, _) => Save(() => OverlayProStatusPrefs.When = TagOf(_when, "session"));
        _scale.ValueChanged += (_, e) => Save(() => OverlayProStatusPrefs.Scale = (int)e.NewValue);
        _alpha.ValueChanged += (_, e) => Save(() => OverlayProStatusPrefs.Opacity = (int)e.NewValue);
        _hover.ValueChanged += (_, e) => Save(() => OverlayProStatusPrefs.HoverOpacity = (int)e.NewValue);
    }

    // Changed may fire off the UI thread, so Pull goes through the card's own queue.
    private void OnPrefs() => DispatcherQueue?.TryEnqueue(Pull);

    // While Pull sets the controls, their events must not write back.
    private void Save(Action write)
    {
        if (_sync) return;
        write();
        // Refresh reads back from the preferences rather than from the controls, so the labels and
        // preview show what was stored.
        Refresh();
    }

    /// <summary>
    /// If a Save write raises Changed, a Pull is queued that sets the controls to the values just
    /// saved; the _sync guard keeps that round trip from writing again.
    /// </summary>
    private void Pull()
    {
        _sync = true;
        try
        {
            _bg.IsOn = OverlayProStatusPrefs.Background;
            _outline.IsOn = OverlayProStatusPrefs.Outline;
            _line.IsOn = OverlayProStatusPrefs.ShowLine;
            Select(_shadow, OverlayProStatusPrefs.Shadow);
            Select(_color, OverlayProStatusPrefs.ProColor);
            Select(_logoColor, OverlayProStatusPrefs.LogoColor);
            Select(_when, OverlayProStatusPrefs.When);
            _scale.Value = OverlayProStatusPrefs.Scale;
            _alpha.Value = OverlayProStatusPrefs.Opacity;
            _hover.Value = OverlayProStatusPrefs.HoverOpacity;
        }
        finally
        {
            _sync = false;
        }
        // Called once after all the controls are set, instead of once per control event.
        Refresh();
    }

    /// <summary>
    /// Example: with Background on, noPlate is false, so both rows drop to 0.45 opacity and the
    /// shadow combo and outline switch are disabled. With the plate off, both are fully shown and
    /// enabled.
    /// </summary>
    private void Refresh()
    {
        _scaleLabel.Text = OverlayProStatusPrefs.Scale + "%";
        _alphaLabel.Text = OverlayProStatusPrefs.Opacity + "%";
        _hoverLabel.Text = OverlayProStatusPrefs.HoverOpacity + "%";
        // Shadow and outline are offered only while the plate is off.
        bool noPlate = !OverlayProStatusPrefs.Background;
        if (_shadowRow != null) _shadowRow.Opacity = noPlate ? 1 : 0.45;
        if (_outlineRow != null) _outlineRow.Opacity = noPlate ? 1 : 0.45;
        _shadow.IsEnabled = noPlate;
        _outline.IsEnabled = noPlate;
        Repaint();
    }

    // The same art the overlay draws, rendered straight onto a bitmap:
    // one badge over a dark scene and one over a bright scene.
    private FrameworkElement BuildPreview()
    {
        var stack = new StackPanel { Spacing = 4 };
        var frame = new Border
        {
            CornerRadius = Res("SwRadiusS") is CornerRadius c ? c : new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = _preview,
        };
        stack.Children.Add(frame);
        stack.Children.Add(Muted(LangExtension.Get("overlay_prostatus_preview", "Preview on a dark and a bright scene.")));
        return stack;
    }

    /// <summary>
    /// Worked example for a 200×60 badge: width = max(200 + 36, 300) = 300, sceneH = 78, height =
    /// 156, x = (300 − 200) / 2 = 50, and the badge tops land at 9 and 87. That gives 9 px above
    /// and below the badge in each scene. On any exception the failure is logged and the previous
    /// image stays.
    /// </summary>
    private void Repaint()
    {
        try
        {
            var style = OverlayProStatusStyle.Current;
            int scale = OverlayProStatusPrefs.Scale;
            var (chipW, chipH) = OverlayProStatusChip.Size(style, scale);
            var accent = OverlayLayeredSurface.SkinAccent(OverlayPrefs.NormalizeSkin((Application.Current as App)?.OverlaySkin));
            string sample = LangExtension.Get("overlay_prostatus_sample", "cs2 · 12:04 · 6 paused · +1.2 GB");
            // The sample status text is passed only when the style shows the line; otherwise an
            // empty string is used.
            var view = new OverlayProStatusView(true, style.ShowLine ? sample : "", false, style);

            int width = Math.Max(chipW + PreviewPad * 2, 300);
            int sceneH = chipH + PreviewPad;
            int height = sceneH * 2;
            // One panel over a dark scene, the same panel over a bright one.
            var rects = new[]
            {
                new System.Drawing.Rectangle(0, 0, width, sceneH),
                new System.Drawing.Rectangle(0, sceneH, width, sceneH),
            };
            // Paired by index with rects: the top scene is dark and the bottom scene is bright.
            bool[] dark = { true, false };

            // Premultiplied 32-bit ARGB is stored in memory as B, G, R, A, the same layout as the
            // WriteableBitmap pixel buffer, so ToWriteable can copy the bytes unchanged.
            using var frame = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = System.Drawing.Graphics.FromImage(frame))
            {
                Scene(g, rects[0], dark[0]);
                Scene(g, rects[1], dark[1]);
                // The badge is drawn once into its own transparent bitmap, then copied onto both
                // scenes.
                using var art = new System.Drawing.Bitmap(chipW, chipH, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (var ag = System.Drawing.Graphics.FromImage(art))
                {
                    ag.Clear(System.Drawing.Color.Transparent);
                    OverlayProStatusChip.Draw(ag, chipW, chipH, accent, view);
                }
                int x = (width - chipW) / 2;
                for (int i = 0; i < 2; i++) g.DrawImage(art, x, rects[i].Top + (sceneH - chipH) / 2, chipW, chipH);
            }
            _preview.Source = ToWriteable(frame);
            _preview.Width = frame.Width;
            _preview.Height = frame.Height;
        }
        catch (Exception ex)
        {
            CrashProbe.Line("PRO status preview: " + ex.Message);
        }
    }

    /// <summary>
    /// Fills the rectangle with a vertical gradient: near black to dark grey for the dark scene,
    /// light blue to light beige for the bright one.
    /// </summary>
    private static void Scene(System.Drawing.Graphics g, System.Drawing.Rectangle r, bool dark)
    {
        using var brush = dark
            ? new System.Drawing.Drawing2D.LinearGradientBrush(r,
                System.Drawing.Color.FromArgb(255, 22, 26, 32),
                System.Drawing.Color.FromArgb(255, 44, 50, 58),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical)
            : new System.Drawing.Drawing2D.LinearGradientBrush(r,
                System.Drawing.Color.FromArgb(255, 168, 200, 228),
                System.Drawing.Color.FromArgb(255, 226, 210, 172),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical);
        g.FillRectangle(brush, r);
    }

    /// <summary>
    /// Copies the GDI+ pixels into a WinUI bitmap of the same size.
    /// </summary>
    private static WriteableBitmap ToWriteable(System.Drawing.Bitmap bmp)
    {
        int w = bmp.Width;
        int h = bmp.Height;
        // Locking with the bitmap's own format means no conversion. For 32 bpp the stride is width
        // × 4, so the byte count matches the WriteableBitmap buffer.
        var data = bmp.LockBits(
            new System.Drawing.Rectangle(0, 0, w, h),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var bytes = new byte[data.Stride * h];
        Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        // Unlocked straight after the copy; the managed array is all that is used from here on.
        bmp.UnlockBits(data);

        var wb = new WriteableBitmap(w, h);
        using (var stream = wb.PixelBuffer.AsStream())
            stream.Write(bytes, 0, bytes.Length);
        // Invalidate makes the image redraw with the newly written pixels.
        wb.Invalidate();
        return wb;
    }
}
