/*
 * Settings card that binds the on-screen input overlay preferences in OverlayInputPrefs to
 * switches, radio buttons and sliders, writes user edits back, and asks OverlayHudService to apply
 * or redraw the overlay. Bind copies every stored value into the controls while _syncing is set,
 * so the change handlers it triggers return without writing anything back. Outside changes from
 * OverlayInputPrefs or OverlayInputGuard are moved onto the UI thread and only refresh the enable
 * and override switches. Previews are drawn with System.Drawing into PNG bytes and loaded into
 * XAML images, with a revision counter that drops results from stale renders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Drawing = System.Drawing;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DrawingImaging = System.Drawing.Imaging;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.Views;

/// <summary>Settings card for the on-screen input overlay.</summary>
public sealed partial class OverlayInputCard : UserControl
{
    /// <summary>
    /// Set while controls are filled from code, so Toggled, Click and ValueChanged handlers ignore
    /// those changes instead of writing them back to the preferences.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// Key codes that the large preview draws as held down, passed in as the view's pressed-key
    /// test through Contains.
    /// </summary>
    private static readonly HashSet<int> SampleDown = new() { 87, 65, 160, 1 };
    /// <summary>
    /// Raised by each preview request; a render applies its image only if no newer request started
    /// before it finished.
    /// </summary>
    private int _previewRev;

    public OverlayInputCard()
    {
        InitializeComponent();
        Loaded += delegate
        {
            // Removing each handler before adding it keeps a single subscription when Loaded fires
            // more than once.
            OverlayInputPrefs.Changed -= OnOutsideChange;
            OverlayInputPrefs.Changed += OnOutsideChange;
            OverlayInputGuard.Changed -= OnOutsideChange;
            OverlayInputGuard.Changed += OnOutsideChange;
            Bind();
            _ = PaintStyleTilesAsync();
        };
        Unloaded += delegate
        {
            OverlayInputPrefs.Changed -= OnOutsideChange;
            OverlayInputGuard.Changed -= OnOutsideChange;
        };
    }

    /// <summary>
    /// Radio buttons map stored integers one to one: Keys 0 to 4 and Mouse 0 to 2. A value outside
    /// those ranges leaves every button in its group unchecked.
    /// </summary>
    private void Bind()
    {
        _syncing = true;
        InputSwitch.IsOn = OverlayInputPrefs.Enabled;
        AcOverrideSwitch.IsOn = OverlayInputPrefs.AcOverride;

        int keys = OverlayInputPrefs.Keys;
        KeysNone.IsChecked = keys == 0;
        KeysWasd.IsChecked = keys == 1;
        KeysFps.IsChecked = keys == 2;
        KeysFull.IsChecked = keys == 3;
        KeysCustom.IsChecked = keys == 4;

        int mouse = OverlayInputPrefs.Mouse;
        MouseHidden.IsChecked = mouse == 0;
        MouseBeside.IsChecked = mouse == 1;
        MouseSeparate.IsChecked = mouse == 2;

        PlateSwitch.IsOn = OverlayInputPrefs.Plate;
        KeyFillSwitch.IsOn = OverlayInputPrefs.KeyFill;
        FillOpacitySlider.Value = OverlayInputPrefs.KeyFillOpacity;
        CpsSwitch.IsOn = OverlayInputPrefs.ShowCps;
        ScaleSlider.Value = OverlayInputPrefs.Scale;
        // MouseScaleSlider is null-checked here while the other sliders are not.
        if (MouseScaleSlider != null) MouseScaleSlider.Value = OverlayInputPrefs.MouseScale;
        OpacitySlider.Value = OverlayInputPrefs.Opacity;
        HoverSlider.Value = OverlayInputPrefs.HoverOpacity;
        _syncing = false;

        // Runs after _syncing is cleared, because these methods read the control values that were
        // just set.
        PaintLook();
        PaintState();
        MarkStyle();
        _ = PaintPreviewAsync();
    }

    /// <summary>
    /// May be raised off the UI thread. It requeues itself on the dispatcher and returns nothing if
    /// the control has no DispatcherQueue.
    /// </summary>
    private void OnOutsideChange()
    {
        if (DispatcherQueue == null)
        {
            return;
        }
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(OnOutsideChange);
            return;
        }
        _syncing = true;
        InputSwitch.IsOn = OverlayInputPrefs.Enabled;
        AcOverrideSwitch.IsOn = OverlayInputPrefs.AcOverride;
        _syncing = false;
        PaintState();
    }

    /// <summary>
    /// With the overlay off, the options card is drawn at half opacity and stops taking input. The
    /// banner appears only when the overlay is on and the guard is enforced.
    /// </summary>
    private void PaintState()
    {
        bool on = InputSwitch.IsOn;
        OptionsCard.Opacity = on ? 1.0 : 0.5;
        OptionsCard.IsHitTestVisible = on;

        bool blocked = on && OverlayInputGuard.Enforced;
        AcHint.Text = LangExtension.Get(OverlayInputPrefs.AcOverride && OverlayInputGuard.Blocked ? "overlay_input_ac_running" : "overlay_input_ac_hint");
        BlockedBanner.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed;
        if (blocked)
        {
            BlockedTitle.Text = string.Format(LangExtension.Get("overlay_input_blocked_title"), OverlayInputGuard.BlockedBy);
        }
    }

    /// <summary>
    /// Turning the override off applies at once. Turning it on first waits for the risk prompt,
    /// then sets the switch to the answer, so declining flips it back off.
    /// </summary>
    private async void AcOverride_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;

        if (!AcOverrideSwitch.IsOn)
        {
            OverlayInputPrefs.AcOverride = false;
            OverlayHudService.ApplyEnabled();
            PaintState();
            return;
        }

        bool ok = await ConfirmRiskAsync();
        // Setting IsOn raises Toggled again; _syncing makes that nested call return at once.
        _syncing = true;
        AcOverrideSwitch.IsOn = ok;
        _syncing = false;
        if (ok)
        {
            OverlayInputPrefs.AcOverride = true;
            OverlayHudService.ApplyEnabled();
        }
        PaintState();
    }

    /// <summary>
    /// Same confirmation path as the switch, started from the blocked banner. Nothing changes if
    /// the user declines.
    /// </summary>
    private async void KeepAnyway_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmRiskAsync()) return;
        OverlayInputPrefs.AcOverride = true;
        _syncing = true;
        AcOverrideSwitch.IsOn = true;
        _syncing = false;
        OverlayHudService.ApplyEnabled();
        PaintState();
    }

    /// <summary>
    /// True only for an explicit Yes; any other choice counts as No.
    /// </summary>
    private static async Task<bool> ConfirmRiskAsync()
    {
        var c = await OptimizeConfirmWindow.ShowYesNoAsync(
            LangExtension.Get("overlay_input_ac_confirm_title"),
            LangExtension.Get("overlay_input_ac_confirm_body"),
            LangExtension.Get("overlay_input_ac_confirm_yes"),
            LangExtension.Get("overlay_input_ac_confirm_no"));
        return c == OptimizePromptChoice.Yes;
    }

    private void Input_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        OverlayInputPrefs.Enabled = InputSwitch.IsOn;
        OverlayHudService.ApplyEnabled();
        PaintState();
    }

    private void Keys_Click(object sender, RoutedEventArgs e)
    {
        if (_syncing || !TagInt(sender, out int v)) return;
        OverlayInputPrefs.Keys = v;
        Changed();
    }

    private void Mouse_Click(object sender, RoutedEventArgs e)
    {
        if (_syncing || !TagInt(sender, out int v)) return;
        OverlayInputPrefs.Mouse = v;
        // Keys_Click does not call PaintLook, but a Mouse change does, because the scale label
        // text and the mouse-size slider depend on Mouse being 2.
        PaintLook();
        Changed();
    }

    private void Style_Click(object sender, RoutedEventArgs e)
    {
        if (_syncing || !TagInt(sender, out int v)) return;
        OverlayInputPrefs.Style = v;
        MarkStyle();
        Changed();
    }

    private void Plate_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        OverlayInputPrefs.Plate = PlateSwitch.IsOn;
        Changed();
    }

    private void KeyFill_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        OverlayInputPrefs.KeyFill = KeyFillSwitch.IsOn;
        PaintFillOpacity();
        Changed();
        // Style tiles show the key fill, so they are redrawn whenever the fill settings change.
        _ = PaintStyleTilesAsync();
    }

    private void FillOpacity_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Also skips slider events raised before the card is loaded.
        if (_syncing || FillOpacitySlider == null || !IsLoaded) return;
        OverlayInputPrefs.KeyFillOpacity = (int)FillOpacitySlider.Value;
        PaintFillOpacity();
        Changed();
        _ = PaintStyleTilesAsync();
    }

    /// <summary>
    /// The layout builder may call back from another thread, so Bind is run directly only when this
    /// thread owns the dispatcher and is queued otherwise.
    /// </summary>
    private void Builder_Click(object sender, RoutedEventArgs e)
        => Engine.Windows.InputLayoutWindow.Open(() =>
        {
            if (DispatcherQueue?.HasThreadAccess == true) Bind();
            else DispatcherQueue?.TryEnqueue(Bind);
        });

    private void Cps_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        OverlayInputPrefs.ShowCps = CpsSwitch.IsOn;
        Changed();
    }

    private void Look_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Size, opacity and hover share this handler and are saved together, so the slider that
        // did not move is written again with its current value.
        if (_syncing || ScaleSlider == null || OpacitySlider == null || HoverSlider == null)
        {
            return;
        }
        OverlayInputPrefs.Scale = (int)ScaleSlider.Value;
        OverlayInputPrefs.Opacity = (int)OpacitySlider.Value;
        OverlayInputPrefs.HoverOpacity = (int)HoverSlider.Value;
        PaintLook();
        // Only the live chips are refreshed; these values do not affect the preview image.
        OverlayHudService.RefreshChips();
    }

    private void MouseScale_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || MouseScaleSlider == null) return;
        OverlayInputPrefs.MouseScale = (int)MouseScaleSlider.Value;
        PaintLook();
        OverlayHudService.RefreshChips();
    }

    private void ResetPos_Click(object sender, RoutedEventArgs e) => OverlayHudService.ResetInputPosition();

    /// <summary>
    /// Shared tail for settings that change overlay content: refresh the live overlay and start a
    /// new preview render without waiting for it.
    /// </summary>
    private void Changed()
    {
        OverlayHudService.RefreshChips();
        _ = PaintPreviewAsync();
    }

    /// <summary>
    /// Reads an integer from the element's Tag string. It gives false and 0 when the sender is not
    /// a FrameworkElement or the Tag does not parse.
    /// </summary>
    private static bool TagInt(object sender, out int value)
    {
        value = 0;
        return sender is FrameworkElement el && int.TryParse(el.Tag as string, out value);
    }

    private void PaintLook()
    {
        // Returns early while any named label is still null.
        if (ScaleLabel == null || OpacityLabel == null || HoverLabel == null) return;

        // In Mouse mode 2 the main slider is labelled as key size, and the separate mouse-size
        // slider and its label are shown.
        bool mouse = OverlayInputPrefs.Mouse == 2;
        ScaleLabel.Text = LangExtension.Get(mouse ? "overlay_input_keys_size" : "overlay_chip_size")
            + ": " + ((int)ScaleSlider.Value) + "%";
        if (MouseScaleLabel != null && MouseScaleSlider != null)
        {
            MouseScaleLabel.Visibility = mouse ? Visibility.Visible : Visibility.Collapsed;
            MouseScaleSlider.Visibility = mouse ? Visibility.Visible : Visibility.Collapsed;
            MouseScaleLabel.Text = LangExtension.Get("overlay_input_mouse_size") + ": " + ((int)MouseScaleSlider.Value) + "%";
        }
        OpacityLabel.Text = LangExtension.Get("overlay_chip_opacity") + ": " + ((int)OpacitySlider.Value) + "%";
        HoverLabel.Text = LangExtension.Get("overlay_chip_hover") + ": " + ((int)HoverSlider.Value) + "%";
        PaintFillOpacity();
    }

    private void PaintFillOpacity()
    {
        if (FillOpacityHost == null || FillOpacityLabel == null || FillOpacitySlider == null || KeyFillSwitch == null)
        {
            return;
        }
        bool on = KeyFillSwitch.IsOn;
        FillOpacityHost.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Picks one of two hard-coded label texts, depending on whether the About_3 resource
        // starts with "Aktualna".
        bool pl = LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);
        FillOpacityLabel.Text = (pl ? "Krycie tła klawiszy" : "Key background opacity") + ": " + ((int)FillOpacitySlider.Value) + "%";
    }

    /// <summary>
    /// Outlines the tile whose Tag equals the stored Style with the accent brush and gives the
    /// other three the normal border brush.
    /// </summary>
    private void MarkStyle()
    {
        int on = OverlayInputPrefs.Style;
        var sel = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SwAccBrush"];
        var off = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SwTileBorderBrush"];
        foreach (Button b in new[] { Style0, Style1, Style2, Style3 })
        {
            bool match = TagInt(b, out int v) && v == on;
            b.BorderBrush = match ? sel : off;
        }
    }

    private async Task PaintPreviewAsync()
    {
        int rev = ++_previewRev;
        int keys = OverlayInputPrefs.Keys;
        int mouse = OverlayInputPrefs.Mouse;
        // Keys 0 means the preview shows only the mouse. Otherwise Mouse 0 shows only keys, and
        // anything else shows both. For example Keys 1 with Mouse 2 gives Both, and Keys 0 with
        // Mouse 0 still gives Mouse.
        OverlayInputPart part = keys == 0 ? OverlayInputPart.Mouse : mouse == 0 ? OverlayInputPart.Keys : OverlayInputPart.Both;

        var view = new OverlayInputView(
            part,
            keys,
            OverlayInputPrefs.Style,
            OverlayInputPrefs.Plate,
            OverlayInputPrefs.ShowCps,
            false,
            SampleDown.Contains,
            7,
            false,
            false,
            null,
            OverlayInputPrefs.KeyFill,
            OverlayInputPrefs.KeyFillOpacity);
        // Rendered at scale 100; the style tiles use 70.
        ImageSource? src = await RenderAsync(view, 100);
        // Example: if request 3 finishes after request 4 has started, 3 is not equal to 4, so its
        // image is discarded.
        if (rev == _previewRev) Preview.Source = src;
    }

    private async Task PaintStyleTilesAsync()
    {
        // Tiles are rendered one after another, each with its own style index i, layout 1 and one
        // key shown pressed. There is no revision check here, so overlapping calls both assign
        // images.
        Image[] imgs = { Style0Img, Style1Img, Style2Img, Style3Img };
        for (int i = 0; i < imgs.Length; i++)
        {
            var tileView = new OverlayInputView(
                OverlayInputPart.Keys, 1, i, true, false, false,
                vk => vk == 0x57, 0, false, false, null,
                OverlayInputPrefs.KeyFill, OverlayInputPrefs.KeyFillOpacity);
            Image img = imgs[i];
            img.Source = await RenderAsync(tileView, 70);
        }
    }

    /// <summary>
    /// Measures the chip for the view's part, layout and CPS flag at the given scale. It draws on a
    /// transparent premultiplied-ARGB bitmap, encodes it as PNG in memory, and loads that stream
    /// into a BitmapImage.
    /// </summary>
    private static async Task<ImageSource?> RenderAsync(OverlayInputView view, int scale)
    {
        try
        {
            var size = OverlayInputChip.Measure(view.Part, view.Keys, view.ShowCps, scale, null);
            // The accent colour comes from the app's current overlay skin after normalising, and
            // falls back through NormalizeSkin when the app is not an App instance.
            var skin = OverlayLayeredSurface.SkinAccent(OverlayPrefs.NormalizeSkin((Microsoft.UI.Xaml.Application.Current as App)?.OverlaySkin));

            using var bmp = new Drawing.Bitmap(size.Width, size.Height, DrawingImaging.PixelFormat.Format32bppPArgb);
            using (var g = Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(Drawing.Color.Transparent);
                OverlayInputChip.Draw(g, size.Width, size.Height, view, skin, scale);
            }

            using var ms = new MemoryStream();
            bmp.Save(ms, DrawingImaging.ImageFormat.Png);
            // The stream is rewound after Save so the image reads the PNG from its start.
            ms.Position = 0;
            var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            await image.SetSourceAsync(ms.AsRandomAccessStream());
            return image;
        }
        catch
        {
            // Any failure during measuring, drawing or decoding returns null, so callers assign an
            // empty image source.
            return null;
        }
    }
}
