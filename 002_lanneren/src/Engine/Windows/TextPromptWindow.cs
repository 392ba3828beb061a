using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Engine.Windows;

/// <summary>A one-line text prompt (title, a text box with a placeholder, OK and Cancel) over the main window.</summary>
public static class TextPromptWindow
{
    /// <summary>The button the user left with and the text typed.</summary>
    public sealed record Reply(ContentDialogResult Result, string Text);

    /// <summary>Null when there is no main window to show the prompt over.</summary>
    public static async Task<Reply?> ShowAsync(string title, string placeholder)
    {
        var root = App.ResolveMainWindow()?.Content?.XamlRoot;
        if (root == null) return null;
        bool pl = (Application.Current as App)?.language == "pl-PL";
        var box = new TextBox { PlaceholderText = placeholder, MinWidth = 360 };
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = box,
            PrimaryButtonText = "OK",
            CloseButtonText = pl ? "Anuluj" : "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        var result = await dialog.ShowAsync();
        return new Reply(result, box.Text ?? "");
    }
}
