/*
 * Builds a WinUI view that shows live GPU stress readings and animates them between samples. The
 * constructor lays out a status row, four gauges, a temperature trend chart and a peaks line, then
 * starts a 33 ms frame timer. Push is called once per reading: it sets each gauge's Target and
 * updates colours, peaks and the trend, while OnFrame steps every gauge a little toward its target
 * so the arcs ease rather than jump. Finish stops the pulsing dot and shows the verdict, and the
 * frame timer stops itself once no gauge is still moving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using lanneren.Core;
using Windows.UI;

namespace lanneren.Views
{
    /// <summary>
    /// Live GPU telemetry panel for the stress test: four round gauges (temperature,
    /// core clock, memory clock, load), a scrolling temperature trend and running
    /// peaks. The gauges are animated by a frame timer between readings.
    /// </summary>
    internal sealed class GpuStressPanel
    {
        /// <summary>
        /// Stroke also sets the arc radius in Arc, (GaugeSize - Stroke) / 2, so the full stroke
        /// width stays inside the GaugeSize disc.
        /// </summary>
        const double GaugeSize = 104, Stroke = 9;
        /// <summary>
        /// Angles are clockwise from +X with y pointing down, so 135 is lower-left and 135 + 270 =
        /// 405, or 45, is lower-right.
        /// </summary>
        const double StartDeg = 135, SweepDeg = 270;   // open at the bottom
        /// <summary>
        /// With ChartW 440 the samples sit 440 / 89 ≈ 4.94 units apart.
        /// </summary>
        const int HistoryLen = 90;
        /// <summary>
        /// The chart is drawn in these fixed units, and the Viewbox stretches it to the width it is
        /// given.
        /// </summary>
        const double ChartW = 440, ChartH = 54;
        /// <summary>
        /// Used for gauges at 83 °C or more and for the dot on a failed run.
        /// </summary>
        static readonly Color Hot = Color.FromArgb(255, 255, 92, 92);

        public FrameworkElement Root { get; }

        // Running peaks.
        public int PeakTempC { get; private set; }
        public int PeakCoreMhz { get; private set; }
        /// <summary>
        /// Stays 0 until a power reading arrives.
        /// </summary>
        private double _peakPower;

        private readonly Gauge _temp, _core, _mem, _load;
        private readonly TextBlock _status, _power, _peaks;
        private readonly Ellipse _dot;
        private readonly Polyline _line;
        /// <summary>
        /// Temperatures in arrival order, oldest first, capped at HistoryLen.
        /// </summary>
        private readonly List<double> _history = new();
        private readonly DispatcherTimer _frame = new() { Interval = TimeSpan.FromMilliseconds(33) };
        private readonly Storyboard _pulse;
        /// <summary>
        /// Set by Finish; it keeps Loaded from restarting the pulse and lets OnFrame stop the
        /// timer.
        /// </summary>
        private bool _finished;

        public GpuStressPanel()
        {
            // Core and memory Max values are only starting points; Push raises them as readings
            // arrive.
            _temp = new Gauge(LangExtension.Get("gpu_probe_temp", null), "°C",   0,   100, "0");
            _core = new Gauge(LangExtension.Get("gpu_probe_core", null), "GHz",  0, 3, "0.00");
            _mem  = new Gauge(LangExtension.Get("gpu_probe_mem", null),  "GHz",  0, 12, "0.0");
            _load = new Gauge(LangExtension.Get("gpu_probe_load", null), "%",    0,   100, "0");

            // -- Status line: pulsing dot, status text and power draw. ------------
            _dot = new Ellipse { Width = 10, Height = 10, Fill = Res("SwAccHiBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
                RenderTransform = new ScaleTransform() };
            _status = new TextBlock { Text = LangExtension.Get("gpu_stress_live", null),
                Foreground = Res("SwFgBrush"), FontFamily = Font("SwFontSemiBold"),
                FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            _power = new TextBlock { Foreground = Res("SwMutedBrush"), FontFamily = Font("SwFont"),
                FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center };
            var statusRow = new Grid { ColumnSpacing = 8 };
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            statusRow.Children.Add(_dot);
            Grid.SetColumn(_status, 1); statusRow.Children.Add(_status);
            Grid.SetColumn(_power, 2); statusRow.Children.Add(_power);

            // -- The four gauges, equal width. ------------------------------------
            var gauges = new Grid { ColumnSpacing = 6 };
            var all = new[] { _temp, _core, _mem, _load };
            for (int i = 0; i < all.Length; i++)
            {
                gauges.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(all[i].Root, i);
                gauges.Children.Add(all[i].Root);
            }

            // -- Temperature over time. -------------------------------------------
            _line = new Polyline { Stroke = Res("SwAccHiBrush"), StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round };
            var chartInner = new Canvas { Width = ChartW, Height = ChartH,
                Children = { _line } };
            var chart = new Border { Background = Res("SwCardHiBrush"),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6, 8, 6),
                Child = new Viewbox { Stretch = Stretch.Fill, Height = ChartH,
                    Child = chartInner } };
            _peaks = new TextBlock { Foreground = Res("SwMutedBrush"), FontFamily = Font("SwFont"),
                FontSize = 12, TextWrapping = TextWrapping.Wrap };

            var col = new StackPanel { Spacing = 12, MinWidth = ChartW };
            col.Children.Add(statusRow);
            col.Children.Add(gauges);
            col.Children.Add(chart);
            col.Children.Add(_peaks);
            Root = col;

            // The cast depends on the ScaleTransform assigned to the dot above.
            _pulse = Pulse((ScaleTransform)_dot.RenderTransform, _dot);
            _frame.Tick += (_, _) => OnFrame();
            // The timer runs from construction, but Step does nothing while a gauge has no Target
            // yet.
            _frame.Start();
            // Loaded can fire again whenever Root re-enters the tree, so a finished panel keeps
            // its dot still.
            Root.Loaded += (_, _) => { if (!_finished) _pulse.Begin(); };
        }

        /// <summary>One probe reading. Any component may be NaN and then keeps its
        /// last value rather than snapping to zero.</summary>
        public void Push(double tempC, double coreMhz, double memMhz, double loadPct,
            double powerW)
        {
            if (!double.IsNaN(tempC))
            {
                _temp.Target = tempC;
                // For example, 75 °C gives the warning colour and 83 °C gives Hot.
                _temp.Color = tempC >= 83 ? Hot : tempC >= 72 ? Warn() : Acc();
                // Rounding happens before the comparison, so 82.6 °C records a peak of 83.
                PeakTempC = Math.Max(PeakTempC, (int)Math.Round(tempC));
                _history.Add(tempC);
                // Once the 91st sample arrives, the oldest one is dropped.
                if (_history.Count > HistoryLen) _history.RemoveAt(0);
                DrawHistory();
            }
            if (!double.IsNaN(coreMhz))
            {
                // Worked example: 2800 MHz gives 2.8 × 1.1 × 2 = 6.16, which rounds up to 7 and
                // halves to 3.5 GHz. 2520 MHz gives 3.0, so Max stays 3. The top only rounds up to
                // half-GHz steps and never shrinks.
                _core.Target = coreMhz / 1000.0;
                // Re-tune the top of the scale once we've seen what this part actually
                // boosts to.
                _core.Max = Math.Max(_core.Max, Math.Ceiling(coreMhz / 1000.0 * 1.1 * 2) / 2);
                PeakCoreMhz = Math.Max(PeakCoreMhz, (int)Math.Round(coreMhz));
            }
            if (!double.IsNaN(memMhz))
            {
                _mem.Target = memMhz / 1000.0;
                // 11000 MHz gives ceil(12.1) = 13 GHz. 10500 MHz gives ceil(11.55) = 12, so Max
                // stays 12.
                _mem.Max = Math.Max(_mem.Max, Math.Ceiling(memMhz / 1000.0 * 1.1));
            }
            // The load scale stays 0..100; values above that show a full arc but print their true
            // number.
            if (!double.IsNaN(loadPct)) _load.Target = loadPct;
            if (!double.IsNaN(powerW))
            {
                _peakPower = Math.Max(_peakPower, powerW);
                // Left untouched on NaN, so the last power text stays, and it is blank until the
                // first reading.
                _power.Text = powerW.ToString("0", CultureInfo.CurrentCulture) + " W";
            }

            // Rebuilt on every Push, even when all inputs are NaN. {1} is the core peak converted
            // from MHz to GHz.
            _peaks.Text = string.Format(CultureInfo.CurrentCulture,
                LangExtension.Get("gpu_stress_peaks", "Peak: {0} °C · {1} GHz · {2} W"),
                PeakTempC, (PeakCoreMhz / 1000.0).ToString("0.00", CultureInfo.CurrentCulture),
                _peakPower.ToString("0", CultureInfo.CurrentCulture));
        }

        /// <summary>Stop the pulse and show the verdict: "ok" passes, anything else
        /// fails. The gauges settle on their last values.</summary>
        public void Finish(string probe)
        {
            // Only the pulse stops here; the frame timer keeps running until the gauges have
            // settled.
            _finished = true;
            _pulse.Stop();
            // Only the exact ordinal string "ok" passes; null or any other text fails.
            bool ok = probe == "ok";
            _dot.Fill = ok ? Res("SwAccHiBrush") : new SolidColorBrush(Hot);
            _status.Text = LangExtension.Get(ok ? "gpu_stress_pass" : "gpu_stress_fail", null);
        }

        private void OnFrame()
        {
            // The non-short-circuit | makes every gauge step each frame. With || the later gauges
            // would freeze whenever an earlier one moved.
            bool moved = _temp.Step() | _core.Step() | _mem.Step() | _load.Step();
            // Before Finish the timer keeps running through idle frames so later readings still
            // animate.
            if (_finished && !moved) _frame.Stop();
        }

        private void DrawHistory()
        {
            var pts = new PointCollection();
            double dx = ChartW / (HistoryLen - 1);
            // With 10 samples the offset is 80 × dx, so the newest point lands at 89 × dx = 440,
            // the right edge.
            double offset = (HistoryLen - _history.Count) * dx;   // right-aligned while filling
            for (int i = 0; i < _history.Count; i++)
            {
                // Map 30 °C .. 100 °C onto the chart height.
                double v = Math.Clamp((_history[i] - 30) / (100.0 - 30), 0, 1);
                pts.Add(new Windows.Foundation.Point(offset + i * dx, ChartH - v * (ChartH - 4) - 2));
            }
            _line.Points = pts;
            // Push sets the gauge colour before calling this, so the line matches the temperature
            // gauge.
            _line.Stroke = new SolidColorBrush(_temp.Color);
        }

        /// <summary>
        /// Every child runs 650 ms and reverses, so one grow-and-shrink cycle takes about 1.3 s.
        /// RenderTransformOrigin scales the dot around its centre.
        /// </summary>
        private static Storyboard Pulse(ScaleTransform scale, UIElement dot)
        {
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };
            foreach (var prop in new[] { "ScaleX", "ScaleY" })
            {
                var size = new DoubleAnimation { From = 0.7, To = 1.35, Duration = TimeSpan.FromMilliseconds(650),
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
                Storyboard.SetTarget(size, scale); Storyboard.SetTargetProperty(size, prop);
                sb.Children.Add(size);
            }
            // The fade has no easing function, so it runs linearly while the scale eases.
            var fade = new DoubleAnimation { From = 0.45, To = 1, Duration = TimeSpan.FromMilliseconds(650) };
            Storyboard.SetTarget(fade, dot); Storyboard.SetTargetProperty(fade, "Opacity");
            sb.Children.Add(fade);
            return sb;
        }

        /// <summary>
        /// Res returns a grey brush when the lookup throws. These fallback colours apply only when
        /// Res yields null or a brush that is not a SolidColorBrush.
        /// </summary>
        private static Color Acc() => (Res("SwAccHiBrush") as SolidColorBrush)?.Color ?? Color.FromArgb(255, 139, 124, 255);
        private static Color Warn() => (Res("SwWarnBrush") as SolidColorBrush)?.Color ?? Color.FromArgb(255, 240, 178, 67);

        sealed class Gauge
        {
            public FrameworkElement Root { get; }
            /// <summary>
            /// Public fields are raised by Push while readings arrive.
            /// </summary>
            public double Min, Max;
            /// <summary>
            /// NaN means no reading yet; Step returns false until one is set.
            /// </summary>
            public double Target = double.NaN;
            /// <summary>
            /// Equal colours are skipped, so a new brush is not allocated on every Push.
            /// </summary>
            public Color Color { get => _color; set { if (value == _color) return;
                _color = value; _arc.Stroke = new SolidColorBrush(value); } }

            private readonly Path _arc;
            private readonly TextBlock _value;
            private readonly string _format;
            private Color _color;
            /// <summary>
            /// NaN until the first moving Step, which starts from Min so the arc grows from empty.
            /// </summary>
            private double _shown = double.NaN;

            public Gauge(string label, string unit, double min, double max, string format)
            {
                Min = min; Max = max; _format = format;
                _color = Acc();

                // Arc(1) draws the full 270° background track.
                var track = new Path { Data = Arc(1),
                    Stroke = Res("SwLineBrush"), StrokeThickness = Stroke,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                // This arc has no Data until Step first draws it.
                _arc = new Path { Stroke = new SolidColorBrush(_color), StrokeThickness = Stroke,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                _value = new TextBlock { Text = "-", Foreground = Res("SwFgBrush"),
                    FontFamily = Font("SwFontBold"), FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center };

                var face = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center };
                face.Children.Add(_value);
                face.Children.Add(new TextBlock { Text = unit, Foreground = Res("SwMutedBrush"),
                    FontFamily = Font("SwFont"), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center });

                // All three children share one cell, so the arc draws over the track and the text
                // sits on top.
                var disc = new Grid { Width = GaugeSize, Height = GaugeSize };
                disc.Children.Add(track);
                disc.Children.Add(_arc);
                disc.Children.Add(face);

                var col = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
                col.Children.Add(disc);
                col.Children.Add(new TextBlock { Text = label, Foreground = Res("SwMutedBrush"),
                    FontFamily = Font("SwFont"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis });
                Root = col;
            }

            /// <summary>Ease 12 % of the way toward the latest reading each frame,
            /// snapping once close enough. Returns whether the shown value moved.</summary>
            public bool Step()
            {
                if (double.IsNaN(Target)) return false;
                // Example with Min 0, Max 100 and Target 60: the first frame shows 7.2 and the
                // next 13.5. Each step closes 12 % of the remaining gap.
                double cur = double.IsNaN(_shown) ? Min : _shown;
                cur += (Target - cur) * 0.12;
                // With a 0..100 scale the snap threshold is 0.05, which ends the otherwise endless
                // approach.
                if (Math.Abs(Target - cur) < (Max - Min) / 2000) cur = Target;
                // After snapping, cur equals _shown, so the gauge reports no movement and OnFrame
                // can stop.
                if (cur == _shown) return false;
                _shown = cur;
                // Math.Max guards against dividing by zero when Max equals Min.
                double frac = Math.Clamp((cur - Min) / Math.Max(1e-6, Max - Min), 0, 1);
                _arc.Data = Arc(frac);
                _value.Text = cur.ToString(_format, CultureInfo.CurrentCulture);
                return true;
            }

            /// <summary>
            /// Returns the point at angle deg on a circle of radius r centred at (c, c).
            /// </summary>
            private static Windows.Foundation.Point P(double deg, ref (double c, double r) t) =>
                new(t.c + t.r * Math.Cos(deg * Math.PI / 180), t.c + t.r * Math.Sin(deg * Math.PI / 180));

            private static Microsoft.UI.Xaml.Media.Geometry? Arc(double fraction)
            {
                // A fraction of 0.002 or less leaves the arc empty, which also covers values at or
                // below Min.
                if (fraction <= 0.002) return null;   // no geometry, not a zero-length one
                var t = (c: GaugeSize / 2, r: (GaugeSize - Stroke) / 2);
                double sweep = SweepDeg * fraction;
                var fig = new PathFigure { StartPoint = P(StartDeg, ref t), IsClosed = false, IsFilled = false };
                // A fraction of 0.8 sweeps 216°, which needs IsLargeArc. Without it, ArcSegment
                // would take the short way round the circle.
                fig.Segments.Add(new ArcSegment { Point = P(StartDeg + sweep, ref t),
                    Size = new Windows.Foundation.Size(t.r, t.r), IsLargeArc = sweep > 180,
                    SweepDirection = SweepDirection.Clockwise });
                var g = new PathGeometry(); g.Figures.Add(fig); return g;
            }
        }

        private static Brush Res(string key)
        {
            // A failed or mismatched lookup falls back to a grey SolidColorBrush.
            try { return (Brush)Application.Current.Resources[key]; }
            catch { return new SolidColorBrush(Windows.UI.Color.FromArgb(255, 160, 160, 160)); }
        }
        private static FontFamily? Font(string key)
        {
            // Returns null when the lookup throws or the resource is not a FontFamily.
            try { return Application.Current.Resources[key] as FontFamily; } catch { return null; }
        }
    }
}
