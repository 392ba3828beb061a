/*
 * Builds and runs a modal dialog for editing one detailed display mode, with resolution and
 * refresh fields, a button that fills the timing fields from CvtRb, and manual timing and polarity
 * fields. Every edit rebuilds a CustomResolution through FromFields and checks it with Validate.
 * The dialog then shows either the problem or the derived refresh and line rate, and enables OK
 * only when the mode is valid. On OK the values are rebuilt and checked again, the refresh rate is
 * recomputed from clock and totals, and doc.NewMode produces the mode. Cancel or an invalid result
 * gives null.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using lanneren.Views;
using System.Globalization;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization.NumberFormatting;
using static lanneren.Scripts.SystemOpt.AmdCustomDisplay;

namespace lanneren.Engine.Windows;

/// <summary>Detailed resolution dialog: width, height, refresh, CVT-RB or a fully manual timing.</summary>
internal static class ModeDialog
{
    public static async Task<EdidDocument.Mode?> ShowAsync(XamlRoot root, EdidDocument doc, CustomResolution start)
    {
        var t = start.Timing;
        var width = Num("EdidModeW", LangExtension.Get("edid_f_width", "Width"), start.Width, 1, 4095);
        var height = Num("EdidModeH", LangExtension.Get("edid_f_height", "Height"), start.Height, 1, 4095);
        var hz = Num("EdidModeHz", LangExtension.Get("edid_f_hz", "Refresh (Hz)"), Math.Max(1, start.RefreshRate), 1, 1000);
        var cvt = new Button { Content = LangExtension.Get("edid_cvt", "Calculate CVT-RB"), Style = SwUi.StyleOf("SwBtn2"), VerticalAlignment = VerticalAlignment.Bottom };
        AutomationProperties.SetAutomationId(cvt, "EdidModeCvt");
        var hTotal = Num("EdidModeHTotal", LangExtension.Get("edid_f_htotal", "H total"), t.HTotal, 1, 8190);
        var hFront = Num("EdidModeHFront", LangExtension.Get("edid_f_hfront", "H front porch"), t.HFrontPorch, 0, 1023);
        var hSync = Num("EdidModeHSync", LangExtension.Get("edid_f_hsync", "H sync"), t.HSyncWidth, 1, 1023);
        var vTotal = Num("EdidModeVTotal", LangExtension.Get("edid_f_vtotal", "V total"), t.VTotal, 1, 8190);
        var vFront = Num("EdidModeVFront", LangExtension.Get("edid_f_vfront", "V front porch"), t.VFrontPorch, 0, 63);
        var vSync = Num("EdidModeVSync", LangExtension.Get("edid_f_vsync", "V sync"), t.VSyncWidth, 1, 63);
        // The box shows MHz while PixelClock holds kHz, so 148500 appears as 148.50. The 0.01 to
        // 655.35 range matches the 10 to 655350 limit in Validate.
        var clock = Num("EdidModeClock", LangExtension.Get("edid_f_clock", "Pixel clock (MHz)"), start.PixelClock / 1000d, 0.01, 655.35, 2);
        // A ticked box stands for polarity value 0, and FromFields maps it back the same way.
        var hPos = new CheckBox { Content = LangExtension.Get("edid_f_hpos", "H sync +"), IsChecked = t.HPolarity == 0 };
        var vPos = new CheckBox { Content = LangExtension.Get("edid_f_vpos", "V sync +"), IsChecked = t.VPolarity == 0 };
        var result = new TextBlock { Style = SwUi.StyleOf("SwSetRowHint"), TextWrapping = TextWrapping.Wrap };
        var dialog = new ContentDialog
        {
            Title = LangExtension.Get("edid_mode_title", "Detailed resolution"),
            PrimaryButtonText = LangExtension.Get("edid_ok", "OK"),
            CloseButtonText = LangExtension.Get("mon_oc_cancel", "Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
            Resources = { ["ContentDialogMaxWidth"] = 680.0 },
        };
        // Set by Cvt while it writes several boxes, because each write raises ValueChanged and
        // would otherwise run Refresh on a half-filled timing.
        var filling = false;

        // Width and Height feed both the mode size and HDisplay/VDisplay. The MHz clock is turned
        // back into whole kHz, so 148.5 becomes 148500, and a cleared clock box becomes 0.
        CustomResolution FromFields() => new()
        {
            Width = Val(width), Height = Val(height), RefreshRate = Val(hz), TimingStandard = 4,
            PixelClock = double.IsNaN(clock.Value) ? 0 : (int)Math.Round(clock.Value * 1000),
            Timing = new TimingInfo
            {
                HDisplay = Val(width), VDisplay = Val(height),
                HTotal = Val(hTotal), VTotal = Val(vTotal),
                HFrontPorch = Val(hFront), VFrontPorch = Val(vFront),
                HSyncWidth = Val(hSync), VSyncWidth = Val(vSync),
                HPolarity = hPos.IsChecked == true ? 0 : 1, VPolarity = vPos.IsChecked == true ? 0 : 1,
            },
        };
        void Refresh()
        {
            if (filling) return;
            var cur = FromFields();
            var problem = Validate(cur);
            // Refresh in Hz is clock in kHz × 1000 ÷ (HTotal × VTotal). For example, 148500 with
            // 2200 × 1125 gives 148,500,000 ÷ 2,475,000 = 60. A zero total yields 0 instead of
            // dividing by zero.
            var pix = cur.Timing.HTotal * cur.Timing.VTotal > 0 ? cur.PixelClock * 1000d / ((double)cur.Timing.HTotal * cur.Timing.VTotal) : 0;
            // The localized string must keep these indices: {2} is refresh, {3} is line rate in
            // kHz (148500 ÷ 2200 = 67.5), {4} is clock in MHz, and {5} and {6} are the totals.
            result.Text = problem ?? string.Format(CultureInfo.CurrentCulture, LangExtension.Get("edid_result",
                "Result: {0} × {1} @ {2:0.###} Hz. {4:0.##} MHz ÷ {5} = {3:0.##} kHz, {3:0.##} kHz ÷ {6} = {2:0.###} Hz"),
                cur.Width, cur.Height, pix, cur.PixelClock / (double)Math.Max(1, cur.Timing.HTotal), cur.PixelClock / 1000d,
                cur.Timing.HTotal, cur.Timing.VTotal);
            result.Foreground = SwUi.Brush(problem == null ? "SwMutedBrush" : "SwWarnBrush");
            // OK stays disabled for as long as Validate reports a problem.
            dialog.IsPrimaryButtonEnabled = problem == null;
        }
        void Cvt()
        {
            var w = Val(width); var h = Val(height); var r = Val(hz);
            // A cleared box reads as 0 through Val, so CVT is skipped until all three inputs are
            // at least 1.
            if (w < 1 || h < 1 || r < 1) return;
            var x = CvtRb(w, h, r);
            filling = true;
            hTotal.Value = x.Timing.HTotal; hFront.Value = x.Timing.HFrontPorch; hSync.Value = x.Timing.HSyncWidth;
            vTotal.Value = x.Timing.VTotal; vFront.Value = x.Timing.VFrontPorch; vSync.Value = x.Timing.VSyncWidth;
            clock.Value = x.PixelClock / 1000d;
            hPos.IsChecked = x.Timing.HPolarity == 0; vPos.IsChecked = x.Timing.VPolarity == 0;
            filling = false;
            // A single Refresh runs after every field has been written.
            Refresh();
        }
        cvt.Click += (_, _) => Cvt();
        foreach (var b in new NumberBox[] { width, height, hz, hTotal, hFront, hSync, vTotal, vFront, vSync, clock })
            b.ValueChanged += (_, _) => Refresh();
        hPos.Click += (_, _) => Refresh(); vPos.Click += (_, _) => Refresh();

        var resolutionRow = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 192 };
        foreach (var c in new FrameworkElement[] { width, height, hz })
            resolutionRow.Children.Add(c);
        var timingRow = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 192 };
        foreach (var c in new FrameworkElement[] { hTotal, hFront, hSync, vTotal, vFront, vSync, clock })
            timingRow.Children.Add(c);
        var polarity = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        polarity.Children.Add(hPos);
        polarity.Children.Add(vPos);

        var panel = new StackPanel { Spacing = 10, MinWidth = 576 };
        panel.Children.Add(resolutionRow);
        panel.Children.Add(cvt);
        panel.Children.Add(SwUi.Section(LangExtension.Get("edid_manual", "Timing")));
        panel.Children.Add(timingRow);
        panel.Children.Add(polarity);
        panel.Children.Add(result);
        dialog.Content = new ScrollViewer { Content = panel };
        // Sets the result text and the OK state for the starting values before the dialog opens.
        Refresh();
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        var res = FromFields();
        // The mode is rebuilt from the final field values and rejected if it no longer passes.
        if (Validate(res) != null) return null;
        // The typed refresh field is replaced by the rate the clock and totals actually produce,
        // rounded to whole Hz (60 in the example above).
        res.RefreshRate = (int)Math.Round(res.PixelClock * 1000d / ((double)res.Timing.HTotal * res.Timing.VTotal));
        return doc.NewMode(res);
    }

    /// <summary>A decimal NumberBox with exactly `digits` shown after the point, and an explicit id for the GUI tests.</summary>
    internal static NumberBox Num(string id, string header, double value, double min, double max, int digits = 0)
    {
        // Values are clamped to min and max. InvalidInputOverwritten puts back the last valid
        // value when text cannot be parsed. The rounder steps by 1 when digits is 0 and by 0.01
        // otherwise.
        var box = new NumberBox
        {
            Header = header,
            Value = value,
            Minimum = min,
            Maximum = max,
            SmallChange = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            ValidationMode = NumberBoxValidationMode.InvalidInputOverwritten,
            NumberFormatter = new DecimalFormatter { FractionDigits = digits, IntegerDigits = 1, NumberRounder = new IncrementNumberRounder { Increment = digits == 0 ? 1 : 0.01 } },
            MinWidth = 176,
            Margin = new Thickness(0, 0, 8, 12),
        };
        // The automation id set here is what the GUI tests use to find the box.
        AutomationProperties.SetAutomationId(box, id);
        return box;
    }

    /// <summary>0 instead of NaN while the user is mid-typing.</summary>
    internal static int Val(NumberBox b) => double.IsNaN(b.Value) ? 0 : (int)Math.Round(b.Value);

    /// <summary>Something the custom EDID resolution path cannot encode, else null.</summary>
    internal static string? Validate(CustomResolution c)
    {
        // The checks run in order and return the first message that applies.
        var t = c.Timing;
        // Pixel clock is in kHz, so the allowed range is 0.01 to 655.35 MHz.
        if (c.Width < 1 || c.Height < 1 || c.PixelClock < 10 || c.PixelClock > 655350)
            return LangExtension.Get("edid_bad_basic", "Check width, height and pixel clock (max 655.35 MHz).");
        // Blanking is total minus active. For example, HTotal 2200 with width 1920 leaves 280,
        // which must not exceed 4095.
        if (t.HTotal - c.Width > 4095 || t.VTotal - c.Height > 4095)
            return LangExtension.Get("edid_bad_blank", "Blanking is too long for a detailed resolution (max 4095).");
        // With 280 of horizontal blanking, a front porch of 88 and a sync of 44 (132 in total)
        // fit, leaving 148 for the back porch.
        if (t.HFrontPorch + t.HSyncWidth > t.HTotal - c.Width || t.VFrontPorch + t.VSyncWidth > t.VTotal - c.Height)
            return LangExtension.Get("edid_bad_porch", "Front porch + sync must fit in the blanking (total minus active).");
        return null;
    }
}
