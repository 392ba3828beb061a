using System;
using System.Threading.Tasks;

namespace lanneren.Views
{
    // A long settings step: the main window's loading overlay covers the app while the work runs
    // off the UI thread; it is taken down again however the work ends.
    internal static class ActivityOverlay
    {
        public static async Task RunAsync(string text, Action work)
        {
            var shell = App.ResolveMainWindow()?.AppShell;
            shell?.ShowLoadingOverlay();
            try { await Task.Run(work).ConfigureAwait(true); }
            finally { shell?.HideLoadingOverlay(); }
        }
    }

    // Shell commands the Settings page gives after it replaced the settings on disk.
    internal static class AppShellCommands
    {
        /// <summary>Restarts LanneRen so every page reads the new settings.</summary>
        public static void RestartToLook() => App.RestartApplication();
    }
}
