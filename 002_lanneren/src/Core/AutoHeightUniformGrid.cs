using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Core
{
    /// <summary>
    /// A grid of equal-width columns whose rows all take the height of the tallest child, so cards
    /// of different content line up; the row count follows from Columns and the child count.
    /// </summary>
    public sealed class AutoHeightUniformGrid : Panel
    {
        public static readonly DependencyProperty ColumnsProperty =
            DependencyProperty.Register(nameof(Columns), typeof(int), typeof(AutoHeightUniformGrid),
                new PropertyMetadata(1, static (d, _) => ((UIElement)d).InvalidateMeasure()));

        public int Columns
        {
            get => (int)GetValue(ColumnsProperty);
            set => SetValue(ColumnsProperty, value);
        }

        private int VisibleCount()
        {
            int n = 0;
            foreach (var c in Children) if (c.Visibility == Visibility.Visible) n++;
            return n;
        }

        protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
        {
            int columns = Math.Max(1, Columns);
            int count = VisibleCount();
            int rows = (count + columns - 1) / columns;
            double cellW = double.IsInfinity(availableSize.Width) ? double.PositiveInfinity : availableSize.Width / columns;
            double maxW = 0, maxH = 0;
            foreach (var child in Children)
            {
                if (child.Visibility != Visibility.Visible) continue;
                child.Measure(new Windows.Foundation.Size(cellW, double.PositiveInfinity));
                maxW = Math.Max(maxW, child.DesiredSize.Width);
                maxH = Math.Max(maxH, child.DesiredSize.Height);
            }
            double width = double.IsInfinity(cellW) ? maxW * columns : availableSize.Width;
            return new Windows.Foundation.Size(width, maxH * rows);
        }

        protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
        {
            int columns = Math.Max(1, Columns);
            double cellW = finalSize.Width / columns;
            double rowH = 0;
            foreach (var child in Children)
                if (child.Visibility == Visibility.Visible) rowH = Math.Max(rowH, child.DesiredSize.Height);
            int i = 0;
            foreach (var child in Children)
            {
                if (child.Visibility != Visibility.Visible) { child.Arrange(new Windows.Foundation.Rect(0, 0, 0, 0)); continue; }
                child.Arrange(new Windows.Foundation.Rect(i % columns * cellW, i / columns * rowH, cellW, rowH));
                i++;
            }
            return finalSize;
        }
    }
}
