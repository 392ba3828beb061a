using Microsoft.UI.Dispatching;

namespace lanneren.Core;

/// <summary>
/// Marks the time the tray menu is being built and shown, so tray work in that time can wait
/// (TrayContextMenuService calls BeginShow, then EndShow once the menu has shown).
/// </summary>
internal static class TrayIconWarmup
{
    private static int _showing;

    public static void BeginShow(DispatcherQueue queue)
    {
        Interlocked.Exchange(ref _showing, 1);
        LiveTraceLog.Log("tray", "menu warmup begin" + (queue == null ? " (no queue)" : ""));
    }

    public static void EndShow()
    {
        if (Interlocked.Exchange(ref _showing, 0) == 1)
            LiveTraceLog.Log("tray", "menu warmup end");
    }
}
