/*
 * Handles the crosshair settings tab of the overlay view. Most handlers follow one pattern: return
 * early while _syncing is raised or no App is running, save the changed value through
 * OverlayPrefs, rebuild its readout label from the App property read after the save, then repaint
 * the local preview and call OverlayHudService.RefreshLook so the live crosshair matches. _syncing
 * is state shared across the partial class: code that sets controls itself raises it so the
 * resulting change events do not save a second time. Size, offset and PNG scale values go through
 * Commit helpers that clamp and snap the value, push it into both the slider and the number box,
 * and then save it. The crosshair code section exports and imports the whole setup as text, and
 * RefreshXhCode keeps the code box in step without wiping text the user is still editing.
 */
using System;
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.Views
{
    public sealed partial class OverlayView : UserControl
    {
        // ===================== effect (light shadow) =====================

        /// <summary>
        /// Shows the saved shadow switch, position, distance, blur and strength.
        /// Nothing is persisted here, so entering the tab is side-effect free.
        /// </summary>
        private void BindShadowUi(App app)
        {
            // Setting these controls raises their changed events, and those handlers return early
            // only while _syncing is raised, so this method saves nothing only if the caller has
            // raised it.
            ShadowSwitch.IsOn = app.OverlayXhShadow;
            // The clamp keeps the index inside the box's 0..4 range: a stored 7 selects index 4
            // and a stored -1 selects 0, so the box is never left without a selection.
            ShadowPosBox.SelectedIndex = Math.Clamp(app.OverlayXhShadowPos, 0, 4);
            ShadowDistSlider.Value = app.OverlayXhShadowDist;
            ShadowBlurSlider.Value = app.OverlayXhShadowBlur;
            ShadowOpacSlider.Value = app.OverlayXhShadowOpac;

            // Each label is the localized name, two spaces, then the value, with "%" added for
            // strength; a strength of 60 reads "Strength  60%".
            ShadowDistLabel.Text = LangExtension.Get("overlay_xh_shadow_dist", "Distance") + "  " + app.OverlayXhShadowDist;
            ShadowBlurLabel.Text = LangExtension.Get("overlay_xh_shadow_blur", "Blur") + "  " + app.OverlayXhShadowBlur;
            ShadowOpacLabel.Text = LangExtension.Get("overlay_xh_shadow_opac", "Strength") + "  " + app.OverlayXhShadowOpac + "%";
        }

        private void ShadowPos_Changed(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and that state is not saved as a
            // position.
            if (_syncing || !(Application.Current is App app) || ShadowPosBox.SelectedIndex < 0) return;
            OverlayPrefs.SaveInt(app, "OverlayXhShadowPos", ShadowPosBox.SelectedIndex);
            PaintPreview();
            OverlayHudService.RefreshLook();
        }

        private void ShadowDist_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            // The (int) cast truncates toward zero, so a slider value of 4.7 is saved as 4, and
            // the label then shows 4.
            OverlayPrefs.SaveInt(app, "OverlayXhShadowDist", (int)ShadowDistSlider.Value);
            ShadowDistLabel.Text = LangExtension.Get("overlay_xh_shadow_dist", "Distance") + "  " + app.OverlayXhShadowDist;
            PaintPreview();
            OverlayHudService.RefreshLook();
        }

        private void ShadowBlur_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            OverlayPrefs.SaveInt(app, "OverlayXhShadowBlur", (int)ShadowBlurSlider.Value);
            ShadowBlurLabel.Text = LangExtension.Get("overlay_xh_shadow_blur", "Blur") + "  " + app.OverlayXhShadowBlur;
            PaintPreview();
            OverlayHudService.RefreshLook();
        }

        private void ShadowOpac_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            OverlayPrefs.SaveInt(app, "OverlayXhShadowOpac", (int)ShadowOpacSlider.Value);
            ShadowOpacLabel.Text = LangExtension.Get("overlay_xh_shadow_opac", "Strength") + "  " + app.OverlayXhShadowOpac + "%";
            PaintPreview();
            OverlayHudService.RefreshLook();
        }

        // ===================== Rounding =====================

        private void RoundLines_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            OverlayPrefs.SaveBool(app, "OverlayXhRoundLines", RoundLinesSwitch.IsOn);
            PaintPreview();
            OverlayHudService.RefreshLook();
        }

        private void RoundDot_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            OverlayPrefs.SaveBool(app, "OverlayXhRoundDot", RoundDotSwitch.IsOn);
            PaintPreview();
            OverlayHudService.RefreshLook();
        }

        private void RoundPct_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            OverlayPrefs.SaveInt(app, "OverlayXhRoundPct", (int)RoundPctSlider.Value);
            RoundPctLabel.Text = LangExtension.Get("overlay_xh_round_pct", "Roundness") + "  " + app.OverlayXhRoundPct + "%";
            PaintPreview();
            OverlayHudService.RefreshLook();
        }

        // ===================== Colour =====================

        /// <summary>
        /// Each swatch's Tag is "fill|#RRGGBB" / "outline|#RRGGBB" / "dot|#RRGGBB".
        /// An untagged swatch saves the default fill colour.
        /// </summary>
        private void Color_Click(object sender, RoutedEventArgs e)
        {
            // A click from anything other than a Button is ignored.
            if (!(Application.Current is App app) || !(sender is Button swatch)) return;
            // An untagged swatch falls back to this fill tag, so it saves the default fill colour.
            string tag = swatch.Tag as string ?? "fill|#2FEA15";
            string kind = "fill";
            string hex = tag;
            // The check is sep > 0, not sep >= 0. A tag with no '|' or with '|' as its first
            // character is kept whole as the hex, with kind "fill". "dot|#112233" gives kind "dot"
            // and hex "#112233", while "#112233" gives kind "fill" and hex "#112233".
            int sep = tag.IndexOf('|');
            if (sep > 0)
            {
                kind = tag.Substring(0, sep);
                hex = tag.Substring(sep + 1);
            }

            // Any kind other than "outline" or "dot", including one that is misspelt, writes the
            // main fill colour key.
            string key = kind == "outline" ? "OverlayXhOutlineColor"
                       : kind == "dot"     ? "OverlayXhDotColor"
                       :                     "OverlayXhColor";
            OverlayPrefs.SaveString(app, key, hex);
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        // ===================== Outline =====================

        private void OutlineMode_Click(object sender, RoutedEventArgs e)
        {
            if (!(Application.Current is App app) || !(sender is Button b)) return;
            // TryParse leaves mode at 0 when it fails, including when the tag is null, so a
            // missing or non-numeric tag selects outline mode 0.
            int.TryParse(b.Tag as string, out int mode); // untagged falls to 0
            OverlayPrefs.SaveInt(app, "OverlayXhOutlineMode", mode);
            // The mark is set from the value read back from App after the save, not from the
            // parsed tag.
            MarkOutline(app.OverlayXhOutlineMode);
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        private void OutlineThick_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            OverlayPrefs.SaveInt(app, "OverlayXhOutlineThick", (int)OutlineThickSlider.Value);
            OutlineThickLabel.Text = LangExtension.Get("overlay_xh_outline_thick", "Outline thickness") + "  " + app.OverlayXhOutlineThick;
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        private void OutlineOpac_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            OverlayPrefs.SaveInt(app, "OverlayXhOutlineOpac", (int)OutlineOpacSlider.Value);
            OutlineOpacLabel.Text = LangExtension.Get("overlay_xh_outline_opac", "Outline opacity") + "  " + app.OverlayXhOutlineOpac;
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        // ===================== Dot =====================

        private void Dot_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            OverlayPrefs.SaveBool(app, "OverlayXhDot", DotSwitch.IsOn);
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        /// <summary>
        /// Saves the dot preference and sets the switch to match, with _syncing
        /// raised so the toggle handler does not save it a second time.
        /// </summary>
        private void SetDotOn(App app, bool on)
        {
            _syncing = true;
            OverlayPrefs.SaveBool(app, "OverlayXhDot", on);
            // The switch is set after the save, while _syncing is still raised, so Dot_Toggled
            // returns without saving again.
            DotSwitch.IsOn = on;
            _syncing = false;
        }

        private void DotSize_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            OverlayPrefs.SaveInt(app, "OverlayXhDotSize", (int)DotSizeSlider.Value);
            DotSizeLabel.Text = LangExtension.Get("overlay_xh_dot_size", "Dot size") + "  " + app.OverlayXhDotSize;
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        // ===================== Line =====================

        private void Size_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            // The slider and the number box both end in CommitSize, so both give the same clamped
            // and snapped result.
            if (_syncing || !(Application.Current is App app)) return;
            CommitSize(app, SizeSlider.Value);
        }

        private void SizeBox_Changed(NumberBox sender, NumberBoxValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            // The NumberBox reports NaN when it is cleared. Returning leaves the saved size and
            // the slider unchanged.
            if (double.IsNaN(e.NewValue)) return;
            CommitSize(app, e.NewValue);
        }

        private void CommitSize(App app, double raw)
        {
            // The value is clamped to 0..400 before it is snapped, so a typed 450 is handled as
            // 400.
            double v = XhMeasure.Snap(Math.Clamp(raw, 0, 400));
            // _syncing stays raised while both controls are set, so their changed events do not
            // reach CommitSize again.
            _syncing = true;
            XhMeasure.Push(SizeSlider, SizeBox, v);
            _syncing = false;
            // The pref is saved after the controls are set, so the slider, the box and the stored
            // value all hold the same v.
            OverlayPrefs.SaveDouble(app, "OverlayXhSize", v);
            // This rewrites every measure label, not only the size label.
            PaintMeasureLabels(app);
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        private void Gap_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            OverlayPrefs.SaveInt(app, "OverlayXhGap", (int)GapSlider.Value);
            GapLabel.Text = LangExtension.Get("overlay_xh_gap", "Gap") + "  " + app.OverlayXhGap;
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        private void Thick_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            OverlayPrefs.SaveInt(app, "OverlayXhThick", (int)ThickSlider.Value);
            ThickLabel.Text = LangExtension.Get("overlay_xh_thick", "Thickness") + "  " + app.OverlayXhThick;
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        private void Opac_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            OverlayPrefs.SaveInt(app, "OverlayXhOpacity", (int)OpacSlider.Value);
            OpacLabel.Text = LangExtension.Get("overlay_xh_opacity", "Opacity") + "  " + app.OverlayXhOpacity;
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        private void Rot_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            OverlayPrefs.SaveInt(app, "OverlayXhRot", (int)RotSlider.Value);
            RotLabel.Text = LangExtension.Get("overlay_xh_rot", "Rotation") + "  " + app.OverlayXhRot;
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        // ===================== Offset =====================

        /// <summary>
        /// Slider and readout land in the same place. Each one writes only the
        /// axis it was given, so typing an X does not touch the Y.
        /// </summary>
        private void OffX_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            CommitOff(app, false, OffXSlider.Value);
        }

        private void OffXBox_Changed(NumberBox sender, NumberBoxValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            if (double.IsNaN(e.NewValue)) return;
            CommitOff(app, false, e.NewValue);
        }

        private void OffY_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            CommitOff(app, true, OffYSlider.Value);
        }

        private void OffYBox_Changed(NumberBox sender, NumberBoxValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            if (double.IsNaN(e.NewValue)) return;
            CommitOff(app, true, e.NewValue);
        }

        private void CommitOff(App app, bool axisY, double raw)
        {
            // Offsets allow negative values; a raw -512 is clamped to -400 before it is snapped.
            double v = XhMeasure.Snap(Math.Clamp(raw, -400, 400));
            _syncing = true;
            if (axisY) XhMeasure.Push(OffYSlider, OffYBox, v);
            else XhMeasure.Push(OffXSlider, OffXBox, v);
            _syncing = false;
            // Only the key for the given axis is saved, so the other axis keeps its stored value.
            OverlayPrefs.SaveDouble(app, axisY ? "OverlayXhOffY" : "OverlayXhOffX", v);
            PaintMeasureLabels(app);
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        // ===================== PNG scale =====================

        private void PngKeep_Toggled(object sender, RoutedEventArgs e)
        {
            // Returns while the Y row or the switch itself is still null, so the handler can run
            // before those named elements exist.
            if (_syncing || PngScaleYRow == null || PngKeepSwitch == null) return;
            if (!(Application.Current is App app)) return;
            OverlayPrefs.SaveBool(app, "OverlayXhPngKeep", PngKeepSwitch.IsOn);
            // The Y row is hidden while keep ratio is on, because Y then follows X.
            PngScaleYRow.Visibility = app.OverlayXhPngKeep ? Visibility.Collapsed : Visibility.Visible;
            // Turning keep ratio on pulls Y onto X; turning it off leaves both
            // axes where they are.
            if (app.OverlayXhPngKeep) CommitPngScale(app, false, app.OverlayXhPngScaleX);
            else
            {
                // Labels are repainted even though no scale changes, because the X label switches
                // from "Scale" to "Width".
                PaintMeasureLabels(app);
                OverlayHudService.RefreshLook();
                PaintPreview();
            }
        }

        private void PngScale_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            CommitPngScale(app, false, PngScaleSlider.Value);
        }

        private void PngScaleBox_Changed(NumberBox sender, NumberBoxValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            if (double.IsNaN(e.NewValue)) return;
            CommitPngScale(app, false, e.NewValue);
        }

        private void PngScaleY_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            CommitPngScale(app, true, PngScaleYSlider.Value);
        }

        private void PngScaleYBox_Changed(NumberBox sender, NumberBoxValueChangedEventArgs e)
        {
            if (_syncing || !(Application.Current is App app)) return;
            if (double.IsNaN(e.NewValue)) return;
            CommitPngScale(app, true, e.NewValue);
        }

        /// <summary>
        /// Keep ratio ties the two axes: the one value is pushed to both and
        /// saved for both.
        /// </summary>
        private void CommitPngScale(App app, bool axisY, double raw)
        {
            // PNG scales are clamped to 10..400 before snapping, so a raw 5 becomes 10.
            double v = XhMeasure.Snap(Math.Clamp(raw, 10, 400));
            _syncing = true;
            // With keep ratio on, even a Y edit is pushed to both X and Y. With it off, each axis
            // moves only its own controls. Example: keep ratio on and 150 typed into the Y box, so
            // both sliders and boxes show 150 and both keys are saved as 150.
            if (app.OverlayXhPngKeep || !axisY)
            {
                XhMeasure.Push(PngScaleSlider, PngScaleBox, v);
                if (app.OverlayXhPngKeep) XhMeasure.Push(PngScaleYSlider, PngScaleYBox, v);
            }
            else
            {
                XhMeasure.Push(PngScaleYSlider, PngScaleYBox, v);
            }
            _syncing = false;
            // The save follows the same branches as the push, so the stored axes always match what
            // the controls show.
            if (app.OverlayXhPngKeep)
            {
                OverlayPrefs.SaveDouble(app, "OverlayXhPngScaleX", v);
                OverlayPrefs.SaveDouble(app, "OverlayXhPngScaleY", v);
            }
            else if (axisY) OverlayPrefs.SaveDouble(app, "OverlayXhPngScaleY", v);
            else OverlayPrefs.SaveDouble(app, "OverlayXhPngScaleX", v);
            PaintMeasureLabels(app);
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        /// <summary>
        /// Copies the stored measures into the controls as they are, without clamping or snapping.
        /// It does not raise _syncing itself, so the changed handlers commit again unless the
        /// caller has raised it.
        /// </summary>
        private void PushMeasures(App app)
        {
            XhMeasure.Push(SizeSlider, SizeBox, app.OverlayXhSize);
            XhMeasure.Push(OffXSlider, OffXBox, app.OverlayXhOffX);
            XhMeasure.Push(OffYSlider, OffYBox, app.OverlayXhOffY);
            XhMeasure.Push(PngScaleSlider, PngScaleBox, app.OverlayXhPngScaleX);
            XhMeasure.Push(PngScaleYSlider, PngScaleYBox, app.OverlayXhPngScaleY);
            // The switch and the Y row visibility follow the same rule as PngKeep_Toggled.
            PngKeepSwitch.IsOn = app.OverlayXhPngKeep;
            PngScaleYRow.Visibility = app.OverlayXhPngKeep ? Visibility.Collapsed : Visibility.Visible;
        }

        private void PaintMeasureLabels(App app)
        {
            // Sizes and offsets are shown without a unit; both scale labels add "%".
            SizeLabel.Text = LangExtension.Get("overlay_xh_size", "Size") + "  " + XhMeasure.Text(app.OverlayXhSize);
            OffXLabel.Text = LangExtension.Get("overlay_xh_offx", "Offset X") + "  " + XhMeasure.Text(app.OverlayXhOffX);
            OffYLabel.Text = LangExtension.Get("overlay_xh_offy", "Offset Y") + "  " + XhMeasure.Text(app.OverlayXhOffY);
            // Keep ratio turns the width into one number for both axes, so the
            // label reads as a single scale rather than a per axis pair.
            string keep = app.OverlayXhPngKeep ? LangExtension.Get("overlay_xh_png_scale", "Scale") : LangExtension.Get("overlay_xh_png_sx", "Width");
            // This label always shows the X scale, which is the shared value while keep ratio is
            // on.
            PngScaleLabel.Text = keep + "  " + XhMeasure.Text(app.OverlayXhPngScaleX) + "%";
            PngScaleYLabel.Text = LangExtension.Get("overlay_xh_png_sy", "Height") + "  " + XhMeasure.Text(app.OverlayXhPngScaleY) + "%";
        }

        // ===================== PNG =====================

        private void Png_Click(object sender, RoutedEventArgs e)
        {
            // Without pro catalog access the click does nothing.
            if (!(Application.Current is App app) || !app.HasProCatalogAccess()) return;
            var win = App.ResolveMainWindow();
            // The owner handle falls back to IntPtr.Zero when there is no main window. The filter
            // uses the Win32 form of description and pattern pairs, ending in a double null.
            string path = NativeFileDialog.Open(win == null ? IntPtr.Zero : WinRT.Interop.WindowNative.GetWindowHandle(win),
                LangExtension.Get("overlay_xh_png_pick", "Choose PNG"),
                "PNG (*.png)\0*.png\0\0", "png");
            // A cancelled dialog gives an empty path, and nothing is saved.
            if (string.IsNullOrWhiteSpace(path)) return;
            // The path is saved first, then the shape is switched to "png", so picking a file also
            // selects the PNG shape.
            OverlayPrefs.SaveString(app, "OverlayXhPng", path);
            OverlayPrefs.SaveString(app, "OverlayXhShape", "png");
            PngPathText.Text = path;
            // MarkShape reads the shape back from App after the save.
            MarkShape(app.OverlayXhShape);
            ApplyShapeUi("png");
            OverlayHudService.RefreshLook();
            PaintPreview();
        }

        // ===================== crosshair code =====================

        private void XhCodeCopy_Click(object sender, RoutedEventArgs e)
        {
            if (!(Application.Current is App app) || !app.HasProCatalogAccess()) return;
            // Export fails for a PNG crosshair. Only the status changes then, and the box and
            // _xhCode keep their previous values.
            if (!OverlayXhCode.TryExport(app, out string code))
            {
                XhCodeStatus.Text = LangExtension.Get("overlay_xh_code_png", "A PNG crosshair has no code.");
                return;
            }
            XhCodeBox.Text = code;
            // _xhCode stores the last generated code so RefreshXhCode can tell generated text from
            // the user's edits.
            _xhCode = code;
            // The code is placed in the box before the copy, so it stays visible whatever the copy
            // returns.
            XhCodeStatus.Text = OptimizeMessageWindow.TryCopyToClipboard(code)
                ? LangExtension.Get("overlay_xh_code_copied", "Copied")
                : LangExtension.Get("overlay_xh_code_bad", "This is not a LanneRen crosshair code.");
        }

        private void XhCodeImport_Click(object sender, RoutedEventArgs e)
        {
            if (!(Application.Current is App app) || !app.HasProCatalogAccess()) return;
            // A failed import leaves the settings and the box text as they are.
            if (!OverlayXhCode.TryImport(app, XhCodeBox.Text))
            {
                XhCodeStatus.Text = LangExtension.Get("overlay_xh_code_bad", "This is not a LanneRen crosshair code.");
                return;
            }
            // Bind reloads every control from the imported settings before the live overlay and
            // preview refresh.
            Bind();
            OverlayHudService.RefreshLook();
            PaintPreview();
            XhCodeStatus.Text = LangExtension.Get("overlay_xh_code_ok", "Crosshair imported");
        }

        /// <summary>Only overwrites the generated code when it still is one.</summary>
        private void RefreshXhCode(bool force)
        {
            if (!(Application.Current is App app)) return;
            // A setup that cannot be exported, such as a PNG crosshair, sets the target text to an
            // empty string.
            string now = OverlayXhCode.TryExport(app, out string code) ? code : "";
            // The box counts as edited only while it has focus and its text differs from the last
            // generated code, meaning the user is typing in it.
            bool edited = XhCodeBox.FocusState != FocusState.Unfocused && !string.Equals(XhCodeBox.Text, _xhCode, StringComparison.Ordinal);
            // Without force, text being edited is never overwritten.
            if (!force && edited) return;
            // Without force, the box is replaced only when it is empty or still holds the last
            // generated code. If _xhCode is "A" and the box shows "A", a settings change that
            // exports "B" sets both to "B". Text pasted into the box and left unfocused matches
            // neither case and is kept.
            if (force || string.IsNullOrEmpty(XhCodeBox.Text) || string.Equals(XhCodeBox.Text, _xhCode, StringComparison.Ordinal))
            {
                XhCodeBox.Text = now;
                _xhCode = now;
            }
        }
    }
}
