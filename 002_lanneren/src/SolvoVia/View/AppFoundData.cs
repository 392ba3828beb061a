using System;
using System.ComponentModel;

namespace lanneren.SolvoVia.View
{
    public class AppFoundData : INotifyPropertyChanged
    {
        private string _imagePath;
        private string _fileVersion;
        private string _fileDescription;
        private string _legalCopyright;
        private bool _isCompleteScan;
        private bool _databaseAvailable;
        /// <summary>
        /// Optional callback run after a change to any property except ImagePath; the
        /// null-conditional calls make an unset callback a no-op.
        /// </summary>
        private Action _dataChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public string ImagePath
        {
            get { return _imagePath; }
            set
            {
                // String == compares content, so assigning an equal string, or null over null,
                // raises nothing.
                if (_imagePath == value)
                {
                    return;
                }

                _imagePath = value;
                // ImagePath raises only PropertyChanged and skips the _dataChanged callback that
                // the other setters run.
                OnPropertyChanged("ImagePath");
            }
        }

        public string FileVersion
        {
            get { return _fileVersion; }
            set
            {
                if (_fileVersion == value)
                {
                    return;
                }

                _fileVersion = value;
                OnPropertyChanged("FileVersion");
                // The callback fires after PropertyChanged, with the new value already stored in
                // the field.
                _dataChanged?.Invoke();
            }
        }

        public string FileDescription
        {
            get { return _fileDescription; }
            set
            {
                if (_fileDescription == value)
                {
                    return;
                }

                _fileDescription = value;
                OnPropertyChanged("FileDescription");
                _dataChanged?.Invoke();
            }
        }

        public string LegalCopyright
        {
            get { return _legalCopyright; }
            set
            {
                if (_legalCopyright == value)
                {
                    return;
                }

                _legalCopyright = value;
                OnPropertyChanged("LegalCopyright");
                _dataChanged?.Invoke();
            }
        }

        public bool IsCompleteScan
        {
            get { return _isCompleteScan; }
            set
            {
                if (_isCompleteScan == value)
                {
                    return;
                }

                _isCompleteScan = value;
                OnPropertyChanged("IsCompleteScan");
                _dataChanged?.Invoke();
            }
        }

        public bool DatabaseAvailable
        {
            get { return _databaseAvailable; }
            set
            {
                if (_databaseAvailable == value)
                {
                    return;
                }

                _databaseAvailable = value;
                OnPropertyChanged("DatabaseAvailable");
                _dataChanged?.Invoke();
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copying the event to a local before the null check means that a handler removed on
            // another thread between the check and the call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
