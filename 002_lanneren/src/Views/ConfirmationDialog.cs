using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views;

/// <summary>
/// A short notice in the main window: a title, a message and an OK button; with
/// <see cref="AutoCloseMilliseconds"/> above zero it closes by itself after that time.
/// </summary>
public sealed class ConfirmationDialog : ContentDialog
{
    public int AutoCloseMilliseconds { get; set; }

    public ConfirmationDialog(string message, string title)
    {
        Title = title;
        Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
        CloseButtonText = lanneren.Core.LangExtension.Get("ok", "OK");
        DefaultButton = ContentDialogButton.Close;
    }

    /// <summary>Shows the notice over the main window; returns at once when no window or another dialog is open.</summary>
    public new async Task<ContentDialogResult> ShowAsync()
    {
        XamlRoot ??= App.Current?.MainRootElement?.XamlRoot;
        if (XamlRoot == null || App.GetOpenDialog() != null) return ContentDialogResult.None;
        if (AutoCloseMilliseconds > 0)
        {
            var timer = DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(AutoCloseMilliseconds);
            timer.IsRepeating = false;
            timer.Tick += (_, _) => Hide();
            timer.Start();
        }
        try { return await base.ShowAsync(); }
        catch (Exception) { return ContentDialogResult.None; }
    }
}
