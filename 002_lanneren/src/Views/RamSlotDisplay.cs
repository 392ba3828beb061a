/*
 * Exposes TemperatureText and raises PropertyChanged only when its value actually changes, so
 * bound views refresh on real updates.
 */
using System.ComponentModel;

namespace lanneren.Views
{
    public partial class RamSlotDisplay : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged; string _temperatureText;
        public string TemperatureText
        {
            get => _temperatureText;
            set
            {
                // Setting the same text again returns early and sends no notification.
                if (_temperatureText == value) return;
                _temperatureText = value;
                OnPropertyChanged(nameof(TemperatureText));
            }
        }

        private void OnPropertyChanged(string v)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v));
        }
    }
}
