using Microsoft.UI.Xaml.Controls;
using lanneren.Core;

namespace lanneren.Services.Mcp;

public static class McpConfirm
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static bool AutoApprove
    {
        get => (Microsoft.UI.Xaml.Application.Current as App)?.McpAutoApprove ?? false;
    }

    // Shows a permission prompt. Returns true when approved OR auto-approve is on.
    // Callers pass always=true to bypass AutoApprove and always get the prompt.
    // alwaysForSystem (Windows, GPU, BIOS, Tools pages) and countdown (monitor changes) ask like always.
    public static async Task<bool> AskAsync(string message, bool always = false, bool alwaysForSystem = false, bool countdown = false)
    {
        if (!always && !alwaysForSystem && !countdown && AutoApprove) return true;

        var conductor = App.ResolveMainWindow();
        // With no window content to host the dialog, the action is denied rather than allowed.
        if (conductor?.Content?.XamlRoot is null) return false;

        // ContentDialog allows only one open dialog per XamlRoot, so concurrent callers queue
        // here. ConfigureAwait(true) keeps the continuation on the UI thread, which building the
        // dialog requires.
        await Gate.WaitAsync().ConfigureAwait(true);
        try
        {
            App.ShowMainWindowFromTray(conductor);
            var dialog = new ContentDialog
            {
                XamlRoot = conductor.Content.XamlRoot,
                Title = "mcp_confirm_title".Get(),
                Content = new TextBlock
                {
                    Text = message,
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                    MaxWidth = 420
                },
                PrimaryButtonText = "mcp_confirm_allow".Get(),
                CloseButtonText = "mcp_confirm_deny".Get(),
                DefaultButton = ContentDialogButton.Close
            };
            // Only the Allow button approves; Deny, Escape and the default Close button all return
            // false.
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        catch
        {
            return false; // fail closed on UI/dialog errors
        }
        finally
        {
            // Released in finally so a failed dialog cannot block later prompts.
            Gate.Release();
        }
    }
}
