using System.Collections.ObjectModel;
using System.ComponentModel;
using LibreHardwareMonitor.Hardware;

namespace lanneren.Views
{
    /// <summary>
    /// One row of the sensor tree. Expansion and visibility changes notify both the row's bindings
    /// and all layout listeners.
    /// </summary>
    public partial class HardwareMonitorNode : INotifyPropertyChanged
    {
        /// <summary>
        /// This event is static, so every subscriber hears changes from every node in every tree.
        /// </summary>
        public static event Action TreeLayoutChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        private readonly ObservableCollection<HardwareMonitorNode> _children;

        private bool _isExpanded;

        private bool _isVisibleInTree;

        private string _statsText;

        private string _valueText;

        public ObservableCollection<HardwareMonitorNode> Children => _children;

        public string Name { get; set; } = string.Empty;

        public string IconKey { get; set; }

        public bool HasIcon => !string.IsNullOrEmpty(IconKey);

        public bool IsSensorNode { get; set; }

        public ISensor Sensor { get; set; }

        public string HardwareIdentifier { get; set; }

        public bool IsHardwareNode { get; set; }

        public string SensorIdentifier { get; set; }

        public bool HasChildren => Children.Count > 0;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value)
                    return;
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
                // Expanding or collapsing changes how many rows show, so the tree layout is
                // recalculated.
                NotifyTreeLayoutChanged();
            }
        }

        public bool IsVisibleInTree
        {
            get => _isVisibleInTree;
            set
            {
                if (_isVisibleInTree == value)
                    return;
                _isVisibleInTree = value;
                OnPropertyChanged(nameof(IsVisibleInTree));
                NotifyTreeLayoutChanged();
            }
        }

        public string StatsText
        {
            get => _statsText;
            set
            {
                if (_statsText == value)
                    return;
                // A null value is stored as an empty string.
                _statsText = value ?? string.Empty;
                OnPropertyChanged(nameof(StatsText));
            }
        }

        public string ValueText
        {
            get => _valueText;
            set
            {
                if (_valueText == value)
                    return;
                _valueText = value ?? string.Empty;
                OnPropertyChanged(nameof(ValueText));
            }
        }

        public HardwareMonitorNode()
        {
            _children = new ObservableCollection<HardwareMonitorNode>();
        }

        public static void NotifyTreeLayoutChanged()
        {
            if (_layoutSuspended > 0) { _layoutPending = true; return; }
            TreeLayoutChanged?.Invoke();
        }

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
