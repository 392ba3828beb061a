using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Engine.Windows;

/// <summary>
/// Galeria oficjalnych avatarów (OfficialAvatars): kategorie z kafelkami; klik wybiera preset
/// (pick dostaje jego id), bieżący ("preset:&lt;id&gt;") jest obramowany.
/// </summary>
internal static class AvatarGallery
{
    private const double Tile = 56;

    private static string L(string key, string fallback) => LangExtension.Get(key, fallback);
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    public static void Show(FrameworkElement anchor, string? current, Func<string, Task> pick)
    {
        var flyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        Fill(flyout, anchor, current, pick);
        AvatarMenu.SuppressAnchorTip(anchor, flyout);
        flyout.ShowAt(anchor);
    }

    /// <summary>Puts the gallery into an open (or about to open) flyout; a pick hides it.</summary>
    public static void Fill(Flyout flyout, FrameworkElement anchor, string? current, Func<string, Task> pick)
    {
        var col = new StackPanel { Width = 300, Spacing = 6 };
        var cats = OfficialAvatars.Categories;
        if (cats.Count == 0)
        {
            col.Children.Add(new TextBlock { Text = L("avgallery_loading", "Wczytuję galerię…"), FontSize = 12,
                Foreground = Res("SwMutedBrush"), Margin = new Thickness(10, 4, 10, 6) });
            // The manifest comes later: the open flyout is filled again once it is there.
            _ = OfficialAvatars.RefreshAsync().ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && t.Result && OfficialAvatars.Categories.Count > 0)
                    anchor.DispatcherQueue.TryEnqueue(() => { if (flyout.IsOpen) Fill(flyout, anchor, current, pick); });
            }, TaskScheduler.Default);
        }
        foreach (var cat in cats)
        {
            col.Children.Add(new TextBlock { Text = cat.Name, FontSize = 12, Foreground = Res("SwMutedBrush"),
                Margin = new Thickness(4, 4, 4, 0) });
            var wrap = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = Tile + 4, ItemHeight = Tile + 4 };
            foreach (var a in cat.Items)
            {
                var id = a.Id;
                var img = new Image { Width = Tile, Height = Tile };
                var file = OfficialAvatars.CachedFile(id, false);
                if (file != null) img.Source = new BitmapImage(new Uri(file));
                else _ = LoadAsync(img, id);
                var btn = new Button
                {
                    Content = img, Padding = new Thickness(0), Width = Tile, Height = Tile,
                    BorderThickness = new Thickness(current == "preset:" + id ? 2 : 0),
                    BorderBrush = Res("SwAccHiBrush"),
                };
                ToolTipService.SetToolTip(btn, a.Name);
                UiCursor.Hand(btn);
                btn.Click += async (_, _) =>
                {
                    flyout.Hide();
                    await pick(id);
                };
                wrap.Children.Add(btn);
            }
            col.Children.Add(wrap);
        }
        flyout.Content = new ScrollViewer { Content = col, MaxHeight = 420 };
    }

    private static async Task LoadAsync(Image img, string id)
    {
        var file = await OfficialAvatars.FileAsync(id, false);
        if (file != null) img.DispatcherQueue.TryEnqueue(() => img.Source = new BitmapImage(new Uri(file)));
    }
}
