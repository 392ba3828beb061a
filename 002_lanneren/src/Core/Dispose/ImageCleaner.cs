/*
 * Releases image data held in a visual subtree so that UI elements stop referencing bitmaps and
 * animated GIFs. ClearImageResources gathers descendants twice through the same exception-tolerant
 * walk. The first pass finds Image controls and clears their animated and static sources. The
 * second pass empties the image brushes and image-valued Tag of every FrameworkElement. Only
 * descendants are visited, never the starting element itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfAnimatedGif;

namespace lanneren.Core.Dispose
{
    public static class ImageCleaner
    {
        /// <summary>
        /// While this is above zero, ClearImageResources returns at once without walking the tree.
        /// </summary>
        public static int SuppressWalkDepth = 0;

        private static System.Collections.Generic.List<T> FindVisualChildrenSafe<T>(DependencyObject depObj) where T : DependencyObject
        {
            var result = new System.Collections.Generic.List<T>();
            if (depObj == null) return result;
            CollectVisualChildrenSafe(depObj, result);
            return result;
        }

        private static void CollectVisualChildrenSafe<T>(DependencyObject depObj, System.Collections.Generic.List<T> result) where T : DependencyObject
        {
            int childCount;
            try { childCount = VisualTreeHelper.GetChildrenCount(depObj); }
            catch (InvalidOperationException) { return; }

            for (int i = 0; i < childCount; i++)
            {
                DependencyObject? child;
                try { child = VisualTreeHelper.GetChild(depObj, i); }
                catch (InvalidOperationException) { continue; }

                if (child != null)
                {
                    if (child is T t) result.Add(t);
                    // Recursion continues below a match, so nested elements of type T are
                    // collected too, in depth-first order.
                    CollectVisualChildrenSafe(child, result);
                }
            }
        }

        public static void ClearImageResources(DependencyObject element)
        {
            if (element == null || SuppressWalkDepth > 0) return;

            foreach (var img in FindVisualChildrenSafe<Image>(element))
            {
                // Detaching the WpfAnimatedGif source before clearing Source stops the GIF
                // animation bound to the control.
                ImageBehavior.SetAnimatedSource(img, null);
                img.ClearValue(Image.SourceProperty);
            }

            foreach (var fe in FindVisualChildrenSafe<FrameworkElement>(element))
            {
                ClearImageBrush(fe.OpacityMask);

                if (fe is Control control)
                {
                    ClearImageBrush(control.Background);
                    ClearImageBrush(control.BorderBrush);
                }
                else if (fe is Border border)
                {
                    ClearImageBrush(border.Background);
                }
                else if (fe is Panel panel)
                {
                    ClearImageBrush(panel.Background);
                }

                if (fe.Tag is ImageSource)
                    fe.ClearValue(FrameworkElement.TagProperty);
            }
        }

        private static void ClearImageBrush(Brush? brush)
        {
            if (brush is ImageBrush imageBrush)
            {
                // A frozen brush throws InvalidOperationException when modified, so frozen or
                // shared brushes are left as they are.
                try { imageBrush.ImageSource = null; }
                catch (InvalidOperationException) { }
            }
        }
    }
}
