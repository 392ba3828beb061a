// Stands in for CommunityToolkit.WinUI.Controls.UniformGrid (not served by NuGet here): the grid the
// Mobile page lays its two phone cards in. Every child gets an equal cell; Columns (0 = as many as
// children) sets the cells per row and the rows follow from the child count.
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace CommunityToolkit.WinUI.Controls;

public partial class UniformGrid : Panel
{
    private int _columns;

    public int Columns
    {
        get => _columns;
        set { _columns = Math.Max(0, value); InvalidateMeasure(); }
    }

    private (int Cols, int Rows) Shape()
    {
        int n = 0;
        foreach (UIElement child in Children) if (child.Visibility == Visibility.Visible) n++;
        int cols = _columns > 0 ? _columns : Math.Max(1, n);
        return (cols, Math.Max(1, (n + cols - 1) / cols));
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var (cols, rows) = Shape();
        var cell = new Size(double.IsInfinity(availableSize.Width) ? double.PositiveInfinity : availableSize.Width / cols,
                            double.IsInfinity(availableSize.Height) ? double.PositiveInfinity : availableSize.Height / rows);
        double w = 0, h = 0;
        foreach (UIElement child in Children)
        {
            child.Measure(cell);
            w = Math.Max(w, child.DesiredSize.Width);
            h = Math.Max(h, child.DesiredSize.Height);
        }
        return new Size(w * cols, h * rows);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var (cols, rows) = Shape();
        double cw = finalSize.Width / cols, ch = finalSize.Height / rows;
        int i = 0;
        foreach (UIElement child in Children)
        {
            if (child.Visibility != Visibility.Visible) continue;
            child.Arrange(new Rect(i % cols * cw, i / cols * ch, cw, ch));
            i++;
        }
        return finalSize;
    }
}
