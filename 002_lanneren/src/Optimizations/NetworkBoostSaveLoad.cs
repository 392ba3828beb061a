using lanneren.Scripts.Basic;

namespace lanneren.Optimizations;

/// <summary>
/// The saved sub-options of Basic's network boost (interrupt moderation off, game priority), as the
/// Basic page stores them (App.BasicNetIntModOff / BasicNetGamePriority, loaded from the user settings).
/// </summary>
internal static class NetworkBoostSaveLoad
{
    /// <summary>The saved options; both off when the app (and so the settings) is not there.</summary>
    public static BasicNetworkBoost.Options LoadOrDefault()
    {
        if (Microsoft.UI.Xaml.Application.Current is not App app)
            return default;
        return new BasicNetworkBoost.Options
        {
            InterruptModerationOff = app.BasicNetIntModOff,
            GamePriority = app.BasicNetGamePriority,
        };
    }
}
