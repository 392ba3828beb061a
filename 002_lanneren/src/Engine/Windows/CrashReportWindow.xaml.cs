/*
 * Shows a crash report prompt where the user can send a pending crash report with an optional note
 * or skip it, and reports whether it was sent. ShowAsync runs the window on the UI thread, either
 * directly or by queuing through UiDispatcher, and completes only when the window closes.
 * Send_Click uploads through CrashPending, then either closes after a short success message or
 * re-enables the buttons so the user can retry. The _busy and _finished flags stop clicks from
 * overlapping and stop the window from being closed twice.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Properties.Langs;
using System;
using System.Threading.Tasks;

namespace lanneren.Engine.Windows
{
    public sealed partial class CrashReportWindow : AppWindowBase
    {
        /// <summary>
        /// Chooses which of the two title texts is shown; set only by the constructor.
        /// </summary>
        private readonly bool _hadException;
        private bool _finished;
        private bool _busy;
        public bool Sent { get; private set; }
        public CrashReportWindow(bool hadException)
        {
            _hadException = hadException;
            InitializeComponent();
            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(460, 420);
            CenterOnScreen();
            // Keeps the dialog at a fixed size when the presenter is overlapped.
            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter op)
            { op.IsResizable = false; op.IsMaximizable = false; op.IsMinimizable = false; }
            TitleText.Text = T(_hadException ? "crash_report_title_exception" : "crash_report_title");
            Closed += OnClosedSkipIfNeeded;
        }
        public static async Task<bool> ShowAsync(bool hadException)
        {
            if (UiDispatcher.CheckAccess())
                return await ShowCoreAsync(hadException).ConfigureAwait(true);
            // RunContinuationsAsynchronously keeps the caller's continuation out of the dispatcher
            // callback, and exceptions from the window reach the caller through TrySetException.
            var tcsQ = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            UiDispatcher.BeginInvoke(async () => { try { tcsQ.TrySetResult(await ShowCoreAsync(hadException).ConfigureAwait(true)); } catch (Exception ex) { tcsQ.TrySetException(ex); } });
            return await tcsQ.Task.ConfigureAwait(true);
        }
        private static async Task<bool> ShowCoreAsync(bool hadException)
        {
            var dlg = new CrashReportWindow(hadException);
            var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The result is Sent at close time, so skipping or closing the window any other way
            // yields false.
            dlg.Closed += (_, __) => closed.TrySetResult(dlg.Sent);
            dlg.Activate();
            return await closed.Task.ConfigureAwait(true);
        }
        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while an upload is running or after the dialog has finished.
            if (_busy || _finished) return;
            _busy = true;
            SendButton.IsEnabled = false; SkipButton.IsEnabled = false;
            StatusText.Visibility = Visibility.Visible;
            StatusText.Foreground = new SolidColorBrush(Colors.White);
            StatusText.Opacity = 0.7;
            StatusText.Text = T("crash_report_sending");
            bool ok = await CrashPending.UploadFromWindowAsync(NotesBox.Text ?? "").ConfigureAwait(true);
            if (ok)
            {
                Sent = true;
                StatusText.Opacity = 1;
                StatusText.Foreground = new SolidColorBrush(Colors.LightGreen);
                StatusText.Text = T("crash_report_sent");
                // The 700 ms pause leaves the success text readable before the window closes.
                await Task.Delay(700).ConfigureAwait(true);
                Finish();
                return;
            }
            // On failure both buttons are enabled again, so the user can retry or skip.
            _busy = false;
            SendButton.IsEnabled = true; SkipButton.IsEnabled = true;
            StatusText.Opacity = 1;
            StatusText.Foreground = new SolidColorBrush(Colors.Orange);
            StatusText.Text = T("crash_report_fail");
        }
        private void Skip_Click(object sender, RoutedEventArgs e) => Finish();
        /// <summary>
        /// Marks the dialog finished however it closes, so a later Finish calls SafeDismiss instead
        /// of Close.
        /// </summary>
        private void OnClosedSkipIfNeeded(object sender, WindowEventArgs e) => _finished = true;
        private void Finish()
        {
            if (_finished) { SafeDismiss(); return; }
            _finished = true;
            // Closed (not only hidden) so ShowAsync returns and the start goes on past the prompt.
            Close();
        }
        /// <summary>
        /// Looks up the text for the current culture, then the default resources, and falls back to
        /// the key itself.
        /// </summary>
        private static string T(string key) => lang.ResourceManager.GetString(key, lang.Culture) ?? lang.ResourceManager.GetString(key) ?? key;
    }
}
