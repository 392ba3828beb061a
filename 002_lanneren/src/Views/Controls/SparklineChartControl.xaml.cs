/*
 * Plots an array of readings as a polyline on a fixed 0 to 100 scale, labelled in degrees or
 * percent by ChartMode, and shows a guide line, dot and tooltip for the sample under the pointer.
 * Changes to Values, StrokeBrush or ChartMode, and resizing of the host, rebuild the polyline. The
 * hover code reuses GetChartPoint, so the dot lands on the drawn line. The last element counts as
 * "now", and each earlier one is SampleIntervalSeconds further back.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace lanneren.Views.Controls
{
    public sealed partial class SparklineChartControl : UserControl
    {
        public static readonly DependencyProperty ValuesProperty =
            DependencyProperty.Register(
                nameof(Values),
                typeof(double[]),
                typeof(SparklineChartControl),
                new PropertyMetadata(null, OnChartDataChanged));

        /// <summary>
        /// The default brush is one instance created with the metadata, so every control left on
        /// the default shares it.
        /// </summary>
        public static readonly DependencyProperty StrokeBrushProperty =
            DependencyProperty.Register(
                nameof(StrokeBrush),
                typeof(Brush),
                typeof(SparklineChartControl),
                new PropertyMetadata(
                    new SolidColorBrush(Windows.UI.Color.FromArgb(255, 125, 255, 176)),
                    OnChartDataChanged));

        public static readonly DependencyProperty ChartModeProperty =
            DependencyProperty.Register(
                nameof(ChartMode),
                typeof(SparklineChartMode),
                typeof(SparklineChartControl),
                new PropertyMetadata(SparklineChartMode.Temperature, OnChartDataChanged));

        /// <summary>
        /// No change callback is needed because the interval is only read at hover time to build
        /// the "time ago" label.
        /// </summary>
        public static readonly DependencyProperty SampleIntervalSecondsProperty =
            DependencyProperty.Register(
                nameof(SampleIntervalSeconds),
                typeof(int),
                typeof(SparklineChartControl),
                new PropertyMetadata(2));

        /// <summary>
        /// TempMax is the top of the scale; PlotPadY keeps values of 0 or 100 from touching the
        /// canvas edges; DotSize is the hover dot's diameter, used to centre it.
        /// </summary>
        private const double TempMax = 100;
        private const double PlotPadY = 4;
        private const double DotSize = 8;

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
            InitializeComponent();
            // Labels are set here so they match ChartMode before any data arrives; RebuildPolyline
            // refreshes them later.
            UpdateAxisLabels();
        }

        private static void OnChartDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SparklineChartControl control)
                control.RebuildPolyline();
        }

        private void ChartHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (ChartCanvas == null)
                return;

            // The canvas takes the host's new size, and points are rebuilt because they are stored
            // in pixel coordinates.
            ChartCanvas.Width = e.NewSize.Width;
            ChartCanvas.Height = e.NewSize.Height;
            RebuildPolyline();
        }

        /// <summary>
        /// Uses the canvas size once it is laid out, otherwise the host's, and never less than 1.
        /// </summary>
        private double PlotWidth => Math.Max(1, ChartCanvas?.ActualWidth > 0 ? ChartCanvas.ActualWidth : ChartHost.ActualWidth);

        private double PlotHeight => Math.Max(1, ChartCanvas?.ActualHeight > 0 ? ChartCanvas.ActualHeight : ChartHost.ActualHeight);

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
            // Both modes return TempMax, so percent and temperature share the same 0 to 100 scale.
            return ChartMode == SparklineChartMode.Temperature ? TempMax : TempMax;
        }

        private static double ClampValue(double value, double max)
        {
            // NaN and infinite readings are drawn at the bottom; other values are clamped into [0,
            // max].
            if (double.IsNaN(value) || double.IsInfinity(value))
                return 0;
            return Math.Max(0, Math.Min(max, value));
        }

        /// <summary>
        /// Maps a sample to pixels. With width 200, height 58 and 5 values, xStep is 50 and
        /// chartHeight is 50, so a value of 75 at index 2 becomes x 100 and y 4 + (50 − 37.5) =
        /// 16.5. A single value sits at x 0.
        /// </summary>
        private Point GetChartPoint(double[] values, int index)
        {
            double max = GetChartMax();
            double width = PlotWidth;
            double height = PlotHeight;
            double chartHeight = Math.Max(1, height - PlotPadY * 2);
            double xStep = values.Length > 1 ? width / (values.Length - 1) : width;
            double rawValue = ClampValue(values[index], max);
            double x = xStep * index;
            double y = PlotPadY + (chartHeight - (rawValue / max) * chartHeight);
            return new Point(x, y);
        }

        private void RebuildPolyline()
        {
            UpdateAxisLabels();
            SparkPolyline.Stroke = StrokeBrush;
            HoverDot.Fill = StrokeBrush;
            HoverTipDot.Fill = StrokeBrush;

            double[] values = Values;
            var points = new PointCollection();

            // With no data, a flat line is drawn along the bottom of the padded area, and any
            // tooltip left over from earlier data is hidden.
            if (values == null || values.Length == 0)
            {
                double plotWidth = PlotWidth;
                double plotHeight = PlotHeight;
                points.Add(new Point(0, plotHeight - PlotPadY));
                points.Add(new Point(plotWidth, plotHeight - PlotPadY));
                SparkPolyline.Points = points;
                ClearHoverVisual();
                return;
            }

            for (int i = 0; i < values.Length; i++)
                points.Add(GetChartPoint(values, i));

            SparkPolyline.Points = points;
        }

        private void ChartHost_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            double[] values = Values;
            if (values == null || values.Length == 0)
            {
                ClearHoverVisual();
                return;
            }

            // The pointer x becomes a 0 to 1 ratio that is rounded to the nearest sample. With 5
            // values, width 200 and x 130, the ratio is 0.65, 0.65 × 4 is 2.6, and the index is 3.
            Point pointer = e.GetCurrentPoint(ChartHost).Position;
            double width = PlotWidth;
            double ratio = width > 0 ? pointer.X / width : 0;
            ratio = Math.Max(0, Math.Min(1, ratio));

            int index = values.Length == 1
                ? 0
                : (int)Math.Round(ratio * (values.Length - 1));
            index = Math.Max(0, Math.Min(values.Length - 1, index));

            // The tooltip shows the raw reading, while the dot uses the clamped value from
            // GetChartPoint.
            double rawValue = values[index];
            // With 5 values, index 3 and an interval of 2, this gives (5 − 1 − 3) × 2 = 2 seconds;
            // intervals below 1 count as 1.
            int secondsAgo = (values.Length - 1 - index) * Math.Max(1, SampleIntervalSeconds);
            UpdateTooltipContent(rawValue, FormatTimeAgo(secondsAgo));

            Point dotPoint = GetChartPoint(values, index);
            HoverGuideLine.X1 = dotPoint.X;
            HoverGuideLine.Y1 = 0;
            HoverGuideLine.X2 = dotPoint.X;
            HoverGuideLine.Y2 = PlotHeight;
            HoverGuideLine.Visibility = Visibility.Visible;

            Canvas.SetLeft(HoverDot, dotPoint.X - DotSize / 2);
            Canvas.SetTop(HoverDot, dotPoint.Y - DotSize / 2);
            HoverDot.Visibility = Visibility.Visible;

            PlaceHoverTip(dotPoint);
        }

        /// <summary>
        /// Measuring with infinite space gives the tip's natural size before layout. The tip is
        /// centred over the point and kept 2 px inside the edges, and it sits 10 px above the
        /// point. If that would cross the top, it moves 12 px below; if it then overflows the
        /// bottom, it is pulled back up. A tip wider than the plot ends up at left 2.
        /// </summary>
        private void PlaceHoverTip(Point chartPoint)
        {
            HoverTip.Visibility = Visibility.Visible;
            HoverTip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double tipWidth = HoverTip.DesiredSize.Width;
            double tipHeight = HoverTip.DesiredSize.Height;
            double width = PlotWidth;
            double height = PlotHeight;

            double left = chartPoint.X - tipWidth / 2;
            left = Math.Max(2, Math.Min(width - tipWidth - 2, left));

            double top = chartPoint.Y - tipHeight - 10;
            if (top < 2)
                top = chartPoint.Y + 12;
            if (top + tipHeight > height - 2)
                top = Math.Max(2, height - tipHeight - 2);

            Canvas.SetLeft(HoverTip, left);
            Canvas.SetTop(HoverTip, top);
        }

        private void UpdateTooltipContent(double value, string timeLabel)
        {
            // White is used when no stroke brush is set.
            Brush brush = StrokeBrush ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
            HoverTipDot.Fill = brush;
            HoverTipValue.Foreground = brush;

            HoverTipValue.Text = ChartMode == SparklineChartMode.Temperature
                ? $"{value:F1}°C"
                : $"{value:F1}%";
            HoverTipTime.Text = timeLabel;
        }

        private void ChartHost_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            ClearHoverVisual();
        }

        private void ClearHoverVisual()
        {
            HoverGuideLine.Visibility = Visibility.Collapsed;
            HoverDot.Visibility = Visibility.Collapsed;
            HoverTip.Visibility = Visibility.Collapsed;
        }

        private static string FormatTimeAgo(int secondsAgo)
        {
            // The word "now" is localised only for pl-PL; the other outputs are language-neutral.
            bool pl = string.Equals(((App)Application.Current)?.language, "pl-PL", StringComparison.OrdinalIgnoreCase);
            if (secondsAgo <= 0)
                return pl ? "teraz" : "now";
            if (secondsAgo < 60)
                return $"{secondsAgo}s";
            // 125 seconds gives "2m 5s" and 120 gives "2m".
            int minutes = secondsAgo / 60;
            int seconds = secondsAgo % 60;
            return seconds == 0 ? $"{minutes}m" : $"{minutes}m {seconds}s";
        }
    }
}
