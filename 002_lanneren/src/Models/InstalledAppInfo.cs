using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace lanneren.Models
{
    /// <summary>
    /// Only IconPath (with HasIcon and NoIconVisibility, which follow it) raises change notifications;
    /// changes to the other properties are not pushed to bound views.
    /// </summary>
    public class InstalledAppInfo : INotifyPropertyChanged
    {
        private string _iconPath;

        public string DisplayName { get; set; }
        public string InstallLocation { get; set; }
        public string ExecutablePath { get; set; }

        public string IconPath
        {
            get => _iconPath;
            set
            {
                // Equal values return before raising PropertyChanged, so assigning the same path
                // again makes bound views do no icon refresh; string equality compares contents,
                // and two nulls also count as equal.
                if (_iconPath == value)
                {
                    return;
                }
                _iconPath = value;
                OnPropertyChanged(nameof(IconPath));
                OnPropertyChanged(nameof(HasIcon));
                OnPropertyChanged(nameof(NoIconVisibility));
            }
        }

        public bool HasIcon => !string.IsNullOrEmpty(_iconPath);
        public Microsoft.UI.Xaml.Visibility NoIconVisibility => HasIcon ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

        public string RegistryKeyName { get; set; }
        public nint IconHandle { get; set; }
        public string DisplayVersion { get; set; }
        /// <summary>The install folder when it exists on disk, else empty.</summary>
        public string PackageFolder { get; set; } = "";
        /// <summary>Where the entry was found: "Registry", "Steam", "Epic Games", "GOG Galaxy", "UWP Store".</summary>
        public string SourceType { get; set; } = "Registry";
        /// <summary>Command-line arguments for the app's start command (a macro made from it keeps them).</summary>
        public string? Arguments { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
