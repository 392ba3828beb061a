using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace lanneren.Services;

public static partial class TrialUiHelper
{
    /// <summary>
    /// The page's trial button. Starts no trial: a trial the server granted (app.trialbool) or a Pro
    /// licence lets <paramref name="onAllowed"/> run; otherwise the reminder (when given) is shown and
    /// the plans page opens.
    /// </summary>
    public static async Task StartOrShowReminderAsync(FrameworkElement owner, App app, UIElement? reminder, string source, Action onAllowed)
    {
        if (app is null) return;
        if (app.trialbool || app.HasProLicense())
        {
            onAllowed?.Invoke();
            return;
        }

        if (reminder is not null) reminder.Visibility = Visibility.Visible;
        TrialUpsellService.OpenPurchase(source);
        await Task.CompletedTask;
    }
}
