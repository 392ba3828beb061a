/*
 * Queues an action onto the main window's dispatcher queue from any thread, logging instead of
 * throwing when there is no window or queue, or when the action fails.
 */
using Microsoft.UI.Xaml;

namespace lanneren.Core.Compat;

/// <summary>
/// Shared UI dispatcher accessor for background/polling components.
/// </summary>
public static class UiDispatcher
{
    public static void BeginInvoke(Action action)
    {
        var app = Application.Current as App;
        var window = app?.MainWindow;
        if (window?.DispatcherQueue == null)
        {
            App.BackgroundLogger.LogError("[UiDispatcher] MainWindow or DispatcherQueue is null. Cannot dispatch UI action.");
            return;
        }
        window.DispatcherQueue.TryEnqueue(() =>
        {
            // Exceptions are caught on the UI thread and logged by message only, so they never
            // reach the dispatcher loop.
            try { action(); }
            catch (Exception ex) { App.BackgroundLogger.LogError($"[UiDispatcher] Dispatched action threw: {ex.Message}"); }
        });
    }
}
