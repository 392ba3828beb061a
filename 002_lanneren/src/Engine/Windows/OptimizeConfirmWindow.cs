/*
 * Shows a small fixed-size popup confirmation window and returns the button the user pressed, as
 * either a two-button Yes/No prompt or a three-button Cancel/No/Yes prompt. Each public static
 * entry point checks whether it runs on the UI thread; if not, it posts the work through
 * UiDispatcher.BeginInvoke and passes the result back through a TaskCompletionSource. The core
 * helpers build the window, subscribe to Completed, activate it and await a second
 * TaskCompletionSource. A button click goes through Finish, which records the choice once, raises
 * Completed and then dismisses the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows
{
    public sealed partial class OptimizeConfirmWindow : AppWindowBase
    {
        /// <summary>
        /// True only when Yes was pressed; No and Cancel both leave it false.
        /// </summary>
        public bool Confirmed { get; private set; }
        public OptimizePromptChoice Choice { get; private set; }
        /// <summary>
        /// Set by the first Finish call so that a later click cannot change the recorded choice or
        /// raise Completed again.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Raised exactly once, from Finish, with the chosen value; the static helpers complete
        /// their awaited task from this event.
        /// </summary>
        public event Action<OptimizePromptChoice>? Completed;

        public OptimizeConfirmWindow(string title, string message, string yesLabel, string noLabel)
        {
            InitializeComponent();
            UsePopupDialogChrome(true);

            SetTitleBar(TitleBar);
            SetSize(500, 280);
            CenterOnScreen();
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
            }

            // Null title or message become empty text, and null, empty or whitespace labels fall
            // back to the localized Yes/No strings.
            TitleText.Text = title ?? string.Empty;
            MessageText.Text = message ?? string.Empty;
            YesButton.Content = string.IsNullOrWhiteSpace(yesLabel) ? Properties.Langs.lang.Btn_Yes : yesLabel;
            NoButton.Content = string.IsNullOrWhiteSpace(noLabel) ? Properties.Langs.lang.Btn_No : noLabel;
        }

        /// <summary>
        /// The label order here is cancel, no, yes, while the chained constructor takes yes, no;
        /// the arguments are reordered in the call so the button labels still match.
        /// </summary>
        public OptimizeConfirmWindow(string title, string message, string cancelLabel, string noLabel, string yesLabel)
            : this(title, message, yesLabel, noLabel)
        {
            CancelButton.Content = string.IsNullOrWhiteSpace(cancelLabel) ? Properties.Langs.lang.Btn_Cancel : cancelLabel;
            // Only this constructor makes the Cancel button visible, so the two-button form never
            // shows it.
            CancelButton.Visibility = Visibility.Visible;
        }

        private void YesButton_Click(object sender, RoutedEventArgs e) => Finish(OptimizePromptChoice.Yes, true);
        private void NoButton_Click(object sender, RoutedEventArgs e) => Finish(OptimizePromptChoice.No, false);
        private void CancelButton_Click(object sender, RoutedEventArgs e) => Finish(OptimizePromptChoice.Cancel, false);

        private void Finish(OptimizePromptChoice choice, bool confirmed)
        {
            // Double clicks, or a second button pressed before the window closes, return here
            // without doing anything.
            if (_finished) return;
            _finished = true;
            Choice = choice;
            Confirmed = confirmed;
            // Handlers run before the window is dismissed, so an awaiting helper already has its
            // result when the window goes away.
            Completed?.Invoke(choice);
            SafeDismiss();
        }

        public static Task<OptimizePromptChoice> ShowThreeAsync(
            string title,
            string message,
            string? cancelLabel = null,
            string? noLabel = null,
            string? yesLabel = null,
            object? owner = null)
        {
            if (!UiDispatcher.CheckAccess())
            {
                // RunContinuationsAsynchronously stops the caller's continuation from running
                // inline inside TrySetResult on the UI thread.
                var hop = new TaskCompletionSource<OptimizePromptChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
                UiDispatcher.BeginInvoke(async () =>
                {
                    // Any exception from building or showing the dialog is passed to the returned
                    // task instead of being lost inside the posted delegate.
                    try { hop.TrySetResult(await ShowCoreAsync(title, message, cancelLabel, noLabel, yesLabel, owner).ConfigureAwait(true)); }
                    catch (Exception ex) { hop.TrySetException(ex); }
                });
                return hop.Task;
            }
            return ShowCoreAsync(title, message, cancelLabel, noLabel, yesLabel, owner);
        }

        public static OptimizePromptChoice ShowThreeOnUi(string title, string message, string cancelLabel, string noLabel, string yesLabel, object? owner = null)
        {
            // On the UI thread the dialog is started without being awaited, and Cancel is returned
            // at once; the user's later click does not reach this caller.
            if (UiDispatcher.CheckAccess())
            {
                _ = ShowThreeAsync(title, message, cancelLabel, noLabel, yesLabel, owner);
                return OptimizePromptChoice.Cancel;
            }

            // Off the UI thread, this call blocks the calling thread until the user closes the
            // dialog that ShowThreeAsync posted to the UI thread.
            return ShowThreeAsync(title, message, cancelLabel, noLabel, yesLabel, owner).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Yes/No prompt whose message body is a sequence of text runs, any of which may be
        /// rendered semibold+underline by flagging it <c>true</c> in the tuple.
        /// </summary>
        public static Task<OptimizePromptChoice> ShowYesNoMarkedAsync(
            string title,
            IReadOnlyList<(string Text, bool Bold)> runs,
            string? yesLabel = null,
            string? noLabel = null)
        {
            if (!UiDispatcher.CheckAccess())
            {
                var hop = new TaskCompletionSource<OptimizePromptChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
                UiDispatcher.BeginInvoke(async () =>
                {
                    try { hop.TrySetResult(await ShowYesNoMarkedCoreAsync(title, runs, yesLabel, noLabel).ConfigureAwait(true)); }
                    catch (Exception ex) { hop.TrySetException(ex); }
                });
                return hop.Task;
            }

            return ShowYesNoMarkedCoreAsync(title, runs, yesLabel, noLabel);
        }

        private static async Task<OptimizePromptChoice> ShowYesNoMarkedCoreAsync(
            string title,
            IReadOnlyList<(string Text, bool Bold)> runs,
            string? yesLabel,
            string? noLabel)
        {
            var closed = new TaskCompletionSource<OptimizePromptChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
            // An empty message is passed because the body is rebuilt from the runs below,
            // replacing the plain text.
            var dlg = new OptimizeConfirmWindow(title, "",
                yesLabel ?? Properties.Langs.lang.Btn_Yes,
                noLabel ?? Properties.Langs.lang.Btn_No);
            dlg.MessageText.TextWrapping = TextWrapping.Wrap;
            dlg.MessageText.Inlines.Clear();
            foreach (var (text, bold) in runs)
            {
                // Null or empty segments add nothing. For example, ("Delete ", false), ("temp",
                // true), ("?", false) yields three inlines, and only the middle one is semibold
                // and underlined.
                if (string.IsNullOrEmpty(text)) continue;
                var run = new Run { Text = text };
                if (bold)
                {
                    run.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
                    var u = new Underline();
                    u.Inlines.Add(run);
                    dlg.MessageText.Inlines.Add(u);
                }
                else dlg.MessageText.Inlines.Add(run);
            }

            // The handler is attached before Activate, so even an immediate click completes the
            // task.
            dlg.Completed += choice => closed.TrySetResult(choice);
            dlg.Activate();
            // ConfigureAwait(true) resumes on the UI context that created the window.
            return await closed.Task.ConfigureAwait(true);
        }

        public static Task<OptimizePromptChoice> ShowYesNoAsync(string title, string message, string? yesLabel = null, string? noLabel = null)
        {
            if (!UiDispatcher.CheckAccess())
            {
                var hop = new TaskCompletionSource<OptimizePromptChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
                UiDispatcher.BeginInvoke(async () =>
                {
                    try { hop.TrySetResult(await ShowYesNoCoreAsync(title, message, yesLabel, noLabel).ConfigureAwait(true)); }
                    catch (Exception ex) { hop.TrySetException(ex); }
                });
                return hop.Task;
            }
            return ShowYesNoCoreAsync(title, message, yesLabel, noLabel);
        }

        private static async Task<OptimizePromptChoice> ShowYesNoCoreAsync(string title, string message, string? yesLabel, string? noLabel)
        {
            var closed = new TaskCompletionSource<OptimizePromptChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The ?? only replaces null labels; the constructor also swaps in the defaults for
            // empty or whitespace labels.
            var dlg = new OptimizeConfirmWindow(title, message,
                yesLabel ?? Properties.Langs.lang.Btn_Yes,
                noLabel ?? Properties.Langs.lang.Btn_No);
            dlg.Completed += choice => closed.TrySetResult(choice);
            dlg.Activate();
            return await closed.Task.ConfigureAwait(true);
        }

        private static async Task<OptimizePromptChoice> ShowCoreAsync(
            string title,
            string message,
            string? cancelLabel,
            string? noLabel,
            string? yesLabel,
            object? owner)
        {
            var closed = new TaskCompletionSource<OptimizePromptChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Uses the five-argument constructor, so this helper is the only one that shows the
            // Cancel button.
            var dlg = new OptimizeConfirmWindow(
                title,
                message,
                cancelLabel ?? Properties.Langs.lang.Btn_Cancel,
                noLabel ?? Properties.Langs.lang.Btn_No,
                yesLabel ?? Properties.Langs.lang.Btn_Yes);
            dlg.Completed += choice => closed.TrySetResult(choice);
            dlg.Activate();
            return await closed.Task.ConfigureAwait(true);
        }
    }
}
