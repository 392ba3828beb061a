/*
 * Handles the tray menu: getting it ready before it opens, running cockpit actions and shortcuts,
 * starting the updater and exiting. Getting ready waits for any menu build still running, preloads
 * when not yet preloaded, and resyncs the cockpit items when the app's license value differs from
 * the last synced one. Click handlers await their work on the UI context, and exit proceeds unless
 * confirmation returns false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;

namespace lanneren
{
    /// <summary>
    /// Interaction logic for TaskbarIcon.xaml
    /// </summary>
    public partial class TaskbarIcon : System.Windows.Window
    {
        // ENSURE: ensures menu is ready (preload on demand + rebuild if stale)
        private async void EnsureTrayMenuReadyAsync()
        {
            // Exceptions are swallowed because an exception escaping an async void method would be
            // rethrown on the dispatcher.
            try
            {
                // Waiting for an unfinished build means the preload and sync steps below run after
                // it.
                if (_trayMenuBuildTask != null && !_trayMenuBuildTask.IsCompleted)
                    await _trayMenuBuildTask.ConfigureAwait(true);

                if (!_trayMenuPreloaded)
                    PreloadTrayMenuAsync();

                // A missing App gives an empty license, and case is ignored, so "Pro" after "pro"
                // triggers no resync.
                var currentLicense = (System.Windows.Application.Current as App)?.license_type ?? string.Empty;
                if (!string.Equals(currentLicense, _lastTrayLicenseSynced, StringComparison.OrdinalIgnoreCase))
                {
                    _lastTrayLicenseSynced = currentLicense;
                    SyncCockpitTrayMenuItems();
                }

                await CheckForAllJustColor().ConfigureAwait(true);
            }
            catch { }
        }

        private async void CockpitTrayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item) || !(item.Tag is string key))
                return;

            // Disabling blocks repeat clicks while the action runs, and the finally block
            // re-enables the item even if it throws.
            item.IsEnabled = false;
            try
            {
                await lanneren.Services.CockpitTrayActions.RunAsync(key, App.ResolveMainWindow());
            }
            finally
            {
                item.IsEnabled = true;
            }
        }

        private async void ExitApplication_Click(object sender, RoutedEventArgs e)
        {
            var app = (App)Application.Current;
            try
            {
                // A false result cancels the exit, but an exception is ignored and the exit goes
                // ahead.
                if (!await lanneren.Core.StartupDebugLog.ConfirmExitAndMaybeUploadAsync().ConfigureAwait(true))
                    return;
            }
            catch { }

            app.StopAllTimers();
            app.Shutdown();
        }

        private static async Task RunTrayShortcutAsync(lanneren.Models.TrayShortcut shortcut,
            lanneren.Models.TrayGroupWindowPlacement groupPlacement)
        {
            if (shortcut == null || string.IsNullOrWhiteSpace(shortcut.Command))
                return;

            // The shortcut's own placement wins, then the group placement if enabled, otherwise
            // null.
            var placement = shortcut.HasWindowPlacement
                ? shortcut.WindowPlacement
                : (groupPlacement != null && groupPlacement.Enabled ? groupPlacement : null);
            var addons = new lanneren.Engine.Addons();
            var launchCommand = BuildTrayLaunchCommand(shortcut);

            await addons.StartApp(shortcut.Name, shortcut.Command, launchCommand, shortcut.RunAsAdmin, placement,
                shortcut.Arguments, shortcut.UrlBrowserMode, shortcut.UrlBrowserExecutable).ConfigureAwait(false);

            // Logging happens only after StartApp completes, possibly off the UI thread.
            Console.WriteLine($"RunGAME: {shortcut.Name} {launchCommand} (RunAsAdmin={shortcut.RunAsAdmin}, Placement={placement?.Enabled ?? false})");
        }

        private static async Task StartUpdaterAsync()
        {
            var (started, message) = await lanneren.Core.UpdaterLaunchHelper.StartAndConfirmAsync().ConfigureAwait(true);
            if (started)
            {
                if (Application.Current is App app)
                    app.UpdaterProcessStarted = true;
                return;
            }

            // A null message falls back to a default text.
            MessageBox.Show(message ?? "Updater not started", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
