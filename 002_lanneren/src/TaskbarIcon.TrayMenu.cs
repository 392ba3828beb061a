/*
 * Tray icon handlers for a partial WPF window. The double-click, pro-click and MyPro actions act
 * only when license_type equals "pro". Each one queues a pool-thread job that calls mainform on
 * the dispatcher, runs an optimization or mainform2, and then calls mainform again. The menu
 * methods first await _trayMenuBuildTask, so a build task must be assigned before any of them
 * runs. Shortcut and group menu items carry their target object in Tag.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using lanneren.Models;
using lanneren.Services;

namespace lanneren
{
    
    public partial class TaskbarIcon : Window
    {

        #region klik na ikonę 
        private async void TaskbarLeftDoubleClick(object? sender, RoutedEventArgs? e)
        {
            // The handler returns as soon as the job is queued; the discarded task is not awaited,
            // so the optimization runs independently of the click.
            if (((App)Application.Current).license_type == "pro") _ = Task.Run(async () =>
            {
                await Dispatcher.InvokeAsync(mainform);
                await OptimizeRunner.OptimizeBasic_Run();
                await Dispatcher.InvokeAsync(mainform);
            });
        }



        private async void TaskbarLeftClickPro(object? sender, RoutedEventArgs? e)
        {
            if (((App)Application.Current).license_type == "pro") _ = Task.Run(async () =>
            {
                await Dispatcher.InvokeAsync(mainform);
                await OptimizeRunner.OptimizePro_Run(skan: false, changes: false);
                await Dispatcher.InvokeAsync(mainform);
            });
        }

        private async void MyPro(object sender, RoutedEventArgs e)
        {
            if (((App)Application.Current).license_type == "pro") _ = Task.Run(async () =>
            {
                await Dispatcher.InvokeAsync(mainform);
                await Task.Run(mainform2);
                await Dispatcher.InvokeAsync(mainform);
            });
        }
        #endregion


        #region Menu 
        private async Task PreloadTrayMenuAsync()
        {
            try
            {
                // The full menu build must finish before CheckForAll can inspect it.
                await _trayMenuBuildTask.ConfigureAwait(true);

                await CheckForAll().ConfigureAwait(true);

                await Dispatcher.InvokeAsync(() =>
                {
                    // Opening a 1x1, fully transparent menu makes WPF create and load it without
                    // showing anything visible.
                    mytray1.ContextMenu = new System.Windows.Controls.ContextMenu()
                    {
                        IsOpen = true,
                        Height = 1,
                        Width = 1,
                        Opacity = 0
                    };
                    // Once loaded, the placeholder runs CheckForAll again, then closes and
                    // detaches itself from mytray1.
                    mytray1.ContextMenu.Loaded += async (s, ev) =>
                    {
                        await this.CheckForAll().ConfigureAwait(true);
                        mytray1.ContextMenu.IsOpen = false;
                        mytray1.ContextMenu = null;
                    };
                }, DispatcherPriority.Background).Task.ConfigureAwait(true);

                // ApplicationIdle runs after pending Background work, including the placeholder
                // posted just above.
                await Dispatcher.InvokeAsync(
                    ForceMaterializeTrayContextMenu,
                    DispatcherPriority.ApplicationIdle
                ).Task.ConfigureAwait(true);

                // RebuildTrayMenuAsync reads this flag to decide whether to re-run CheckForAll.
                _trayMenuPreloaded = true;
            }
            catch (Exception)
            {
                // Clearing the stored preload task under the lock lets a later call start a fresh
                // preload; the exception itself is swallowed.
                lock (_trayMenuPreloadSync)
                    _trayMenuPreloadTask = null;
            }
        }

        private async Task RebuildTrayMenuAsync()
        {
            // The field is replaced before awaiting, so PreloadTrayMenuAsync and
            // RefreshTrayMenuAsync called meanwhile wait on this new build.
            _trayMenuBuildTask = BuildFullTrayMenu();
            await _trayMenuBuildTask.ConfigureAwait(true);

            await Dispatcher.InvokeAsync(CreateTrayFeaturesHost, DispatcherPriority.Background);

            if (_trayMenuPreloaded)
                await CheckForAll().ConfigureAwait(true);
        }

        private async Task RefreshTrayMenuAsync()
        {
            await _trayMenuBuildTask.ConfigureAwait(true);

            await Dispatcher.InvokeAsync(AnimateTrayFeaturesLightWave).Task.ConfigureAwait(true);

            await CheckForAll().ConfigureAwait(true);
        }
        #endregion


        #region Skróty
        private async void TrayShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is TrayShortcut shortcut)
            {
                try
                {
                    // The second argument is passed as null.
                    await LaunchTrayShortcutAsync(shortcut, null).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Any exception from the launch is reported with the shortcut's name and the
                    // exception message.
                    MessageBox.Show("Nie udało się uruchomić " + shortcut.Name + ": " + ex.Message,
                        "Błąd",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                }
            }
        }

        private async void TrayGroup_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is TrayGroup group)
            {
                // Only items whose Tag is a TrayGroup are handled; any other sender is ignored.
                await RunGroupChildrenAsync(group, null).ConfigureAwait(false);
            }
        }
        #endregion
    }
}
