using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Services
{
    public enum ModernDialogVariant
    {
        Info,
        Warning,
    }

    /// <summary>
    /// The games page's message box on a ContentDialog over the main window: a confirm with an
    /// optional "do not warn again" box, or a typed confirmation.
    /// </summary>
    public static class ModernMessageBox
    {
        /// <summary>
        /// (confirmed, dontWarnAgain). A null primary text shows only the close button. With
        /// showRisk a "do not warn again" box is offered for write actions; a countdown keeps the
        /// primary button disabled for that many seconds.
        /// </summary>
        public static async Task<(bool Confirmed, bool DontWarnAgain)> ShowAsync(
            string title, string message, ModernDialogVariant variant, string? primaryText, string? closeText,
            bool showRisk = false, RiskPolicy.Mode riskMode = RiskPolicy.Mode.Read, int countdownSeconds = 0)
        {
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(new TextBlock { Text = message ?? "", TextWrapping = TextWrapping.Wrap });
            CheckBox? risk = null;
            if (showRisk && riskMode == RiskPolicy.Mode.Write && !string.IsNullOrEmpty(primaryText))
            {
                risk = new CheckBox { Content = lanneren.Core.LangExtension.Get("risk_dont_warn_again", "Do not warn me again") };
                panel.Children.Add(risk);
            }
            var dialog = NewDialog(title, panel, variant, primaryText, closeText);
            if (countdownSeconds > 0 && !string.IsNullOrEmpty(primaryText))
            {
                dialog.IsPrimaryButtonEnabled = false;
                _ = EnableAfterAsync(dialog, countdownSeconds);
            }
            var result = await ShowDialogAsync(dialog);
            bool confirmed = result == ContentDialogResult.Primary;
            return (confirmed, confirmed && risk?.IsChecked == true);
        }

        /// <summary>
        /// Typed confirmation: (the text typed when the user confirmed, else null; false). The
        /// caller compares the text with what it asked for.
        /// </summary>
        public static async Task<(string? Typed, bool DontWarnAgain)> ShowAsync(
            string title, string message, ModernDialogVariant variant, string? primaryText, string? closeText, string confirmText)
        {
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(new TextBlock { Text = message ?? "", TextWrapping = TextWrapping.Wrap });
            var box = new TextBox { PlaceholderText = confirmText ?? "" };
            panel.Children.Add(box);
            var dialog = NewDialog(title, panel, variant, string.IsNullOrEmpty(primaryText) ? "OK" : primaryText, closeText);
            var result = await ShowDialogAsync(dialog);
            return (result == ContentDialogResult.Primary ? box.Text : null, false);
        }

        private static ContentDialog NewDialog(string title, UIElement content, ModernDialogVariant variant, string? primaryText, string? closeText)
        {
            var dialog = new ContentDialog
            {
                Title = (variant == ModernDialogVariant.Warning ? "⚠ " : "") + (title ?? ""),
                Content = content,
                CloseButtonText = string.IsNullOrEmpty(closeText) ? "OK" : closeText,
                DefaultButton = ContentDialogButton.Close,
            };
            if (!string.IsNullOrEmpty(primaryText)) dialog.PrimaryButtonText = primaryText;
            return dialog;
        }

        private static async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
        {
            dialog.XamlRoot ??= App.ResolveMainWindow()?.Content?.XamlRoot;
            // WinUI shows one dialog at a time; a second one answers as closed.
            try { return await dialog.ShowAsync(); }
            catch { return ContentDialogResult.None; }
        }

        private static async Task EnableAfterAsync(ContentDialog dialog, int seconds)
        {
            await Task.Delay(seconds * 1000).ConfigureAwait(true);
            dialog.IsPrimaryButtonEnabled = true;
        }
    }
}
