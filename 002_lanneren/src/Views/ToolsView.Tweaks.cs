using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views
{
    // The system-tweak switches (hibernation, reserved storage, FTH).
    public sealed partial class ToolsView : UserControl
    {
        /// <summary>The localized text for key, or fallback.</summary>
        private static string Get(string key, string fallback) => Core.LangExtension.Get(key, fallback);

        /// <summary>The state a tweak switch asks for: the switches read "Turn off …" (ShowHiber, ShowFth,
        /// RefreshReserveAsync), so a switch that is on wants the feature off.</summary>
        private static bool FeatureOn(bool switchOn) => !switchOn;
    }
}
