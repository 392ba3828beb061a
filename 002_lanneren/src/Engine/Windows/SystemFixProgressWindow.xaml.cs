/*
 * Shows a fixed-size floating card that is hidden from task switchers and reports System Fix
 * progress. It has a percentage with a manually sized fill bar, status and detail lines, and a
 * bounded scrolling log. Callers create the window, call ShowReady, then push updates through
 * SetProgress, SetStatus, SetDetail and AddLog, each of which is run on the UI thread through
 * UiDispatcher.Invoke. MarkFinished fills the bar and shows the close button, and IsFinished
 * becomes true after it runs or once the window closes.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Properties.Langs;

namespace lanneren.Engine.Windows
{
    /// <summary>
    /// Native progress view for System Fix — compact floating card with log, progress bar.
    /// </summary>
    public sealed partial class SystemFixProgressWindow : AppWindowBase
    {
        /// <summary>
        /// Upper bound on log entries; AddLog drops the oldest entries to stay within it.
        /// </summary>
        private const int MaxLogLines = 160;

        private bool _finished;
        private readonly ObservableCollection<TempCleanLogItem> _log = new();

        public SystemFixProgressWindow()
        {
            InitializeComponent();
            UsePopupDialogChrome(true);

            SetTitleBar(TitleBar);
            SetSize(540, 440);
            CenterOnScreen();

            if (AppWindow.Presenter is OverlappedPresenter op)
            {
                op.IsResizable = false;
                op.IsMaximizable = false;
                op.IsMinimizable = false;
            }
            WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);

            LogList.ItemsSource = _log;
            CloseButton.Content = lang.SystemFix_Close;
            SessionTitle.Text = lang.SystemFix_WindowTitle;
            StatusText.Text = lang.SystemFix_Working;

            // Repaints the client area on every activation change except deactivation.
            Activated += (_, e) =>
            {
                if (e.WindowActivationState != WindowActivationState.Deactivated)
                    ForceClientPaint();
            };
            // IsFinished also becomes true when the window is closed before MarkFinished runs.
            Closed += (_, _) => _finished = true;
        }

        public void ShowReady()
        {
            CenterOnScreen();
            ForceClientPaint();
            ActivatePainted();
            // The second repaint and recentring are queued, so they run on a later dispatcher pass
            // after the activation.
            DispatcherQueue.TryEnqueue(() =>
            {
                ForceClientPaint();
                CenterOnScreen();
            });
        }

        /// <summary>Current phase percent (0–100).</summary>
        public void SetProgress(int percent)
        {
            // Out-of-range input is clamped; for example, 130 shows as 100% and -5 as 0%.
            int p = Math.Clamp(percent, 0, 100);
            UiDispatcher.Invoke(() =>
            {
                PercentText.Text = p + "%";
                UpdateFill(p);
            });
        }

        public void SetStatus(string text)
        {
            UiDispatcher.Invoke(() => StatusText.Text = text ?? "");
        }

        /// <summary>Current quest/action — shown while busy; hidden when the line is empty.</summary>
        public void SetDetail(string? text)
        {
            UiDispatcher.Invoke(() =>
            {
                DetailText.Text = text ?? "";
                DetailText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
            });
        }

        public void AddLog(string text, TempCleanLogKind kind)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            UiDispatcher.Invoke(() =>
            {
                // Removes the oldest entries until there is room, so the log holds at most 160
                // entries after the add.
                while (_log.Count >= MaxLogLines)
                    _log.RemoveAt(0);
                _log.Add(new TempCleanLogItem(text.Trim(), kind));
                if (_log.Count > 0)
                    LogList.ScrollIntoView(_log[^1]);
            });
        }

        public void MarkFinished(string? summary)
        {
            UiDispatcher.Invoke(() =>
            {
                _finished = true;
                SessionTitle.Text = lang.SystemFix_Done;
                StatusText.Text = summary ?? lang.done;
                if (DetailText != null)
                {
                    DetailText.Text = string.Empty;
                    DetailText.Visibility = Visibility.Collapsed;
                }
                PercentText.Text = "100%";
                UpdateFill(100);
                CloseButton.Visibility = Visibility.Visible;
                CloseButton.IsEnabled = true;
            });
        }

        private void UpdateFill(int percent)
        {
            // The fill width is a fraction of the track's rendered width; for example, 40% of a
            // 320-pixel track gives 128. Before layout the width is 0, so an assumed 500 pixels is
            // used instead.
            double w = ProgressTrack.ActualWidth;
            if (w <= 0) w = 500;
            ProgressFill.Width = Math.Max(0, w * (percent / 100.0));
        }

        private void ProgressTrack_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Re-reads the percent from PercentText so the fill follows the track's new width;
            // "100%" parses to 100, and unparseable text leaves the fill unchanged.
            if (int.TryParse(PercentText.Text.TrimEnd('%'), out int p))
                UpdateFill(p);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try { Close(); } catch { }
        }

        public bool IsFinished => _finished;
    }
}
