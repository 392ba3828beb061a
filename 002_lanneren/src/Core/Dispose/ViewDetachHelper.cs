/*
 * Prepares a UserControl that is being cached or hidden so its tree can be collected sooner.
 * DetachFromParent removes an element from its logical parent when that parent is a Panel,
 * ContentControl, Decorator or ItemsControl. ReleaseViewForGc calls DetachFromParent first, then
 * clears bindings, disposes the view, clears images and visual bindings, and finally nulls
 * DataContext. When images are to be kept, it raises ImageCleaner.SuppressWalkDepth around
 * Dispose, so ImageUnloadDebouncer.Schedule returns without scheduling during that time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using lanneren.Core.Dispose;

namespace lanneren.Core.Dispose
{
    /// <summary>
    /// UserControl 缓存 / 隐藏前：从视觉树摘掉并 <see cref="ImageCleaner.ClearAllImages"/>，
    /// 缩短位图图像半句柄被持有链引用至 GC 的时间。
    /// </summary>
    public static class ViewDetachHelper
    {
        public static void DetachFromParent(FrameworkElement element)
        {
            if (element == null)
                return;

            try
            {
                // Parent is the logical parent. A null parent, or any parent type not listed,
                // matches no case and leaves the element in place.
                DependencyObject parent = element.Parent;
                switch (parent)
                {
                    case Panel panel:
                        panel.Children.Remove(element);
                        break;
                    // The when guards make sure only the slot that actually holds this element is
                    // cleared.
                    case ContentControl content when ReferenceEquals(content.Content, element):
                        content.Content = null;
                        break;
                    case Decorator decorator when ReferenceEquals(decorator.Child, element):
                        decorator.Child = null;
                        break;
                    // The Items.Contains check skips elements generated from ItemsSource rather
                    // than added to Items directly.
                    case ItemsControl items when items.Items.Contains(element):
                        items.Items.Remove(element);
                        break;
                }
            }
            catch
            {
                // 已卸载或线程敏感，忽略
            }
        }

        /// <summary>
        /// 从界面树卸载后释放内部托管资源并清按钮图标/绑定，便于受引用图离线 UI
        /// 而不等 Finalizer 或下一次 Show。
        /// </summary>
        public static void ReleaseViewForGc(UserControl view, bool clearBindings = true, bool clearImages = true)
        {
            if (view == null)
                return;

            DetachFromParent(view);

            if (clearBindings)
            {
                try { BindingOperations.ClearAllBindings(view); }
                catch { }
            }

            // This increment is paired with the decrement in the finally block, which runs even if
            // Dispose or cleanup throws, so the depth is restored.
            if (!clearImages)
                ImageCleaner.SuppressWalkDepth++;
            try
            {
                try
                {
                    switch (view)
                    {
                        // Only views that implement IDisposable are disposed; any exception is
                        // swallowed so cleanup can go on.
                        case IDisposable disposable:
                            disposable.Dispose();
                            break;
                        default:
                            break;
                    }
                }
                catch
                {
                    // Dispose 语义各不相同，忽略个别控件异常
                }

                if (clearImages)
                {
                    try
                    {
                        ImageCleaner.ClearAllImages(view);
                        CleanupHelper.ClearVisualBindingsAndAnimations(view);
                    }
                    catch
                    {
                        // 根本元素尚未绑定树等
                    }
                }
            }
            finally
            {
                // The > 0 guard keeps the counter from going negative.
                if (!clearImages && ImageCleaner.SuppressWalkDepth > 0)
                    ImageCleaner.SuppressWalkDepth--;
            }

            // DataContext is cleared last, after the steps above have finished using the view's
            // data.
            view.DataContext = null;
        }
    }
}
