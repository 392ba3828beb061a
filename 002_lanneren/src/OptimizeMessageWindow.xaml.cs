using System.Windows;
using System.Windows.Input;
using BlurryControls.Controls;

namespace lanneren
{
    /// <summary>
    /// Message window with an OK button.
    /// </summary>
    public partial class OptimizeMessageWindow : BlurryWindow
    {
        public OptimizeMessageWindow()
        {
            InitializeComponent();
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

        private void TitleBar_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void OkButton_Click(object? sender, RoutedEventArgs e) => CloseSafely();

        /// <summary>
        /// Setting DialogResult throws when the window was opened with Show rather than ShowDialog,
        /// so fall back to a plain Close in that case.
        /// </summary>
        private void CloseSafely()
        {
            try { DialogResult = true; }
            catch { Close(); }
        }

        /// <summary>
        /// Bezpieczny helper do wywolywania z dowolnego watku (posrotuje na UI dispatcher).
        /// </summary>
        public static void ShowOnUi(string message, Window? owner = null, string? title = null, string? buttonLabel = null)
        {
            // An empty or null message shows nothing and returns at once.
            if (string.IsNullOrEmpty(message)) return;
            var app = Application.Current;
            // Without a running WPF application there is no dispatcher to show on, so nothing is
            // shown.
            if (app == null) return;

            void ShowCore()
            {
                var win = new OptimizeMessageWindow(message, title, buttonLabel);
                var referenceOwner = owner ?? app.MainWindow;
                // Owner is only set to a loaded window other than this one, since WPF rejects an
                // owner that is not shown or is the window itself; otherwise the dialog opens
                // unowned.
                if (referenceOwner != null && referenceOwner != win && referenceOwner.IsLoaded)
                    win.Owner = referenceOwner;
                win.ShowDialog();
            }

            // Invoke blocks the calling thread until the dialog is closed, so callers on any
            // thread get modal behaviour.
            if (app.Dispatcher.CheckAccess()) ShowCore();
            else app.Dispatcher.Invoke(ShowCore);
        }
    }
}
