/*
 * Switches the tools page between rows with descriptions and a grid of tiles, and saves the chosen
 * mode to a small text file. In tile mode each visible row of the four tool lists becomes a button
 * that takes the row's real icon element and copies its title and badges. Each taken icon is
 * logged in _movedIcons so ReturnIcons can put it back before any rebuild. Clicking a tile lifts
 * the real row out of its list into a popup card over a dimmed backdrop. _folderRow and
 * _closeFolder hold that open card until a second click, the close button or a mode switch
 * restores everything.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace lanneren.Views;

public sealed partial class ToolsView : UserControl
{
    // Kafelki: jedna siatka kafelków na listę
    readonly Dictionary<StackPanel, VariableSizedWrapGrid> _tilePanels = new();

    // Ikony przeniesione do kafelków: ikona, siatka, pozycja
    readonly List<(Border, Grid, int)> _movedIcons = new();
    /// <summary>
    /// Starts at -1. Closing a card passes _toolsCols == 1 to PlaceActions, so -1 is treated like
    /// any value other than 1.
    /// </summary>
    int _toolsCols = -1;

    /// <summary>
    /// The file holds one word, "tiles" or "list".
    /// </summary>
    static string ViewFile =>
        Path.Combine(lanneren.Core.AppPaths.Data, "tools-view.txt");

    /// <summary>
    /// Fixed order of the four sections; each list gets its own tile grid, created on first use.
    /// </summary>
    IEnumerable<StackPanel> ToolLists() => new[] { ToolsSpaceList, ToolsFixList, ToolsSpeedList, ToolsWindowsList };

    void InitToolsView()
    {
        var tiles = false;
        // A missing file, a failed read or any text other than "tiles" after trimming falls back
        // to list view. Exceptions are swallowed.
        try { tiles = File.Exists(ViewFile) && File.ReadAllText(ViewFile).Trim() == "tiles"; } catch { }
        // Only the exact value "pl-PL" gives Polish tooltips; any other language gets English.
        var pl = Application.Current is App a && a.language == "pl-PL";
        ToolTipService.SetToolTip(ToolsViewList, pl ? "Lista z opisami" : "List with descriptions");
        ToolTipService.SetToolTip(ToolsViewTiles, pl ? "Kafelki" : "Tiles");
        // persist is false so start-up does not rewrite the value it has just read.
        SetToolsView(tiles, persist: false);
    }

    /// <summary>
    /// Both mode buttons share this handler; any sender other than the tiles button means list
    /// view.
    /// </summary>
    void ToolsViewMode_Click(object sender, RoutedEventArgs e) =>
        SetToolsView(sender == ToolsViewTiles, persist: true);

    // Wyszukiwanie szuka wierszy – w trybie kafelków przełącza z powrotem na listę
    internal void ShowListForSearch()
    {
        // Not persisted, so the saved preference still applies at the next start.
        if (_tiles) SetToolsView(false, persist: false);
    }

    void SetToolsView(bool tiles, bool persist)
    {
        _tiles = tiles;
        ToolsViewList.IsChecked = !tiles;
        ToolsViewTiles.IsChecked = tiles;
        // A failed write is ignored; the mode still applies for this session.
        if (persist)
            try { File.WriteAllText(ViewFile, tiles ? "tiles" : "list"); } catch { }

        // Closing an open card first puts its row back in its list and its icon back in the tile.
        // ReturnIcons then moves that icon and every other icon into its row. Without this order,
        // rows would be scanned while missing parts.
        _closeFolder?.Invoke();
        ReturnIcons();

        foreach (var list in ToolLists())
        {
            // Lists not wrapped in a Border inside a Panel are skipped. They get no tiles and no
            // visibility change.
            if (list.Parent is not Border section) continue;
            if (section.Parent is not Microsoft.UI.Xaml.Controls.Panel column) continue;

            if (!_tilePanels.TryGetValue(list, out var tilePanel))
            {
                // Each cell is 10 larger than the tile in each direction, which leaves a gap
                // between tiles.
                tilePanel = new VariableSizedWrapGrid { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, ItemWidth = TileWidth + 10, ItemHeight = TileHeight + 10 };
                // Placed directly after the section in the same column, so the tiles appear where
                // the list was.
                column.Children.Insert(column.Children.IndexOf(section) + 1, tilePanel);
                _tilePanels[list] = tilePanel;
            }
            // Cleared on every call, list mode included, so old tiles never hold on to rows.
            tilePanel.Children.Clear();

            section.Visibility = tiles ? Visibility.Collapsed : Visibility.Visible;
            tilePanel.Visibility = tiles ? Visibility.Visible : Visibility.Collapsed;
            if (!tiles) continue;

            // Rows that are collapsed at switch time get no tile, and they are not checked again
            // until the next switch.
            foreach (var row in list.Children.OfType<Border>()
                                      .Where(r => r.Visibility == Visibility.Visible && r.Child is Grid))
                tilePanel.Children.Add(MakeTile(row));
        }

        // powrot do listy: kolumny dostaja szerokosci od szerokosci widoku
        if (!tiles) ReflowTools(ActualWidth);
    }

    // Ikony z kafelków wracają do swoich wierszy, na dawną pozycję
    void ReturnIcons()
    {
        // Each entry is (icon, row grid, child index the icon had in that grid).
        foreach (var (icon, grid, pos) in _movedIcons)
        {
            (icon.Parent as Microsoft.UI.Xaml.Controls.Panel)?.Children.Remove(icon);
            // The index is clamped: a recorded position of 3 in a grid that now has 2 children
            // inserts at 2, the end.
            grid.Children.Insert(Math.Min(pos, grid.Children.Count), icon);
        }
        // Emptied so the next round of MakeTile calls starts a fresh log.
        _movedIcons.Clear();
    }

    // Kafelek 138×134: ikona z wiersza, nazwa i plakietki; opis w podpowiedzi
    Button MakeTile(Border row)
    {
        // Callers pass only rows whose child is a Grid, so this cast holds for them.
        var grid = (Grid)row.Child;
        var content = new StackPanel { Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        // The icon is the first Border in column 0. It is moved, not copied, so the tile shows the
        // row's own element.
        var iconBorder = grid.Children.OfType<Border>().FirstOrDefault(b => Grid.GetColumn(b) == 0);
        if (iconBorder is not null)
        {
            // The index is taken before Remove, because IndexOf returns -1 afterwards.
            _movedIcons.Add((iconBorder, grid, grid.Children.IndexOf(iconBorder)));
            grid.Children.Remove(iconBorder);
            iconBorder.HorizontalAlignment = HorizontalAlignment.Center;
            content.Children.Add(iconBorder);
        }

        var panel = grid.Children.OfType<StackPanel>().FirstOrDefault(p => Grid.GetColumn(p) == 1);
        // The title is found by matching this control's ToolTitle style. With no match the name is
        // an empty string.
        var title = Descendants(panel!).OfType<TextBlock>().FirstOrDefault(t => t.Style == (Style)Resources["ToolTitle"]);
        var name = title?.Text ?? "";
        var tamper = title?.Parent as Microsoft.UI.Xaml.Controls.Panel;

        content.Children.Add(new TextBlock
        {
            Text = name, FontSize = 12.5, FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
            Foreground = (Brush)Application.Current.Resources["SwFgBrush"],
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis
        });
        var sub = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        // Badges are read only when the title's parent is a horizontal StackPanel.
        var tamperContainer = (tamper as StackPanel)?.Orientation == Microsoft.UI.Xaml.Controls.Orientation.Horizontal ? tamper : null;
        // Each visible badge is rebuilt with the same style and text. Later changes to the row's
        // badges show on the tile only after the next rebuild.
        foreach (var ctrl in Descendants(tamperContainer!).OfType<Border>()
                     .Where(b => b.Visibility == Visibility.Visible && b.Child is TextBlock))
        {
            var copy = (TextBlock)ctrl.Child;
            sub.Children.Add(new Border
            {
                Style = ctrl.Style, Margin = new Thickness(0),
                Child = new TextBlock { Text = copy.Text, Style = copy.Style }
            });
        }
        // An empty badge row is not added.
        if (sub.Children.Count > 0) content.Children.Add(sub);
        var tile = new Button
        {
            Width = TileWidth, Height = TileHeight,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(12),
            Background = (Brush)Application.Current.Resources["SwPanelBrush"],
            BorderBrush = (Brush)Application.Current.Resources["SwTileBorderBrush"],
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = content
        };
        AutomationProperties.SetName(tile, name);
        // The tooltip is a text snapshot of the row description taken when the tile is built.
        var desc = Descendants(panel!).OfType<TextBlock>().FirstOrDefault(t => t.Style == (Style)Resources["ToolDesc"]);
        if (desc is not null) ToolTipService.SetToolTip(tile, desc.Text);
        tile.Click += (_, _) => ShowToolFolder(tile, row);
        // The menu is rebuilt on each request, so it shows the switches' current states. It opens
        // to the right of the tile.
        tile.ContextRequested += (_, ea) => QuickMenu(tile, row, grid).ShowAt(tile, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Right });
        return tile;
    }

    // Szybkie akcje kafelka: przełączniki, pola wyboru i przyciski wiersza bez otwierania folderu
    MenuFlyout QuickMenu(Button tile, Border row, Grid grid)
    {
        var menu = new MenuFlyout();
        // Takes toggles, checkboxes and buttons inside the row. It skips a toggle whose OnContent
        // is "⋯" and anything hidden between the control and the row.
        foreach (var ctl in Descendants(grid).OfType<Control>().Where(c =>
                     c is ToggleSwitch or CheckBox or Button &&
                     !(c is ToggleSwitch { OnContent: string s } && s == "⋯") &&
                     IsShown(c, row)))
        {
            var label = ControlLabel(ctl);
            // Controls for which no label can be found are left out of the menu.
            if (label.Length is 0) continue;
            if (ctl is ToggleSwitch sw)
            {
                var item = new ToggleMenuFlyoutItem { Text = label, IsChecked = sw.IsOn };
                // Flipping IsOn on the real switch runs that switch's own Toggled handlers.
                item.Click += (_, _) => { sw.IsOn = !sw.IsOn; };
                menu.Items.Add(item);
            }
            else if (ctl is CheckBox cb)
            {
                var item = new ToggleMenuFlyoutItem { Text = label, IsChecked = cb.IsChecked == true };
                // With a nullable IsChecked, true and false swap, and null stays null under the
                // lifted !.
                item.Click += (_, _) => cb.IsChecked = !cb.IsChecked;
                menu.Items.Add(item);
            }
            else if (ctl is Button)
            {
                var item = new MenuFlyoutItem { Text = label };
                // The original button is passed as sender to ToolsView_Select, and only when
                // ControlWithin(tile, ctl) holds.
                item.Click += (_, _) => { if (ControlWithin(tile, ctl)) ToolsView_Select(ctl, new RoutedEventArgs()); };
                menu.Items.Add(item);
            }
        }
        var pl = Application.Current is App a && a.language == "pl-PL";
        // The separator appears only when at least one row control was added.
        if (menu.Items.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());
        var details = new MenuFlyoutItem
        {
            Text = pl ? "Szczegóły" : "Details",
            Icon = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uE946" }
        };
        // Details does the same as a plain click on the tile.
        details.Click += (_, _) => ShowToolFolder(tile, row);
        menu.Items.Add(details);
        return menu;
    }

    // Etykieta kontrolki w menu: AutomationProperties, tekst zawartości lub tytuł wiersza przełącznika
    string ControlLabel(Control c)
    {
        // The label comes from the first source found, in this order: automation name, string
        // content, first non-empty TextBlock inside the content, then for a toggle the ToolTitle
        // text of the nearest enclosing Grid that has one. An empty result means no menu item.
        var aname = AutomationProperties.GetName(c);
        if (!string.IsNullOrWhiteSpace(aname)) return aname;
        if (c is ContentControl cc && cc.Content is string s && s.Length > 0) return s;
        if (c is ContentControl ci && Descendants(ci).OfType<TextBlock>().FirstOrDefault(t => t.Text.Length > 0) is { } img) return img.Text;
        if (c is ToggleSwitch)
            for (FrameworkElement? up = c.Parent as FrameworkElement; up is not null; up = up.Parent as FrameworkElement)
                if (up is Grid g && Descendants(g).OfType<TextBlock>().FirstOrDefault(t => t.Style == (Style)Resources["ToolTitle"]) is { } row) return row.Text;
        return "";
    }

    // Element i wszyscy jego rodzice aż do wiersza są widoczni
    static bool IsShown(FrameworkElement el, FrameworkElement stop)
    {
        // The walk stops before checking stop itself. If stop is not an ancestor, it goes all the
        // way up to the root.
        for (FrameworkElement? e = el; e is not null && e != stop; e = e.Parent as FrameworkElement)
            if (e.Visibility != Visibility.Visible) return false;
        return true;
    }

    // Kafelek → karta folderu z pełnym wierszem narzędzia w wyskakującym oknie
    void ShowToolFolder(Button tile, Border row)
    {
        // Clicking the tile of the open row only closes its card.
        if (_folderRow == row) { _closeFolder?.Invoke(); return; }
        // Any other open card is closed first, so only one row is out of its list at a time.
        _closeFolder?.Invoke();
        if (XamlRoot is null || row.Parent is not StackPanel list || tile.Content is not Microsoft.UI.Xaml.Controls.Panel tileContent) return;

        // The index is kept so that closing reinserts the row where it was, clamped to the list's
        // current length.
        var index = list.Children.IndexOf(row);
        list.Children.Remove(row);
        var grid = (Grid)row.Child;
        PlaceActions(grid, false);            // w karcie akcje z górnego rzędu
        // The row's border is cleared while it sits in the card and restored on close, as is the
        // tile tooltip below.
        var border = row.BorderThickness;
        row.BorderThickness = new Thickness(0);
        var tileTip = ToolTipService.GetToolTip(tile);
        ToolTipService.SetToolTip(tile, null);

        // The icon logged for this grid is moved back into the row for the card. An index of -1
        // means the tile had no icon.
        var reopened = _movedIcons.FindIndex(m => m.Item2 == grid);
        Border? icon = reopened >= 0 ? _movedIcons[reopened].Item1 : null;
        if (icon is not null)
        {
            tileContent.Children.Remove(icon);
            grid.Children.Insert(Math.Min(_movedIcons[reopened].Item3, grid.Children.Count), icon);
            icon.HorizontalAlignment = HorizontalAlignment.Left;
        }

        // Przycięte opisy dostają cały tekst z zawijaniem
        var clipped = Descendants(grid).OfType<TextBlock>().Where(t => t.MaxLines > 0).Select(t => (t, t.MaxLines)).ToList();
        // Each TextBlock with a line limit is recorded and set to 0, meaning no limit. Closing
        // restores each limit.
        foreach (var (t, _) in clipped) t.MaxLines = 0;

        var pl = Application.Current is App a && a.language == "pl-PL";
        var close = new Button
        {
            Content = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uE711", FontSize = 12 },
            Padding = new Thickness(9), CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top
        };
        ToolTipService.SetToolTip(close, pl ? "Zamknij" : "Close");

        // Both children share the Grid's single cell, so the close button overlays the row's
        // top-right corner.
        var body = new Grid();
        body.Children.Add(row);
        body.Children.Add(close);

        // Karta folderu nad przyciemnionym tłem, z lekkim skalowaniem
        var cardColor = Application.Current.Resources["SwPanelColor"] is Windows.UI.Color tint ? tint : Microsoft.UI.ColorHelper.FromArgb(255, 17, 21, 32);
        cardColor.A = 255; // nieprzezroczysta: kafelki grida nie prześwitują
        // The card starts at 60% scale with opacity 0; Loaded sets both to full.
        var scale = new ScaleTransform { ScaleX = 0.6, ScaleY = 0.6 };
        var card = new Border
        {
            Child = body, Width = 460,
            CornerRadius = new CornerRadius(24),
            Background = new SolidColorBrush(cardColor),
            BorderBrush = (Brush)Application.Current.Resources["SwTileBorderBrush"],
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 8, 8, 10),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0,
            RenderTransform = scale
        };
        // The backdrop takes the root size at open time. Alpha 140 of 255 is about 55% black.
        var dim = new Grid
        {
            Width = XamlRoot.Size.Width, Height = XamlRoot.Size.Height,
            Background = new SolidColorBrush(ColorHelper.FromArgb(140, 0, 0, 0))
        };
        dim.Children.Add(card);
        var popup = new Microsoft.UI.Xaml.Controls.Primitives.Popup { XamlRoot = XamlRoot, Child = dim };
        // Set before opening, so a second click on the same tile is recognised.
        _folderRow = row;
        // Undoes each change: hides the popup, clears the grid's border and tooltip, re-places the
        // actions, restores line limits, moves the icon back to the tile, restores the row's
        // border, puts the row back in its list and restores the tile tooltip.
        _closeFolder = () =>
        {
            _closeFolder = null; // ponowne wejście (np. Escape → IsOpen=false ponownie)
            popup.IsOpen = false;
            grid.BorderBrush = null;
            grid.BorderThickness = default;
            Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(grid, null);
            PlaceActions(grid, _toolsCols == 1);
            foreach (var (t, ml) in clipped) t.MaxLines = ml;
            if (icon is not null)
            {
                grid.Children.Remove(icon);
                tileContent.Children.Add(icon);
                icon.HorizontalAlignment = HorizontalAlignment.Center;
            }
            row.BorderThickness = border;
            list.Children.Insert(Math.Min(index, list.Children.Count), row);
            ToolTipService.SetToolTip(tile, tileTip);
            // Only the current card clears _folderRow and detaches FolderEscape from the root
            // content.
            if (_folderRow == row)
            {
                _folderRow = null;
                if (XamlRoot is not null) XamlRoot.Content.KeyDown -= FolderEscape;
            }
        };
        // _closeFolder is null after the first call, so further clicks or taps do nothing.
        close.Click += (_, _) => _closeFolder?.Invoke();
        dim.Tapped += (_, _) => _closeFolder?.Invoke();
        dim.KeyDown += FolderEscape;
        // On Loaded the card shows at full size, and focus moves to the close button so key
        // presses reach the popup.
        card.Loaded += (_, _) =>
        {
            card.Opacity = 1;
            scale.ScaleX = scale.ScaleY = 1;
            close.Focus(FocusState.Programmatic);
        };
        // If opening throws, the message is logged and the close action runs so the row returns to
        // its list.
        try { popup.IsOpen = true; }
        catch (Exception ex) { lanneren.Core.CrashProbe.Line("ToolsView folder popup: " + ex.Message); _closeFolder?.Invoke(); }
    }

}
