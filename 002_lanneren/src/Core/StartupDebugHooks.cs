using Microsoft.UI.Xaml;

namespace lanneren.Core;

/// <summary>
/// Window and navigation hooks of the startup debug log: while StartupDebugLog.IsUiEnabled, windows
/// (AppWindowBase) and shell page changes (AppShell) write a line to StartupDebugLog.
/// </summary>
internal static class StartupDebugHooks
{
    /// <summary>Logs the window's activation and closing.</summary>
    public static void AttachToWindow(Window window)
    {
        if (window == null) return;
        string name = window.GetType().Name;
        StartupDebugLog.Info("window open " + name);
        window.Activated += (_, e) => StartupDebugLog.Info("window " + name + " " + e.WindowActivationState);
        window.Closed += (_, _) => StartupDebugLog.Info("window closed " + name);
    }

    /// <summary>Logs a shell page change (only while the debug hooks are on).</summary>
    public static void LogNavigation(string from, string to)
    {
        if (!StartupDebugLog.IsUiEnabled) return;
        StartupDebugLog.Info("navigate " + (string.IsNullOrEmpty(from) ? "-" : from) + " -> " + to);
    }
}
