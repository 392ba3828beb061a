/*
 * Shows a fixed-size popup listing GConfig folder rows with checkboxes and turns the button the
 * user presses into a result listing file paths. The data constructor gives each row a found or
 * missing status and watches each row's changes, so the selected-only button is enabled only while
 * at least one row is ticked. Each button handler sets Result and then calls Finish, which raises
 * Completed and dismisses the window. ShowOnUiAsync builds the window on the UI thread and
 * completes its task from Completed, or from Closed when the window is shut another way.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;
using lanneren.Core.Compat;
using OptimizeGConfigFolderRow = lanneren.Services.GConfigFolderChoice;
using OptimizeGConfigFolderPickResult = lanneren.Services.GConfigFolderPickResult;

namespace lanneren.Engine.Windows
{
    /// <summary>
    /// Modal checkbox picker of GConfig folders.
    /// The chosen file paths are returned via Result.
    /// </summary>
    public sealed partial class OptimizeFolderPickWindow : AppWindowBase
    {
        /// <summary>
        /// Stays null when only the parameterless constructor runs, and RefreshSelectedEnabled
        /// allows for that.
        /// </summary>
        private IList<OptimizeGConfigFolderRow>? _folders;

        /// <summary>
        /// Set only by the three button handlers; it stays null if the window is closed from its
        /// title bar.
        /// </summary>
        public OptimizeGConfigFolderPickResult? Result { get; private set; }

        public OptimizeFolderPickWindow()
        {
            InitializeComponent();
            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(560, 480);
            if (AppWindow.Presenter is OverlappedPresenter presenter) { presenter.IsResizable = false; presenter.IsMaximizable = false; }
        }

        /// <summary>Raised once when a button has set Result, before the window closes.</summary>
        public event Action<OptimizeGConfigFolderPickResult>? Completed;

        public OptimizeFolderPickWindow(string title, string hint, IList<OptimizeGConfigFolderRow> folders) : this()
        {
            // A null list becomes an empty one, so the loop and binding still run and the
            // selected-only button starts disabled.
            _folders = folders ?? new List<OptimizeGConfigFolderRow>();
            TitleText.Text = title ?? string.Empty;
            HintText.Text = hint ?? string.Empty;

            var app = Application.Current as App;
            // A missing App or any language other than pl-PL gives the English labels.
            bool isPl = app != null && app.language == "pl-PL";
            CancelButton.Content = isPl ? "Anuluj" : "Cancel";
            AllButton.Content = isPl ? "Zoptymalizuj we wszystkich" : "Optimize all";
            SelectedButton.Content = isPl ? "Zoptymalizuj wybrane" : "Optimize selected";

            foreach (var f in _folders)
            {
                // The status is computed once from FileExists here and does not follow later
                // changes to FileExists.
                f.StatusText = f.FileExists
                    ? (isPl ? "plik jest" : "file found")
                    : (isPl ? "brak pliku" : "file missing");

                f.PropertyChanged += FolderOnPropertyChanged;
            }

            FolderList.ItemsSource = _folders;
            // Sets the starting state, so rows the caller already marked IsSelected enable the
            // button at once.
            RefreshSelectedEnabled();
        }

        private void FolderOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(OptimizeGConfigFolderRow.IsSelected))
                RefreshSelectedEnabled();
        }

        private void RefreshSelectedEnabled()
        {
            SelectedButton.IsEnabled = _folders != null && _folders.Any(f => f.IsSelected);
        }

        private void Finish()
        {
            // Completed fires before SafeDismiss, so the awaiting task receives the button's
            // result before the Closed fallback is offered.
            Completed?.Invoke(Result!);
            SafeDismiss();
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            Result = new OptimizeGConfigFolderPickResult { Cancelled = true, SelectedFilePaths = new List<string>() };
            Finish();
        }

        private void AllButton_Click(object? sender, RoutedEventArgs e)
        {
            // Takes every row's path in list order, whether or not it is ticked or its file
            // exists.
            Result = new OptimizeGConfigFolderPickResult
            {
                Cancelled = false,
                SelectedFilePaths = _folders.Select(f => f.FilePath).ToList()
            };
            Finish();
        }

        private void SelectedButton_Click(object? sender, RoutedEventArgs e)
        {
            // Keeps list order: for rows A ticked, B unticked and C ticked, the result is A's path
            // followed by C's path.
            Result = new OptimizeGConfigFolderPickResult
            {
                Cancelled = false,
                SelectedFilePaths = _folders.Where(f => f.IsSelected).Select(f => f.FilePath).ToList()
            };
            Finish();
        }

        public static Task<OptimizeGConfigFolderPickResult> ShowOnUiAsync(string title, string hint, IList<OptimizeGConfigFolderRow> folders, object? owner = null)
        {
            // RunContinuationsAsynchronously stops awaiting code from running inline inside the
            // Completed or Closed handler.
            var closed = new TaskCompletionSource<OptimizeGConfigFolderPickResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            void ShowCore()
            {
                var win = new OptimizeFolderPickWindow(title, hint, folders);
                win.Completed += r => closed.TrySetResult(r);
                // After a button press both handlers fire; TrySetResult keeps the first value and
                // ignores the second, and a title-bar close yields a cancelled result with an
                // empty list.
                win.Closed += (_, _) => closed.TrySetResult(win.Result ?? new OptimizeGConfigFolderPickResult { Cancelled = true, SelectedFilePaths = new List<string>() });
                if (owner is Window referenceOwner) win.AttachOwner(referenceOwner);
                else win.CenterOnScreen();
                win.Activate();
            }

            // On the UI thread the window opens immediately; from another thread it is queued and
            // the task is returned before the window exists.
            if (UiDispatcher.CheckAccess()) ShowCore();
            else UiDispatcher.BeginInvoke(ShowCore);
            // Every path out of this method ends in a non-null result.
            return closed.Task;
        }
    }
}
