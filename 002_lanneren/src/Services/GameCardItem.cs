/*
 * A bindable game tile. Catalog fields are plain settable properties. The image paths and the
 * optimize state raise PropertyChanged, so a bound view redraws only those. The optimize state
 * drives three show flags, and at most one of them is true. CloneWithDate copies a tile with a
 * different date.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Properties.Langs;

namespace lanneren.Services;

public sealed partial class GameCardItem : System.ComponentModel.INotifyPropertyChanged
{
    private string _imagePath;
    private string _bannerPath;
    private string _iconPath;
    private lanneren.Services.GameOptKind _optKind;

    public string Id { get; set; }
    public string Name { get; set; }
    public string Exe { get; set; }
    public string Functions { get; set; }
    public string PathNeed { get; set; }
    public string PathNeedSteam { get; set; }
    public string Date { get; set; }
    public bool IsNew { get; set; }
    public bool IsComingSoon { get; set; }

    /// <summary>
    /// These badge texts are read on each get and raise no PropertyChanged here, so a bound view
    /// will not see a language change without rebinding.
    /// </summary>
    public string NewBadgeText => lanneren.Properties.Langs.lang.NewBadge;

    public string ComingSoonBadgeText => lanneren.Properties.Langs.lang.ComingSoonBadge;

    public string OpenButtonText => lanneren.Properties.Langs.lang.Show;

    public lanneren.Services.GameOptKind OptKind => _optKind;
    /// <summary>
    /// DoneUnknown shows the same current marker as Current.
    /// </summary>
    public bool OptShowCurrent =>
        _optKind == lanneren.Services.GameOptKind.Current
     || _optKind == lanneren.Services.GameOptKind.DoneUnknown;

    public bool OptShowStale => _optKind == lanneren.Services.GameOptKind.Stale;
    public bool OptShowNever => _optKind == lanneren.Services.GameOptKind.Never;

    /// <summary>
    /// Does nothing when the kind is unchanged. Otherwise it notifies OptKind and all three derived
    /// flags, because they have no setters of their own; any new derived flag must be notified here
    /// too.
    /// </summary>
    public void SetOptKind(lanneren.Services.GameOptKind kind)
    {
        if (_optKind == kind) return;
        _optKind = kind;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OptKind)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OptShowCurrent)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OptShowStale)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OptShowNever)));
    }

    /// <summary>
    /// Each path setter skips equal values, so rebinding the same path raises no redundant
    /// notification.
    /// </summary>
    public string IconPath
    {
        get => _iconPath;
        set
        {
            if (_iconPath == value) return;
            _iconPath = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IconPath)));
        }
    }

    public string ImagePath
    {
        get => _imagePath;
        set
        {
            if (_imagePath == value) return;
            _imagePath = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ImagePath)));
        }
    }

    public string BannerPath
    {
        get => _bannerPath;
        set
        {
            if (_bannerPath == value) return;
            _bannerPath = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(BannerPath)));
        }
    }

    /// <summary>
    /// The copy gets no event subscribers, so the setter notifications fired by the initializer
    /// reach no one.
    /// </summary>
    public GameCardItem CloneWithDate(string date)
    {
        var c = new GameCardItem
        {
            Id = Id,
            Name = Name,
            Exe = Exe,
            Functions = Functions,
            PathNeed = PathNeed,
            PathNeedSteam = PathNeedSteam,
            Date = date,
            IsNew = IsNew,
            IsComingSoon = IsComingSoon,
            IconPath = IconPath,
            ImagePath = ImagePath,
            BannerPath = BannerPath
        };
        // The opt kind is copied through SetOptKind because OptKind has no setter.
        c.SetOptKind(_optKind);
        return c;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
