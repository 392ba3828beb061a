using lanneren.Core;
using lanneren.Engine.Windows;

namespace lanneren.Services;

/// <summary>Where a notification goes (NotifyPrefs): nowhere under do-not-disturb or with its source
/// off, while a game is in front the counter only, the overlay (the Windows banner when it cannot
/// show) or the mini toast as the in-game setting asks, else the mini toast or the Windows banner as
/// the style asks; its sound plays unless muted in game. A force of true shows it whatever the source
/// setting says, false never.</summary>
internal static class NotifyCenter
{
    /// <summary>A fullscreen game (or other fullscreen app) is in front.</summary>
    public static bool InGame() => UpsellDeferralHelper.IsForegroundFullscreenGame();

    public static void Post(NotifyItem item, bool? force = null)
    {
        if (item == null || force == false) return;
        if (force != true && (NotifyPrefs.DoNotDisturb || !NotifyPrefs.SourceOn(item.Source))) return;
        bool inGame = InGame();
        // In game: 0 counter only, 1 the overlay (its chip draws the counter), 2 a toast.
        if (inGame ? NotifyPrefs.InGame == 0 : NotifyPrefs.Style == 2) return;
        LiveTraceLog.Log("notify", item.Source + ": " + item.Title);
        if (!inGame || !NotifyPrefs.MuteInGame) NotifySound.Preview(NotifyPrefs.Sound, NotifyPrefs.Volume);
        Show(item, inGame && NotifyPrefs.InGame == 1, inGame ? NotifyPrefs.InGame == 2 : NotifyPrefs.Style == 0);
    }

    /// <summary>The overlay's box when asked for; else, or when it cannot show one, the mini toast
    /// when asked for, the Windows banner otherwise.</summary>
    private static void Show(NotifyItem item, bool overlay, bool mini)
    {
        if (overlay && OverlayHudService.ShowNotification(item.Title, item.Text, item.Tone)) return;
        if (mini) NotifyMiniToast.Show(item);
        else FriendsToast.Show(item.Title, item.Text);
    }

    /// <summary>The settings page's "show a sample" button: one sample item in the chosen style.</summary>
    public static void PostSample(bool inGame)
    {
        var item = new NotifyItem(NotifyPrefs.Source.Friends, LangExtension.Get("notify_sample_btn", "Przykład"),
            LangExtension.Get("notify_ov_sample", "Tak będzie wyglądać powiadomienie."), "info", App.ActivateWindow);
        if (inGame || NotifyPrefs.Style != 2) Show(item, inGame, !inGame && NotifyPrefs.Style == 0);
    }
}
