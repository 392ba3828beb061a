/*
 * A bindable list entry pairs a process name and icon with two timer flags. Each setter raises
 * PropertyChanged only when the value actually changes, so bound views refresh without redundant
 * notifications.
 */
using System.ComponentModel;
using System.Media;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32.TaskScheduler;
using lanneren;

namespace lanneren.Models
{
    public class ProcessListEntryItem : INotifyPropertyChanged
    {
        private string _processName;
        private ImageSource _iconSource;
        private bool _timerEnabled;
        private bool _isTimerProfile;
        /// <summary>
        /// Stays null until a binding or other listener subscribes, and OnPropertyChanged then
        /// raises nothing.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public string ProcessName
        {
            get => _processName;
            set
            {
                // Strings compare by value, so reassigning equal text raises no event.
                if (_processName != value)
                {
                    _processName = value;
                    OnPropertyChanged(nameof(ProcessName));
                }
            }
        }

        public ImageSource IconSource
        {
            get => _iconSource;
            set
            {
                // ImageSource compares by reference, so a new but identical image still notifies.
                if (_iconSource != value)
                {
                    _iconSource = value;
                    OnPropertyChanged(nameof(IconSource));
                }
            }
        }

        public bool TimerEnabled
        {
            get => _timerEnabled;
            set
            {
                if (_timerEnabled != value)
                {
                    _timerEnabled = value;
                    OnPropertyChanged(nameof(TimerEnabled));
                }
            }
        }

        public bool IsTimerProfile
        {
            get => _isTimerProfile;
            set
            {
                if (_isTimerProfile != value)
                {
                    _isTimerProfile = value;
                    OnPropertyChanged(nameof(IsTimerProfile));
                }
            }
        }

        /// <summary>
        /// Each caller passes its name via nameof, so renaming a property keeps its notification in
        /// step.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
