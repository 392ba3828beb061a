using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views;

/// <summary>A question over a XamlRoot: the primary button runs onPrimary and its answer is the result; any other close is false.</summary>
internal static class Popups
{
    public static async Task<bool> ShowAsync(XamlRoot? root, string text, string primary, Func<Task<bool>> onPrimary, string? glyph, bool danger)
    {
        if (root == null) return false;
        var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        if (!string.IsNullOrEmpty(glyph))
            body.Children.Add(new FontIcon { Glyph = glyph, FontSize = 18, VerticalAlignment = VerticalAlignment.Top });
        body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
        var dlg = new ContentDialog
        {
            Content = body, PrimaryButtonText = primary, CloseButtonText = Core.LangExtension.Get("friends_cancel", "Anuluj"),
            DefaultButton = danger ? ContentDialogButton.Close : ContentDialogButton.Primary, XamlRoot = root,
        };
        return await dlg.ShowAsync() == ContentDialogResult.Primary && await onPrimary();
    }
}
