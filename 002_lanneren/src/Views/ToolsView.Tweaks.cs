using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views
{
    // The system-tweak switches' state the page reads and writes (hibernation, reserved storage, FTH).
    public sealed partial class ToolsView : UserControl
    {
        // What the next toggle does: true turns the feature off (the switch shows "off" as on).
        private bool _hiberActionOn, _reserveActionOn, _fthActionOn;

        /// <summary>The localized text for key, or fallback.</summary>
        private static string Get(string key, string fallback) => Core.LangExtension.Get(key, fallback);

        /// <summary>The reserved-storage switch is on when reserved storage is off.</summary>
        private void ShowReserved(bool off) => SetTweakSwitch(ReserveSwitch, off);
    }
}
