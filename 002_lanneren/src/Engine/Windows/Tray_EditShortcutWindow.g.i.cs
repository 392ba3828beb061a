#pragma warning disable CS0105
#pragma warning disable CS0108
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS0414
#pragma warning disable CS1573
#pragma warning disable CS8019
#pragma warning disable CS8305
#nullable enable
using System;
using System.IO;

namespace lanneren.Engine.Windows
{
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
    public sealed partial class Tray_EditShortcutWindow : global::lanneren.Core.Compat.AppWindowBase, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private readonly string _originalName;
        private readonly string _originalCommand;
        private readonly string _originalIconPath;
        private readonly string _originalArguments;
        private readonly string _originalSourceType;
        private readonly bool _originalRunAsAdmin;
        private readonly global::lanneren.Models.TrayUrlBrowserMode _originalUrlBrowserMode;
        private readonly string _originalUrlBrowserExecutable;
        private readonly global::lanneren.Models.TrayGroupWindowPlacement _originalWindowPlacement;
        private readonly string _lang;
        private bool _isSyncingCommandUi;
        private bool _commandUiReady;
        private bool _iconLockedByUser;
        private global::lanneren.Models.TrayShortcutCommandKind _currentCommandKind;

        public global::lanneren.Models.TrayShortcut Shortcut { get; private set; }
        public bool? DialogResult { get; private set; }

        public Tray_EditShortcutWindow(global::lanneren.Models.TrayShortcut shortcutToEdit)
        {
            var app = global::Microsoft.UI.Xaml.Application.Current as global::lanneren.App;
            _lang = app?.language ?? "en-GB";

            Shortcut = shortcutToEdit;

            _originalName = shortcutToEdit.Name;
            _originalCommand = shortcutToEdit.Command;
            _originalIconPath = shortcutToEdit.IconPath;
            _originalArguments = shortcutToEdit.Arguments;
            _originalSourceType = shortcutToEdit.SourceType;
            _originalRunAsAdmin = shortcutToEdit.RunAsAdmin;
            _originalUrlBrowserMode = shortcutToEdit.UrlBrowserMode;
            _originalUrlBrowserExecutable = shortcutToEdit.UrlBrowserExecutable;
            _originalWindowPlacement = shortcutToEdit.WindowPlacement?.Clone() ?? new global::lanneren.Models.TrayGroupWindowPlacement();

            this.InitializeComponent();
            this.UsePopupDialogChrome(true);

            this.RootBorder.DataContext = this;

            this.SetTitleBar(this.TitleBar);
            this.SetSize(640, 680);
            this.CenterOnScreen();

            if (base.AppWindow.Presenter is global::Microsoft.UI.Windowing.OverlappedPresenter p)
            {
                p.IsResizable = false;
                p.IsMaximizable = false;
                p.IsMinimizable = false;
            }

            global::lanneren.Core.Compat.WindowDwmHelper.TrySetShownInSwitchers(base.AppWindow, false);

            AppName_TopBar.Text = $"{AppName_TopBar.Text}: {Shortcut.Name.ToUpperInvariant()}";

            InitializeCommandEditors();
            SyncCommandUiFromShortcut();
            _commandUiReady = true;

            base.AppWindow.Closing += this.AppWindow_Closing;
        }
        public Tray_EditShortcutWindow() : this(new global::lanneren.Models.TrayShortcut { Name = "New shortcut" })
        {
        }

        private void InitializeCommandEditors()
        {
            CommandTypeCombo.ItemsSource = global::lanneren.Models.TrayShortcutCommandHelper.GetTypeOptions(_lang);
            CommandTypeCombo.DisplayMemberPath = "Label";

            UrlBrowserModeCombo.ItemsSource = global::lanneren.Models.TrayShortcutCommandHelper.GetUrlBrowserModeOptions(_lang);
            UrlBrowserModeCombo.DisplayMemberPath = "Label";

            UrlBrowserCombo.ItemsSource = global::lanneren.Core.InstalledBrowserHelper.GetInstalledBrowserOptions();
            UrlBrowserCombo.DisplayMemberPath = "Label";
        }

        private void SyncCommandUiFromShortcut()
        {
            _isSyncingCommandUi = true;
            try
            {
                _currentCommandKind = global::lanneren.Models.TrayShortcutCommandHelper.DetectKind(Shortcut.Command);
                SelectCommandKind(_currentCommandKind);

                 CommandPathTextBox.Text =
                    global::lanneren.Models.TrayShortcutCommandHelper.GetDisplayValue(
                        Shortcut.Command,
                        _currentCommandKind) ?? string.Empty;
                SelectUrlBrowserMode(Shortcut.UrlBrowserMode);
                SelectUrlBrowser(Shortcut.UrlBrowserExecutable);
                UpdateCommandUiForKind(_currentCommandKind);
            }
            finally
            {
                _isSyncingCommandUi = false;
            }
        }

        private void SelectCommandKind(global::lanneren.Models.TrayShortcutCommandKind kind)
        {
            if (CommandTypeCombo.ItemsSource is not System.Collections.IEnumerable items)
                return;

            foreach (var item in items)
            {
                if (item is global::lanneren.Models.TrayShortcutCommandTypeOption option &&
                    option.Kind == kind)
                {
                    CommandTypeCombo.SelectedItem = option;
                    return;
                }
            }
        }
        private void SelectUrlBrowserMode(global::lanneren.Models.TrayUrlBrowserMode mode)
        {
            if (UrlBrowserModeCombo.ItemsSource is not System.Collections.IEnumerable items)
                return;

            foreach (var item in items)
            {
                if (item is global::lanneren.Models.TrayUrlBrowserModeOption option &&
                    option.Mode == mode)
                {
                    UrlBrowserModeCombo.SelectedItem = option;
                    return;
                }
            }
        }

        private void SelectUrlBrowser(string executablePath)
        {
            if (UrlBrowserCombo.ItemsSource is not System.Collections.IEnumerable items)
                return;

            var normalized = executablePath ?? string.Empty;

            foreach (var item in items)
            {
                if (item is global::lanneren.Core.TrayInstalledBrowserOption option &&
                    string.Equals(option.ExecutablePath ?? string.Empty, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    UrlBrowserCombo.SelectedItem = option;
                    return;
                }
            }

            if (UrlBrowserCombo.Items.Count > 0)
                UrlBrowserCombo.SelectedIndex = 0;
        }

        private global::lanneren.Models.TrayShortcutCommandKind GetSelectedCommandKind()
        {
            if (CommandTypeCombo.SelectedItem is global::lanneren.Models.TrayShortcutCommandTypeOption option)
                return option.Kind;

            return _currentCommandKind;
        }

        private void UpdateCommandUiForKind(global::lanneren.Models.TrayShortcutCommandKind kind)
        {
            _currentCommandKind = kind;
            CommandValueLabel.Text = GetValueLabelForKind(kind);

            var showPickButton =
                kind == global::lanneren.Models.TrayShortcutCommandKind.Executable ||
                kind == global::lanneren.Models.TrayShortcutCommandKind.Folder;

            SelectPathButton.Visibility = showPickButton
                ? Microsoft.UI.Xaml.Visibility.Visible
                : Microsoft.UI.Xaml.Visibility.Collapsed;

            SelectPathButton.Content = kind == global::lanneren.Models.TrayShortcutCommandKind.Folder
                ? global::lanneren.Properties.Langs.lang.tray_setting_window_short_select_folder
                : global::lanneren.Properties.Langs.lang.tray_setting_window_short_5;

            UrlBrowserOptionsPanel.Visibility =
                kind == global::lanneren.Models.TrayShortcutCommandKind.Url
                    ? Microsoft.UI.Xaml.Visibility.Visible
                    : Microsoft.UI.Xaml.Visibility.Collapsed;

            CommandValueHint.Text = GetHintForKind(kind);
        }

        private void ApplyDisplayValueToShortcut()
        {
            var kind = GetSelectedCommandKind();
            var displayValue = CommandPathTextBox.Text?.Trim() ?? string.Empty;

            Shortcut.Command = global::lanneren.Models.TrayShortcutCommandHelper.IsPlaceholderValue(kind, displayValue)
                ? string.Empty
                : global::lanneren.Models.TrayShortcutCommandHelper.BuildStoredCommand(kind, displayValue);

            if (kind == global::lanneren.Models.TrayShortcutCommandKind.Url)
            {
                if (UrlBrowserModeCombo.SelectedItem is global::lanneren.Models.TrayUrlBrowserModeOption modeOption)
                    Shortcut.UrlBrowserMode = modeOption.Mode;

                if (UrlBrowserCombo.SelectedItem is global::lanneren.Core.TrayInstalledBrowserOption browserOption)
                    Shortcut.UrlBrowserExecutable = browserOption.ExecutablePath ?? string.Empty;
            }
        }

        private async void SelectInstalled_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var selected = default(lanneren.Models.InstalledAppInfo);
            var w = new Tray_SelectAppWindow();
            await w.ShowOwnedAsync(this);
                if (w.DialogResult == true && w.SelectedApp != null)
                {
                    selected = w.SelectedApp;

                var confirmTemplate = _lang == "pl-PL"
                    ? "Czy chcesz zmienic nazwe skrotu z '{0}' na '{1}'?"
                    : "Do you want to change the shortcut name from '{0}' to '{1}'?";

                var confirmTitle = _lang == "pl-PL"
                    ? "Potwierdz nazwe"
                    : "Confirm Name Change";

                var shortcutNameWasCustom =
                    !string.IsNullOrWhiteSpace(Shortcut.Name) &&
                    Shortcut.Name != _originalName;

                var confirmedName = !shortcutNameWasCustom;

                if (!confirmedName)
                {
                    var confirmWindow = new OptimizeConfirmWindow(
                        confirmTitle,
                        string.Format(confirmTemplate, Shortcut.Name, selected.DisplayName),
                        lanneren.Properties.Langs.lang.Btn_Yes,
                        lanneren.Properties.Langs.lang.Btn_No);

                    await confirmWindow.ShowOwnedAsync(this);
                    confirmedName = confirmWindow.Confirmed;
                }

                if (confirmedName && !string.IsNullOrWhiteSpace(selected.DisplayName))
                    Shortcut.Name = selected.DisplayName;

                Shortcut.Command = selected.InstallLocation;
                Shortcut.SourceType = selected.SourceType ?? string.Empty;

                var installedIconPath = selected.IconPath?.Trim();

                if (string.IsNullOrWhiteSpace(installedIconPath) &&
                    selected.IconHandle != IntPtr.Zero)
                {
                    try
                    {
                        Directory.CreateDirectory(global::lanneren.Core.TrayShortcutIconHelper.ShelliconsFolder);

                        var cachedPath = Path.Combine(
                            global::lanneren.Core.TrayShortcutIconHelper.ShelliconsFolder,
                            $"{Guid.NewGuid():N}.png");

                        using var icon = System.Drawing.Icon.FromHandle(selected.IconHandle);
                        using var bitmap = icon.ToBitmap();
                        bitmap.Save(cachedPath, System.Drawing.Imaging.ImageFormat.Png);

                        installedIconPath = cachedPath;
                    }
                    catch
                    {
                        installedIconPath = null;
                    }
                }
                var importedIconPath = string.IsNullOrWhiteSpace(installedIconPath)
                    ? await System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            if (selected.InstallLocation?.StartsWith("SHELL|", StringComparison.OrdinalIgnoreCase) == true ||
                                selected.SourceType == "Shell Folder")
                                return global::lanneren.Core.TrayIconHelper.GetAppIconPath(selected.DisplayName);
                            return global::lanneren.Core.TrayShortcutIconHelper.TryCacheIconFromPath(selected.InstallLocation);
                        }
                        catch
                        {
                            return null;
                        }
                    }).ConfigureAwait(true)
                    : installedIconPath;
                Shortcut.IconPath = importedIconPath ?? string.Empty;
                _iconLockedByUser = !string.IsNullOrWhiteSpace(Shortcut.IconPath);
                RefreshCommandUiAfterInstalledPick();
            }
        }

        private void RefreshCommandUiAfterInstalledPick()
        {
            _isSyncingCommandUi = true;
            try
            {
                SyncCommandUiFromShortcut();
            }
            finally
            {
                _isSyncingCommandUi = false;
            }
        }

        private void SelectPath_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var selectedKind = GetSelectedCommandKind();

            if (selectedKind == global::lanneren.Models.TrayShortcutCommandKind.Folder)
            {
                var folderTitle = _lang == "pl-PL" ? "Wybierz folder" : "Select a folder";
                var selectedFolder = global::lanneren.Core.NativeFileDialog.PickFolder(hwnd, folderTitle, CommandPathTextBox.Text);
                if (selectedFolder != null)
                    CommandPathTextBox.Text = selectedFolder;
                return;
            }

            var fileTitle = _lang == "pl-PL" ? "Wybierz plik" : "Select a file";
            var selectedFile = global::lanneren.Core.NativeFileDialog.Open(
                hwnd,
                fileTitle,
                "Programs (*.exe)\0*.exe\0All files (*.*)\0*.*\0\0",
                "exe");

            if (selectedFile != null)
                CommandPathTextBox.Text = selectedFile;
        }

        private void SelectIcon_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var title = _lang == "pl-PL" ? "Wybierz ikonę" : "Select an icon";
            var filter = "Images (*.ico;*.png;*.jpg;*.jpeg)\0*.ico;*.png;*.jpg;*.jpeg\0\0";

            var selected = global::lanneren.Core.NativeFileDialog.Open(hwnd, title, filter, "ico");
            if (selected == null)
                return;

            Shortcut.IconPath = selected;
            _iconLockedByUser = true;
        }

        private void FetchIconFromCommand_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            ApplyDisplayValueToShortcut();

            var kind = GetSelectedCommandKind();
            var displayValue = CommandPathTextBox.Text?.Trim() ?? string.Empty;

            if (global::lanneren.Models.TrayShortcutCommandHelper.IsPlaceholderValue(kind, displayValue))
            {
                _ = ShowMessageAsync(
                    _lang == "pl-PL" ? "Brak celu" : "Missing target",
                    _lang == "pl-PL" ? "Najpierw ustaw cel skrótu, aby pobrać ikonę." : "Set the shortcut target first to fetch an icon.");
                return;
            }

            var fetchedIcon = global::lanneren.Core.TrayShortcutIconHelper.TryResolveIconFromCommand(
                kind,
                Shortcut.Command,
                displayValue,
                Shortcut.UrlBrowserExecutable);

            if (string.IsNullOrWhiteSpace(fetchedIcon))
            {
                _ = ShowMessageAsync(
                    _lang == "pl-PL" ? "Ikona" : "Icon",
                    _lang == "pl-PL" ? "Nie udało się pobrać ikony z wybranego celu." : "Could not fetch an icon from the selected target.");
                return;
            }

            Shortcut.IconPath = fetchedIcon;
        }

        private void RemoveIcon_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            Shortcut.IconPath = "";
            _iconLockedByUser = false;
        }

        private async void EditZonePlacement_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var window = new Tray_GroupZoneEditorWindow(Shortcut.WindowPlacement, Shortcut.Name);
            await window.ShowOwnedAsync(this);
            if (window.ResultPlacement != null)
                Shortcut.WindowPlacement.CopyFrom(window.ResultPlacement);
        }

        private async void Save_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Shortcut.Name))
            {
                await ShowMessageAsync(
                    _lang == "pl-PL" ? "Błąd walidacji" : "Validation Error",
                    _lang == "pl-PL" ? "Nazwa skrótu nie może być pusta." : "Shortcut name cannot be empty.");
                return;
            }

            ApplyDisplayValueToShortcut();
            if (string.IsNullOrWhiteSpace(Shortcut.Command))
            {
                await ShowMessageAsync(
                    _lang == "pl-PL" ? "Błąd walidacji" : "Validation Error",
                    _lang == "pl-PL" ? "Cel skrótu nie może być pusty." : "Shortcut target cannot be empty.");
                return;
            }

            if (Shortcut.WindowPlacement.Enabled && Shortcut.WindowPlacement.MonitorIndex <= 0)
                Shortcut.WindowPlacement.MonitorIndex = 1;

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            Shortcut.Name = _originalName;
            Shortcut.Command = _originalCommand;
            Shortcut.IconPath = _originalIconPath;
            Shortcut.Arguments = _originalArguments;
            Shortcut.SourceType = _originalSourceType;
            Shortcut.RunAsAdmin = _originalRunAsAdmin;
            Shortcut.UrlBrowserMode = _originalUrlBrowserMode;
            Shortcut.UrlBrowserExecutable = _originalUrlBrowserExecutable;
            Shortcut.WindowPlacement.CopyFrom(_originalWindowPlacement);

            DialogResult = false;
            Close();
        }

        private void CommandTypeCombo_SelectionChanged(
            object sender,
            Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (!_commandUiReady || _isSyncingCommandUi || CommandTypeCombo.SelectedItem == null)
                return;

            var selectedKind = GetSelectedCommandKind();
            var currentValue = CommandPathTextBox.Text?.Trim() ?? string.Empty;
            var wasDefaultValue =
                string.IsNullOrWhiteSpace(currentValue) ||
                global::lanneren.Models.TrayShortcutCommandHelper.IsPlaceholderValue(_currentCommandKind, currentValue);

            UpdateCommandUiForKind(selectedKind);

            if (wasDefaultValue)
            {
                _isSyncingCommandUi = true;
                 CommandPathTextBox.Text = string.Empty;
                _isSyncingCommandUi = false;
            }
        }


        private void CommandPathTextBox_TextChanged(
            object sender,
            Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
        {
        }

        private void UrlBrowserModeCombo_SelectionChanged(
            object sender,
            Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
        }

        private void UrlBrowserCombo_SelectionChanged(
            object sender,
            Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (!_commandUiReady || _isSyncingCommandUi)
                return;

            if (GetSelectedCommandKind() != global::lanneren.Models.TrayShortcutCommandKind.Url)
                return;

            if (!string.IsNullOrWhiteSpace(Shortcut.IconPath) || _iconLockedByUser)
                return;

            var selected = UrlBrowserCombo.SelectedItem as global::lanneren.Core.TrayInstalledBrowserOption;
            var iconPath = global::lanneren.Core.TrayShortcutIconHelper.TryGetDefaultUrlIconPath(
                selected != null ? selected.ExecutablePath : Shortcut.UrlBrowserExecutable);

            if (!string.IsNullOrWhiteSpace(iconPath))
                Shortcut.IconPath = iconPath;
        }

        private static string GetValueLabelForKind(
            global::lanneren.Models.TrayShortcutCommandKind kind)
        {
            return kind switch
            {
                global::lanneren.Models.TrayShortcutCommandKind.Folder =>
                    global::lanneren.Properties.Langs.lang.tray_setting_window_short_value_folder,

                global::lanneren.Models.TrayShortcutCommandKind.Url =>
                    global::lanneren.Properties.Langs.lang.tray_setting_window_short_value_url,

                global::lanneren.Models.TrayShortcutCommandKind.Shell =>
                    global::lanneren.Properties.Langs.lang.tray_setting_window_short_value_shell,

                global::lanneren.Models.TrayShortcutCommandKind.Steam =>
                    global::lanneren.Properties.Langs.lang.tray_setting_window_short_value_steam,

                global::lanneren.Models.TrayShortcutCommandKind.Epic =>
                    global::lanneren.Properties.Langs.lang.tray_setting_window_short_value_epic,

                _ =>
                    global::lanneren.Properties.Langs.lang.tray_setting_window_short_value_exe
            };
        }

        private static string GetHintForKind(
            global::lanneren.Models.TrayShortcutCommandKind kind)
        {
            return kind switch
            {
                global::lanneren.Models.TrayShortcutCommandKind.Folder =>
                    global::lanneren.Properties.Langs.lang.tray_setting_window_short_hint_folder,

                global::lanneren.Models.TrayShortcutCommandKind.Url =>
                    global::lanneren.Properties.Langs.lang.tray_setting_window_short_hint_url,

                global::lanneren.Models.TrayShortcutCommandKind.Shell =>
                    global::lanneren.Properties.Langs.lang.tray_setting_window_short_hint_shell,

                global::lanneren.Models.TrayShortcutCommandKind.Steam =>
                    global::lanneren.Properties.Langs.lang.tray_setting_window_short_hint_steam,

                global::lanneren.Models.TrayShortcutCommandKind.Epic =>
                    global::lanneren.Properties.Langs.lang.tray_setting_window_short_hint_epic,

                _ =>
                    global::lanneren.Properties.Langs.lang.tray_setting_window_short_hint_exe
            };
        }

        private async System.Threading.Tasks.Task ShowMessageAsync(string title, string message)
        {
            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = RootBorder.XamlRoot
            };
            await dialog.ShowAsync();
        }

        private void Minimize_func(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (base.AppWindow.Presenter is global::Microsoft.UI.Windowing.OverlappedPresenter p)
                p.Minimize();
        }

        private void Exit_func(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => Save_Click(sender, e);

        private void AppWindow_Closing(
            global::Microsoft.UI.Windowing.AppWindow sender,
            global::Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
        {
            if (DialogResult.HasValue) return;

            if (string.IsNullOrWhiteSpace(Shortcut.Name))
            {
                args.Cancel = true;
                var title = _lang == "pl-PL" ? "Błąd walidacji" : "Validation Error";
                var message = _lang == "pl-PL" ? "Nazwa skrótu nie może być pusta." : "Shortcut name cannot be empty.";
                _ = ShowMessageAsync(title, message);
                return;
            }

            ApplyDisplayValueToShortcut();

            if (Shortcut.WindowPlacement.Enabled && Shortcut.WindowPlacement.MonitorIndex <= 0)
                Shortcut.WindowPlacement.MonitorIndex = 1;

            DialogResult = true;
        }
    }
}

#pragma warning restore CS0105
#pragma warning restore CS0108
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS0414
#pragma warning restore CS1573
#pragma warning restore CS8019
#pragma warning restore CS8305
