namespace lanneren.Views
{
    /// <summary>
    /// What the About page's memory slot shows besides the temperature: slot number and name,
    /// size, speed, model, whether a module sits in it, and the tooltip. The number can change
    /// when a DIMM temperature reading is matched to the slot, and the speed takes the live RAM
    /// clock each frame, so both notify.
    /// </summary>
    public partial class RamSlotDisplay
    {
        private int _slotNumber;
        private string _slotNumberText;
        private string _displayMhz;

        public int SlotNumber
        {
            get => _slotNumber;
            set
            {
                if (_slotNumber == value) return;
                _slotNumber = value;
                OnPropertyChanged(nameof(SlotNumber));
            }
        }

        public string SlotNumberText
        {
            get => _slotNumberText;
            set
            {
                if (_slotNumberText == value) return;
                _slotNumberText = value;
                OnPropertyChanged(nameof(SlotNumberText));
            }
        }

        public string SlotName { get; set; }

        public string DisplayGb { get; set; }

        public string DisplayMhz
        {
            get => _displayMhz;
            set
            {
                if (_displayMhz == value) return;
                _displayMhz = value;
                OnPropertyChanged(nameof(DisplayMhz));
            }
        }

        public string Model { get; set; }

        public bool IsInstalled { get; set; }

        public string TooltipText { get; set; }
    }
}
