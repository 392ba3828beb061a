/*
 * Handlers and helpers for the crosshair settings panel of the overlay menu window. Most control
 * handlers save the new value through OverlayPrefs, rebuild their label from the App property that
 * was just saved, and call OverlayHudService.RefreshLook so the overlay redraws. Size, X/Y offset
 * and PNG scale are clamped and snapped, then written to both a slider and a number box while the
 * shared _syncing flag is raised, so those writes do not re-enter the change handlers. The Mark*
 * helpers and ApplyShapeUi restyle the choice buttons and show or hide option rows to match the
 * current shape.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Windows;
using lanneren.Services;
using lanneren.Views;
using System;

namespace lanneren.Engine.Windows;

public sealed partial class OverlayMenuWindow : AppWindowBase
{
    /// <summary>
    /// Commits a size from either control. The value is clamped to 0..400 and then snapped, so a
    /// raw 512 becomes 400 before XhMeasure.Snap runs. The result is pushed to both SizeSlider and
    /// SizeBox, so the two always show the same value.
    /// </summary>
    private void CommitSize(App app, double raw)
    {
        double s = XhMeasure.Snap(Math.Clamp(raw, 0, 400));
        // While the flag is up, the ValueChanged events raised by Push return early, so the value
        // is not saved again and this method does not recurse.
        _syncing = true;
        XhMeasure.Push(SizeSlider, SizeBox, s);
        _syncing = false;
        // The value is saved before the labels are painted, because PaintMeasureLabels reads
        // app.OverlayXhSize back rather than using s.
        OverlayPrefs.SaveDouble(app, "OverlayXhSize", s);
        PaintMeasureLabels(app);
        OverlayHudService.RefreshLook();
    }

    /// <summary>
    /// The slider value is cut to an int before it is saved. The label then shows app.OverlayXhGap,
    /// which is the value as stored, not the raw slider position.
    /// </summary>
    private void Gap_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app) return;
        OverlayPrefs.SaveInt(app, "OverlayXhGap", (int)GapSlider.Value);
        GapLabel.Text = LangExtension.Get("overlay_xh_gap", "Gap") + "  " + app.OverlayXhGap;
        OverlayHudService.RefreshLook();
    }

    private void Thick_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app) return;
        OverlayPrefs.SaveInt(app, "OverlayXhThick", (int)ThickSlider.Value);
        ThickLabel.Text = LangExtension.Get("overlay_xh_thick", "Thickness") + "  " + app.OverlayXhThick;
        OverlayHudService.RefreshLook();
    }

    private void OutlineThick_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app) return;
        OverlayPrefs.SaveInt(app, "OverlayXhOutlineThick", (int)OutlineThickSlider.Value);
        OutlineThickLabel.Text = LangExtension.Get("overlay_xh_outline_thick", "Outline thickness") + "  " + app.OverlayXhOutlineThick;
        OverlayHudService.RefreshLook();
    }

    private void OutlineOpac_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app) return;
        OverlayPrefs.SaveInt(app, "OverlayXhOutlineOpac", (int)OutlineOpacSlider.Value);
        OutlineOpacLabel.Text = LangExtension.Get("overlay_xh_outline_opac", "Outline opacity") + "  " + app.OverlayXhOutlineOpac;
        OverlayHudService.RefreshLook();
    }

    private void Opac_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app) return;
        OverlayPrefs.SaveInt(app, "OverlayXhOpacity", (int)OpacSlider.Value);
        OpacLabel.Text = LangExtension.Get("overlay_xh_opacity", "Opacity") + "  " + app.OverlayXhOpacity;
        OverlayHudService.RefreshLook();
    }

    /// <summary>
    /// The outline mode comes from the clicked button's Tag string. If the Tag is missing or not an
    /// integer, TryParse leaves m at 0, so mode 0 is saved.
    /// </summary>
    private void OutlineMode_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current is not App app || sender is not Button b) return;
        _ = int.TryParse(b.Tag as string, out int m);
        OverlayPrefs.SaveInt(app, "OverlayXhOutlineMode", m);
        // The highlight is driven by the stored mode, not by the local m.
        MarkOutline(app.OverlayXhOutlineMode);
        OverlayHudService.RefreshLook();
    }

    /// <summary>
    /// Saves the dot switch state, unless the switch is being set in code under _syncing.
    /// </summary>
    private void Dot_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing || Application.Current is not App app) return;
        OverlayPrefs.SaveBool(app, "OverlayXhDot", DotSwitch.IsOn);
        OverlayHudService.RefreshLook();
    }

    /// <summary>
    /// Sets the dot in code. It saves first, then sets the switch with _syncing raised, so
    /// Dot_Toggled does not save the same value a second time.
    /// </summary>
    private void SetDotOn(App app, bool on)
    {
        _syncing = true;
        OverlayPrefs.SaveBool(app, "OverlayXhDot", on);
        DotSwitch.IsOn = on;
        _syncing = false;
    }

    private void DotSize_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app) return;
        OverlayPrefs.SaveInt(app, "OverlayXhDotSize", (int)DotSizeSlider.Value);
        DotSizeLabel.Text = LangExtension.Get("overlay_xh_dot_size", "Dot size") + "  " + app.OverlayXhDotSize;
        OverlayHudService.RefreshLook();
    }

    /// <summary>
    /// Resets opacity to 1 and swaps the brushes from application resources: accent soft fill and
    /// accent border when selected, card fill and line border otherwise. The border is always 1
    /// wide.
    /// </summary>
    private static void MarkChoice(Button button, bool selected)
    {
        var r = Application.Current.Resources;
        button.Opacity = 1;
        button.Background = (Brush)r[selected ? "SwAccSoftBrush" : "SwCardBrush"];
        button.BorderBrush = (Brush)r[selected ? "SwAccBrush" : "SwLineBrush"];
        button.BorderThickness = new Thickness(1);
    }

    /// <summary>
    /// Does nothing until HudThemeHost exists. Otherwise it rebuilds the theme choices for the
    /// normalized skin, with Skin_Click wired as the click handler.
    /// </summary>
    private void MarkSkin(string skin)
    {
        if (HudThemeHost == null) return;
        OverlayHudThemeUi.Fill(HudThemeHost, OverlayPrefs.NormalizeSkin(skin), Skin_Click);
    }

    /// <summary>
    /// Mode 0 is off, 1 is full and 2 is half. The matching button gets full opacity and the others
    /// get 0.55, so any other mode dims all three.
    /// </summary>
    private void MarkOutline(int mode)
    {
        OutlineOff.Opacity = mode == 0 ? 1 : 0.55;
        OutlineFull.Opacity = mode == 1 ? 1 : 0.55;
        OutlineHalf.Opacity = mode == 2 ? 1 : 0.55;
    }

    /// <summary>
    /// The shape is normalized first, then compared against fifteen fixed names. At most one button
    /// is highlighted, and none is if the normalized name matches no entry.
    /// </summary>
    private void MarkShape(string shape)
    {
        shape = OverlayPrefs.NormalizeShape(shape);
        MarkChoice(ShapeCross, shape == "cross");
        MarkChoice(ShapePlus, shape == "plus");
        MarkChoice(ShapeDot, shape == "dot");
        MarkChoice(ShapeCircle, shape == "circle");
        MarkChoice(ShapeT, shape == "t");
        MarkChoice(ShapeCustom, shape == "custom");
        MarkChoice(ShapePng, shape == "png");
        MarkChoice(ShapeSquare, shape == "square");
        MarkChoice(ShapeQuad, shape == "quad");
        MarkChoice(ShapeValo, shape == "valo");
        MarkChoice(ShapeRing, shape == "ring");
        MarkChoice(ShapeScope, shape == "scope");
        MarkChoice(ShapeBracket, shape == "bracket");
        MarkChoice(ShapeChevron, shape == "chevron");
        MarkChoice(ShapeTriangle, shape == "triangle");
    }

    /// <summary>
    /// The visibility of each option row follows the flags that OverlayPrefs.UiForShape returns for
    /// this shape. The fill label reads "Dot color" only when the normalized shape is "dot".
    /// </summary>
    private void ApplyShapeUi(string shape)
    {
        var flags = OverlayPrefs.UiForShape(shape);
        FillLabel.Text = OverlayPrefs.NormalizeShape(shape) == "dot"
            ? LangExtension.Get("overlay_xh_dot_color", "Dot color")
            : LangExtension.Get("overlay_xh_fill", "Lines");
        XhOptPng.Visibility = flags.Png ? Visibility.Visible : Visibility.Collapsed;
        XhOptPaint.Visibility = flags.Paint ? Visibility.Visible : Visibility.Collapsed;
        XhOptFill.Visibility = flags.Fill ? Visibility.Visible : Visibility.Collapsed;
        XhOptGap.Visibility = flags.Gap ? Visibility.Visible : Visibility.Collapsed;
        XhOptThick.Visibility = flags.Thick ? Visibility.Visible : Visibility.Collapsed;
        XhOptOutline.Visibility = flags.Outline ? Visibility.Visible : Visibility.Collapsed;
        XhOptDot.Visibility = flags.Dot ? Visibility.Visible : Visibility.Collapsed;
        XhOptRound.Visibility = flags.Round ? Visibility.Visible : Visibility.Collapsed;
        XhOptShadow.Visibility = flags.Shadow ? Visibility.Visible : Visibility.Collapsed;
        SizeLabel.Visibility = flags.Size ? Visibility.Visible : Visibility.Collapsed;
        // The slider's parent row takes the label's visibility, so the slider, box and label hide
        // or show together.
        if (SizeSlider.Parent is UIElement sizeRow) sizeRow.Visibility = SizeLabel.Visibility;
        // EnsurePaint runs only when the paint options are shown. The resolution buttons are
        // refreshed in every case.
        if (flags.Paint) EnsurePaint();
        MarkPaintRes();
    }

    /// <summary>
    /// Highlights the 64 button only when XhPaintWindow.GridFor returns 64 for the stored custom
    /// data. Any other result highlights the 32 button.
    /// </summary>
    private void MarkPaintRes()
    {
        if (Application.Current is not App app) return;
        bool wide = XhPaintWindow.GridFor(app.OverlayXhCustom) == 64;
        MarkChoice(PaintRes32, !wide);
        MarkChoice(PaintRes64, wide);
    }

    /// <summary>
    /// Saves the rotation as an int and labels it with the stored value.
    /// </summary>
    private void Rot_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app) return;
        OverlayPrefs.SaveInt(app, "OverlayXhRot", (int)RotSlider.Value);
        RotLabel.Text = LangExtension.Get("overlay_xh_rot", "Rotation") + "  " + app.OverlayXhRot;
        OverlayHudService.RefreshLook();
    }

    /// <summary>
    /// The slider handlers and the number-box handlers for each axis all funnel into CommitOff.
    /// </summary>
    private void OffX_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app) return;
        CommitOff(app, axisY: false, OffXSlider.Value);
    }

    /// <summary>
    /// A NumberBox reports NaN when its text is cleared, so an empty box is ignored instead of
    /// being committed.
    /// </summary>
    private void OffXBox_Changed(NumberBox sender, NumberBoxValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app || double.IsNaN(e.NewValue)) return;
        CommitOff(app, axisY: false, e.NewValue);
    }

    private void OffY_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app) return;
        CommitOff(app, axisY: true, OffYSlider.Value);
    }

    private void OffYBox_Changed(NumberBox sender, NumberBoxValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app || double.IsNaN(e.NewValue)) return;
        CommitOff(app, axisY: true, e.NewValue);
    }

    /// <summary>
    /// Clamps to -400..400 before snapping, so a raw -523.7 becomes -400. Only the pair for the
    /// chosen axis is pushed, and only its preference is saved.
    /// </summary>
    private void CommitOff(App app, bool axisY, double raw)
    {
        double v = XhMeasure.Snap(Math.Clamp(raw, -400, 400));
        _syncing = true;
        if (axisY) XhMeasure.Push(OffYSlider, OffYBox, v);
        else XhMeasure.Push(OffXSlider, OffXBox, v);
        _syncing = false;
        OverlayPrefs.SaveDouble(app, axisY ? "OverlayXhOffY" : "OverlayXhOffX", v);
        PaintMeasureLabels(app);
        OverlayHudService.RefreshLook();
    }

    /// <summary>
    /// Returns until both the Y scale row and the keep switch exist.
    /// </summary>
    private void PngKeep_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing || PngScaleYRow == null || PngKeepSwitch == null) return;
        if (Application.Current is not App app) return;
        OverlayPrefs.SaveBool(app, "OverlayXhPngKeep", PngKeepSwitch.IsOn);
        // Keeping the aspect ratio hides the Y row.
        PngScaleYRow.Visibility = app.OverlayXhPngKeep ? Visibility.Collapsed : Visibility.Visible;
        // Re-committing the current X scale also copies it to Y. CommitPngScale already repaints
        // and refreshes, so only the else branch needs to do that itself.
        if (app.OverlayXhPngKeep) CommitPngScale(app, axisY: false, app.OverlayXhPngScaleX);
        else
        {
            PaintMeasureLabels(app);
            OverlayHudService.RefreshLook();
        }
    }

    private void PngScale_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app) return;
        CommitPngScale(app, axisY: false, PngScaleSlider.Value);
    }

    private void PngScaleBox_Changed(NumberBox sender, NumberBoxValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app || double.IsNaN(e.NewValue)) return;
        CommitPngScale(app, axisY: false, e.NewValue);
    }

    private void PngScaleY_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app) return;
        CommitPngScale(app, axisY: true, PngScaleYSlider.Value);
    }

    private void PngScaleYBox_Changed(NumberBox sender, NumberBoxValueChangedEventArgs e)
    {
        if (_syncing || Application.Current is not App app || double.IsNaN(e.NewValue)) return;
        CommitPngScale(app, axisY: true, e.NewValue);
    }

    /// <summary>
    /// Clamps to 10..400 and snaps. With keep on, both the X and Y pairs receive v and both
    /// preferences are saved, whatever axisY says. For example, a raw 5 on either axis becomes 10
    /// for both. With keep off, only the chosen axis changes.
    /// </summary>
    private void CommitPngScale(App app, bool axisY, double raw)
    {
        double v = XhMeasure.Snap(Math.Clamp(raw, 10, 400));
        _syncing = true;
        if (app.OverlayXhPngKeep || !axisY)
        {
            XhMeasure.Push(PngScaleSlider, PngScaleBox, v);
            if (app.OverlayXhPngKeep) XhMeasure.Push(PngScaleYSlider, PngScaleYBox, v);
        }
        else XhMeasure.Push(PngScaleYSlider, PngScaleYBox, v);
        _syncing = false;

        if (app.OverlayXhPngKeep)
        {
            OverlayPrefs.SaveDouble(app, "OverlayXhPngScaleX", v);
            OverlayPrefs.SaveDouble(app, "OverlayXhPngScaleY", v);
        }
        else if (axisY) OverlayPrefs.SaveDouble(app, "OverlayXhPngScaleY", v);
        else OverlayPrefs.SaveDouble(app, "OverlayXhPngScaleX", v);

        PaintMeasureLabels(app);
        OverlayHudService.RefreshLook();
    }

    /// <summary>
    /// Loads every measure control from the stored App values and syncs the keep switch and the
    /// visibility of the Y row.
    /// </summary>
    private void PushMeasures(App app)
    {
        XhMeasure.Push(SizeSlider, SizeBox, app.OverlayXhSize);
        XhMeasure.Push(OffXSlider, OffXBox, app.OverlayXhOffX);
        XhMeasure.Push(OffYSlider, OffYBox, app.OverlayXhOffY);
        XhMeasure.Push(PngScaleSlider, PngScaleBox, app.OverlayXhPngScaleX);
        XhMeasure.Push(PngScaleYSlider, PngScaleYBox, app.OverlayXhPngScaleY);
        PngKeepSwitch.IsOn = app.OverlayXhPngKeep;
        PngScaleYRow.Visibility = app.OverlayXhPngKeep ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Builds each label from the stored App values using XhMeasure.Text. The X scale label reads
    /// "Scale" when the aspect is kept and "Width" when it is not, and both scale labels end in a
    /// percent sign.
    /// </summary>
    private void PaintMeasureLabels(App app)
    {
        SizeLabel.Text = LangExtension.Get("overlay_xh_size", "Size") + "  " + XhMeasure.Text(app.OverlayXhSize);
        OffXLabel.Text = LangExtension.Get("overlay_xh_offx", "Offset X") + "  " + XhMeasure.Text(app.OverlayXhOffX);
        OffYLabel.Text = LangExtension.Get("overlay_xh_offy", "Offset Y") + "  " + XhMeasure.Text(app.OverlayXhOffY);
        string sx = app.OverlayXhPngKeep
            ? LangExtension.Get("overlay_xh_png_scale", "Scale")
            : LangExtension.Get("overlay_xh_png_sx", "Width");
        PngScaleLabel.Text = sx + "  " + XhMeasure.Text(app.OverlayXhPngScaleX) + "%";
        PngScaleYLabel.Text = LangExtension.Get("overlay_xh_png_sy", "Height") + "  " + XhMeasure.Text(app.OverlayXhPngScaleY) + "%";
    }

    /// <summary>
    /// Returns without effect unless HasProCatalogAccess is true. Otherwise it opens a native PNG
    /// picker owned by this window.
    /// </summary>
    private void Png_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current is not App app) return;
        if (!app.HasProCatalogAccess()) return;
        string path = NativeFileDialog.Open(
            WindowNative.GetWindowHandle(this),
            LangExtension.Get("overlay_xh_png_pick", "Choose PNG"),
            "PNG (*.png)\0*.png\0\0",
            "png");
        // An empty or whitespace path, as when the dialog is cancelled, leaves every setting
        // unchanged.
        if (string.IsNullOrWhiteSpace(path)) return;
        OverlayPrefs.SaveString(app, "OverlayXhPng", path);
        // Choosing a file also switches the shape to png, so the buttons and option rows are
        // refreshed for that shape.
        OverlayPrefs.SaveString(app, "OverlayXhShape", "png");
        PngPathText.Text = path;
        MarkShape("png");
        ApplyShapeUi("png");
        OverlayHudService.RefreshLook();
    }

    /// <summary>
    /// Only flips the visibility of the details panel and swaps the chevron glyph to match. Nothing
    /// is saved.
    /// </summary>
    private void FaceitToggle_Click(object sender, RoutedEventArgs e)
    {
        bool show = FaceitDetails.Visibility != Visibility.Visible;
        FaceitDetails.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        FaceitChevron.Glyph = show ? "\uE70E" : "\uE70D";
    }
}
