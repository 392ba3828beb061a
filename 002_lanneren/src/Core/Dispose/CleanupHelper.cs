/*
 * Walks a WPF visual tree depth-first from the given element and detaches visual state from each
 * element, recursing into every child VisualTreeHelper can reach. StopAnimationsOnly removes only
 * the opacity animation and leaves bindings intact. ClearVisualBindingsAndAnimations also drops
 * effects, render transforms and data bindings. Both methods use the same defensive traversal, so
 * an object that is not a Visual ends its branch instead of throwing.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace lanneren.Core.Dispose
{
    public static class CleanupHelper
    {
        /// <summary>
        /// Stops animations WITHOUT clearing bindings - use when window is still open.
        /// </summary>
        public static void StopAnimationsOnly(DependencyObject element)
        {
            if (element == null) return;

            if (element is UIElement uiElement)
            {
                // Passing null as the timeline removes any running opacity animation, so the
                // property falls back to its base value.
                uiElement.BeginAnimation(UIElement.OpacityProperty, null);
            }

            int childCount;
            // VisualTreeHelper throws InvalidOperationException for objects that are not a Visual
            // or Visual3D, which quietly ends recursion on that branch.
            try { childCount = VisualTreeHelper.GetChildrenCount(element); }
            catch (InvalidOperationException) { return; }

            for (int i = 0; i < childCount; i++)
            {
                DependencyObject? child;
                try { child = VisualTreeHelper.GetChild(element, i); }
                catch (InvalidOperationException) { continue; }
                if (child != null) StopAnimationsOnly(child);
            }
        }

        /// <summary>
        /// Clears visual bindings, effects, and animations - use ONLY when closing windows.
        /// </summary>
        public static void ClearVisualBindingsAndAnimations(DependencyObject element)
        {
            if (element == null) return;

            if (element is UIElement uiElement)
            {
                uiElement.Effect = null;
                uiElement.BeginAnimation(UIElement.OpacityProperty, null);
                if (uiElement.RenderTransform != null)
                    uiElement.RenderTransform = null;
            }

            if (element is FrameworkElement frameworkElement)
            {
                // Bindings are cleared only on FrameworkElement instances; other DependencyObjects
                // in the tree keep theirs.
                BindingOperations.ClearAllBindings(frameworkElement);
            }

            int childCount;
            try { childCount = VisualTreeHelper.GetChildrenCount(element); }
            catch (InvalidOperationException) { return; }

            for (int i = 0; i < childCount; i++)
            {
                DependencyObject? child;
                try { child = VisualTreeHelper.GetChild(element, i); }
                catch (InvalidOperationException) { continue; }
                if (child != null) ClearVisualBindingsAndAnimations(child);
            }
        }
    }
}
