/*
 * Measures and arranges children in order, letting each docked child take a strip from one edge of
 * the remaining rectangle, with the last child optionally filling what is left. MeasureOverride
 * adds up the space consumed to report a desired size. ArrangeOverride replays the same order,
 * placing each child against its edge using the DesiredSize from the measure pass, so arrange
 * depends on measure having run first. Changing a child's Dock invalidates the parent panel's
 * measure, and changing LastChildFill invalidates the panel itself.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Core.Compat
{
    /// <summary>
    /// WPF-style dock layout. Children arranged around a filled center.
    /// Attached <see cref="Dock"/> per child, <see cref="LastChildFill"/>
    /// so the trailing child occupies the remaining rectangle.
    /// </summary>
    public sealed class DockPanel : Panel
    {
        /// <summary>
        /// A child with no Dock set is treated as docked Left.
        /// </summary>
        public static readonly DependencyProperty DockProperty =
            DependencyProperty.RegisterAttached(
                "Dock",
                typeof(Dock),
                typeof(DockPanel),
                new PropertyMetadata(Dock.Left, OnDockChanged));

        public static readonly DependencyProperty LastChildFillProperty =
            DependencyProperty.Register(
                nameof(LastChildFill),
                typeof(bool),
                typeof(DockPanel),
                new PropertyMetadata(true, (d, _) => ((DockPanel)d).InvalidateMeasure()));

        public static Dock GetDock(UIElement element) =>
            (Dock)element.GetValue(DockProperty);

        public static void SetDock(UIElement element, Dock value) =>
            element.SetValue(DockProperty, value);

        private static void OnDockChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement element)
            {
                // Only a direct visual parent that is a DockPanel is invalidated. A child not yet
                // in the tree, or inside another panel, is ignored.
                var owner = VisualTreeHelperOwner(element);
                owner?.InvalidateMeasure();
            }
        }

        private static DockPanel? VisualTreeHelperOwner(UIElement element) =>
            Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element) as DockPanel;

        public bool LastChildFill
        {
            get => (bool)GetValue(LastChildFillProperty);
            set => SetValue(LastChildFillProperty, value);
        }

        protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
        {
            // In this pass usedRight and usedBottom never grow. Right children add to usedLeft and
            // Bottom children add to usedTop, so each axis is tracked by a single counter.
            double usedLeft = 0, usedTop = 0, usedRight = 0, usedBottom = 0;
            double extentWidth = 0, extentHeight = 0;
            int count = Children.Count;

            for (int i = 0; i < count; i++)
            {
                var child = Children[i];
                bool last = i == count - 1;

                // The clamp keeps measure sizes non-negative once the docked strips exceed the
                // available space.
                double availW = Math.Max(0, availableSize.Width - usedLeft - usedRight);
                double availH = Math.Max(0, availableSize.Height - usedTop - usedBottom);
                child.Measure(new Windows.Foundation.Size(availW, availH));
                var childDesired = child.DesiredSize;

                // The filling child's desired size is added on top of the space already used, and
                // it consumes nothing further.
                if (last && LastChildFill)
                {
                    extentWidth = Math.Max(extentWidth, usedLeft + childDesired.Width);
                    extentHeight = Math.Max(extentHeight, usedTop + childDesired.Height);
                    continue;
                }

                // Example in 300×200 with LastChildFill false: a Left child of 50×30 sets usedLeft
                // to 50 and extentHeight to 30. A Top child of 100×20 is then measured at 250×200,
                // sets usedTop to 20 and extentWidth to 150. The result is 150×30.
                switch (GetDock(child))
                {
                    case Dock.Left:
                    case Dock.Right:
                        usedLeft += childDesired.Width;
                        extentHeight = Math.Max(extentHeight, usedTop + childDesired.Height);
                        break;
                    case Dock.Top:
                    case Dock.Bottom:
                        usedTop += childDesired.Height;
                        extentWidth = Math.Max(extentWidth, usedLeft + childDesired.Width);
                        break;
                }

                // These lines keep the extent at least as large as the space consumed on each
                // axis, even when a child's cross-axis size is smaller.
                extentWidth = Math.Max(extentWidth, usedLeft);
                extentHeight = Math.Max(extentHeight, usedTop);
            }

            return new Windows.Foundation.Size(extentWidth, extentHeight);
        }

        protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
        {
            double left = 0, top = 0, right = 0, bottom = 0;
            int count = Children.Count;

            for (int i = 0; i < count; i++)
            {
                var child = Children[i];
                bool last = i == count - 1;
                // The remaining width and height are clamped at zero, and each edge strip spans
                // the full remaining cross dimension.
                double w = Math.Max(0, finalSize.Width - left - right);
                double h = Math.Max(0, finalSize.Height - top - bottom);

                if (last && LastChildFill)
                {
                    // The filling child receives the whole remaining rectangle, whatever its
                    // desired size.
                    child.Arrange(new Windows.Foundation.Rect(left, top, w, h));
                    continue;
                }

                var desired = child.DesiredSize;
                Windows.Foundation.Rect rect;
                switch (GetDock(child))
                {
                    case Dock.Left:
                        rect = new Windows.Foundation.Rect(left, top, desired.Width, h);
                        left += desired.Width;
                        break;
                    case Dock.Right:
                        // A Right child sits flush against the strips already taken from the
                        // right. For example, with a width of 300, right at 0 and a desired width
                        // of 40, x is 260 and right becomes 40.
                        rect = new Windows.Foundation.Rect(finalSize.Width - right - desired.Width, top, desired.Width, h);
                        right += desired.Width;
                        break;
                    case Dock.Top:
                        rect = new Windows.Foundation.Rect(left, top, w, desired.Height);
                        top += desired.Height;
                        break;
                    case Dock.Bottom:
                        rect = new Windows.Foundation.Rect(left, finalSize.Height - bottom - desired.Height, w, desired.Height);
                        bottom += desired.Height;
                        break;
                    default:
                        // A Dock value outside the four cases is placed at the current top-left
                        // corner at its desired size and consumes no space.
                        rect = new Windows.Foundation.Rect(left, top, desired.Width, desired.Height);
                        break;
                }

                child.Arrange(rect);
            }

            // The panel always claims the full final size it was given.
            return finalSize;
        }
    }
}
