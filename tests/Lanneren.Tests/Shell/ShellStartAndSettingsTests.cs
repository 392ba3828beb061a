using lanneren.Core;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Shell;

// The start and shell jobs that reach the Settings page: the cockpit-pins entry (tray pin, Tools button)
// opens Settings at the tray pins section the page's FocusPendingSection looks for.
public class ShellStartAndSettingsTests
{
    [Fact]
    public async Task The_cockpit_pins_entry_asks_Settings_for_the_tray_pins_section()
    {
        SettingsNavigationRequest.TryConsumePendingFocusSection(out _);

        // There is no main window here (off Windows its lookup through Application.Current throws).
        try { await CockpitTrayActions.RunAsync(CockpitTrayPinManager.CockpitPinsSettings); }
        catch (DllNotFoundException) { }

        Assert.True(SettingsNavigationRequest.TryConsumePendingFocusSection(out string section));
        Assert.Equal(SettingsNavigationRequest.CockpitTrayPinsSection, section);
    }
}
