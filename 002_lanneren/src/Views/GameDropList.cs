/*
 * Provides a themed dropdown: a Button that shows the selected item's text beside a chevron and
 * opens a MenuFlyout listing the items added through AddItem. Item text and tag pairs live in a
 * list that runs parallel to the menu items, and each menu item's click routes its captured index
 * through SetSelectedIndex, which updates the label and can raise SelectionChanged. A requested
 * index is pinned even before that many items exist, so a later AddItem applies it without raising
 * the event. Item clicks only count while the flyout is open or just closing, and colors come from
 * application resources with fixed RGB fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Control = Microsoft.UI.Xaml.Controls.Control;
using Microsoft.UI.Text;
using GridLength = Microsoft.UI.Xaml.GridLength;
using GridUnitType = Microsoft.UI.Xaml.GridUnitType;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using Brush = Microsoft.UI.Xaml.Media.Brush;

namespace lanneren.Views;

/// <summary>
/// Themed dropdown built over a themed MenuFlyout.
/// Public API mirrors the subset of ComboBox the pages use:
/// AddItem(...), SelectedIndex, SelectedText / SelectedTag,
/// SelectionChanged event.
/// </summary>
public sealed class GameDropList : Button
{
    /// <summary>
    /// Set on Opening and reset after Closed, so item clicks outside the flyout's open window are
    /// ignored.
    /// </summary>
    private bool _acceptItemClick;

    private readonly List<(string Text, object Tag)> _items = new();
    private readonly MenuFlyout _menu = new();
    private readonly TextBlock _label = new();
    private int _selectedIndex = -1;
    /// <summary>
    /// Last index passed to SetSelectedIndex, kept even when it is beyond the current item count;
    /// -1 means none.
    /// </summary>
    private int _pinnedIndex = -1;

    public GameDropList()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Center;
        Background = Sw("SwCardHiBrush", 22, 22, 22);
        BorderBrush = Sw("SwCtlLineBrush", 74, 81, 90);
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(14, 7, 14, 7);
        MinHeight = 34;
        Foreground = Sw("SwFgBrush", 232, 232, 238);
        UseSystemFocusVisuals = false;

        Flyout = _menu;
        _menu.Opening += (_, _) => _acceptItemClick = true;
        // The reset is queued to a later dispatcher turn, so clicks still handled in the current
        // turn after Closed are accepted; with no dispatcher it is reset at once.
        _menu.Closed += (_, _) =>
        {
            var dq = DispatcherQueue;
            if (dq is null) { _acceptItemClick = false; return; }
            dq.TryEnqueue(() => _acceptItemClick = false);
        };
        _menu.Placement = FlyoutPlacementMode.Bottom;
        _menu.ShouldConstrainToRootBounds = true;
        _menu.LightDismissOverlayMode = LightDismissOverlayMode.Off;
        _menu.MenuFlyoutPresenterStyle = BuildPresenterStyle();

        PointerEntered += (_, _) => { BorderBrush = Sw("SwLineBrush", 74, 81, 90); };
        PointerExited += (_, _) => { BorderBrush = Sw("SwCtlLineBrush", 74, 81, 90); };

        Loaded += (_, _) =>
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
        };

        // The label takes the star column and trims with an ellipsis, and the chevron keeps its
        // natural width on the right.
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _label.Foreground = Sw("SwFgBrush", 232, 232, 238);
        _label.FontSize = 12;
        _label.FontWeight = FontWeights.SemiBold;
        _label.TextTrimming = TextTrimming.CharacterEllipsis;
        _label.VerticalAlignment = VerticalAlignment.Center;

        var chev = new TextBlock
        {
            Text = "\uE70D",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 11,
            Foreground = Sw("SwMutedBrush", 168, 168, 176),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(chev, 1);

        content.Children.Add(_label);
        content.Children.Add(chev);
        Content = content;
    }

    /// <summary>
    /// Ends the click window early, so any item click before the queued post-close reset is
    /// dropped.
    /// </summary>
    public void SuppressClosedPick() => _acceptItemClick = false;

    public int ItemCount => _items.Count;

    public int SelectedIndex
    {
        get => _selectedIndex;
        set => SetSelectedIndex(value, raise: true);
    }

    /// <summary>
    /// Returns an empty string when nothing is selected, which also blanks the label.
    /// </summary>
    public string SelectedText =>
        _selectedIndex >= 0 && _selectedIndex < _items.Count ? _items[_selectedIndex].Text : "";

    public object? SelectedTag =>
        _selectedIndex >= 0 && _selectedIndex < _items.Count ? _items[_selectedIndex].Tag : null;

    public event EventHandler? SelectionChanged;

    public void ClearItems()
    {
        _items.Clear();
        _menu.Items.Clear();
        _selectedIndex = -1;
        _pinnedIndex = -1;
        _label.Text = "";
    }

    /// <summary>
    /// The menu item's Tag and the captured idx both hold the item's position in _items.
    /// </summary>
    public void AddItem(string text, object? tag = null)
    {
        int idx = _items.Count;
        _items.Add((text, tag));

        var item = new MenuFlyoutItem
        {
            Text = text,
            Tag = idx,
            Foreground = Sw("SwFgBrush", 232, 232, 238),
        };
        item.Click += (_, _) =>
        {
            if (!_acceptItemClick)
                return;
            SetSelectedIndex(idx, raise: true);
        };
        _menu.Items.Add(item);

        // Example: with index 3 pinned and three items present, adding the fourth item (idx 3)
        // selects index 3 without raising SelectionChanged. With nothing selected or pinned, the
        // first item added becomes the selection, also without raising it.
        if (_pinnedIndex >= 0 && _pinnedIndex < _items.Count && _selectedIndex != _pinnedIndex)
        {
            SetSelectedIndex(_pinnedIndex, raise: false);
        }
        else if (_selectedIndex < 0 && _pinnedIndex < 0)
        {
            SetSelectedIndex(0, raise: false);
        }
    }

    public string GetText(int index)
        => index >= 0 && index < _items.Count ? _items[index].Text : "";

    /// <summary>
    /// Values below -1 are ignored, -1 clears the selection, and an index past the end is only
    /// pinned. Reselecting the current index just refreshes the label, so SelectionChanged fires
    /// only on a real change when raise is true.
    /// </summary>
    public void SetSelectedIndex(int index, bool raise)
    {
        if (index < -1)
            return;
        _pinnedIndex = index;
        if (index >= _items.Count)
            return;
        if (index == _selectedIndex)
        {
            UpdateLabel();
            return;
        }

        _selectedIndex = index;
        UpdateLabel();
        if (raise)
            SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateLabel()
        => _label.Text = SelectedText;

    /// <summary>
    /// Gives the flyout's presenter the same border, corner radius and themed colors as the button.
    /// </summary>
    private static Style BuildPresenterStyle()
    {
        var style = new Style(typeof(MenuFlyoutPresenter));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Sw("SwPopupBrush", 22, 22, 22)));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Sw("SwLineBrush", 42, 42, 42)));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(10)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6)));
        return style;
    }

    /// <summary>
    /// Uses the application resource under key when it is a Brush, otherwise builds a new opaque
    /// brush from r, g and b on each call.
    /// </summary>
    private static Brush Sw(string key, byte r, byte g, byte b)
    {
        if (Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Brush br)
            return br;
        return new SolidColorBrush(Color.FromArgb(255, r, g, b));
    }
}
