/*
 * Models the tiles of the app-optimization page and handles three of its buttons. Two bindable
 * item types hold an app's id, name, image paths and badge text. Only their image-path setters
 * raise PropertyChanged, so images can arrive after a tile is bound while other fields are read
 * once. The page handlers act on the app held in _selected: one resolves its install folder on a
 * worker thread and then refreshes the folder and backup UI, one launches it through Addons behind
 * a flag, and one runs the trial flow before reapplying the license gate.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Engine;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using lanneren.Properties;
using lanneren.Properties.Langs;
using System.Diagnostics.Eventing.Reader;
using lanneren.Models;
using System.Management;

namespace lanneren.Views
{
    public sealed class AppsListDataSimple : INotifyPropertyChanged
    {
        private string? _iconPath;
        private string? _bannerPath;
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? IconPath
        {
            get => _iconPath;
            set
            {
                // Equal values return early, so setting the same path again raises no notification
                // and bound images are not reloaded.
                if (_iconPath == value) return;
                _iconPath = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconPath)));
            }
        }
        public string? BannerPath
        {
            get => _bannerPath;
            set
            {
                if (_bannerPath == value) return;
                _bannerPath = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BannerPath)));
            }
        }
        public string? LaunchImageUrl { get; set; }
        public string? Exe { get; set; }
        public string? Function { get; set; }
        public string? PathNeed { get; set; }
        public bool IsComingSoon { get; set; }
        public bool IsNew { get; set; }
        public Action? OnClick { get; set; }
        public string NewBadgeText => lang.NewBadge;
        public string ComingSoonBadgeText => lang.ComingSoonBadge;
        public string ActionText => LangExtension.Get("apps_open");
        /// <summary>
        /// IsNew takes precedence over IsComingSoon, so an item with both flags true shows the new
        /// badge; with neither flag set the text is empty.
        /// </summary>
        public string DetectedText => IsNew ? NewBadgeText : (IsComingSoon ? ComingSoonBadgeText : "");
        public event PropertyChangedEventHandler? PropertyChanged;
    }
    public sealed class AppFoundData : INotifyPropertyChanged
    {
        private string? _imagePath;
        private string? _iconPath;
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? ImageUrl { get; set; }
        public string? IconPath
        {
            get => _iconPath;
            set
            {
                if (_iconPath == value) return;
                _iconPath = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconPath)));
            }
        }
        public string? ImagePath
        {
            get => _imagePath;
            set
            {
                if (_imagePath == value) return;
                _imagePath = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImagePath)));
            }
        }
        public bool IsComingSoon { get; set; }
        public bool IsNew { get; set; }
        public Action? OnClick { get; set; }
        public string NewBadgeText => lang.NewBadge;
        public string ComingSoonBadgeText => lang.ComingSoonBadge;
        public string ActionText => LangExtension.Get("apps_open");
        /// <summary>
        /// A missing resource key makes GetString return null, which becomes empty text here.
        /// </summary>
        public string DetectedText => lang.ResourceManager.GetString("apps_detected") ?? "";
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public sealed partial class OptimizeAppsV: UserControl, IDisposable, ITrayRestorable
    {        
        private async void BackupFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;

            // Task.Run keeps the install-folder lookup off the UI thread; a null Id or Name is
            // passed as an empty string.
            string installFolder = await Task.Run(() => _games.GetInstallFolder(_selected.Id ?? "", "set", "app", _selected.Name ?? ""));
            // Runs only after the lookup has finished, so the refresh follows the folder step.
            await RefreshInstallFolderAndBackupUiAsync();
        }

        private async void AppStart_Click(object sender, RoutedEventArgs e)
        {
            // _lockAppStart makes clicks that arrive while a launch is being awaited return at
            // once; an empty or whitespace start command also does nothing.
            if (_selected == null || _lockAppStart) return;
            if (string.IsNullOrWhiteSpace(_appStartCommand)) return;
            _lockAppStart = true;
            try
            {
                Addons a = new();
                await a.StartApp(_selected.Name ?? "", _selected.Exe ?? "", _appStartCommand, false, null, null, TrayUrlBrowserMode.ReuseTab);
            }
            finally
            {
                // Clearing the flag in finally keeps a throwing StartApp from leaving launches
                // blocked for good.
                _lockAppStart = false;
            }
        }

        private async void BTNTrial_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Functions fn = new();
                await fn.BTNTrial();
            }
            catch { }
            // Runs whether BTNTrial succeeded or threw, since the empty catch absorbs any failure,
            // so the gate UI is reapplied either way.
            ApplyLicenseGateUi();
        }
    }
}
