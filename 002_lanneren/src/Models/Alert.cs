using System.ComponentModel;

namespace lanneren.Models;

/// <summary>
/// A server alert shown in the Alerts carousel, with Polish and English texts.
/// </summary>
public sealed class Alert : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _polish;

    public string ID { get; set; }
    public string Id { get => ID; set => ID = value; }
    public string TitlePl { get; set; }
    public string TitleEn { get; set; }
    public string AboutPl { get; set; }
    public string AboutEn { get; set; }
    public string UrlPl { get; set; }
    public string UrlEn { get; set; }
    public string BackgroundImageUrl { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }

    public string DisplayTitle => _polish ? TitlePl : TitleEn;
    public string DisplayAbout => _polish ? AboutPl : AboutEn;
    public string DisplayUrl => _polish ? UrlPl : UrlEn;
    public bool HasUrl => !string.IsNullOrWhiteSpace(DisplayUrl);

    /// <summary>
    /// Picks the Polish texts for a "pl" language code, the English ones for any other.
    /// </summary>
    public void SetLanguage(string langCode)
    {
        _polish = langCode != null && langCode.StartsWith("pl", StringComparison.OrdinalIgnoreCase);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
