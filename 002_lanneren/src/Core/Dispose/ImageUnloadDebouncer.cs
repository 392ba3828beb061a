using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace lanneren.Core.Dispose
{
    /// <summary>
    /// Debounce "frame image unload" work across TabControl SelectionChanged (and similar) events.
    /// Kiosk / dense UI can fire TabControl.SelectionChanged many times per second; unloading a huge GIF or
    /// carousel texture on every event causes RGB flash. We merge events with the same input key (Root) and
    /// unload at most once about DelayMs after the last event (episodic, no steady polling).
    /// </summary>
    public static partial class ImageUnloadDebouncer
    {
        public const int DefaultDelayMs = 3000;

        private sealed class Entry
        {
            public System.Windows.Threading.DispatcherTimer Timer;
            public WeakReference<DependencyObject> Root;
        }

        /// <summary>
        /// Gate guards Pending only; timers are created, started and stopped on the root's
        /// dispatcher thread, outside the lock.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Keyed by identity hash, not Equals, so two roots that compare equal still get separate
        /// entries; a hash collision makes the later Schedule replace the earlier entry.
        /// </summary>
        private static readonly Dictionary<int, Entry> Pending = new();

        public static void Schedule(DependencyObject root, int delayMs = DefaultDelayMs)
        {
            if (root == null)
                return;

            // While a caller holds the suppress depth above zero, no unload is queued at all, not
            // even a delayed one.
            if (ImageCleaner.SuppressWalkDepth > 0)
                return;

            if (root is FrameworkElement fe && MainWindow.IsSpuriousTabUnload(fe))
                return;

            Dispatcher dispatcher = root.Dispatcher ?? Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                // Without any dispatcher there is no timer to debounce with, so the unload runs at
                // once on the calling thread.
                ImageCleaner.ClearAllImages(root);
                return;
            }

            if (!dispatcher.CheckAccess())
            {
                // Re-enters on the dispatcher thread because DispatcherTimer must be created and
                // started there; delayMs travels with the call.
                dispatcher.BeginInvoke(new Action(() => Schedule(root, delayMs)));
                return;
            }

            // Drops any earlier timer for this root, so repeated calls push the unload back to
            // delayMs after the last one.
            Cancel(root);

            int id = RuntimeHelpers.GetHashCode(root);
            // ApplicationIdle lets the tick wait for idle as well, so the unload runs no earlier
            // than delayMs and after pending input and layout.
            var timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(Math.Max(0, delayMs))
            };
            var entry = new Entry
            {
                Root = new WeakReference<DependencyObject>(root),
                Timer = timer
            };
            timer.Tick += (sender, e) => OnDue(id, entry);

            lock (Gate)
            {
                Pending[id] = entry;
            }

            timer.Start();
        }

        private static void OnDue(int id, Entry entry)
        {
            lock (Gate)
            {
                Pending.Remove(id);
            }

            StopTimer(entry);

            // The root may already have been collected, in which case there is nothing left to
            // unload.
            if (entry.Root == null || !entry.Root.TryGetTarget(out DependencyObject root) || root == null)
                return;

            if (root is FrameworkElement fe)
            {
                // 已重新显示：不再卸载
                if (fe.IsLoaded && fe.IsVisible)
                    return;

                // Checked again at tick time because the tab state can change during the delay.
                if (MainWindow.IsSpuriousTabUnload(fe))
                    return;
            }

            ImageCleaner.ClearAllImages(root);
        }

        private static void StopTimer(Entry entry)
        {
            if (entry?.Timer is not { } timer)
                return;

            timer.Stop();
        }
    }
}
