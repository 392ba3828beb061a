using System;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Services;

/// <summary>
/// Shows a window the app opens on its own (an alert, an offer) without dropping it on a game:
/// while a fullscreen app is in front it waits (UpsellDeferralHelper), then the window is built
/// and shown on the UI thread.
/// </summary>
internal static class GameSafeWindow
{
    public static void Show(Func<Window> create)
    {
        if (create == null) return;
        UpsellDeferralHelper.RunOrDefer(() => UiDispatcher.BeginInvoke(() =>
        {
            try { create().Activate(); }
            catch (Exception ex) { LiveTraceLog.Log("window", "game-safe show failed: " + ex.GetType().Name); }
        }));
    }
}
