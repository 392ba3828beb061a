using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows
{
    /// <summary>
    /// Message window with an OK button.
    /// </summary>
    public sealed partial class OptimizeMessageWindow : AppWindowBase
    {
        public OptimizeMessageWindow()
        {
            InitializeComponent();
            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(420, 240);
            if (AppWindow.Presenter is OverlappedPresenter presenter) { presenter.IsResizable = false; presenter.IsMaximizable = false; }
        }

        public OptimizeMessageWindow(string message, string? title = null, string? buttonLabel = null) : this()
        {
            // The named elements are checked for null, and a null message becomes empty text.
            if (MessageText != null) MessageText.Text = message ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(title) && TitleText != null)
            {
                TitleText.Text = title;
                TitleText.Visibility = Visibility.Visible;
            }
            if (!string.IsNullOrWhiteSpace(buttonLabel) && OkButton != null) OkButton.Content = buttonLabel;
        }

        private void OkButton_Click(object? sender, RoutedEventArgs e) => CloseSafely();

        /// <summary>
        /// The window may already be closing when OK is pressed, so dismissing goes through
        /// SafeDismiss, which ignores a window that is gone.
        /// </summary>
        private void CloseSafely()
        {
            try { SafeDismiss(); }
            catch { }
        }

        /// <summary>
        /// Bezpieczny helper do wywolywania z dowolnego watku (posrotuje na UI dispatcher).
        /// </summary>
        public static Task ShowOnUi(string message, object? owner = null, string? title = null, string? buttonLabel = null)
        {
            // An empty or null message shows nothing and returns at once.
            if (string.IsNullOrEmpty(message)) return Task.CompletedTask;
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            void ShowCore()
            {
                var win = new OptimizeMessageWindow(message, title, buttonLabel);
                win.Closed += (_, _) => closed.TrySetResult();
                // The dialog is placed over the owner when one is given and still open; otherwise
                // it opens centred on the screen.
                if (owner is Window referenceOwner) win.AttachOwner(referenceOwner);
                else win.CenterOnScreen();
                win.Activate();
            }

            // The task completes when the dialog is closed, so callers that await it get modal
            // behaviour from any thread.
            if (UiDispatcher.CheckAccess()) ShowCore();
            else UiDispatcher.BeginInvoke(ShowCore);
            return closed.Task;
        }

        /// <summary>
        /// A summary is a longer message with a title; it uses the same window.
        /// </summary>
        public static Task ShowSummaryOnUi(string summary, string? title = null)
            => ShowOnUi(summary, null, title);

        /// <summary>
        /// Puts the text on the clipboard. False when the text is empty or the clipboard refuses it.
        /// </summary>
        public static bool TryCopyToClipboard(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            try
            {
                var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(text);
                global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                return true;
            }
            catch { return false; }
        }
    }
}
