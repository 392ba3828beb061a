using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using lanneren.Core;
using lanneren.Services;
using LangExtension = lanneren.Core.LangExtension;

namespace lanneren.Views;

public sealed partial class HomeView : UserControl
{
    // The cover card — on-tone rounded card carrying the cover/banner plate,
    // the colour badge dot and a hover chip overlay (Show + Start).
    // The shell's Tag is the plate Image, filled by FillCoverBannerAsync.
    private FrameworkElement BuildFoundCover(GameCardItem game, GameOptKind kind, string launch)
    {
        var cornerRadius = CoverCornerRadius();

        var plate = new Border
        {
            CornerRadius = new CornerRadius(cornerRadius),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        var image = new Image
        {
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        plate.Child = image;

        var gameName = new TextBlock
        {
            Text = game.Name ?? "",
            FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["SwFgBrush"],
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(10, 0, 10, 7),
        };

        // The badge dot's colour shows the game's option state.
        var accent = (Brush)Application.Current.Resources["SwAccBrush"];
        var warn = (Brush)Application.Current.Resources["SwWarnBrush"];
        var dim = (Brush)Application.Current.Resources["SwDimBrush"];
        // Never shows the dim colour and Stale the warning colour. Every other kind shows the
        // accent colour.
        Brush dotFill = kind == GameOptKind.Never ? dim
            : kind == GameOptKind.Stale ? warn : accent;
        var badge = new Border
        {
            Width = 9, Height = 9, CornerRadius = new CornerRadius(5),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 7, 7, 0), Background = dotFill,
        };

        var strip = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Padding = new Thickness(0, 20, 0, 0),
            Background = new Microsoft.UI.Xaml.Media.LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0.5, 0),
                EndPoint = new Windows.Foundation.Point(0.5, 1),
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(0, 8, 10, 8), Offset = 0 },
                    new GradientStop { Color = Color.FromArgb(230, 8, 10, 8), Offset = 1 },
                },
            },
            Child = gameName,
        };

        // Hover chips (Show, then Start).
        var show = FoundChip(LangExtension.Get("Show"), accent: true);
        show.DataContext = game;
        show.Click += HomeFoundGame_Click;
        var start = FoundChip(LangExtension.Get("start_game"), accent: false);
        start.DataContext = game;
        // The chip's Tag carries the launch command for GameCardLaunch_Click. A null launch becomes
        // "", and the chip is hidden when IsLaunchCommand rejects it.
        start.Tag = launch ?? "";
        start.Visibility = IsLaunchCommand(launch) ? Visibility.Visible : Visibility.Collapsed;
        start.Click += GameCardLaunch_Click;
        var key = FoundKey(game);
        if (key.Length > 0) _foundLaunch[key] = start;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        actions.Children.Add(show);
        actions.Children.Add(start);

        // The scrim (overlay + its action children) shows and hides as a unit.
        var scrim = new Border
        {
            // Rgba(8,10,8,0.55).
            Background = new SolidColorBrush(Color.FromArgb(140, 8, 10, 8)),
            Opacity = 0,
            IsHitTestVisible = false,
            Child = actions,
        };

        var root = new Grid();
        root.Children.Add(plate);
        // Children paint in the order they are added: plate, corner logo, name strip, badge, then
        // the scrim on top. The logo ignores the pointer, so hover stays with the shell.
        root.Children.Add(new Controls.GameCoverCornerLogo { DataContext = game, IsHitTestVisible = false });
        root.Children.Add(strip);
        root.Children.Add(badge);
        root.Children.Add(scrim);

        var shell = new Border
        {
            Background = (Brush)Application.Current.Resources["SwCardHiBrush"],
            CornerRadius = new CornerRadius(cornerRadius),
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top,
            Tag = image,
            DataContext = game,
            Child = root,
        };
        // The scrim starts at opacity 0 and is never hit-testable. Only opacity changes on hover.
        shell.PointerEntered += (_, _) => { scrim.Opacity = 1; };
        shell.PointerExited += (_, _) => { scrim.Opacity = 0; };
        shell.BorderBrush = (Brush)Application.Current.Resources["SwLineBrush"];
        shell.BorderThickness = new Thickness(1);

        return shell;
    }

    private static Button FoundChip(string text, bool accent)
    {
        var label = new TextBlock
        {
            Text = text,
            FontFamily = (FontFamily)Application.Current.Resources["SwFontBold"],
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources[accent ? "SwAccInkBrush" : "SwFgBrush"],
        };
        var pill = new Border
        {
            Background = (Brush)Application.Current.Resources[accent ? "SwCtaBrush" : "SwCardHiBrush"],
            // Rgba(255,255,255,0.33) on the accent chip, 0.53 on the light one.
            BorderBrush = new SolidColorBrush(Color.FromArgb(accent ? (byte)85 : (byte)136, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 5, 10, 5),
            Child = label,
        };
        return new Button
        {
            Content = pill,
            Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            UseSystemFocusVisuals = false,
            VerticalAlignment = VerticalAlignment.Center,
            Template = ChipTemplate(),
        };
    }

    // Keep the button's own visuals off; the bordered pill inside it provides
    // the look and the ContentPresenter centres it.
    private static ControlTemplate ChipTemplate()
    {
        // The parsed template is cached in a static field, so XamlReader.Load runs once for all
        // chips.
        if (_chipTemplate is not null) return _chipTemplate;
        _chipTemplate = (ControlTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">" +
            "<ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></ControlTemplate>");
        return _chipTemplate;
    }

#if HOME_COVERSERVICE_GENERATION // stays out: its cover-art half exists nowhere (CockpitServices, SteamCoverBanner, GameExecutableResolver/Icon, HomeGameArtwork, GameApplication, GameLaunchCommand); HomeView.Members paints the card's own art and the Start chip runs HomeView.Cleaning GameCardLaunch_Click
    private async void FoundLaunch_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a string can launch. Any other sender does nothing.
        if (sender is not Button { Tag: string launch })
            return;

        var ok = await GameLaunchCommand.ExecuteAsync(launch);

        // The launched command can switch the game's executable chip.
        if (ok)
            CockpitServices.QueueRefresh();
    }
#endif

    // Moves the cover card for this game to the front of the strip (newest
    // launch / manual add first) — no rebuild, so plates stay loaded.
    private void PromoteFoundCover(GameCardItem game)
    {
        // Covers are matched by reference, so an equal but separate GameCardItem instance will not
        // be found.
        var index = _foundCovers.FindIndex(c => ReferenceEquals(c.DataContext, game));

        // -1 means this game has no cover, and 0 means it is already first. In both cases no
        // relayout is needed.
        if (index <= 0)
            return;

        var cover = _foundCovers[index];
        _foundCovers.RemoveAt(index);
        _foundCovers.Insert(0, cover);

        RelayoutFoundGames();
    }

    private void HomeFoundGame_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: GameCardItem game })
        {
            App.ResolveMainWindow()?.AppShell.OpenGameFromCockpit(
                game.Id ?? "",
                game.Name ?? "",
                game.Exe ?? "",
                game.ImagePath ?? game.BannerPath ?? game.IconPath ?? "",
                game.Functions ?? "",
                game.PathNeed ?? "",
                game.PathNeedSteam ?? "");

            return;
        }

        // A sender that is not a Button bound to a GameCardItem opens the general games view
        // instead.
        OpenGames_Click(sender, e);
    }

    // Fills the cover plate with the 460×215 cover banner: the cached file on
    // the hot path (resolving it in the background if it is missing), Steam's
    // official asset first, then — for a Steam game only — the installed
    // executable's own icon. The resolving call also reads `store_url`, so it
    // refreshes the detail modal's SteamHost / badge / CTA when that row landed
    // after the card rendered.
#if HOME_COVERSERVICE_GENERATION // stays out: its cover-art half exists nowhere (CockpitServices, SteamCoverBanner, GameExecutableResolver/Icon, HomeGameArtwork, GameApplication, GameLaunchCommand); HomeView.Members paints the card's own art and the Start chip runs HomeView.Cleaning GameCardLaunch_Click
    private static async Task FillCoverBannerAsync(FrameworkElement cover, GameCardItem game)
    {
        if (cover.Tag is not Image image)
            return;

        var gameId = game.Id ?? "";
        var appId = CockpitServices.SteamAppIdFromLaunch(game.LaunchUrl);
        // Without a game id, no application rows are fetched, and the later lookups get an empty
        // array.
        var appRows = string.IsNullOrEmpty(gameId)
            ? Array.Empty<GameApplication>()
            : await CockpitServices.LocalApi.GetGameApplicationsAsync(gameId);

        var path = await SteamCoverBanner.GetCoverBannerPathAsync(gameId, game.Exe, appRows);

        if (string.IsNullOrEmpty(path))
            path = await SteamCoverBanner.GetOfficialCoverBannerPathAsync(appId);

        if (string.IsNullOrEmpty(path))
        {
            // A Steam game with no banner keeps whatever plate it already has. The executable-icon
            // fallback below runs only when no Steam app id comes from the launch URL.
            if (!string.IsNullOrEmpty(appId))
                return;

            // No Steam cover for this game — use the installed executable's
            // own icon as the plate, with a proper placeholder behind it when
            // there is none.
            var exePath = GameExecutableResolver.FindMainExecutable(
                gameId, game.Exe ?? "", game.PathNeed ?? "", appRows);

            var icon = exePath is null
                ? null
                : await GameExecutableIcon.GetLargeIconPathAsync(exePath);

            if (!string.IsNullOrEmpty(icon))
                image.Source = GameExecutableIcon.ImageSourceFromPngPath(icon);
            else if (image.Source is null)
                HomeGameArtwork.PaintPosterPlaceholder(image, game.Name ?? "");

            return;
        }

        // The banner path is resolved away from the UI thread. The Image is only touched inside
        // this low-priority UI callback.
        CockpitServices.WhenUiReady(() =>
        {
            // The card may have been unloaded while the path was being resolved. An unloaded cover
            // is left untouched.
            if (!cover.IsLoaded)
                return;

            // Only swap when the bitmap is definitely done loading, otherwise
            // the WinUI Image can draw black while keeping the new source.
            var src = HomeGameArtwork.ImageSourceFromFileWhenReady(image, path);
            // A null source means the bitmap is not ready yet, and the current plate stays as it
            // is.
            if (src is not null) image.Source = src;
        }, DispatcherQueuePriority.Low);
    }
#endif

    private static T FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        // The walk starts at the child itself, so the child is returned if it is already a T. The
        // method returns null when no ancestor matches.
        for (var p = child; p is not null; p = VisualTreeHelper.GetParent(p))
        {
            if (p is T t)
                return t;
        }

        return null;
    }
}
