/*
 * XhMeasure rounds crosshair values to half steps, formats them as invariant text without a
 * trailing ".0", and pushes them into a slider and number box, clamped to each control's own
 * range.
 */
using Microsoft.UI.Xaml.Controls;
using System;
using System.Globalization;

namespace lanneren.Views
{
    static class XhMeasure
    {
        public const double SizeMax = 400;
        public const double OffMax = 400;
        public const double ScaleMax = 400;

        // Half-step grid
        public static double Snap(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
            // NaN and infinities become 0. Halves round away from zero on the doubled value, so
            // 1.25 gives 2.5 → 3 → 1.5, and 1.2 gives 1.0.
            return Math.Round(value * 2, MidpointRounding.AwayFromZero) / 2;
        }

        public static string Text(double value)
        {
            double v = Snap(value);
            // Whole values print without decimals, so 2.0 gives "2" and 2.3 gives "2.5".
            return Math.Abs(v - Math.Round(v)) < 0.001
                ? ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture)
                : v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        public static void Push(Slider slider, NumberBox box, double value)
        {
            double v = Snap(value);
            if (slider != null) slider.Value = Math.Clamp(v,
                slider.Minimum, slider.Maximum);
            if (box != null) box.Value = Math.Clamp(v,
                box.Minimum, box.Maximum);
        }
    }
}
