using Microsoft.UI.Xaml.Controls;

namespace lanneren.Engine.Windows;

/// <summary>A message dialog centred on the main window (the game config prompts).</summary>
public static class CenteredMessageBox
{
    /// <summary>
    /// Shows <paramref name="text"/> with two buttons on the UI thread (callers may be on a worker);
    /// Primary for the first. Without a main window (no XamlRoot) nothing is shown and the answer is None.
    /// </summary>
    public static async Task<ContentDialogResult> Show(string title, string text, string primary, string secondary)
    {
        var result = ContentDialogResult.None;
        await Services.ThreadHelper.RunOnUIAsync(async () =>
        {
            var root = App.ResolveMainWindow()?.Content?.XamlRoot;
            if (root == null) return;
            var dialog = new ContentDialog
            {
                Title = title ?? "",
                Content = text ?? "",
                PrimaryButtonText = primary ?? "",
                SecondaryButtonText = secondary ?? "",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = root,
            };
            result = await dialog.ShowAsync();
        }).ConfigureAwait(false);
        return result;
    }

    /// <summary>An information dialog with one button.</summary>
    public static Task ShowInfo(string title, string text, string button) => Show(title, text, button, null);
}

/// <summary>The prompt the game config run shows before it touches a running game's files.</summary>
public sealed class GconfigRestorePopup
{
    public Task ShowConfirmInfo(string windowName) =>
        CenteredMessageBox.ShowInfo(windowName ?? "", $"Close {windowName} before its config files are changed.", "OK");
}
