/*
 * Downloads a setup program into a fresh temp folder, runs it, then reloads this tab's hardware
 * data and restarts the application. LoadAllDataAsync has two paths. The warm path is taken once a
 * session has loaded and sensors are initialized, and it refreshes specs and restarts the monitor
 * loop. The cold path starts specs, computer setup and hardware-info loading together, shows
 * readings and then marks the session warm. The _aboutDataLoadInProgress flag keeps overlapping
 * loads from running at once.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.PerformanceData;
using System.IO;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Hardware.Info;
using LibreHardwareMonitor.Hardware;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Properties;
using lanneren.Properties.Langs;
using Binding = System.Windows.Data.Binding;

namespace lanneren.SolvoVia.View
{
    public partial class AboutV : UserControl, INotifyPropertyChanged, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        private async Task LoadData()
        {
            await Task.Run(() =>
            {
                tmp_getIstalltime = "Lade Installationszeit... (z.B. 12.11.2024 18:19:28)";
            });
            await Dispatcher.InvokeAsync(() =>
            {
            });
        }

        /// <summary>
        /// Fire-and-forget PawnIO install: download installer, run it (UAC may elevate), then refresh UI on this tab.
        /// </summary>
        private async void InstallPawnIO_Click(object sender, RoutedEventArgs e)
        {
            // GetRandomFileName gives a separate subfolder for each click, so the finally block
            // can delete the whole folder without touching other files.
            var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var setupPath = Path.Combine(tempPath, "PawnIO_setup.exe");
            try
            {
                Directory.CreateDirectory(tempPath);
                using (var req = new System.Net.WebClient())
                {
                    req.Headers.Add("User-Agent", "LanneRen/1.0");
                    // Any download or URL error jumps to the outer catch, which shows the
                    // exception message together with PawnIO_DownloadUrl.
                    await req.DownloadFileTaskAsync(new Uri(PawnIO_DownloadUrl), setupPath);
                }

                // A missing or zero-byte file is reported and the method returns early; the
                // finally block still removes the folder.
                if (!File.Exists(setupPath) || new FileInfo(setupPath).Length == 0)
                {
                    MessageBox.Show(lang.PawnIO_DownloadFailed_Empty, lang.PawnIO_Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // UseShellExecute = true starts the setup through the Windows shell, which lets an
                // elevation (UAC) prompt appear if the setup asks for one.
                var startInfo = new ProcessStartInfo(setupPath, "-install")
                {
                    UseShellExecute = true
                };
                // The wait runs on a thread-pool thread so the UI stays responsive. It is capped
                // at 120000 ms (two minutes), and the code continues even if the setup is still
                // running. If Process.Start returns null, the ?. skips the wait.
                await Task.Run(() => Process.Start(startInfo)?.WaitForExit(120000));

                await Task.Delay(2000);
                RefreshAfterPawnIOInstalled();

                MessageBox.Show(lang.PawnIO_Installed_Restart, lang.PawnIO_Title, MessageBoxButton.OK, MessageBoxImage.Information);

                // Restart the application so the hardware monitor reinitializes
                try
                {
                    // A new instance is started before Shutdown. If no executable path is found,
                    // neither call happens and the current instance keeps running.
                    var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
                        Application.Current.Shutdown();
                    }
                }
                catch
                {
                    // Ignore restart errors — user can restart manually
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(lang.PawnIO_DownloadFailed_Error, ex.Message, PawnIO_DownloadUrl),
                    lang.PawnIO_Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            finally
            {
                // Runs on every exit path: success, early return, or exception.
                try
                {
                    if (File.Exists(setupPath))
                        File.Delete(setupPath);
                    if (Directory.Exists(tempPath))
                        Directory.Delete(tempPath, true);
                }
                catch
                {
                    // Cleanup is best-effort only.
                }
            }
        }

        /// <summary>
        /// Refresh DCOC-related UI on this tab only (hardware specs + monitor loop).
        /// </summary>
        private void RefreshAfterPawnIOInstalled()
        {
            // The result is discarded on purpose so the caller never waits. The 200 ms pause and
            // the _disposed/IsLoaded check stop a closed or unloaded tab from having its UI
            // touched.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(200);
                if (_disposed || !IsLoaded) return;
                loadingdata.Visibility = Visibility.Visible;
                await LoadAllDataAsync();
            });
        }

        private async Task LoadAllDataAsync()
        {
            // Re-entrancy guard: a call made while a load is running returns at once and does
            // nothing.
            if (_aboutDataLoadInProgress)
                return;
            _aboutDataLoadInProgress = true;

            if (aboutSessionWarmed && sensorsInitialized)
            {
                await LoadSpecsAsync();
                await MonitorTimer_Tick_CoreAsync(bypassActiveGuard: true);
                if (SensorTreeRoots.Count == 0)
                    RebuildSensorTree();

                // Stopping before starting leaves exactly one monitor loop running after the
                // refresh.
                StopMonitorLoop();
                if (_disposed)
                {
                    loadingdata.Visibility = Visibility.Collapsed;
                }
                else
                {
                    StartMonitorLoop();
                    RestoreCachedHardwareInfoLines();
                    loadingdata.Visibility = Visibility.Collapsed;
                    _aboutDataLoadInProgress = false;
                }
                return;
            }

            // All three tasks are started before any await, so they run at the same time.
            // instLinesTask is awaited only at the end.
            var specsTask = LoadSpecsAsync();
            var computerTask = InitComputerAsync();
            var instLinesTask = LoadHardwareInfoAsync();

            UpdateVersionDisplay();

            await Task.WhenAll(specsTask, computerTask);
            if (_disposed || !IsLoaded)
            {
                _aboutDataLoadInProgress = false;
                return;
            }

            // One tick runs right away, outside the loop, with bypassActiveGuard: true so readings
            // are filled before the loop starts.
            await MonitorTimer_Tick_CoreAsync(bypassActiveGuard: true);

            if (_disposed || !IsLoaded)
            {
                _aboutDataLoadInProgress = false;
                return;
            }

            StartMonitorLoop();
            loadingdata.Visibility = Visibility.Collapsed;
            aboutSessionWarmed = true;
            // The flag is cleared before instLinesTask is awaited, so a new load can begin while
            // hardware info is still finishing.
            _aboutDataLoadInProgress = false;

            try
            {
                // Only cancellation is ignored here; any other exception passes to the caller.
                await instLinesTask;
            }
            catch (OperationCanceledException)
            {
                // Ignore cancelled/disposed-tab cleanup during warm-cache rebinding.
            }
        }
    }
}
