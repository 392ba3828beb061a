using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace lanneren.Views
{
    /// <summary>
    /// What one SensorTreeRow paints for the node: indent, accent bar, glyph, title style, badge and
    /// the value / min / max columns. The columns that change while the row lives notify.
    /// </summary>
    public partial class HardwareMonitorNode
    {
        private string _minText;

        private string _maxText;

        private Brush _valueForeground;

        /// <summary>Indent level, set when the tree is flattened into rows.</summary>
        public int Depth { get; set; }

        public SolidColorBrush AccentBrush { get; set; }

        /// <summary>Only rows that hold children (hardware and category headers) show the accent bar.</summary>
        public bool ShowAccent => AccentBrush is not null && !IsSensor;

        public string Glyph => HardwareMonitorDisplay.Glyph(IconKey ?? "");

        /// <summary>A sensor row takes its accent for the glyph and title; headers keep the theme colour.</summary>
        public Brush TitleForeground => IsSensor && AccentBrush is not null ? AccentBrush : null;

        public FontWeight TitleFontWeight => IsSensor ? FontWeights.Normal : FontWeights.SemiBold;

        public string Badge { get; set; }

        public bool IsSensor { get; set; }

        public Brush ValueForeground
        {
            get => _valueForeground;
            set
            {
                if (ReferenceEquals(_valueForeground, value))
                    return;
                _valueForeground = value;
                OnPropertyChanged(nameof(ValueForeground));
            }
        }

        public string MinText
        {
            get => _minText;
            set
            {
                if (_minText == value)
                    return;
                _minText = value ?? string.Empty;
                OnPropertyChanged(nameof(MinText));
            }
        }

        public string MaxText
        {
            get => _maxText;
            set
            {
                if (_maxText == value)
                    return;
                _maxText = value ?? string.Empty;
                OnPropertyChanged(nameof(MaxText));
            }
        }
    }
}
