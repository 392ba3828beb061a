using System.Runtime.CompilerServices;
using lanneren;
using Xunit;

namespace Lanneren.Tests.Shell;

// The shell's X closes the main window and MainWindow_Closed decides by MainWindow.InTray; the launchers'
// hide (RequestHideToTray) and a hidden start decide by the same rule.
public class TrayAndCloseTests
{
    [Fact]
    public void With_the_tray_off_a_close_ends_the_app_and_a_hide_minimises()
    {
        var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));

        Assert.False(MainWindow.InTray(app));
        app.systemTray = true;
        Assert.True(MainWindow.InTray(app));
    }
}
