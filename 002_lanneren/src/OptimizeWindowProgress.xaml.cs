/*
 * Shows the progress of an optimization run that is driven from other threads. Each public method
 * first re-invokes itself synchronously on the window's dispatcher, so callers on any thread block
 * until the controls are updated. Cancellation is a one-way flag that workers can either poll or
 * subscribe to as an event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lanneren.Properties.Langs;

namespace lanneren
{
    public partial class OptimizeWindowProgress
    {
        /// <summary>
        /// Only ever set to true, so once cancelled the window stays cancelled.
        /// </summary>
        private bool _cancelRequested;

        public event Action CancelRequested;

        public bool IsCancelRequested => _cancelRequested;

        public OptimizeWindowProgress()
        {
            InitializeComponent();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Minimize_func(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CancelOptimizeButton_Click(object sender, RoutedEventArgs e) => RequestCancel();

        public void RequestCancel()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => RequestCancel());
                return;
            }
            // This check runs only on the UI thread, so concurrent calls cannot both pass it, and
            // CancelRequested is raised at most once.
            if (_cancelRequested) return;
            _cancelRequested = true;
            if (CancelOptimizeButton != null)
            {
                CancelOptimizeButton.IsEnabled = false;
                try
                {
                    // If the localized lookup throws, the catch below shows an ellipsis instead.
                    CancelOptimizeButton.Content = lang.OptimizeWindow_Cancelling;
                }
                catch
                {
                    CancelOptimizeButton.Content = "…";
                }
            }

            CancelRequested?.Invoke();
        }

        public void SetCancelVisible(bool visible)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetCancelVisible(visible));
                return;
            }

            if (CancelOptimizeButton != null)
                CancelOptimizeButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

            // Hiding the button shrinks the window by 50 pixels.
            Height = visible ? 240 : 190;
        }

        public void SetSessionTitle(string title)
        {
            // Checked before dispatching, so a null or empty title leaves the current one in
            // place.
            if (string.IsNullOrEmpty(title)) return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetSessionTitle(title));
                return;
            }

            if (SessionTitle != null)
                SessionTitle.Text = title;
        }

        public void UpdateProgress(int percentage, string status)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateProgress(percentage, status));
                return;
            }

            // For example, 130 displays as 100% and -5 as 0%.
            int clamped = percentage;
            if (clamped < 0) clamped = 0;
            if (clamped > 100) clamped = 100;

            if (ProgressBar != null)
                ProgressBar.Value = clamped;

            if (PercentText != null)
                PercentText.Text = clamped.ToString() + "%";

            // A null status keeps the previous text while the percentage still updates.
            if (StatusText != null && status != null)
                StatusText.Text = status;
        }
    }
}
