/*
 * Draws a small line chart of readings on a fixed 100 by 32 unit canvas and shows the reading
 * under the mouse in a custom tooltip. Changing Values, StrokeBrush or ChartMode runs
 * RebuildPolyline, which refreshes the axis labels and rebuilds the point list from scratch;
 * SampleIntervalSeconds is read only while hovering. Mouse movement maps the pointer's X position
 * to the nearest sample, moves a guide line and a dot onto it, and fills the tooltip with the
 * value and how long ago it was taken. The last array element is treated as the newest reading.
 * Leaving the canvas, or hovering over an empty series, hides every hover visual.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ControlsToolTip = System.Windows.Controls.ToolTip;
using ControlsCanvas = System.Windows.Controls.Canvas;
using ControlsTextBlock = System.Windows.Controls.TextBlock;

namespace lanneren.SolvoVia.View.Controls
{
    public partial class SparklineChartControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Only assigning a different array reference triggers a rebuild; editing elements inside
        /// the same array raises no property change, so the line stays as it was until a new array
        /// is set.
        /// </summary>
        public static readonly DependencyProperty ValuesProperty =
            DependencyProperty.Register(nameof(Values), typeof(double[]), typeof(SparklineChartControl),
                new PropertyMetadata(null, OnChartDataChanged));

        public static readonly DependencyProperty StrokeBrushProperty =
            DependencyProperty.Register(nameof(StrokeBrush), typeof(Brush), typeof(SparklineChartControl),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(125, 255, 176)), OnChartDataChanged));

        /// <summary>
        /// Selects the units for the axis labels and the tooltip: degrees for Temperature, percent
        /// for any other mode.
        /// </summary>
        public static readonly DependencyProperty ChartModeProperty =
            DependencyProperty.Register(nameof(ChartMode), typeof(SparklineChartMode), typeof(SparklineChartControl),
                new PropertyMetadata(SparklineChartMode.Temperature, OnChartDataChanged));

        /// <summary>
        /// Has no change callback; it only scales the "time ago" label on hover, where any value
        /// below 1 is treated as 1.
        /// </summary>
        public static readonly DependencyProperty SampleIntervalSecondsProperty =
            DependencyProperty.Register(nameof(SampleIntervalSeconds), typeof(int), typeof(SparklineChartControl),
                new PropertyMetadata(2));

        /// <summary>
        /// All point, guide line and dot positions use these units, and the pointer's canvas X is
        /// divided by ChartWidth without any further scaling.
        /// </summary>
        private const double ChartWidth = 100;
        private const double ChartHeight = 32;
        /// <summary>
        /// Top of the vertical scale in both modes.
        /// </summary>
        private const double TempMax = 100.0;

        /// <summary>
        /// Built once in the constructor and reused on every mouse move; only the texts and brushes
        /// change afterwards.
        /// </summary>
        private readonly ControlsToolTip _hoverToolTip;
        private readonly ControlsTextBlock _tooltipValueText;
        private readonly ControlsTextBlock _tooltipTimeText;
        private readonly Ellipse _tooltipDot;

        // Stałe kolory tooltipa — niezależne od motywu aplikacji.
        private static readonly Brush TooltipMutedBrush = new SolidColorBrush(Color.FromRgb(159, 168, 179));
        private static readonly Brush TooltipSeparatorBrush = new SolidColorBrush(Color.FromRgb(85, 96, 109)); // #55606D

        public double[] Values
        {
            get => (double[])GetValue(ValuesProperty);
            set => SetValue(ValuesProperty, value);
        }

        public Brush StrokeBrush
        {
            get => (Brush)GetValue(StrokeBrushProperty);
            set => SetValue(StrokeBrushProperty, value);
        }

        public SparklineChartMode ChartMode
        {
            get => (SparklineChartMode)GetValue(ChartModeProperty);
            set => SetValue(ChartModeProperty, value);
        }

        public int SampleIntervalSeconds
        {
            get => (int)GetValue(SampleIntervalSecondsProperty);
            set => SetValue(SampleIntervalSecondsProperty, value);
        }

        public SparklineChartControl()
        {
            // Must run first, because ChartCanvas, the labels, the polyline and the hover elements
            // used below are created here.
            InitializeComponent();

            // Własna zawartość tooltipa — ToolTip bez stylu z ciemnym Borderem.
            _tooltipValueText = new ControlsTextBlock
            {
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            _tooltipTimeText = new ControlsTextBlock
            {
                FontSize = 9,
                Foreground = TooltipMutedBrush,
                VerticalAlignment = VerticalAlignment.Center
            };

            _tooltipDot = new Ellipse
            {
                Width = 4,
                Height = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };

            var separator = new ControlsTextBlock
            {
                Text = "·",
                FontSize = 9,
                Foreground = TooltipSeparatorBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 5, 0)
            };

            // Tooltip row in order: a coloured dot, the value, a separator and the elapsed time.
            var tooltipLine = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    _tooltipDot,
                    _tooltipValueText,
                    separator,
                    _tooltipTimeText
                }
            };

            var tooltipBackground = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(20, 20, 20)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(43, 54, 68)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 4, 8, 4),
                Child = tooltipLine,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 8,
                    ShadowDepth = 1,
                    Opacity = 0.35,
                    Color = Colors.Black
                }
            };

            // The ToolTip has no style or chrome of its own, so the Border in its Content gives
            // all of the look; it follows the pointer with a small offset.
            _hoverToolTip = new ControlsToolTip
            {
                // Style = null + przezroczyste tło ToolTipa; wygląd daje Border w Content.
                Style = null,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                HasDropShadow = false,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
                HorizontalOffset = 10,
                VerticalOffset = -8,
                Content = tooltipBackground
            };
            // Zero delays and a 60 s duration make the tooltip appear at once and stay up while
            // the pointer keeps moving; MouseMove also opens it explicitly.
            ToolTipService.SetInitialShowDelay(ChartCanvas, 0);
            ToolTipService.SetBetweenShowDelay(ChartCanvas, 0);
            ToolTipService.SetShowDuration(ChartCanvas, 60000);
            ToolTipService.SetToolTip(ChartCanvas, _hoverToolTip);

            // Property callbacks do not fire for the default ChartMode, so the labels for the
            // initial Temperature mode are set here once.
            UpdateAxisLabels();
        }

        /// <summary>
        /// Shared by Values, StrokeBrush and ChartMode; any of them causes a full rebuild rather
        /// than an incremental update.
        /// </summary>
        private static void OnChartDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SparklineChartControl control)
            {
                control.RebuildPolyline();
            }
        }

        private void UpdateAxisLabels()
        {
            if (ChartMode == SparklineChartMode.Temperature)
            {
                LabelTop.Text = "100°";
                LabelMid.Text = "50°";
                LabelBottom.Text = "0°";
            }
            else
            {
                LabelTop.Text = "100%";
                LabelMid.Text = "50%";
                LabelBottom.Text = "0%";
            }
        }

        private double GetChartMax()
        {
            // Both branches return TempMax, so a percentage series is also scaled from 0 to 100.
            return ChartMode == SparklineChartMode.Temperature ? TempMax : TempMax;
        }

        private static double ClampValue(double value, double max)
        {
            // NaN and infinities plot at 0; other values are clamped into the range 0 to max, so
            // 150 becomes 100 and -5 becomes 0.
            if (double.IsNaN(value) || double.IsInfinity(value))
                return 0;
            return Math.Max(0, Math.Min(max, value));
        }

        /// <summary>
        /// Uses the same formula as the loop in RebuildPolyline, so the hover dot lands exactly on
        /// a vertex of the line. Example: with 5 values stepX is 100 / 4 = 25, and index 2 holding
        /// 75 gives x 50 and y 32 - 0.75 × 32 = 8. With a single value stepX is 100, but index 0
        /// still gives x 0.
        /// </summary>
        private Point GetChartPoint(double[] values, int index)
        {
            double max = GetChartMax();
            double stepX = values.Length > 1 ? ChartWidth / (values.Length - 1.0) : ChartWidth;
            double value = ClampValue(values[index], max);

            double x = stepX * index;
            double y = ChartHeight - ((value / max) * ChartHeight);

            return new Point(x, y);
        }

        private void RebuildPolyline()
        {
            UpdateAxisLabels();

            SparkPolyline.Stroke = StrokeBrush;
            HoverDot.Fill = StrokeBrush;

            var values = Values;
            var points = new System.Windows.Media.PointCollection();

            // A missing or empty series draws a flat line along the bottom edge and hides the
            // hover visuals, so a dot and tooltip from the previous data do not linger.
            if (values == null || values.Length == 0)
            {
                points.Add(new Point(0, ChartHeight));
                points.Add(new Point(ChartWidth, ChartHeight));
                SparkPolyline.Points = points;
                ClearHoverVisual();
                return;
            }

            double max = GetChartMax();
            double stepX = values.Length > 1 ? ChartWidth / (values.Length - 1.0) : ChartWidth;

            for (int i = 0; i < values.Length; i++)
            {
                double value = ClampValue(values[i], max);
                double x = stepX * i;
                // Canvas Y grows downward, so the value is inverted: 0 lands on the bottom edge (y
                // 32) and max lands on the top edge (y 0).
                double y = ChartHeight - ((value / max) * ChartHeight);

                points.Add(new Point(x, y));
            }

            SparkPolyline.Points = points;
        }

        private void ChartCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            var values = Values;
            if (values == null || values.Length == 0)
            {
                ClearHoverVisual();
                return;
            }

            Point mousePos = e.GetPosition(ChartCanvas);
            // Example: pointer X 60 with 5 values gives relativeX 0.6, and 0.6 × 4 = 2.4 rounds to
            // index 2. Math.Round rounds exact midpoints to even, so 2.5 also gives 2. The clamp
            // sends a pointer outside the chart to the first or last sample.
            double relativeX = mousePos.X / ChartWidth;
            relativeX = Math.Max(0, Math.Min(1, relativeX));

            int index = values.Length == 1
                ? 0
                : (int)Math.Round(relativeX * (values.Length - 1));

            index = Math.Max(0, Math.Min(values.Length - 1, index));

            // The raw value is shown, not the clamped one, so the tooltip can read 120 while the
            // dot sits at the top edge.
            double currentValue = values[index];
            // Example: index 2 of 5 values with a 2 s interval gives (5 - 1 - 2) × 2 = 4 seconds
            // ago; the last index always gives 0.
            int secondsAgo = (values.Length - 1 - index) * Math.Max(1, SampleIntervalSeconds);
            string timeLabel = FormatTimeAgo(secondsAgo);

            UpdateTooltipContent(currentValue, timeLabel);

            Point point = GetChartPoint(values, index);

            HoverGuideLine.X1 = point.X;
            HoverGuideLine.Y1 = 0;
            HoverGuideLine.X2 = point.X;
            HoverGuideLine.Y2 = ChartHeight;
            HoverGuideLine.Visibility = Visibility.Visible;

            Canvas.SetLeft(HoverDot, point.X - HoverDot.Width / 2.0);
            Canvas.SetTop(HoverDot, point.Y - HoverDot.Height / 2.0);
            HoverDot.Visibility = Visibility.Visible;

            // The tooltip is opened here instead of waiting on the ToolTipService; the check
            // avoids setting IsOpen again on every move.
            if (!_hoverToolTip.IsOpen)
            {
                _hoverToolTip.IsOpen = true;
            }
        }

        private void UpdateTooltipContent(double value, string timeLabel)
        {
            // Falls back to white when StrokeBrush is null, so the dot and the value text still
            // get a brush.
            Brush accent = StrokeBrush ?? Brushes.White;
            _tooltipDot.Fill = accent;
            _tooltipValueText.Foreground = accent;

            // F1 gives one decimal using the current culture, so 42.36 is shown as "42.4°C" or
            // "42.4%".
            _tooltipValueText.Text = ChartMode == SparklineChartMode.Temperature
                ? $"{value:F1}°C"
                : $"{value:F1}%";
            _tooltipTimeText.Text = timeLabel;
        }

        private void ChartCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            ClearHoverVisual();
        }

        private void ClearHoverVisual()
        {
            _hoverToolTip.IsOpen = false;
            // Hidden rather than Collapsed, so the elements keep their place and simply become
            // visible again on the next move.
            HoverGuideLine.Visibility = Visibility.Hidden;
            HoverDot.Visibility = Visibility.Hidden;
        }

        private static string FormatTimeAgo(int secondsAgo)
        {
            // The language is checked on every call; if Application.Current is not an App, the
            // result is null and the English word is used.
            bool isPolish = string.Equals(
                (System.Windows.Application.Current as App)?.language,
                "pl-PL",
                StringComparison.OrdinalIgnoreCase);

            if (secondsAgo <= 0)
                return isPolish ? "teraz" : "now";

            if (secondsAgo < 60)
                return $"{secondsAgo}s";

            // Example: 150 s gives "2m 30s", 120 s gives "2m", and 45 s was already returned above
            // as "45s".
            int minutes = secondsAgo / 60;
            int seconds = secondsAgo % 60;

            if (seconds == 0)
                return $"{minutes}m";

            return $"{minutes}m {seconds}s";
        }
    }
}
