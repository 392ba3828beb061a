namespace lanneren.Services;

public static partial class CockpitTrayActions
{
    /// <summary>The "pins" tray entry: brings the main window back and opens Settings at the cockpit tray pins.</summary>
    private static void OpenCockpitTrayPinsSettings()
    {
        lanneren.Core.SettingsNavigationRequest.RequestCockpitTrayPinsSection();
        var window = App.ResolveMainWindow();
        if (window is null) return;
        window.ShowFromTray();
        window.AppShell?.NavigateToSettingsFocusCockpitPins();
    }
}
