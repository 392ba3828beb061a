using System;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;

namespace lanneren.Models;

/// <summary>
/// Represents a group of tray items with optional sub-menus.
/// </summary>
public sealed class TrayGroup : TrayItemBase
{
    /// <summary>
    /// Readonly so the collection instance is never replaced; callers change its contents instead.
    /// </summary>
    private readonly ObservableCollection<ITrayItem> _children = new();

    public static string DefaultGroupIconMsAppx = "ms-appx:///Assets/TrayIcons/default-group.ico";

    /// <summary>
    /// Default submenu icon.
    /// </summary>
    public static string DefaultSubMenuIconMsAppx = "ms-appx:///Assets/TrayIcons/submenu-icon.svg";

    public override bool IsGroup => true;

    public override ObservableCollection<ITrayItem> Children => _children;

    protected override string DefaultIconPath => IsSubMenuGroup ? DefaultSubMenuIconMsAppx : DefaultGroupIconMsAppx;

    /// <summary>
    /// True when the group opens as a submenu; false when its row launches every child.
    /// </summary>
    [JsonIgnore]
    public bool IsSubMenuGroup
    {
        get => MenuBehavior == TrayGroupMenuBehavior.SubMenu;
        set => MenuBehavior = value ? TrayGroupMenuBehavior.SubMenu : TrayGroupMenuBehavior.LaunchAll;
    }

    public override void RefreshWindowPlacementBindings()
    {
        foreach (var child in _children)
            (child as TrayItemBase)?.RefreshWindowPlacementBindings();
    }

    
    #region Menu Behavior
    
    private TrayGroupMenuBehavior _menuBehavior = TrayGroupMenuBehavior.ShowItemsInline;
    
    /// <summary>
    /// How this tray group displays its menu items in the context menu.
    /// </summary>
    [JsonPropertyName("menuBehavior")]
    public TrayGroupMenuBehavior MenuBehavior
    {
        get => _menuBehavior;
        set
        {
            // Notify only on a real change so bound UI does not refresh for repeated assignments.
            if (_menuBehavior != value)
            {
                _menuBehavior = value;
                OnPropertyChanged(nameof(MenuBehavior));
                OnPropertyChanged(nameof(IsSubMenuGroup));
                OnPropertyChanged(nameof(EffectiveIconPath));
            }
        }
    }
    
    private int _launchDelayMs = 0;
    /// <summary>
    /// Delay in milliseconds before showing menu items after hovering over the tray group.
    /// 0 = Instant display (default). Clamped to 0-3000ms.
    /// </summary>
    [JsonPropertyName("launchDelayMs")]
    public int LaunchDelayMs
    {
        get => _launchDelayMs;
        set
        {
            // Math.Min caps at 3000 first, then Math.Max lifts negatives to 0, so -50 stores 0 and
            // 5000 stores 3000; a JSON value out of range is clamped the same way on load.
            var clampedValue = Math.Max(0, Math.Min(value, 3000));
            // Compared after clamping, so setting 4000 while 3000 is stored raises no change
            // notification.
            if (_launchDelayMs != clampedValue)
            {
                _launchDelayMs = clampedValue;
                OnPropertyChanged(nameof(LaunchDelayMs));
            }
        }
    }
    
    #endregion
}
