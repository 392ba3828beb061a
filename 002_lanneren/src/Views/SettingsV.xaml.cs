/*
 * Builds the appearance part of the settings panel, with one preview tile per theme id and a row
 * of shortcut icon tiles, and keeps those tiles in step with theme changes. Each tile owns its own
 * set of SolidColorBrush objects that its preview visuals share. As a result, PaintThemeTiles can
 * recolor every preview by changing brush colors in place, with no need to rebuild elements.
 * ThemeTilesGrid_SizeChanged works out a column count from the grid width, and LayoutThemeTiles
 * reassigns rows and columns only when that count changes.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Services;
using lanneren.Shell;

namespace lanneren.Views;
/// <summary>
/// Settings panel: category sections, appearance theme tiles and app background options.
/// </summary>
public sealed partial class SettingsV : Microsoft.UI.Xaml.Controls.UserControl
{
    private bool _mcpHooked;
    private bool _notifyBuilt;
    private Slider? _notifyVolume;
    private TextBlock? _notifyVolumeText;
    private Image? _badgePreview;
    private bool _profilesBuilt;
    private bool _profilesBusy;
    private bool _syncing;
    private bool _updatingCockpitPins;
    private bool _updatingCockpitDisplay;
    private bool _cockpitDisplayReady;
    private bool _entered;
    private Microsoft.UI.Xaml.Media.Animation.Storyboard? _enterStoryboard;
    private AppShell? _navShell;

    // Shortcut ids shown as icon tiles.
    private static readonly string[] ShortcutPreviewIds = new[]
    { "optimize-eco", "optimize-deep", "optimize-reboot", "bench-clock", "pc-lock", "pc-sleep", "pc-shutdown", "pc-reboot", "explorer-restart", "smartscreen-off", "updates-pause", "heavy-carmack", "stress-cpu" };
    private int _shortcutTileColumns;
    private static string AppBgNewId;
    private static string ProfilesNewId;
    private static string GuardianNewId;
    private Microsoft.UI.Xaml.DispatcherTimer? _bgBlurDebounce, _bgOpacityDebounce;
    private const double ThemeTileMinWidth = 98;
    /// <summary>
    /// Column count last applied to ThemeTilesGrid; zero until the first layout.
    /// </summary>
    private int _themeTileColumns;

    private void HookAppearance()
    {
        BuildThemeTiles();
        BuildShortcutIconTiles();
        // The change handlers are queued on this control's DispatcherQueue, so brush and
        // background updates run on the UI thread.
        RedesignThemeService.Changed += _ => DispatcherQueue.TryEnqueue(PaintThemeTiles);
        AppBackgroundService.Changed += () => DispatcherQueue.TryEnqueue(SyncAppBg);
    }

    private void BuildThemeTiles()
    {
        // Tiles are created once; a second call, or a call before the grid exists, does nothing.
        if (ThemeTilesGrid is null || _themeTiles.Count > 0) return;

        foreach (var id in RedesignThemeService.All)
        {
            var tile = CreateThemeTile(id);
            _themeTiles.Add(tile);
            ThemeTilesGrid.Children.Add(tile.Button);
        }

        // Starts at four columns before any real width is known; SizeChanged corrects it later.
        LayoutThemeTiles(4);
        PaintThemeTiles();
    }

    private ThemeTile CreateThemeTile(string id)
    {
        // These brushes are referenced both by the preview visuals and by the ThemeTile record, so
        // setting a brush's Color later repaints the preview directly.
        var background = new SolidColorBrush();
        var panelBrush = new SolidColorBrush();
        var cardBrush = new SolidColorBrush();
        var accent = new SolidColorBrush();
        var foreground = new SolidColorBrush();
        var muted = new SolidColorBrush();

        var mini = new Border { Background = panelBrush, Child = new StackPanel { Spacing = 5, Padding = new Thickness(0, 9, 0, 0), Children = { MiniLine(accent), MiniLine(muted), MiniLine(muted) } } };
        var miniCard = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { MiniLine(foreground, 4, 0.72), MiniLine(muted, 3, 0.48), new Border { Background = accent, Width = 24, Height = 7, CornerRadius = new CornerRadius(3.5), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 3, 0, 0) } } };
        var card = new Border { Background = cardBrush, CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 6, 7, 6), Margin = new Thickness(6, 8, 6, 8), Child = miniCard };
        Grid.SetColumn(card, 1);

        var preview = new Grid { Height = 60, Background = background, CornerRadius = new CornerRadius(6) };
        preview.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        preview.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        preview.Children.Add(mini);
        preview.Children.Add(card);

        // Uses the localized theme name and falls back to the raw id when no translation exists.
        var title = new TextBlock { Text = Core.LangExtension.Get("settings_theme_" + id, id), Style = Application.Current.Resources["SwSetRowTitle"] as Style, FontSize = 12, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var mark = new FontIcon { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        var titleRow = new Grid { Margin = new Thickness(2, 7, 2, 1), ColumnSpacing = 4, ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
        Grid.SetColumn(mark, 1);
        titleRow.Children.Add(title);
        titleRow.Children.Add(mark);

        var frameContent = new StackPanel { Children = { preview, titleRow } };
        var frame = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(5), BorderThickness = new Thickness(1), Background = Application.Current.Resources["SwCardHiBrush"] as Brush, Child = frameContent };
        // Tag carries the theme id, so ThemeTile_Click can tell which tile was pressed.
        var button = new Button { Style = Resources["SettingsThemeTile"] as Style, Tag = id, Content = frame };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, title.Text);
        button.Click += ThemeTile_Click;

        var tile = new ThemeTile { Id = id, Button = button, Frame = frame, Bg = background, Panel = panelBrush, Card = cardBrush, Acc = accent, Fg = foreground, Muted = muted, Mark = mark };
        // Hover sets the frame border to the theme's own accent brush before the tile is
        // repainted; leaving the tile repaints it without that step.
        button.PointerEntered += (_, _) => { tile.Frame.BorderBrush = tile.Acc; PaintThemeTile(tile); };
        button.PointerExited += (_, _) => PaintThemeTile(tile);
        return tile;
    }

    private void ThemeTilesGrid_SizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        var width = e.NewSize.Width;
        if (width <= 0) return;
        // Counts how many minimum-width tiles fit once column spacing is allowed for. For example,
        // width 430 with spacing 8 gives (430 + 8) / (98 + 8) = 4.13, which floors to 4.
        var columns = (int)Math.Floor((width + ThemeTilesGrid.ColumnSpacing) / (ThemeTileMinWidth + ThemeTilesGrid.ColumnSpacing));
        // If the fit reaches the tile count, the tile count is used. Otherwise the count is capped
        // at 4 and kept at no less than 2. With 3 tiles, a fit of 5 gives 3; with 8 tiles, a fit
        // of 1 gives 2. With no tiles the result is 0, which LayoutThemeTiles then ignores.
        columns = columns >= _themeTiles.Count ? _themeTiles.Count : columns >= 4 ? 4 : Math.Max(2, columns);
        LayoutThemeTiles(columns);
    }

    private void LayoutThemeTiles(int columns)
    {
        // Skips relayout when the count has not changed; this also stops a zero count from
        // reaching the modulo below.
        if (ThemeTilesGrid is null || columns == _themeTileColumns) return;
        _themeTileColumns = columns;
        ThemeTilesGrid.ColumnDefinitions.Clear();
        ThemeTilesGrid.RowDefinitions.Clear();
        for (var col = 0; col < columns; col++)
            ThemeTilesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Tiles are placed row by row. For example, 10 tiles in 4 columns need 3 rows, and tile 9
        // lands at column 1, row 2.
        var rows = (int)Math.Ceiling(_themeTiles.Count / (double)columns);
        for (var row = 0; row < rows; row++)
            ThemeTilesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var index = 0; index < _themeTiles.Count; index++)
        {
            Grid.SetColumn(_themeTiles[index].Button, index % columns);
            Grid.SetRow(_themeTiles[index].Button, index / columns);
        }
    }

    private void PaintThemeTiles()
    {
        foreach (var tile in _themeTiles)
        {
            // Fetches the theme's preview palette and copies each color into the matching shared
            // brush.
            var colors = RedesignThemeService.PreviewColors(tile.Id);
            tile.Bg.Color = colors.bg;
            tile.Panel.Color = colors.panel;
            tile.Card.Color = colors.card;
            tile.Acc.Color = colors.accent;
            tile.Fg.Color = colors.fg;
            tile.Muted.Color = colors.muted;
            PaintThemeTile(tile);
        }
    }
}
