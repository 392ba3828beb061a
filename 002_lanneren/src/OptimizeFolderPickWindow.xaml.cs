using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BlurryControls.Controls;
using OptimizeGConfigFolderRow = lanneren.Engine.GConfigFolderChoice;
using OptimizeGConfigFolderPickResult = lanneren.Engine.GConfigFolderPickResult;

namespace lanneren
{
    /// <summary>
    /// Modal checkbox picker of GConfig folders.
    /// The chosen file paths are returned via Result.
    /// </summary>
    public partial class OptimizeFolderPickWindow : BlurryWindow
    {
        private IList<OptimizeGConfigFolderRow>? _folders;

        public OptimizeGConfigFolderPickResult? Result { get; private set; }

        public OptimizeFolderPickWindow()
        {
            InitializeComponent();
        }

        public OptimizeFolderPickWindow(string title, string hint, IList<OptimizeGConfigFolderRow> folders) : this()
        {
            // A null folder list is treated as empty, which leaves the "selected" button disabled.
            _folders = folders ?? new List<OptimizeGConfigFolderRow>();
            TitleText.Text = title ?? string.Empty;
            HintText.Text = hint ?? string.Empty;

            var app = Application.Current as App;
            // Polish labels only for the exact culture string "pl-PL"; any other value, or no App
            // instance, gives English.
            bool isPl = app != null && app.language == "pl-PL";
            CancelButton.Content = isPl ? "Anuluj" : "Cancel";
            AllButton.Content = isPl ? "Zoptymalizuj we wszystkich" : "Optimize all";
            SelectedButton.Content = isPl ? "Zoptymalizuj wybrane" : "Optimize selected";

            foreach (var f in _folders)
            {
                // StatusText is overwritten on every row from FileExists, so any text the caller
                // set is replaced.
                f.StatusText = f.FileExists
                    ? (isPl ? "plik jest" : "file found")
                    : (isPl ? "brak pliku" : "file missing");

                // Watching IsSelected keeps the "selected" button enabled only while at least one
                // row is ticked.
                f.PropertyChanged += FolderOnPropertyChanged;
            }

            FolderList.ItemsSource = _folders;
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

        private void Border_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            // Cancelling returns an empty path list, never null, so callers can enumerate without
            // a check.
            Result = new OptimizeGConfigFolderPickResult { Cancelled = true, SelectedFilePaths = new List<string>() };
            DialogResult = false;
            Close();
        }

        private void AllButton_Click(object? sender, RoutedEventArgs e)
        {
            // Every row is returned, including rows whose file is missing.
            Result = new OptimizeGConfigFolderPickResult
            {
                Cancelled = false,
                SelectedFilePaths = _folders.Select(f => f.FilePath).ToList()
            };
            DialogResult = true;
            Close();
        }

        private void SelectedButton_Click(object? sender, RoutedEventArgs e)
        {
            Result = new OptimizeGConfigFolderPickResult
            {
                Cancelled = false,
                SelectedFilePaths = _folders.Where(f => f.IsSelected).Select(f => f.FilePath).ToList()
            };
            DialogResult = true;
            Close();
        }

        public static OptimizeGConfigFolderPickResult ShowOnUi(string title, string hint, IList<OptimizeGConfigFolderRow> folders, Window? owner = null)
        {
            var app = Application.Current;
            // Without a running application the picker cannot be shown and the result is a
            // cancellation.
            if (app == null) return new OptimizeGConfigFolderPickResult { Cancelled = true, SelectedFilePaths = new List<string>() };

            OptimizeGConfigFolderPickResult? result = null;
            void ShowCore()
            {
                var win = new OptimizeFolderPickWindow(title, hint, folders);
                var referenceOwner = owner ?? app.MainWindow;
                if (referenceOwner != null && referenceOwner != win && referenceOwner.IsLoaded)
                    win.Owner = referenceOwner;
                win.ShowDialog();
                // Result stays null when the window is closed other than by a button, and that is
                // reported as a cancellation.
                result = win.Result ?? new OptimizeGConfigFolderPickResult { Cancelled = true, SelectedFilePaths = new List<string>() };
            }

            if (app.Dispatcher.CheckAccess()) ShowCore();
            else app.Dispatcher.Invoke(ShowCore);
            // Every path out of this method returns a non-null result.
            return result ?? new OptimizeGConfigFolderPickResult { Cancelled = true, SelectedFilePaths = new List<string>() };
        }
    }
}
