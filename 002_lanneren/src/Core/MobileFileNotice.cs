/*
 * Shows a toast near the tray when an inbox file arrives and opens the Files window, always doing
 * the UI work on the UI dispatcher.
 */
using System;
using lanneren.Engine.Windows;

namespace lanneren.Core;

/// <summary>Near-tray toast for received files.</summary>
internal static class MobileFileNotice
{
    /// <summary>
    /// Created on first use and then reused for later notices.
    /// </summary>
    private static MobileFileTrayToast? _toast;

    public static void ShowInbox(string fileName)
    {
        // Nothing is shown while the files feature is switched off.
        if (!MobileFeatSettings.On("files")) return;
        RunUi(() =>
        {
            EnsureToast().ShowNearTray();
            _toast!.SetReceived(fileName ?? "");
        });
    }

    public static void OpenFiles() =>
        RunUi(MobileFilesWindow.ShowOrFocus);

    private static MobileFileTrayToast EnsureToast() =>
        _toast ??= new MobileFileTrayToast();

    private static void RunUi(Action action)
    {
        // On the UI thread the action runs synchronously; otherwise it is queued without waiting.
        if (Compat.UiDispatcher.CheckAccess())
        {
            action();
            return;
        }
        Compat.UiDispatcher.BeginInvoke(action);
    }
}
