/*
 * Shows a blurred WPF modal that asks either yes/no or cancel/no/yes and records the pressed
 * button in Choice and Confirmed. ShowOnUi and ShowThreeOnUi both go through ShowChoiceOnUi. That
 * method runs synchronously on the dispatcher, blocks in ShowDialog and reads Choice once the
 * dialog closes. A close that does not come from a button leaves Choice at its default value.
 */
using System.Windows;
using System.Windows.Input;
using BlurryControls.Controls;

namespace lanneren
{
    /// <summary>
    /// Tak/Nie (lub Cancel/Nie/Tak) modal posuwajacy uzytkownika decyzje o wlaczeniu / wylaczeniu opcji.
    /// </summary>
    public partial class OptimizeConfirmWindow : BlurryWindow
    {
        /// <summary>
        /// True only after Yes; both No and Cancel set it to false.
        /// </summary>
        public bool Confirmed { get; private set; }
        public OptimizePromptChoice Choice { get; private set; }

        public OptimizeConfirmWindow()
        {
            InitializeComponent();
        }

        public OptimizeConfirmWindow(string title, string message, string yesLabel, string noLabel) : this()
        {
            TitleText.Text = title ?? string.Empty;
            MessageText.Text = message ?? string.Empty;
            YesButton.Content = yesLabel ?? "OK";
            NoButton.Content = noLabel ?? "Cancel";
        }

        /// <summary>
        /// Parameters arrive here as cancel, no, yes and are passed on in the yes/no order that the
        /// four-argument constructor expects.
        /// </summary>
        public OptimizeConfirmWindow(string title, string message, string cancelLabel, string noLabel, string yesLabel) : this(title, message, yesLabel, noLabel)
        {
            // If CancelButton is absent, the window keeps the two-button layout.
            if (CancelButton == null) return;
            CancelButton.Content = cancelLabel ?? "Cancel";
            CancelButton.Visibility = Visibility.Visible;
            // Moving IsCancel from No to Cancel makes the Escape key press Cancel instead of No.
            CancelButton.IsCancel = true;
            NoButton.IsCancel = false;
        }

        private void TitleBar_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void YesButton_Click(object? sender, RoutedEventArgs e)
        {
            Choice = OptimizePromptChoice.Yes;
            Confirmed = true;
            CloseSafely(true);
        }

        private void NoButton_Click(object? sender, RoutedEventArgs e)
        {
            Choice = OptimizePromptChoice.No;
            Confirmed = false;
            CloseSafely(false);
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            Choice = OptimizePromptChoice.Cancel;
            Confirmed = false;
            CloseSafely(false);
        }

        private void CloseSafely(bool dialogResult)
        {
            // WPF allows setting DialogResult only on a window shown with ShowDialog, and setting
            // it closes the window; otherwise it throws and Close is used instead.
            try { DialogResult = dialogResult; }
            catch { Close(); }
        }

        /// <summary>
        /// Pomocnik do prostego Tak/Nie. Wywolywac z dowolnego watku, posroduje na UI dispatcher.
        /// </summary>
        public static bool ShowOnUi(string title, string message, string yesLabel, string noLabel, Window? owner = null)
            => ShowChoiceOnUi(title, message, null, noLabel, yesLabel, owner) == OptimizePromptChoice.Yes;

        /// <summary>
        /// Pomocnik do decyzji trojstopniowej: Cancel | Nie | Tak.
        /// </summary>
        public static OptimizePromptChoice ShowThreeOnUi(string title, string message, string cancelLabel, string noLabel, string yesLabel, Window? owner = null)
            => ShowChoiceOnUi(title, message, cancelLabel, noLabel, yesLabel, owner);

        private static OptimizePromptChoice ShowChoiceOnUi(string title, string message, string? cancelLabel, string noLabel, string yesLabel, Window? owner)
        {
            var app = Application.Current;
            // With no WPF Application there is no dispatcher, so Cancel is returned without
            // showing a window.
            if (app == null) return OptimizePromptChoice.Cancel;

            var choice = OptimizePromptChoice.Cancel;
            void ShowCore()
            {
                // A null or empty cancel label picks the two-button layout; ShowOnUi always passes
                // null.
                var win = string.IsNullOrEmpty(cancelLabel)
                    ? new OptimizeConfirmWindow(title, message, yesLabel, noLabel)
                    : new OptimizeConfirmWindow(title, message, cancelLabel, noLabel, yesLabel);
                var referenceOwner = owner ?? app.MainWindow;
                // WPF rejects an owner that is the window itself or has not been shown, so in
                // those cases the window is left without an owner.
                if (referenceOwner != null && referenceOwner != win && referenceOwner.IsLoaded)
                    win.Owner = referenceOwner;
                win.ShowDialog();
                choice = win.Choice;
            }

            // Invoke waits for ShowCore to finish, so choice is assigned before it is returned and
            // the calling thread blocks until the dialog closes.
            if (app.Dispatcher.CheckAccess()) ShowCore();
            else app.Dispatcher.Invoke(ShowCore);
            return choice;
        }
    }
}
