/*
 * Holds apps matched against a catalog; each entry raises change notification only for its image
 * path, so a bound view can refresh the image when it is set after creation.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace lanneren.Services;

public sealed partial class PaywallMatchedApp : INotifyPropertyChanged
{
    private string _imagePath;

    public string DisplayName { get; set; }

    public string ImagePath
    {
        get => _imagePath;
        set
        {
            // Comparing first means that assigning the same path raises no event.
            if (_imagePath != value)
            {
                _imagePath = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImagePath)));
            }
        }
    }

    public string ResolvedName { get; set; }
    public string ResolvedPublisher { get; set; }
    public string ResolvedVersion { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;
}

public sealed class PaywallAppCatalogMatch
{
    /// <summary>
    /// Starts as an empty array, so the list can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<PaywallMatchedApp> MatchedApps { get; set; } = System.Array.Empty<PaywallMatchedApp>();
}
