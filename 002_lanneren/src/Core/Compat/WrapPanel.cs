using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Core.Compat
{
    /// <summary>
    /// Panel equivalent of WPF's WrapPanel: children in a row (or column) that breaks to the next
    /// line when the available width (or height) is used up.
    /// </summary>
    public sealed class WrapPanel : Panel
    {
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(WrapPanel),
                new PropertyMetadata(Orientation.Horizontal, static (d, _) => ((UIElement)d).InvalidateMeasure()));

        public Orientation Orientation
        {
            get => (Orientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
        {
            bool horizontal = Orientation == Orientation.Horizontal;
            double limit = horizontal ? availableSize.Width : availableSize.Height;
            double line = 0, lineThickness = 0, extent = 0, thickness = 0;

            foreach (var child in Children)
            {
                child.Measure(availableSize);
                var size = child.DesiredSize;
                double along = horizontal ? size.Width : size.Height;
                double across = horizontal ? size.Height : size.Width;
                // A child that does not fit starts a new line, unless the line is still empty.
                if (line > 0 && line + along > limit)
                {
                    extent = Math.Max(extent, line);
                    thickness += lineThickness;
                    line = 0;
                    lineThickness = 0;
                }
                line += along;
                lineThickness = Math.Max(lineThickness, across);
            }
            extent = Math.Max(extent, line);
            thickness += lineThickness;
            return horizontal ? new Windows.Foundation.Size(extent, thickness) : new Windows.Foundation.Size(thickness, extent);
        }

        protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
        {
            bool horizontal = Orientation == Orientation.Horizontal;
            double limit = horizontal ? finalSize.Width : finalSize.Height;
            double line = 0, lineThickness = 0, offset = 0;

            foreach (var child in Children)
            {
                var size = child.DesiredSize;
                double along = horizontal ? size.Width : size.Height;
                double across = horizontal ? size.Height : size.Width;
                if (line > 0 && line + along > limit)
                {
                    offset += lineThickness;
                    line = 0;
                    lineThickness = 0;
                }
                var rect = horizontal
                    ? new Windows.Foundation.Rect(line, offset, along, across)
                    : new Windows.Foundation.Rect(offset, line, across, along);
                child.Arrange(rect);
                line += along;
                lineThickness = Math.Max(lineThickness, across);
            }
            return finalSize;
        }
    }
}
