using lanneren.Core;

namespace lanneren.Services;

/// <summary>Where a notification goes (NotifyPrefs): nowhere under do-not-disturb or with its source
/// off, the counter only while a game is in front unless the in-game setting asks for a toast, else
/// a toast. A force of true shows it whatever the source setting says, false never.</summary>
internal static class NotifyCenter
{
    /// <summary>A fullscreen game (or other fullscreen app) is in front.</summary>
    public static bool InGame() => UpsellDeferralHelper.IsForegroundFullscreenGame();

    public static void Post(NotifyItem item, bool? force = null)
    {
        if (item == null || force == false) return;
        if (force != true && (NotifyPrefs.DoNotDisturb || !NotifyPrefs.SourceOn(item.Source))) return;
        // In game: 0 counter only, 1 the overlay (its chip draws the counter), 2 a toast.
        if (InGame() ? NotifyPrefs.InGame != 2 : NotifyPrefs.Style == 2) return;
        LiveTraceLog.Log("notify", item.Source + ": " + item.Title);
        FriendsToast.Show(item.Title, item.Text);
    }

    /// <summary>The settings page's "show a sample" button: one sample item in the chosen style.</summary>
    public static void PostSample(bool inGame)
    {
        var item = new NotifyItem(NotifyPrefs.Source.Friends, LangExtension.Get("notify_sample_btn", "Przykład"),
            LangExtension.Get("notify_ov_sample", "Tak będzie wyglądać powiadomienie."), "info", App.ActivateWindow);
        if (inGame || NotifyPrefs.Style != 2) FriendsToast.Show(item.Title, item.Text);
    }
}
