using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Properties.Langs;

namespace lanneren.Engine.Windows
{
    /// <summary>
    /// Progress card of the temp-folder and shader-cache cleaning: the folders being cleaned, a
    /// progress bar, the log; the close button appears when the run has finished.
    /// (The same card as SystemFixProgressWindow, with the cleaning's own title.)
    /// </summary>
    public sealed partial class TempCleanProgressWindow : AppWindowBase
    {
        private const int MaxLogLines = 160;

        private readonly ObservableCollection<TempCleanLogItem> _log = new();

        public TempCleanProgressWindow()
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
            CloseButton.Content = lang.TempClean_Close;
            SessionTitle.Text = lang.TempClean_WindowTitle;
            StatusText.Text = lang.TempClean_Working;
            Activated += (_, e) =>
            {
                if (e.WindowActivationState != WindowActivationState.Deactivated)
                    ForceClientPaint();
            };
        }

        public void SetWindowTitle(string title) => SessionTitle.Text = title ?? "";

        /// <summary>Shows the card with the folders that will be cleaned as its detail line.</summary>
        public void ShowReady(IEnumerable<string> folders)
        {
            var list = string.Join("  ·  ", folders ?? Array.Empty<string>());
            DetailText.Text = list;
            DetailText.Visibility = list.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            CenterOnScreen();
            ActivatePainted();
            DispatcherQueue.TryEnqueue(() =>
            {
                ForceClientPaint();
                CenterOnScreen();
            });
        }

        public void SetProgress(int percent)
        {
            int p = Math.Clamp(percent, 0, 100);
            UiDispatcher.Invoke(() =>
            {
                PercentText.Text = p + "%";
                UpdateFill(p);
            });
        }

        public void SetStatus(string text) => UiDispatcher.Invoke(() => StatusText.Text = text ?? "");

        public void AddLog(string text, TempCleanLogKind kind)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            UiDispatcher.Invoke(() =>
            {
                while (_log.Count >= MaxLogLines)
                    _log.RemoveAt(0);
                _log.Add(new TempCleanLogItem(text.Trim(), kind));
                LogList.ScrollIntoView(_log[^1]);
            });
        }

        /// <summary>The run is over: summary as the status, doneTitle (default: the cleaning's) as the title, close button shown.</summary>
        public void MarkFinished(string? summary, string? doneTitle = null)
        {
            UiDispatcher.Invoke(() =>
            {
                SessionTitle.Text = doneTitle ?? lang.TempClean_Done;
                StatusText.Text = summary ?? lang.done;
                DetailText.Text = string.Empty;
                DetailText.Visibility = Visibility.Collapsed;
                PercentText.Text = "100%";
                UpdateFill(100);
                CloseButton.Visibility = Visibility.Visible;
                CloseButton.IsEnabled = true;
            });
        }

        private void UpdateFill(int percent)
        {
            double w = ProgressTrack.ActualWidth;
            if (w <= 0) w = 500;
            ProgressFill.Width = Math.Max(0, w * (percent / 100.0));
        }

        private void ProgressTrack_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (int.TryParse(PercentText.Text.TrimEnd('%'), out int p))
                UpdateFill(p);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try { Close(); } catch { }
        }
    }
}
