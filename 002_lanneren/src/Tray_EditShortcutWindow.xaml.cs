/*
 * Runs a modal dialog that edits a TrayShortcut in place: controls bind to the same object the
 * caller passed in, and handlers write command, browser and icon changes straight into it.
 * Construction snapshots the editable fields so Revert can restore them. Window_Loaded fills the
 * combo boxes, copies the stored command into the UI and only then arms the change handlers. Two
 * flags, _commandUiReady and _isSyncingCommandUi, keep handlers from reacting to the dialog's own
 * UI updates. The icon is suggested from the command unless the user browsed for one, and saving
 * or closing writes the typed value back.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using lanneren.Models;
using lanneren.Core;
using lanneren.Core.Dispose;
using lanneren.Engine.Scale;
using lanneren.Properties.Langs;
using BlurryControls.Controls;
using MessageBox = System.Windows.MessageBox;

namespace lanneren
{
    public partial class Tray_EditShortcutWindow : BlurryWindow
    {
        /// <summary>
        /// Returns the same instance as Shortcut, so after the dialog closes the caller reads the
        /// edited object itself, not a copy.
        /// </summary>
        public TrayShortcut ResultShortcut => Shortcut;
        public TrayShortcut Shortcut { get; set; }

        // Original Data
        private string _originalName;
        /// <summary>
        /// These snapshot fields are filled once in the constructor and read only by Revert_Click.
        /// </summary>
        private string _originalCommand;
        private string _originalIconPath;
        private string _originalArguments;
        private string _originalSourceType;
        private bool _originalRunAsAdmin;
        private TrayUrlBrowserMode _originalUrlBrowserMode;
        private string _originalUrlBrowserExecutable;
        /// <summary>
        /// Held as a separate clone, because WindowPlacementButton_Click copies editor results into
        /// the live placement object with CopyFrom; a shared reference would change the snapshot
        /// too.
        /// </summary>
        private TrayGroupWindowPlacement _originalWindowPlacement;
        private string languageCode;
        /// <summary>
        /// True while code itself is setting the command controls, so the SelectionChanged and
        /// TextChanged handlers return early instead of treating those changes as user edits.
        /// </summary>
        private bool _isSyncingCommandUi;
        /// <summary>
        /// Stays false until Window_Loaded has filled and synced the controls; events raised
        /// earlier, such as during InitializeComponent, are ignored.
        /// </summary>
        private bool _commandUiReady;
        /// <summary>
        /// Set when the user picks an icon file by hand; while set, no automatic icon suggestion
        /// overwrites it. Cleared again only by picking an installed app.
        /// </summary>
        private bool _iconLockedByUser;
        /// <summary>
        /// Last kind applied to the UI. GetSelectedCommandKind falls back to it when the combo has
        /// no selection, and the type-change handler reads it as the previous kind.
        /// </summary>
        private TrayShortcutCommandKind _currentCommandKind;

        /// <summary>
        /// A new shortcut starts with the name "New Shortcut" and otherwise the model's defaults.
        /// </summary>
        public Tray_EditShortcutWindow() : this(new TrayShortcut { Name = "New Shortcut" })
        {
        }

        public Tray_EditShortcutWindow(TrayShortcut existingShortcut)
        {
            // Controls must exist before the data context is set and before FindName is used
            // below.
            InitializeComponent();
            Shortcut = existingShortcut;
            DataContext = existingShortcut;
            languageCode = ((App)Application.Current).language;

            _originalName = Shortcut.Name;
            _originalCommand = Shortcut.Command;
            _originalIconPath = Shortcut.IconPath;
            _originalArguments = Shortcut.Arguments;
            _originalSourceType = Shortcut.SourceType;
            _originalRunAsAdmin = Shortcut.RunAsAdmin;
            _originalUrlBrowserMode = Shortcut.UrlBrowserMode;
            _originalUrlBrowserExecutable = Shortcut.UrlBrowserExecutable;
            // A null placement is snapshotted as a fresh default object, so Revert always assigns
            // a non-null placement.
            _originalWindowPlacement = Shortcut.WindowPlacement?.Clone() ?? new TrayGroupWindowPlacement();

            if (FindName("AppName_TopBar") is TextBlock titleBlock)
            {
                // Appends the uppercased name to the title text from XAML, so a shortcut called
                // "Mail" shows "<title> - MAIL".
                titleBlock.Text = titleBlock.Text + " - " + Shortcut.Name.ToUpper();
            }
        }

        private void SelectInstalledAppButton_Click(object sender, RoutedEventArgs e)
        {
            var picker = new Tray_SelectAppWindow();
            picker.Owner = this;
            // Cancelling the picker or confirming with nothing selected leaves the shortcut
            // untouched.
            if (picker.ShowDialog() != true || picker.SelectedApp == null)
            {
                return;
            }

            InstalledAppInfo app = picker.SelectedApp;
            bool isVietnamese = languageCode == "vi-VN";
            string replaceNameMessage = string.Format(
                isVietnamese ? "Đổi tên \"{0}\" thành \"{1}\"?" : "Replace the name \"{0}\" with \"{1}\"?",
                _originalName,
                app.DisplayName);

            // With a blank name the app's display name is taken without asking; otherwise the user
            // confirms the rename in a Yes/No box.
            if (string.IsNullOrWhiteSpace(Shortcut.Name) ||
                MessageBox.Show(replaceNameMessage, Shortcut.Name, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Shortcut.Name = app.DisplayName;
            }

            // The app's install location becomes the stored command; kind detection later runs on
            // this value.
            Shortcut.Command = app.InstallLocation;
            Shortcut.SourceType = app.SourceType;

            string appIconPath = app.IconPath?.Trim();
            // A live icon handle wins over the app's icon path: it is rendered to a PNG under the
            // local application data folder so the shortcut has a file path to keep.
            if (app.IconHandle != IntPtr.Zero)
            {
                string iconFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "lanneren",
                    "TrayIcons");
                Directory.CreateDirectory(iconFolder);
                // A new GUID file name per pick means repeated picks write separate files rather
                // than overwriting one.
                string iconFile = Path.Combine(iconFolder, string.Format("{0}.png", Guid.NewGuid()));

                // Both the Icon wrapper and the bitmap are disposed after the save.
                using (var icon = System.Drawing.Icon.FromHandle(app.IconHandle))
                using (var bitmap = icon.ToBitmap())
                {
                    bitmap.Save(iconFile, System.Drawing.Imaging.ImageFormat.Png);
                }

                Shortcut.IconPath = iconFile;
            }
            else if (!string.IsNullOrEmpty(appIconPath))
            {
                Shortcut.IconPath = appIconPath;
            }

            // Resets the user icon lock first, then the sync reads the new command, selects its
            // kind and may suggest an icon.
            RefreshCommandUiAfterInstalledPick();
            SyncCommandUiFromShortcut();
        }

        private void SelectPathButton_Click(object sender, RoutedEventArgs e)
        {
            // The button is only visible for Folder and Executable, so any kind other than Folder
            // falls through to the file dialog.
            TrayShortcutCommandKind kind = GetSelectedCommandKind();
            bool isVietnamese = languageCode == "vi-VN";

            if (kind == TrayShortcutCommandKind.Folder)
            {
                string selectedPath;
                // The current text box value is passed as the starting folder; the text changes
                // only if a folder was actually chosen.
                if (FolderBrowserDialogHelper.TryPickFolder(CommandPathTextBox.Text, isVietnamese ? "Chọn thư mục" : "Select a folder", out selectedPath))
                {
                    // Setting the text raises CommandPathTextBox_TextChanged, which writes the
                    // command back to the shortcut.
                    CommandPathTextBox.Text = selectedPath;
                }

                return;
            }

            OpenFileDialog of = new OpenFileDialog();
            of.Filter = isVietnamese
                ? "Tệp thực thi (*.exe)|*.exe|Tất cả tệp (*.*)|*.*"
                : "Executable files (*.exe)|*.exe|All files (*.*)|*.*";
            of.Title = isVietnamese ? "Chọn tệp" : "Select a file";
            if (of.ShowDialog() == true)
            {
                CommandPathTextBox.Text = of.FileName;
            }
        }

        private void BrowseIconButton_Click(object sender, RoutedEventArgs e)
        {
            bool isVietnamese = languageCode == "vi-VN";

            OpenFileDialog of = new OpenFileDialog();
            of.Filter = isVietnamese
                ? "Hình ảnh (*.png;*.ico;*.jpg)|*.png;*.ico;*.jpg|Tất cả tệp (*.*)|*.*"
                : "Images (*.png;*.ico;*.jpg)|*.png;*.ico;*.jpg|All files (*.*)|*.*";
            of.Title = isVietnamese ? "Chọn biểu tượng" : "Select an icon";
            if (of.ShowDialog() == true)
            {
                // Locking before assigning the path keeps later command or browser changes from
                // replacing this hand-picked icon.
                _iconLockedByUser = true;
                Shortcut.IconPath = of.FileName;
            }
        }

        private void FetchIconButton_Click(object sender, RoutedEventArgs e)
        {
            // Pushes the current text into Shortcut.Command first, so the command matches what the
            // icon lookup below uses.
            ApplyDisplayValueToShortcut();

            TrayShortcutCommandKind kind = GetSelectedCommandKind();
            string displayValue = CommandPathTextBox.Text?.Trim() ?? string.Empty;
            // An empty or placeholder value has nothing to resolve an icon from, so the user is
            // told to enter one and nothing changes.
            if (TrayShortcutCommandHelper.IsPlaceholderValue(kind, displayValue))
            {
                bool isVietnamese = languageCode == "vi" || languageCode == "vi-VN";
                MessageBox.Show(
                    isVietnamese ? "Vui lòng nhập giá trị lệnh trước." : "Please enter a command value first.",
                    "Tray Shortcut",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            string storedCommand = TrayShortcutCommandHelper.BuildStoredCommand(kind, displayValue);
            // Unlike the automatic suggestion, this explicit fetch ignores the user lock and
            // ShouldPreserveCurrentIcon.
            string iconPath = TrayShortcutIconHelper.TryResolveIconFromCommand(kind, storedCommand, Shortcut.UrlBrowserExecutable, null);
            if (!string.IsNullOrWhiteSpace(iconPath))
            {
                Shortcut.IconPath = iconPath;
            }
            else
            {
                // A failed lookup clears the icon instead of keeping the old one, so the result
                // always reflects the current command.
                Shortcut.IconPath = string.Empty;
            }
        }

        private void WindowPlacementButton_Click(object sender, RoutedEventArgs e)
        {
            // The editor gets the live placement object, this window as owner, and the shortcut
            // name.
            var editor = new Tray_GroupZoneEditorWindow(Shortcut.WindowPlacement, this, Shortcut.Name);
            if (editor.ShowDialog() == true && editor.ResultPlacement != null)
            {
                // Results are copied into the existing placement object rather than replacing it,
                // so the bindings are refreshed by hand afterwards.
                Shortcut.WindowPlacement.CopyFrom(editor.ResultPlacement);
                Shortcut.RefreshWindowPlacementBindings();
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The name is the only required field; without it the dialog stays open.
            if (string.IsNullOrWhiteSpace(Shortcut.Name))
            {
                MessageBox.Show(
                    languageCode == "vi-VN" ? "Vui lòng nhập tên lối tắt." : "Please enter a shortcut name.",
                    "Tray Shortcut",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Command and browser settings are written back before closing so the caller sees what
            // is typed even if no change event fired.
            ApplyDisplayValueToShortcut();

            TrayGroupWindowPlacement placement = Shortcut.WindowPlacement;
            // An enabled placement with a negative monitor index is coerced to the first monitor
            // (index 0); a disabled placement keeps its value.
            if (placement != null && placement.Enabled && placement.MonitorIndex < 0)
            {
                placement.MonitorIndex = 0;
            }

            // Setting DialogResult first makes Window_Closing return at once instead of validating
            // and saving a second time.
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Because edits go straight into the caller's object, undoing them means writing every
        /// snapshot value back before closing with a false result.
        /// </summary>
        private void Revert_Click(object sender, RoutedEventArgs e)
        {
            Shortcut.Name = _originalName;
            Shortcut.Command = _originalCommand;
            Shortcut.IconPath = _originalIconPath;
            Shortcut.Arguments = _originalArguments;
            Shortcut.SourceType = _originalSourceType;
            Shortcut.RunAsAdmin = _originalRunAsAdmin;
            Shortcut.UrlBrowserMode = _originalUrlBrowserMode;
            Shortcut.UrlBrowserExecutable = _originalUrlBrowserExecutable;
            // A clone is assigned so the snapshot itself never becomes the live placement.
            Shortcut.WindowPlacement = _originalWindowPlacement.Clone();
            this.DialogResult = false;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The combo sources must be set before syncing, because the Select helpers enumerate
            // each ItemsSource.
            InitializeCommandEditors();
            SyncCommandUiFromShortcut();
            // Armed only after the sync, so the combo and text changes made during loading are not
            // handled as edits.
            _commandUiReady = true;

            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }

            // Scales the root container from its own design width and height.
            WindowScalingHelper.ApplyScaling(this, RootContainer, RootContainer.Width, RootContainer.Height, 0.9);
            WindowScalingHelper.AttachScrollContentWidthClamp(EditShortcutScroll, EditShortcutScrollContent);
        }

        private void InitializeCommandEditors()
        {
            // Selection is matched by the option's Kind, and the Header text is what the list
            // shows.
            CommandTypeCombo.ItemsSource = TrayShortcutCommandHelper.GetTypeOptions(languageCode);
            CommandTypeCombo.DisplayMemberPath = nameof(TrayShortcutCommandTypeOption.Header);
            CommandTypeCombo.SelectedValuePath = nameof(TrayShortcutCommandTypeOption.Kind);

            UrlBrowserModeCombo.ItemsSource = TrayShortcutCommandHelper.GetUrlBrowserModeOptions(languageCode);

            UrlBrowserCombo.ItemsSource = InstalledBrowserHelper.GetInstalledBrowserOptions(languageCode);
        }

        /// <summary>
        /// Leaves the current selection unchanged when no option has the requested kind.
        /// </summary>
        private void SelectCommandKind(TrayShortcutCommandKind kind)
        {
            foreach (var item in CommandTypeCombo.ItemsSource)
            {
                if (item is TrayShortcutCommandTypeOption option && option.Kind == kind)
                {
                    CommandTypeCombo.SelectedItem = option;
                    break;
                }
            }
        }

        private void SyncCommandUiFromShortcut()
        {
            // The flag covers every control update below; it is cleared before the icon
            // suggestion, which changes only the shortcut, not the command controls.
            _isSyncingCommandUi = true;

            // The kind is inferred from the stored command string, and the text box shows the
            // value derived from it for that kind.
            TrayShortcutCommandKind selectedKind = TrayShortcutCommandHelper.DetectKind(Shortcut.Command);
            _currentCommandKind = selectedKind;
            SelectCommandKind(_currentCommandKind);

            string displayValue = TrayShortcutCommandHelper.GetDisplayValue(Shortcut.Command, selectedKind);
            CommandPathTextBox.Text = displayValue ?? string.Empty;

            SelectUrlBrowserMode(Shortcut.UrlBrowserMode);
            SelectUrlBrowser(Shortcut.UrlBrowserExecutable);

            UpdateCommandUiForKind(selectedKind);
            _isSyncingCommandUi = false;

            // Passing true means an icon that is already set is kept unless it is the default URL
            // browser icon.
            TryApplySuggestedIconFromCommand(true);
        }

        /// <summary>
        /// The resolved icon is assigned only when the lookup returns a non-blank path; a failed
        /// lookup keeps the existing icon, unlike FetchIconButton_Click.
        /// </summary>
        private void TryApplySuggestedIconFromCommand(bool onlyWhenDefaultIcon)
        {
            // With onlyWhenDefaultIcon false, as when typing, the lock check below is the only
            // guard against replacing the icon.
            if (onlyWhenDefaultIcon && ShouldPreserveCurrentIcon())
            {
                return;
            }

            if (_iconLockedByUser)
            {
                return;
            }

            // Reads the cached kind, not the combo, so it matches what the last UI update applied.
            TrayShortcutCommandKind kind = _currentCommandKind;
            string displayValue = CommandPathTextBox.Text?.Trim() ?? string.Empty;
            if (TrayShortcutCommandHelper.IsPlaceholderValue(kind, displayValue))
            {
                return;
            }

            string storedCommand = TrayShortcutCommandHelper.BuildStoredCommand(kind, displayValue);
            string iconPath = TrayShortcutIconHelper.TryResolveIconFromCommand(kind, storedCommand, Shortcut.UrlBrowserExecutable, null);
            if (string.IsNullOrWhiteSpace(iconPath))
            {
                return;
            }

            Shortcut.IconPath = iconPath;
        }

        private void RefreshCommandUiAfterInstalledPick()
        {
            // An installed app brings its own icon, so any earlier hand-picked icon lock is
            // lifted.
            _iconLockedByUser = false;
            if (string.IsNullOrWhiteSpace(Shortcut.IconPath))
            {
                // With no icon from the app, the cached kind is taken from the combo; the sync
                // that follows recomputes it from the command anyway.
                _currentCommandKind = GetSelectedCommandKind();
            }
        }

        private void SelectUrlBrowser(string executablePath)
        {
            // A null path is compared as an empty string; matching ignores case, so "C:\App.exe"
            // matches "c:\app.exe".
            string target = executablePath ?? string.Empty;
            foreach (var item in UrlBrowserCombo.ItemsSource)
            {
                if (item is TrayInstalledBrowserOption option &&
                    string.Equals(option.ExecutablePath, target, StringComparison.OrdinalIgnoreCase))
                {
                    UrlBrowserCombo.SelectedItem = option;
                    return;
                }
            }

            // No match clears the selection instead of leaving a stale browser selected.
            UrlBrowserCombo.SelectedIndex = -1;
        }

        private void SelectUrlBrowserMode(TrayUrlBrowserMode mode)
        {
            foreach (var item in UrlBrowserModeCombo.ItemsSource)
            {
                if (item is TrayUrlBrowserModeOption option && option.Mode == mode)
                {
                    UrlBrowserModeCombo.SelectedItem = option;
                    break;
                }
            }
        }

        /// <summary>
        /// Also updates the cached kind, which the type-change handler relies on having been read
        /// before this call.
        /// </summary>
        private void UpdateCommandUiForKind(TrayShortcutCommandKind kind)
        {
            _currentCommandKind = kind;
            CommandValueLabel.Text = GetValueLabelForKind(kind);

            // Only Folder and Executable values can be browsed for; every other kind hides the
            // button.
            var canBrowse = kind == TrayShortcutCommandKind.Folder || kind == TrayShortcutCommandKind.Executable;
            SelectPathButton.Visibility = canBrowse ? Visibility.Visible : Visibility.Collapsed;
            SelectPathButton.Content = kind == TrayShortcutCommandKind.Folder
                ? lang.tray_setting_window_short_select_folder
                : lang.tray_setting_window_short_5;

            // The browser choice panel is shown only for URL commands.
            var showBrowserPanel = kind == TrayShortcutCommandKind.Url;
            UrlBrowserOptionsPanel.Visibility = showBrowserPanel ? Visibility.Visible : Visibility.Collapsed;
            CommandValueHint.Text = GetHintForKind(kind);
        }

        private TrayShortcutCommandKind GetSelectedCommandKind()
        {
            // Falls back to the cached kind while the combo has no selection, such as before the
            // first sync.
            return CommandTypeCombo.SelectedItem is TrayShortcutCommandTypeOption option
                ? option.Kind
                : _currentCommandKind;
        }

        private void ApplyDisplayValueToShortcut()
        {
            TrayShortcutCommandKind kind = GetSelectedCommandKind();
            string displayValue = CommandPathTextBox.Text?.Trim() ?? string.Empty;
            // A placeholder or empty value stores an empty command rather than the placeholder
            // text.
            Shortcut.Command = TrayShortcutCommandHelper.IsPlaceholderValue(kind, displayValue)
                ? string.Empty
                : TrayShortcutCommandHelper.BuildStoredCommand(kind, displayValue);

            // The mode is only overwritten when a mode is selected, whereas the browser path below
            // becomes null when no browser is selected.
            if (UrlBrowserModeCombo.SelectedItem is TrayUrlBrowserModeOption modeOption)
            {
                Shortcut.UrlBrowserMode = modeOption.Mode;
            }

            Shortcut.UrlBrowserExecutable = (UrlBrowserCombo.SelectedItem as TrayInstalledBrowserOption)?.ExecutablePath;
        }

        /// <summary>
        /// Returns false for a blank icon, true for a user-locked icon, and otherwise true unless
        /// the icon equals the default URL icon of the current browser, compared ignoring case.
        /// </summary>
        private bool ShouldPreserveCurrentIcon()
        {
            var current = Shortcut.IconPath;
            if (string.IsNullOrWhiteSpace(current))
            {
                return false;
            }

            if (_iconLockedByUser)
            {
                return true;
            }

            var defaultUrlIconPath = TrayShortcutIconHelper.TryGetDefaultUrlIconPath(Shortcut.UrlBrowserExecutable);
            return !string.Equals(current, defaultUrlIconPath, StringComparison.OrdinalIgnoreCase);
        }

        private void CommandTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_commandUiReady || _isSyncingCommandUi)
            {
                return;
            }

            // A selection change that leaves nothing selected is ignored, so the cached kind stays
            // as it was.
            if (!(CommandTypeCombo.SelectedItem is TrayShortcutCommandTypeOption))
            {
                return;
            }

            TrayShortcutCommandKind kind = GetSelectedCommandKind();
            string displayValue = CommandPathTextBox.Text?.Trim() ?? string.Empty;
            // Must be computed with the previous kind before UpdateCommandUiForKind overwrites
            // _currentCommandKind; it clears only a non-blank value that was the old kind's
            // placeholder.
            bool clearValue = !string.IsNullOrWhiteSpace(displayValue) &&
                TrayShortcutCommandHelper.IsPlaceholderValue(_currentCommandKind, displayValue);

            UpdateCommandUiForKind(kind);

            if (clearValue)
            {
                // The flag keeps the TextChanged handler from writing the cleared value back as an
                // edit.
                _isSyncingCommandUi = true;
                CommandPathTextBox.Text = string.Empty;
                _isSyncingCommandUi = false;
            }

            // Switching to URL with no icon and no lock fills in the default browser icon; the
            // selected browser is preferred, with the stored executable as fallback.
            if (kind == TrayShortcutCommandKind.Url &&
                string.IsNullOrWhiteSpace(Shortcut.IconPath) &&
                !_iconLockedByUser)
            {
                string browserExecutable = (UrlBrowserCombo.SelectedItem as TrayInstalledBrowserOption)?.ExecutablePath
                    ?? Shortcut.UrlBrowserExecutable;
                Shortcut.IconPath = TrayShortcutIconHelper.TryGetDefaultUrlIconPath(browserExecutable);
            }
        }

        private void CommandPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_commandUiReady || _isSyncingCommandUi)
            {
                return;
            }

            // Every keystroke rewrites the stored command and then tries a fresh icon, since the
            // false argument skips the default-icon check.
            ApplyDisplayValueToShortcut();
            TryApplySuggestedIconFromCommand(false);
        }

        private void UrlBrowserOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_commandUiReady || _isSyncingCommandUi)
            {
                return;
            }

            // Reacts only for URL commands whose icon is empty or still the default browser icon,
            // so custom icons survive a browser change.
            if (GetSelectedCommandKind() != TrayShortcutCommandKind.Url || ShouldPreserveCurrentIcon() || _iconLockedByUser)
            {
                return;
            }

            // With no browser selected, an empty path is passed to the default icon lookup.
            string browserExecutable = (UrlBrowserCombo.SelectedItem as TrayInstalledBrowserOption)?.ExecutablePath ?? string.Empty;
            string iconPath = TrayShortcutIconHelper.TryGetDefaultUrlIconPath(browserExecutable);
            if (!string.IsNullOrWhiteSpace(iconPath))
            {
                Shortcut.IconPath = iconPath;
            }
        }

        private string GetValueLabelForKind(TrayShortcutCommandKind kind)
        {
            // Kinds without their own case, Executable included, share the executable label;
            // GetHintForKind below uses the same split.
            return kind switch
            {
                TrayShortcutCommandKind.Folder => lang.tray_setting_window_short_value_folder,
                TrayShortcutCommandKind.Url => lang.tray_setting_window_short_value_url,
                TrayShortcutCommandKind.Shell => lang.tray_setting_window_short_value_shell,
                TrayShortcutCommandKind.Steam => lang.tray_setting_window_short_value_steam,
                TrayShortcutCommandKind.Epic => lang.tray_setting_window_short_value_epic,
                _ => lang.tray_setting_window_short_value_exe,
            };
        }

        private string GetHintForKind(TrayShortcutCommandKind kind)
        {
            return kind switch
            {
                TrayShortcutCommandKind.Folder => lang.tray_setting_window_short_hint_folder,
                TrayShortcutCommandKind.Url => lang.tray_setting_window_short_hint_url,
                TrayShortcutCommandKind.Shell => lang.tray_setting_window_short_hint_shell,
                TrayShortcutCommandKind.Steam => lang.tray_setting_window_short_hint_steam,
                TrayShortcutCommandKind.Epic => lang.tray_setting_window_short_hint_epic,
                _ => lang.tray_setting_window_short_hint_exe,
            };
        }

        private void TopBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts a window drag; other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void btnTopMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void btnTopExit_Click(object sender, RoutedEventArgs e)
        {
            // The exit button saves rather than discarding: it runs the same validation and
            // write-back as Save.
            Save_Click(sender, e);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A DialogResult already set by Save or Revert means that path has finished its work.
            if (this.DialogResult.HasValue)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(Shortcut.Name))
            {
                MessageBox.Show(
                    languageCode == "vi-VN" ? "Vui lòng nhập tên lối tắt." : "Please enter a shortcut name.",
                    "Tray Shortcut",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Closing by any other route is cancelled while the name is blank.
                e.Cancel = true;
                return;
            }

            // Otherwise closing by other means saves like Save_Click, minus the monitor index
            // correction.
            ApplyDisplayValueToShortcut();
            this.DialogResult = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cleanup errors are only written to the console, so base.OnClosed still runs.
            try
            {
                CleanupHelper.ClearVisualBindingsAndAnimations(this);
                ImageCleaner.ClearAllImages(this);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Tray_EditShortcutWindow cleanup failed: " + ex.Message);
            }

            base.OnClosed(e);
        }
    }
}
