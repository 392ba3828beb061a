using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Engine.Windows;

namespace lanneren.Engine;

/// <summary>The warning badge beside a hardware-gated option and the ask before turning it on.</summary>
public static class HwOptionUi
{
    public static void SetBadge(Border badge, bool warn, string reason)
    {
        if (badge == null) return;
        badge.Visibility = warn ? Visibility.Visible : Visibility.Collapsed;
        if (!warn) { ToolTipService.SetToolTip(badge, null); return; }
        if (badge.Child == null)
            badge.Child = new TextBlock { Text = "\u26A0", VerticalAlignment = VerticalAlignment.Center };
        ToolTipService.SetToolTip(badge, string.IsNullOrWhiteSpace(reason) ? null : reason);
    }

    /// <summary>True when the user confirms turning a not-recommended option on.</summary>
    public static async Task<bool> ConfirmEnableAsync(string title, string reason)
    {
        var choice = await OptimizeConfirmWindow.ShowYesNoAsync(title, reason ?? "").ConfigureAwait(true);
        return choice == OptimizePromptChoice.Yes;
    }
}
