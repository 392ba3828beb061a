/*
 * Edits a tray group in place in a fixed-size popup window, changing the live group and its
 * shortcuts directly rather than a copy. The constructor snapshots the name, icon, menu behavior,
 * launch delay and every nested shortcut's window placement so Cancel can put them back. Save
 * checks the name and the launch-delay text, normalizes monitor indexes, then sets DialogResult
 * and closes. Closing the window by other means goes through the Closing handler, which treats it
 * as a save once the name is valid.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Windowing;
using lanneren.Core;
using lanneren.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace lanneren.Engine.Windows
{
    public sealed partial class Tray_EditGroupWindow : lanneren.Core.Compat.AppWindowBase
    {
        private readonly string _originalName;
        private readonly string _originalIconPath;
        private readonly TrayGroupMenuBehavior _originalMenuBehavior;
        private readonly int _originalLaunchDelayMs;
        /// <summary>
        /// Keyed by shortcut Id, so a duplicate Id keeps only the last snapshot; each value is a
        /// clone, so later edits to the live placement leave the snapshot unchanged.
        /// </summary>
        private readonly Dictionary<string, TrayGroupWindowPlacement> _originalShortcutPlacements = new();
        private readonly string _lang;

        public TrayGroup Group { get; }
        public ObservableCollection<TrayShortcut> GroupShortcuts { get; }
        public bool HasGroupShortcuts => GroupShortcuts.Count > 0;
        /// <summary>
        /// Stays null while the window is open; true after a save or a window close, false after
        /// Cancel. The Closing handler uses HasValue to skip its checks once Save or Cancel has
        /// decided.
        /// </summary>
        public bool? DialogResult { get; private set; }

        public Tray_EditGroupWindow(TrayGroup groupToEdit)
        {
            _lang = (Application.Current as App)?.language ?? "en-GB";
            Group = groupToEdit;
            _originalName = groupToEdit.Name;
            _originalIconPath = groupToEdit.IconPath;
            _originalMenuBehavior = groupToEdit.MenuBehavior;
            _originalLaunchDelayMs = groupToEdit.LaunchDelayMs;
            // Flattened from nested subgroups, so shortcuts at any depth get a zone button.
            GroupShortcuts = new ObservableCollection<TrayShortcut>(CollectShortcuts(groupToEdit));
            foreach (TrayShortcut shortcut in GroupShortcuts)
                _originalShortcutPlacements[shortcut.Id] = shortcut.WindowPlacement?.Clone() ?? new TrayGroupWindowPlacement();

            InitializeComponent();
            UsePopupDialogChrome(true);
            RootBorder.DataContext = this;
            SetTitleBar(TitleBar);
            SetSize(640, 620);
            CenterOnScreen();

            if (AppWindow.Presenter is OverlappedPresenter op)
            {
                op.IsResizable = false;
                op.IsMaximizable = false;
                op.IsMinimizable = false;
            }
            // Keeps this popup out of the task switchers.
            lanneren.Core.Compat.WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);

            AppName_TopBar.Text += ": " + Group.Name;
            LaunchDelayTextBox.Text = Group.LaunchDelayMs.ToString();
            RbSubMenu.IsChecked = Group.IsSubMenuGroup;
            RbLaunchAll.IsChecked = !Group.IsSubMenuGroup;
            AppWindow.Closing += AppWindow_Closing;
        }

        /// <summary>
        /// Parameterless form for XAML tooling; edits a throwaway group.
        /// </summary>
        public Tray_EditGroupWindow() : this(new TrayGroup { Name = "Group name" }) { }

        private void SelectIcon_Click(object sender, RoutedEventArgs e)
        {
            bool isPl = (Application.Current as App)?.language?.Equals("pl-PL", StringComparison.OrdinalIgnoreCase) == true;
            // The filter is in Win32 format: label and pattern pairs separated by null characters
            // and ended by a double null. A null return means the user cancelled, and the current
            // icon is kept.
            var folderPath = NativeFileDialog.Open(
                WindowNative.GetWindowHandle(this),
                isPl ? "Wybierz ikonę" : "Select an icon",
                "Images (*.ico;*.png;*.jpg;*.jpeg)\0*.ico;*.png;*.jpg;*.jpeg\0\0",
                "ico");
            if (folderPath != null)
                Group.IconPath = folderPath;
        }

        /// <summary>
        /// An empty path is what clears the icon.
        /// </summary>
        private void RemoveIcon_Click(object sender, RoutedEventArgs e) => Group.IconPath = "";

        private void LaunchAllMode_Checked(object sender, RoutedEventArgs e) => Group.MenuBehavior = TrayGroupMenuBehavior.LaunchAll;

        private void SubMenuMode_Checked(object sender, RoutedEventArgs e) => Group.MenuBehavior = TrayGroupMenuBehavior.SubMenu;

        private async void EditShortcutZone_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element ||
                element.DataContext is not TrayShortcut shortcut)
                return;

            // The editor receives the live placement object.
            var editor = new Tray_GroupZoneEditorWindow(shortcut.WindowPlacement, shortcut.Name);
            await editor.ShowOwnedAsync(this);

            // A null result means the editor was dismissed. Otherwise the values are copied into
            // the existing placement, so the object shared with the shortcut stays the same
            // instance.
            if (editor.ResultPlacement != null)
                shortcut.WindowPlacement.CopyFrom(editor.ResultPlacement);
        }

        /// <summary>
        /// Walks children in order and recurses depth-first into subgroups. Items that are neither
        /// shortcuts nor groups are skipped.
        /// </summary>
        private static IEnumerable<TrayShortcut> CollectShortcuts(TrayGroup group)
        {
            foreach (ITrayItem child in group.Children)
            {
                if (child is TrayShortcut shortcut)
                {
                    yield return shortcut;
                    continue;
                }

                if (child is TrayGroup subGroup)
                {
                    foreach (TrayShortcut nested in CollectShortcuts(subGroup))
                        yield return nested;
                }
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // The name is checked first, so an empty name stops the save before any placement is
            // touched.
            if (string.IsNullOrWhiteSpace(Group.Name))
            {
                await ShowValidationDialogAsync();
                return;
            }

            // An enabled placement with a monitor index of zero or below is set to 1; for example,
            // 0 becomes 1 and -2 becomes 1.
            foreach (TrayShortcut shortcut in GroupShortcuts)
            {
                if (shortcut.WindowPlacement.Enabled && shortcut.WindowPlacement.MonitorIndex <= 0)
                    shortcut.WindowPlacement.MonitorIndex = 1;
            }

            // Runs after the monitor normalization, so those changes stay even if the delay is
            // rejected and the window remains open.
            if (!TryApplyLaunchDelayFromTextBox(out int launchDelayMs))
            {
                await ShowLaunchDelayValidationDialogAsync();
                return;
            }

            Group.LaunchDelayMs = launchDelayMs;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Restores the constructor snapshots on the live objects.
            Group.Name = _originalName;
            Group.IconPath = _originalIconPath;
            Group.MenuBehavior = _originalMenuBehavior;
            Group.LaunchDelayMs = _originalLaunchDelayMs;
            foreach (TrayShortcut shortcut in GroupShortcuts)
            {
                if (_originalShortcutPlacements.TryGetValue(shortcut.Id, out TrayGroupWindowPlacement snapshot))
                    shortcut.WindowPlacement = snapshot.Clone();
            }
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Blank text is accepted as 0. Text that is not an integer fails. Any integer is clamped
        /// to 0 through 600000, so "700000" becomes 600000 and "-5" becomes 0.
        /// </summary>
        private bool TryApplyLaunchDelayFromTextBox(out int launchDelayMs)
        {
            launchDelayMs = 0;
            string text = LaunchDelayTextBox.Text?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(text))
                return true;

            if (!int.TryParse(text, out launchDelayMs))
                return false;

            launchDelayMs = Math.Max(0, Math.Min(launchDelayMs, 600000));
            return true;
        }

        private async Task ShowValidationDialogAsync()
        {
            string title = _lang == "pl-PL" ? "Błąd walidacji" : "Validation Error";
            string content = _lang == "pl-PL" ? "Nazwa grupy nie może być pusta." : "Group name cannot be empty.";
            await ShowMessageAsync(title, content);
        }

        private async Task ShowLaunchDelayValidationDialogAsync()
        {
            string title = _lang == "pl-PL" ? "Błąd walidacji" : "Validation Error";
            string content = _lang == "pl-PL"
                ? "Opóźnienie musi być liczbą od 0 do 600000 ms."
                : "Launch delay must be a number between 0 and 600000 ms.";
            await ShowMessageAsync(title, content);
        }

        private async Task ShowMessageAsync(string title, string message)
        {

            // A ContentDialog in a desktop window needs the XamlRoot of that window's content to
            // know where to appear.
            ContentDialog dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = RootBorder.XamlRoot
            };

            await dialog.ShowAsync();
        }

        private void Minimize_func(object sender, RoutedEventArgs e)
        {
            if (AppWindow.Presenter is OverlappedPresenter op) op.Minimize();
        }

        /// <summary>
        /// The title-bar exit button follows the full Save path, including both validations.
        /// </summary>
        private void Exit_func(object sender, RoutedEventArgs e) => Save_Click(sender, e);

        /// <summary>
        /// Reached for any close; Save and Cancel have already set DialogResult by the time they
        /// call Close.
        /// </summary>
        private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            if (DialogResult.HasValue)
                return;

            if (string.IsNullOrWhiteSpace(Group.Name))
            {
                // Cancelling keeps the window open. The dialog is started without waiting because
                // this handler is synchronous.
                args.Cancel = true;
                _ = ShowValidationDialogAsync();
                return;
            }

            foreach (TrayShortcut shortcut in GroupShortcuts)
            {
                if (shortcut.WindowPlacement.Enabled && shortcut.WindowPlacement.MonitorIndex <= 0)
                    shortcut.WindowPlacement.MonitorIndex = 1;
            }

            // The launch-delay box is not read here, so Group.LaunchDelayMs keeps its current
            // value.
            DialogResult = true;
        }
    }
}
