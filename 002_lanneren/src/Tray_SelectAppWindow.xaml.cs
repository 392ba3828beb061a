/*
 * Lets the user pick one installed application from a scanned list, filtered by search text and by
 * source, and exposes the pick through SelectedApp. Construction fills the source box and starts a
 * background scan. When the scan finishes, the list view is bound to the full list and filtering
 * is applied through that list's default collection view. Text and source changes rebuild the
 * filter on the same view. Choosing an entry by button or left double-click fills in a missing
 * icon path, stores the app and closes the window, and closing clears visuals and images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.ComponentModel;
using System.Windows.Media.Effects;
using lanneren.Models;
using lanneren.Core;
using lanneren.Core.Dispose;
using lanneren.Engine.Scale;

namespace lanneren
{
    public partial class Tray_SelectAppWindow : BlurryControls.Controls.BlurryWindow
    {
        /// <summary>
        /// Stays null until the background scan completes, and ApplyFilter returns early while it
        /// is null.
        /// </summary>
        private List<InstalledAppInfo> _fullAppList;
        private InstalledAppInfo _selectedApp;
        private static readonly List<string> AvailableSources = new List<string>
        {
            "All Sources",
            "Both (PC + Steam)",
            "PC Games",
            "Steam Library",
            "Xbox Game Pass (Not Supported)"
        };

        public InstalledAppInfo SelectedApp
        {
            get => _selectedApp;
            private set => _selectedApp = value;
        }

        public Tray_SelectAppWindow()
        {
            InitializeComponent();
            SourceComboBox.ItemsSource = AvailableSources;
            // Setting the index raises SelectionChanged, which reaches ApplyFilter before any apps
            // exist, so that call returns early.
            SourceComboBox.SelectedIndex = 0;
            // Not awaited, so the constructor returns while the scan is still running.
            LoadApplicationsAsync();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) => ApplyScaling();

        private void ApplyScaling()
        {
            WindowScalingHelper.ApplyScaling(this, RootContainer, Width, Height, 0.8);
        }

        private async void LoadApplicationsAsync()
        {
            // The scan runs on a pool thread, and the code after the await resumes on the UI
            // thread, so the controls below can be touched.
            _fullAppList = await Task.Run(() => InstalledAppScanner.GetInstalledApplications());
            LoadingIndicator.Visibility = Visibility.Collapsed;
            AppsListView.ItemsSource = _fullAppList;
            // Reapplies whatever the user typed while the scan was running.
            ApplyFilter(SearchTextBox.Text);
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter(SearchTextBox.Text);
        private void SourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter(SearchTextBox.Text);

        private void ApplyFilter(string textFilter)
        {
            if (_fullAppList == null) return;
            string selectedSource = SourceComboBox.SelectedItem?.ToString() ?? "All Sources";
            // The list view's ItemsSource is this same list, so it shows this default view and
            // setting Filter here changes what is displayed.
            var filteredCollection = CollectionViewSource.GetDefaultView(_fullAppList);

            // The lambda captures the text and source of this call. For search "ste" with source
            // "Steam Library", an app named "Steam Tool" with SourceType "Steam" passes, but the
            // same name with "PC" does not. The last source entry matches no branch, so it hides
            // every app.
            filteredCollection.Filter = (o) =>
            {
                var app = o as InstalledAppInfo;
                if (app == null) return false;
                bool matchesSearch = string.IsNullOrWhiteSpace(textFilter) || app.DisplayName.ToLower().Contains(textFilter.ToLower());
                bool matchesSource = selectedSource == "All Sources" ||
                                     (selectedSource == "PC Games" && app.SourceType == "PC") ||
                                     (selectedSource == "Steam Library" && app.SourceType == "Steam") ||
                                     (selectedSource == "Both (PC + Steam)" && (app.SourceType == "PC" || app.SourceType == "Steam"));
                return matchesSearch && matchesSource;
            };
            // Refresh reruns the filter over every item.
            filteredCollection.Refresh();
        }

        private async void Select_Click(object sender, RoutedEventArgs e)
        {
            var app = AppsListView.SelectedItem as InstalledAppInfo;
            if (app == null) return;

            // Disabling blocks a second click during the icon lookup. When called from the
            // double-click handler the sender is the list view, so nothing is disabled.
            if (sender is Button btn) btn.IsEnabled = false;

            try
            {
                if (string.IsNullOrEmpty(app.IconPath))
                {
                    string iconPath = await Task.Run(() => TrayIconHelper.GetAppIconPath(app.DisplayName));
                    // Writes onto the shared list item, so the path stays with this entry.
                    if (!string.IsNullOrEmpty(iconPath)) app.IconPath = iconPath;
                }

                SelectedApp = app;
                DialogResult = true;
                if (IsLoaded) Close();
            }
            catch (Exception) { DialogResult = false; }
        }

        private void AppsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && AppsListView.SelectedItem != null) Select_Click(sender, e);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void MainView_MouseDown(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }
        private void TopMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void TopExit_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Cancel, exit and selection all call Close, so each of these paths runs this cleanup.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) => UnloadWindowContent();

        private void UnloadWindowContent()
        {
            try
            {
                CleanupHelper.ClearVisualBindingsAndAnimations(this);
                ImageCleaner.ClearAllImages(this);
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a cleanup failure does not stop the window from
                // closing.
                Console.WriteLine("Error while unloading window content: " + ex.Message);
            }
        }
    }
}
