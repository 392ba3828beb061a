using System.ComponentModel;

namespace lanneren.Models;

/// <summary>
/// One row of the DNS ping list: a server and whether it answered fastest.
/// </summary>
public sealed class DnsPingResult : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _isBest;

    public string DnsServer { get; set; } = string.Empty;

    public bool IsBest
    {
        get => _isBest;
        set
        {
            if (_isBest == value) return;
            _isBest = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBest)));
        }
    }
}
