using System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows
{
    public sealed partial class OptimizeWindowProgress : AppWindowBase
    {
        /// <summary>
        /// Raised at most once per window, after the button is disabled (off the UI thread, after
        /// that is queued); handlers may run on whichever thread called RequestCancel.
        /// </summary>
        public event Action CancelRequested;

        /// <summary>
        /// Latched true on first cancel and never reset, so a window instance cancels only one
        /// session.
        /// </summary>
        private bool _cancelRequested;
        public bool IsCancelRequested => _cancelRequested;

        /// <summary>
        /// Always kept within 0..100 by UpdateProgress; ApplyProgressFill reads it to size the
        /// fill.
        /// </summary>
        private int _percent;

        public OptimizeWindowProgress()
        {
            InitializeComponent();

            // Live-progress dialog chrome + native popup window style (no maximize/minimize).
            UsePopupDialogChrome(true);

            // Setează TitleBar pentru Drag
            SetTitleBar(TitleBar);

            // Mărime fixă, stil consistent cu restul
            SetSize(420, 240);
            CenterOnScreen();

            // Dezactivăm resize / maximize / minimize
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }

            // Hides the dialog from Alt+Tab and similar switchers so it stays tied to its owner.
            WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        }

        /// <summary>Show the window. Empty <paramref name="sessionTitle"/> = keep the current title.</summary>
        public void ShowProgress(string sessionTitle, int percentage, string status)
        {
            // Null or empty keeps the current title, so repeated calls can update only progress
            // and status.
            if (!string.IsNullOrEmpty(sessionTitle))
                SetSessionTitle(sessionTitle);
            UpdateProgress(percentage, status);

            // Re-centred on every show because the window may have been moved or resized since
            // construction.
            CenterOnScreen();

            ActivatePainted();
        }

        // Existing event handler in XAML: Click="CancelOptimizeButton_Click"
        private void CancelOptimizeButton_Click(object sender, RoutedEventArgs e)
        {
            RequestCancel();
        }

        public void RequestCancel()
        {
            // Guards against double clicks and programmatic repeats so subscribers never see a
            // second cancel.
            if (_cancelRequested) return;
            _cancelRequested = true;
            void Apply()
            {
                if (CancelOptimizeButton != null)
                {
                    CancelOptimizeButton.IsEnabled = false;
                    try
                    {
                        // Falls back to an ellipsis if the localized resource lookup throws.
                        CancelOptimizeButton.Content = Properties.Langs.lang.OptimizeWindow_Cancelling;
                    }
                    catch
                    {
                        CancelOptimizeButton.Content = "…";
                    }
                }
            }
            if (DispatcherQueue.HasThreadAccess) Apply();
            else DispatcherQueue.TryEnqueue(new DispatcherQueueHandler(Apply));
            CancelRequested?.Invoke();
        }

        /// <summary>Show/hide the cancel button. Hiding it shrinks the window (for non-cancellable sessions like repair).</summary>
        public void SetCancelVisible(bool visible)
        {
            void Apply()
            {
                if (CancelOptimizeButton != null)
                    CancelOptimizeButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                // 190 drops the button row's height; width stays 420 so the layout does not reflow
                // horizontally.
                SetSize(420, visible ? 240 : 190);
            }
            // Callable from any thread; off the UI thread the change is queued and applies later.
            if (DispatcherQueue.HasThreadAccess) Apply();
            else DispatcherQueue.TryEnqueue(new DispatcherQueueHandler(Apply));
        }

        /// <summary>Move the session title into the custom chrome (taskbar shows it; no second header bar).</summary>
        public void SetSessionTitle(string title)
        {
            // Ignores empty titles so a blank value never wipes the chrome text.
            if (string.IsNullOrEmpty(title)) return;
            void Apply()
            {
                if (SessionTitle != null) SessionTitle.Text = title;
            }
            if (DispatcherQueue.HasThreadAccess) Apply();
            else DispatcherQueue.TryEnqueue(new DispatcherQueueHandler(Apply));
        }

        /// <summary>Recalculate the inner progress width from the track width and the current percentage (called on resize).</summary>
        private void ProgressTrack_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyProgressFill();
        }

        private void ApplyProgressFill()
        {
            if (ProgressFill == null || ProgressTrack == null) return;

            // Use the actual track width.
            double trackWidth = ProgressTrack.ActualWidth;
            // Before first layout ActualWidth is 0; SizeChanged calls back once the track is
            // measured.
            if (trackWidth <= 0) return;

            // Example: a 380 px track at 45% gives a 171 px fill.
            ProgressFill.Width = trackWidth * (_percent / 100.0);
        }

        public void UpdateProgress(int percentage, string status)
        {
            void Apply()
            {
                int clamped = percentage;
                if (clamped < 0) clamped = 0;
                if (clamped > 100) clamped = 100;

                _percent = clamped;
                ApplyProgressFill();

                if (PercentText != null)
                    PercentText.Text = $"{clamped}%";

                // A null status leaves the previous text, so callers can update only the
                // percentage.
                if (StatusText != null && status != null)
                    StatusText.Text = status;
            }

            // Actualizările se pot apela din orice thread → mutăm în UI thread
            if (DispatcherQueue.HasThreadAccess)
            {
                Apply();
            }
            else
            {
                // Enqueue failure (queue shutting down) is ignored, dropping that update.
                DispatcherQueue.TryEnqueue(new DispatcherQueueHandler(Apply));
            }
        }
    }
}
