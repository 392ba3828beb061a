/*
 * Tracks one tray context menu at a time in the static _root field. Show closes any earlier menu,
 * then builds and displays a new one at the tray icon and arms an outside-click hook. CloseAll and
 * the menu's Closed handler both clear _root and disarm the hook.
 */
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Windows;
using System;

namespace lanneren.Services;

/// <summary>Single-tray-instance menu host.</summary>
internal static class TrayContextMenuService
{
    private static TrayContextMenuWindow? _root;

    public static TrayContextMenuWindow? CurrentRoot => _root;

    public static void Show(MainWindow host)
    {
        CloseAll();
        TrayIconWarmup.BeginShow(host.DispatcherQueue);
        MainWindow.BootLog("tray menu show");
        _root = new TrayContextMenuWindow();
        // The handler compares against this local so that an older menu closing late cannot clear
        // a newer _root.
        var created = _root;
        TrayContextMenuBuilder.Build(_root.TrayItemsPanel, host, _root);
        created.Closed += (_, _) =>
        {
            if (ReferenceEquals(_root, created))
                _root = null;
            TrayMenuOutsideClickHook.Disarm();
        };
        _root.ShowAt(host.TrayIconControl);
        TrayMenuOutsideClickHook.Arm(host.DispatcherQueue);

        // EndShow is queued at low priority so that it runs after the already queued work. Without
        // a queue, it runs immediately.
        if (host.DispatcherQueue is not null)
            host.DispatcherQueue.TryEnqueue(
                Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
                TrayIconWarmup.EndShow);
        else
            TrayIconWarmup.EndShow();
    }

    public static bool ContainsScreenPoint(int x, int y) => _root?.ContainsScreenPoint(x, y) ?? false;

    public static void CloseAll()
    {
        TrayMenuOutsideClickHook.Disarm();
        if (_root is not { } root)
            return;
        // _root is cleared first, so the Closed handler's ReferenceEquals check fails and leaves
        // _root alone.
        _root = null;
        WindowAppWindow.TryHide(root);
        root.CloseWithChildren();
    }
}
