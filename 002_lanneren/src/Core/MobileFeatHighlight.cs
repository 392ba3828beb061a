using Microsoft.UI.Xaml;
using lanneren.Core.Compat;

namespace lanneren.Core;

/// <summary>Brings the main window up and navigates its shell to the matching Mobile-focus feat row.</summary>
internal static class MobileFeatHighlight
{
    /// <summary>
    /// May be called from any thread; the window work always runs on the UI dispatcher, inline when
    /// already there, otherwise queued.
    /// </summary>
    public static void Show(string key)
    {
        if (UiDispatcher.CheckAccess()) Open(key);
        else UiDispatcher.BeginInvoke(() => Open(key));
    }

    static void Open(string key)
    {
        var win = App.ResolveMainWindow();
        // No main window resolved means nothing to show or navigate, so the call is a no-op.
        if (win == null) return;
        App.ShowMainWindowFromTray(win);
        win.AppShell.NavigateToMobileFocusFeat(key);
    }
}
