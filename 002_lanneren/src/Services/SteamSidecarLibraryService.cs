/*
 * Holds one matched game's details as mutable strings, with PaywallCatalogMatch carrying a
 * read-only list of them. Only ImagePath raises PropertyChanged, so bound views refresh when the
 * image path is set, while the other properties change silently.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace lanneren.Services;

public sealed class PaywallMatchedGame : INotifyPropertyChanged
{
    private string _imagePath = "";
    private string _memid = "";
    private string _name = "";
    private string _serverName = "";
    private string _quality = "";

    /// <summary>
    /// Setters turn null into "", so these properties never return null.
    /// </summary>
    public string memid { get => _memid; set => _memid = value ?? ""; }
    public string name { get => _name; set => _name = value ?? ""; }
    public string ServerName { get => _serverName; set => _serverName = value ?? ""; }
    public string quality { get => _quality; set => _quality = value ?? ""; }
    /// <summary>The catalogue entry it matched (PaywallCatalogMatchService); Name is <see cref="name"/>.</summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// Name reads and writes through name, so both share _name and setting either changes the
    /// other.
    /// </summary>
    public string Name { get => name; set => name = value; }
    public string ImageUrl { get; set; } = "";
    public string BannerUrl { get; set; } = "";
    public string ImagePath
    {
        get => _imagePath;
        set
        {
            // An unchanged value returns early, so no event fires.
            if (_imagePath == value) return;
            _imagePath = value ?? "";
            OnPropertyChanged(nameof(ImagePath));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public sealed partial class PaywallCatalogMatch
{
    /// <summary>
    /// Defaults to an empty array, so Games is non-null unless an initializer assigns null.
    /// </summary>
    public IReadOnlyList<PaywallMatchedGame> Games { get; init; } = System.Array.Empty<PaywallMatchedGame>();
}
