/*
 * Runs a WPF updater window that compares the installed executable's file version with the version
 * UpdaterApi reports and, when they differ, brings the install directory to the server version
 * before relaunching the application. LoadUpdateSP makes the startup decision. The Reinstall,
 * Verify and Retry buttons steer the same pipeline by setting the shared flags _forceFullZip,
 * _verifyFiles and _restartDownload and cancelling _downloadCts; RunUpdateWithManualRetryAsync and
 * RunUpdateOnceAsync then read those flags back. A hash-checked delta package is tried first when
 * UpdateGate allows it, with the full zip as fallback. Each package is downloaded through
 * ParallelHttpDownload, extracted into an "update" folder inside the install directory, applied
 * through UpdateApply, and followed by a fresh version comparison.
 */
using System;
using Updater_LanneRen;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Media.Animation;
using Microsoft.Win32;


#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace Updater_LanneRen {
    /// <summary>
    /// Interaction logic for MainWindow.xaml.
    /// </summary>
    public partial class MainWindow : System.Windows.Window {
        /// <summary>
        /// Native entry point used only by OnSourceInitialized; its integer status result is
        /// ignored there.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
        /// <summary>
        /// Non-null only while a ParallelHttpDownload call is running, and reset in each download's
        /// finally block. The Verify and Reinstall handlers treat a non-null value as "download in
        /// progress": they cancel it and leave the follow-up to the retry loop instead of starting
        /// new work.
        /// </summary>
        private System.Threading.CancellationTokenSource? _downloadCts;
        /// <summary>
        /// Cancels the delayed automatic launch on the up-to-date path. Both repair buttons cancel
        /// it so the window stays open while they run.
        /// </summary>
        private System.Threading.CancellationTokenSource? _autoStartCts;
        /// <summary>
        /// Set by the Retry button. RunUpdateWithManualRetryAsync loops again while it is set,
        /// VerifyCheckedAsync reruns a cancelled check, and RunUpdateOnceAsync returns false after
        /// a failed delta instead of falling back to the full zip.
        /// </summary>
        private bool _restartDownload;
        /// <summary>
        /// One-shot request for a full-package reinstall. RunUpdateOnceAsync clears it on entry and
        /// checks it again after a delta attempt, so a click during a delta download redirects the
        /// next step.
        /// </summary>
        private bool _forceFullZip;
        /// <summary>
        /// One-shot request for a file check, consumed in the same places as _forceFullZip; the two
        /// buttons clear each other's flag, so the last click wins.
        /// </summary>
        private bool _verifyFiles;

        /// <summary>
        /// Evaluated on every access, so a later change to App.InstallDirectory is picked up. When
        /// that is empty, the folder of the executing assembly is used, and the AppDomain base
        /// directory when that folder cannot be determined.
        /// </summary>
        private static string InstallDir {
            get {
                if (!string.IsNullOrEmpty(App.InstallDirectory)) {
                    return App.InstallDirectory;
                }
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        public MainWindow() {
            InitializeComponent();
            // Only shows the initial status text; the version check and update run in
            // LoadUpdateSP.
            Loaded += async (s, e) => await SetStatusAsync("Checking for updates…");
        }

        protected override void OnSourceInitialized(EventArgs e) {
            base.OnSourceInitialized(e);
            try {
                // The native window handle exists by the time SourceInitialized fires, which is
                // why the corner request is made here and not in the constructor.
                nint handle = new WindowInteropHelper(this).Handle;
                int preference = 2; // DWMWCP_ROUND - system rounded window corners
                // The last argument is the byte size of the int passed by reference. The returned
                // status is discarded, and exceptions from the native call fall through to the
                // catch.
                DwmSetWindowAttribute(handle, 33, ref preference, 4);
            } catch {
                // Rounded corners not supported on this system - window stays rectangular
            }
        }

        /// <summary>
        /// Fades the status text out over 120 ms and waits 130 ms so the fade-out finishes before
        /// the text is swapped. It then starts a 280 ms fade-in and returns without waiting for it.
        /// Each BeginAnimation call replaces the animation already running on Opacity, so
        /// overlapping calls end with the latest text fully visible.
        /// </summary>
        private async Task SetStatusAsync(string text) {
            UpToDateText!.Visibility = Visibility.Visible;

            DoubleAnimation fadeOut = new(UpToDateText.Opacity, 0, TimeSpan.FromMilliseconds(120));
            UpToDateText.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            await Task.Delay(130);

            UpToDateText.Text = text;

            DoubleAnimation fadeIn = new(0, 1, TimeSpan.FromMilliseconds(280)) {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            UpToDateText.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        }

        /// <summary>
        /// The Retry button is revealed on every call. The fade-in only runs the first time,
        /// because SetProgressUi calls this on every progress tick and a visible panel returns
        /// early instead of restarting its animation.
        /// </summary>
        private void ShowProgressUi() {
            if (RetryDownloadBTN is not null) {
                RetryDownloadBTN.Visibility = Visibility.Visible;
            }
            if (DownloadProgress!.Visibility == Visibility.Visible) {
                return;
            }
            DownloadProgress.Visibility = Visibility.Visible;
            DownloadProgress.Opacity = 0;
            DoubleAnimation fadeIn = new(0, 1, TimeSpan.FromMilliseconds(300)) {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            DownloadProgress.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        }

        private void HideRetryDownloadBtn() {
            if (RetryDownloadBTN is not null) {
                RetryDownloadBTN.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only marks the request and cancels the running download. The cancelled download surfaces
        /// as a cancellation that the download methods turn into a false result, and the retry loop
        /// then sees the flag and starts over. Exceptions from Cancel are swallowed.
        /// </summary>
        private void RetryDownloadBTN_Click(object sender, RoutedEventArgs e) {
            _restartDownload = true;
            try {
                _downloadCts?.Cancel();
            } catch {
            }
        }

        /// <summary>
        /// Returns as soon as a pass succeeds or no flag asks for another one. Example: Retry
        /// during a full-zip download makes that pass return false with _restartDownload set, so
        /// the flag is cleared, "Retrying…" is shown and a new pass begins. _forceFullZip and
        /// _verifyFiles are not cleared here, because RunUpdateOnceAsync consumes them at the start
        /// of the next pass.
        /// </summary>
        private async Task<bool> RunUpdateWithManualRetryAsync() {
            while (true) {
                bool ok = await RunUpdateOnceAsync();
                if (ok || !(_restartDownload || _forceFullZip || _verifyFiles)) {
                    return ok;
                }
                _restartDownload = false;
                await SetStatusAsync("Retrying…");
            }
        }

        /// <summary>
        /// Clamps the value to 0..100 and animates the bar from its current value to the target
        /// over 220 ms. The percent label rounds the clamped target with Math.Round's default
        /// half-to-even rule, so 120 shows "100%" and 48.5 shows "48%". A null detail clears the
        /// detail line.
        /// </summary>
        private void SetProgressUi(double value, string label, string? detail) {
            ShowProgressUi();
            double target = Math.Max(0, Math.Min(100, value));
            DoubleAnimation barAnimation = new(ProgressBar!.Value, target, TimeSpan.FromMilliseconds(220)) {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            ProgressBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, barAnimation);
            ProgressText!.Text = label ?? string.Empty;
            ProgressPercent!.Text = ((int)Math.Round(target)) + "%";
            ProgressDetail!.Text = detail ?? string.Empty;
        }

        private void SetProgressUi(double value, string label) => SetProgressUi(value, label, null);

        /// <summary>
        /// Builds the detail line in binary megabytes. Example: bytes 5242880, total 10485760,
        /// 2.345 MB/s and 4 streams gives "5.0 MB / 10.0 MB (2.3 MB/s, 4 streams)". An unknown
        /// total (zero or less) drops the "/ total" part, and zero or fewer streams drops the
        /// stream part.
        /// </summary>
        private void SetDownloadProgress(double pct, string title, long bytes, long total, double mbps, int streams) {
            double mb = bytes / 1048576.0;
            string detail = total > 0 ? mb.ToString("0.0") + " MB / " + (total / 1048576.0).ToString("0.0") + " MB" : mb.ToString("0.0") + " MB";
            string speed = mbps.ToString("0.0") + " MB/s";
            string streamLabel = streams <= 0 ? "" : streams == 1 ? ", 1 stream" : ", " + streams + " streams";
            SetProgressUi(pct, title, detail + " (" + speed + streamLabel + ")");
        }

        /// <summary>
        /// Uses 1024-based thresholds: 500 gives "500 B", 2048 gives "2 KB" and 1048576 gives "1.0
        /// MB". The decimal separator follows the current culture.
        /// </summary>
        private static string FormatFileSize(long bytes) {
            if (bytes >= 1048576) {
                return (bytes / 1048576.0).ToString("0.0") + " MB";
            }
            if (bytes >= 1024) {
                return (bytes / 1024.0).ToString("0") + " KB";
            }
            return bytes + " B";
        }

        /// <summary>
        /// A null plan or null file list is treated as empty. Entries with a null or blank path are
        /// skipped, backslashes become forward slashes, and rows are sorted by case-insensitive
        /// ordinal name. An empty result hides the list and clears the caption.
        /// </summary>
        private void ShowDeltaFiles(UpdatePlanDto? plan) {
            List<DeltaFileRow> rows = [];
            if (plan?.Files is not null) {
                for (int i = 0; i < plan.Files.Count; i++) {
                    UpdatePlanFileDto? f = plan.Files[i];
                    if (f is null || string.IsNullOrWhiteSpace(f.Path)) {
                        continue;
                    }
                    rows.Add(new DeltaFileRow {
                        Name = f.Path.Replace('\\', '/'),
                        Size = FormatFileSize(f.Bytes)
                    });
                }
            }
            rows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            DeltaFileList!.ItemsSource = rows;
            if (rows.Count == 0) {
                DeltaFileScroll!.Visibility = Visibility.Collapsed;
                DeltaFileCaption!.Text = "";
                return;
            }
            DeltaFileCaption!.Text = rows.Count == 1 ? "1 file in this delta" : rows.Count + " files in this delta";
            DeltaFileScroll!.Visibility = Visibility.Visible;
        }

        private void HideDeltaFiles() {
            DeltaFileList!.ItemsSource = null;
            DeltaFileCaption!.Text = "";
            DeltaFileScroll!.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Sets the current directory to the install folder first, so relative paths used elsewhere
        /// resolve there; failure to do so is ignored. If the probe fails and the process is not
        /// elevated, RestartAsAdmin exits the process on success, so false comes back only when
        /// starting the elevated copy threw. When already elevated, it tries to add ACL rules and
        /// probes once more before showing the error box.
        /// </summary>
        private bool EnsureInstallDirectoryWritable() {
            string dir = InstallDir;
            try {
                Directory.SetCurrentDirectory(dir);
            } catch {
            }
            if (CanWriteProbe(dir)) {
                return true;
            }
            if (!App.IsRunningAsAdministrator()) {
                RestartAsAdmin();
                return false;
            }
            try {
                FixInstallDirectoryAcl(dir);
            } catch (Exception ex) {
                Console.WriteLine("ACL fix failed: " + ex.Message);
            }
            if (CanWriteProbe(dir)) {
                return true;
            }
            MessageBox.Show(
                "Cannot write to the LanneRen install folder:\n" + dir + "\n\nRun LanneRen as Administrator or reinstall.",
                "Updater",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Tests file creation by writing and deleting a marker file in the folder. Any exception
        /// counts as not writable, after a best-effort removal of a marker that may have been left
        /// behind.
        /// </summary>
        private static bool CanWriteProbe(string dir) {
            string probe = Path.Combine(dir, ".sw_updater_write_test");
            try {
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            } catch {
                try {
                    if (File.Exists(probe)) {
                        File.Delete(probe);
                    }
                } catch {
                }
                return false;
            }
        }

        /// <summary>
        /// Adds Allow FullControl rules for the built-in Administrators group and LocalSystem,
        /// inherited by subfolders and files. It needs elevation to succeed; exceptions propagate
        /// to EnsureInstallDirectoryWritable, which logs them.
        /// </summary>
        private static void FixInstallDirectoryAcl(string dir) {
            DirectoryInfo info = new(dir);
            System.Security.AccessControl.DirectorySecurity sec = info.GetAccessControl();
            System.Security.Principal.SecurityIdentifier adminSid = new(
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                adminSid,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            System.Security.Principal.SecurityIdentifier systemSid = new(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                systemSid,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            info.SetAccessControl(sec);
        }

        private void ExitUpdater_Click(object sender, RoutedEventArgs e) {
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// DragMove needs the left button held down, so other buttons are ignored.
        /// </summary>
        private void MouseHold(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Startup flow. It runs recovery, reads the local and server versions off the UI thread,
        /// and then takes one of three branches: the versions differ (update or rollback), they
        /// match (optional check, then automatic launch), or either one is invalid (server error).
        /// Because this is async void, every exception is caught here and shown in a message box.
        /// </summary>
        private async void LoadUpdateSP(object sender, RoutedEventArgs e) {
            try {
                // Appends the updater's own assembly version to the title text the window already
                // has.
                TopBarName!.Text += Assembly.GetExecutingAssembly().GetName().Version!.ToString();
                ForceDownloadBTN!.Visibility = Visibility.Collapsed;
                UpdaterDataVerAndNew!.Visibility = Visibility.Visible;

                (string appversion, string apiversion) = await Task.Run(async () => {
                    // Runs before either version is read, so the version check sees the directory
                    // after whatever Recover restores. A non-empty result is only logged.
                    string recover = UpdateApply.Recover(InstallDir);
                    if (recover.Length > 0) {
                        Console.WriteLine("Recover: " + recover);
                    }
                    string appversion = await CheckAppVersionAsync();
                    string apiversion = await CheckVersionAPIAsync();
                    return (appversion, apiversion);
                });
                string appNorm = NormalizeVersion(appversion);
                string apiNorm = NormalizeVersion(apiversion);

                AppVersion!.Text = "Version: " + appNorm;

                if (IsValidVersion(apiNorm) && IsValidVersion(appNorm) && !string.Equals(appNorm, apiNorm, StringComparison.OrdinalIgnoreCase)) {
                    bool rollback = !IsApiVersionNewer(appNorm, apiNorm);
                    UpdateVersion!.Text = (rollback ? "Rollback: " : "New: ") + apiNorm;
                    ShowRepairButtons();
                    await SetStatusAsync(rollback ? "Rollback available" : "Update available");
                    // Writability is checked before any process is stopped. When it fails, the
                    // Reinstall button stays visible so the user can try again.
                    if (!EnsureInstallDirectoryWritable()) {
                        await SetStatusAsync("No write access to install folder");
                        ForceDownloadBTN!.Visibility = Visibility.Visible;
                        return;
                    }
                    // Stops the running application so its files can be replaced, then waits 200
                    // ms before downloading.
                    StopLanneRenProcesses();
                    await Task.Delay(200);
                    await SetStatusAsync(rollback ? "Downloading rollback…" : "Downloading…");
                    ShowProgressUi();
                    bool updatedone = await RunUpdateWithManualRetryAsync();
                    await Task.Delay(300);
                    // On success the short delays give each status fade time to show before the
                    // relaunch ends this process. On failure the Retry button is hidden and the
                    // repair buttons are offered again.
                    if (updatedone) {
                        await SetStatusAsync(rollback ? "Rollback done" : "Update done");
                        await Task.Delay(350);
                        await SetStatusAsync("Starting LanneRen");
                        await Task.Delay(350);
                        StartLanneRenAndExit();
                    } else {
                        HideRetryDownloadBtn();
                        await SetStatusAsync(rollback ? "Rollback failed" : "Update failed");
                        ShowRepairButtons();
                    }
                } else if (IsValidVersion(apiNorm) && IsValidVersion(appNorm) && string.Equals(appNorm, apiNorm, StringComparison.OrdinalIgnoreCase)) {
                    UpdateVersion!.Text = "Up to date";
                    ShowRepairButtons();
                    TryUpdateDisplayVersionRegistry(appNorm);
                    await SetStatusAsync("Up to date");
                    // The command-line check request is cleared before running, so it happens once
                    // per start. A failed check leaves the window open, and a passing one
                    // relaunches after 1.2 s.
                    if (App.VerifyOnStart) {
                        App.VerifyOnStart = false;
                        if (!EnsureInstallDirectoryWritable()) {
                            await SetStatusAsync("No write access to install folder");
                            return;
                        }
                        ShowProgressUi();
                        bool verifyok = await VerifyCheckedAsync();
                        if (!verifyok) {
                            HideRetryDownloadBtn();
                            return;
                        }
                        await Task.Delay(1200);
                        StartLanneRenAndExit();
                        return;
                    }
                    // Launches automatically after 8 s unless a repair button cancels the delay
                    // first. The cancellation exception is swallowed, so the window simply stays
                    // open.
                    _autoStartCts = new CancellationTokenSource();
                    try {
                        await Task.Delay(8000, _autoStartCts.Token);
                        StartLanneRenAndExit();
                    } catch (TaskCanceledException) {
                    }
                } else {
                    // At least one version failed IsValidVersion, for example the "Error" or "Not
                    // Found" values produced by the check methods.
                    UpdateVersion!.Text = "Server error";
                    ShowRepairButtons();
                    await SetStatusAsync("Cannot reach update server");
                }
            } catch (Exception ex) {
                MessageBox.Show("Update error: " + ex.Message);
            }
        }

        /// <summary>
        /// Relabels the force-download button as a reinstall and shows it together with the Verify
        /// button.
        /// </summary>
        private void ShowRepairButtons() {
            ForceDownloadBTN!.Content = "Reinstall";
            ForceDownloadBTN!.Visibility = Visibility.Visible;
            VerifyFilesBTN!.Visibility = Visibility.Visible;
        }

        private void CancelAutoStart() {
            try {
                _autoStartCts?.Cancel();
            } catch {
            }
        }

        /// <summary>
        /// During a download this only records the request and cancels it. The retry loop or
        /// RunUpdateOnceAsync then runs the check, since the cancelled pass returns false with
        /// _verifyFiles set. Otherwise the check starts immediately.
        /// </summary>
        private async void VerifyFilesBTN_Click(object sender, RoutedEventArgs e) {
            CancelAutoStart();
            _verifyFiles = true;
            _forceFullZip = false;
            if (_downloadCts is not null) {
                try {
                    _downloadCts.Cancel();
                } catch {
                }
                return;
            }
            await RunRepairFromButtonAsync();
        }

        /// <summary>
        /// Mirrors the Verify handler. During a download it queues a full-zip pass through the
        /// flags; otherwise it stops the application and runs the retry loop, which consumes
        /// _forceFullZip on its first pass.
        /// </summary>
        private async void ForceDownloadBTN_Click(object sender, RoutedEventArgs e) {
            CancelAutoStart();
            _forceFullZip = true;
            _verifyFiles = false;
            if (_downloadCts is not null) {
                try {
                    _downloadCts.Cancel();
                } catch {
                }
                return;
            }
            if (!EnsureInstallDirectoryWritable()) {
                await SetStatusAsync("No write access to install folder");
                return;
            }
            StopLanneRenProcesses();
            await Task.Delay(200);
            await SetStatusAsync("Reinstalling full package...");
            ShowProgressUi();
            bool updatedone = await RunUpdateWithManualRetryAsync();
            await Task.Delay(300);

            if (updatedone) {
                await SetStatusAsync("Download done");
                await Task.Delay(300);
                await SetStatusAsync("Starting LanneRen");
                await Task.Delay(300);
                StartLanneRenAndExit();
            } else {
                HideRetryDownloadBtn();
                await SetStatusAsync("Reinstall failed");
                ShowRepairButtons();
            }
        }

        /// <summary>
        /// Check-and-repair started from the Verify button when no download is running. It
        /// relaunches only after a passing check, and a failure leaves the repair buttons
        /// available.
        /// </summary>
        private async Task RunRepairFromButtonAsync() {
            if (!EnsureInstallDirectoryWritable()) {
                await SetStatusAsync("No write access to install folder");
                return;
            }
            ShowProgressUi();
            bool ok = await VerifyCheckedAsync();
            if (!ok) {
                HideRetryDownloadBtn();
                ShowRepairButtons();
                return;
            }
            await Task.Delay(1200);
            StartLanneRenAndExit();
        }

        private static string NormalizeVersion(string? version) => (version ?? string.Empty).Trim().Trim('"');

        /// <summary>
        /// Writes both the 64-bit and 32-bit registry views. A view without the uninstall key is
        /// skipped, because the null-conditional call writes nothing.
        /// </summary>
        private static void TryUpdateDisplayVersionRegistry(string version) {
            TryUpdateDisplayVersionRegistry(version, RegistryView.Registry64);
            TryUpdateDisplayVersionRegistry(version, RegistryView.Registry32);
        }

        private static void TryUpdateDisplayVersionRegistry(string version, RegistryView view) {
            try {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\LanneRen", writable: true);
                // Writing under LocalMachine normally needs elevation; failures are logged and do
                // not stop the update.
                key?.SetValue("DisplayVersion", version);
            } catch (Exception ex) {
                Console.WriteLine("DisplayVersion update failed (" + view + "): " + ex.Message);
            }
        }

        private static bool IsValidVersion(string version) {
            if (string.IsNullOrWhiteSpace(version)) {
                return false;
            }
            if (version.Equals("Error", StringComparison.OrdinalIgnoreCase) ||
                version.Equals("Not Found", StringComparison.OrdinalIgnoreCase) ||
                version.Equals("x", StringComparison.OrdinalIgnoreCase) ||
                version.Equals("y", StringComparison.OrdinalIgnoreCase) ||
                version.Equals("0", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            return version.Split('.').Length == 4;
        }

        private static bool IsApiVersionNewer(string localVersion, string apiVersion) {
            try {
                Version local = new(localVersion);
                Version api = new(apiVersion);
                return api.CompareTo(local) > 0;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Calls LockBreaker for the install directory first, ignoring its errors. Then it kills
        /// each remaining process with the application's name and waits up to 4 s for it to exit.
        /// Kill and wait failures are ignored, for example a process that has already exited.
        /// </summary>
        private static void StopLanneRenProcesses() {
            try {
                LockBreaker.StopInstallProcesses(InstallDir);
            } catch {
            }
            Process[] processes = Process.GetProcessesByName("lanneren");
            foreach (Process process in processes) {
                try {
                    process.Kill();
                } catch {
                }
                try {
                    process.WaitForExit(4000);
                } catch {
                }
            }
        }

        /// <summary>
        /// A missing executable shows an error and keeps the window open. Otherwise Recover and
        /// ScrubBackups run on the install folder (their results are ignored), the application
        /// starts through the shell with the "-elevated" argument, and the updater shuts down.
        /// </summary>
        private void StartLanneRenAndExit() {
            string dir = InstallDir;
            string exePath = Path.Combine(dir, "lanneren.exe");
            if (!File.Exists(exePath)) {
                MessageBox.Show("lanneren.exe not found in:\n" + dir, "Updater", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            UpdateApply.Recover(dir);
            UpdateApply.ScrubBackups(dir);
            Process.Start(new ProcessStartInfo { FileName = exePath, WorkingDirectory = dir, UseShellExecute = true, Arguments = "-elevated" });
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// One update attempt. The one-shot flags are copied and cleared first, so they apply to
        /// this pass only. The order of preference is check, then full zip, then delta if
        /// UpdateGate allows it for the server version, then full zip as the fallback.
        /// </summary>
        private async Task<bool> RunUpdateOnceAsync() {
            bool fullZipOnce = _forceFullZip;
            bool verifyOnce = _verifyFiles;
            _forceFullZip = false;
            _verifyFiles = false;
            if (verifyOnce) {
                return await VerifyCheckedAsync();
            }
            if (fullZipOnce) {
                Dispatcher.Invoke(() => SetProgressUi(0, "Reinstalling full package..."));
                return await UpdateAppByDownloadZipAndExtractAsync();
            }
            string apiversion = NormalizeVersion(await CheckVersionAPIAsync());
            if (UpdateGate.UseNewPlan(apiversion)) {
                bool deltaOk = false;
                try {
                    // A button-triggered cancellation during the delta download arrives here as an
                    // exception and is logged like any other failure; the flags read below decide
                    // what happens next.
                    deltaOk = await TryApplyDeltaAsync();
                } catch (Exception ex) {
                    Console.WriteLine("Delta update failed: " + ex.Message);
                    deltaOk = false;
                }
                // These flags can only be set again during the delta attempt, by a click on Verify
                // or Reinstall, so they take priority over the delta result.
                if (_verifyFiles) {
                    _verifyFiles = false;
                    return await VerifyCheckedAsync();
                }
                if (_forceFullZip) {
                    _forceFullZip = false;
                    Dispatcher.Invoke(() => SetProgressUi(0, "Reinstalling full package..."));
                    return await UpdateAppByDownloadZipAndExtractAsync();
                }
                if (deltaOk) {
                    return true;
                }
                // A Retry click means the retry loop should restart the whole pass rather than
                // fall back to the full package.
                if (_restartDownload) {
                    return false;
                }
                Dispatcher.Invoke(() => SetProgressUi(0, "Delta unavailable - full package..."));
            }
            return await UpdateAppByDownloadZipAndExtractAsync();
        }

        // Every Verify (the button, --verify, or one asked for during an update): a failure is a failed check;
        // a download cancelled by Retry download runs the check again.
        private async Task<bool> VerifyCheckedAsync() {
            // The when-filter only matches cancellations with Retry pending. The flag is cleared
            // before the recursive call, so a later cancellation without a new Retry click falls
            // to the general catch and counts as a failed check.
            try {
                return await VerifyFilesAsync();
            } catch (OperationCanceledException) when (_restartDownload) {
                _restartDownload = false;
                return await VerifyCheckedAsync();
            } catch (Exception ex) {
                Console.WriteLine("Verify failed: " + ex.Message);
                await SetStatusAsync("Check failed");
                return false;
            }
        }

        /// <summary>
        /// Checks the installed files against the server's file list and repairs only the
        /// mismatched ones from a package download. Success means either that nothing differed or
        /// that every mismatched file matches after the repair.
        /// </summary>
        private async Task<bool> VerifyFilesAsync() {
            await SetStatusAsync("Checking files...");
            Dispatcher.Invoke(() => HideDeltaFiles());
            string manifest = await Task.Run(() => UpdaterApi.UpdateManifest());
            UpdatePlanDto? plan = UpdatePlanDto.TryParse(manifest);
            // A check needs a non-legacy plan with at least one file; anything else points the
            // user to a reinstall.
            if (plan is null || plan.Mode is null || plan.Mode.Equals("legacy", StringComparison.OrdinalIgnoreCase) || plan.Files is null || plan.Files.Count == 0) {
                await SetStatusAsync("No file list for this version. Use reinstall.");
                return false;
            }

            List<PlannedFile> expected = [];
            for (int i = 0; i < plan.Files.Count; i++) {
                UpdatePlanFileDto? file = plan.Files[i];
                if (file is not null) {
                    expected.Add(new PlannedFile { Path = file.Path, Sha256 = file.Sha256 });
                }
            }

            string installDir = InstallDir;
            // Runs on a worker thread and returns the expected entries that UpdateApply reports as
            // not matching on disk.
            PlannedFile[] bad = await Task.Run(() => UpdateApply.Mismatched(installDir, expected.ToArray()));
            if (bad.Length == 0) {
                Dispatcher.Invoke(() => SetProgressUi(100, "Files match"));
                await SetStatusAsync("Files match");
                return true;
            }

            string url = plan.Url;
            // The StartsWith check accepts both http and https. When the plan has no usable URL,
            // the full-package URL is used instead.
            if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                url = await Task.Run(() => UpdaterApi.UpdateZipUrl());
            }
            if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                await SetStatusAsync("No package URL");
                return false;
            }

            await SetStatusAsync(bad.Length + " files differ. Downloading package...");
            // The application is stopped before downloading so the files about to be replaced are
            // not held open.
            StopLanneRenProcesses();

            string zipPath = Path.Combine(installDir, "update.zip");
            string updateDir = Path.Combine(installDir, "update");
            // A stale zip from an earlier run is removed before downloading to the same path.
            if (File.Exists(zipPath)) {
                File.Delete(zipPath);
            }
            // Publishing the source lets the buttons cancel this download. It is cleared in the
            // finally block, before the using block disposes the source.
            using (CancellationTokenSource cts = new CancellationTokenSource()) {
                _downloadCts = cts;
                try {
                    await ParallelHttpDownload.DownloadAsync(
                        url,
                        zipPath,
                        null,
                        (long bytes, long total, double mbps, int streams) => {
                            try {
                                Dispatcher.BeginInvoke(new Action(() => {
                                    // The callback may run off the UI thread, so updates are
                                    // posted with BeginInvoke. Example: 3,000,000 of 12,000,000
                                    // bytes gives 25; an unknown total shows 0.
                                    int pct = total > 0 ? (int)Math.Min(100, bytes * 100L / total) : 0;
                                    SetDownloadProgress(pct, "Downloading package to repair files...", bytes, total, mbps, streams);
                                }));
                            } catch {
                            }
                        },
                        null,
                        cts.Token);
                } finally {
                    _downloadCts = null;
                }
            }

            // The update folder is cleared first because ExtractToDirectory throws when a file it
            // would write already exists.
            if (Directory.Exists(updateDir)) {
                Directory.Delete(updateDir, recursive: true);
            }
            ZipFile.ExtractToDirectory(zipPath, updateDir);
            File.Delete(zipPath);

            // Only the mismatched files are applied and the removal list is empty, so a repair
            // never deletes installed files.
            string error = UpdateApply.Apply(installDir, updateDir, bad, Array.Empty<string>(), false);
            if (error.Length > 0) {
                await SetStatusAsync("Repair failed");
                Console.WriteLine("Verify apply: " + error);
                return false;
            }
            // The repaired files are checked again, and success is reported only when none still
            // differ.
            PlannedFile[] still = UpdateApply.Mismatched(installDir, bad);
            if (Directory.Exists(updateDir)) {
                Directory.Delete(updateDir, recursive: true);
            }
            if (still.Length > 0) {
                await SetStatusAsync("Repair failed");
                return false;
            }
            Dispatcher.Invoke(() => SetProgressUi(100, "Files repaired"));
            await SetStatusAsync("Repaired " + bad.Length + " files");
            return true;
        }

        /// <summary>
        /// Returns false whenever the delta cannot be used or fails, and RunUpdateOnceAsync then
        /// decides between Retry and the full package. It requires a parsed delta plan, a matching
        /// local executable hash when the plan names one, and a package hash to check the download
        /// against.
        /// </summary>
        private async Task<bool> TryApplyDeltaAsync() {
            string appversionRaw = await CheckAppVersionAsync();
            string fromVersion = NormalizeVersion(appversionRaw);
            // The plan is requested for the installed version, so the delta it describes starts
            // from what is on disk.
            string manifest = await Task.Run(() => UpdaterApi.UpdatePlan(fromVersion));
            UpdatePlanDto? plan = UpdatePlanDto.TryParse(manifest);
            if (plan is null || !plan.IsDelta) {
                return false;
            }

            string installDir = InstallDir;
            if (!string.IsNullOrWhiteSpace(plan.FromExeSha256)) {
                string exePath = Path.Combine(installDir, "lanneren.exe");
                if (!File.Exists(exePath)) {
                    return false;
                }
                string local = UpdateApply.Sha256File(exePath);
                // Both hashes are compared trimmed and case-insensitively. A mismatch means the
                // installed executable is not the base this delta was built for.
                if (!local.Equals(plan.FromExeSha256.Trim(), StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
            }

            if (string.IsNullOrWhiteSpace(plan.Sha256)) {
                return false;
            }

            // Shows the files this delta will touch before the download starts.
            Dispatcher.Invoke(() => ShowDeltaFiles(plan));

            string zipPath = Path.Combine(installDir, "update.zip");
            string updateDir = Path.Combine(installDir, "update");
            if (File.Exists(zipPath)) {
                File.Delete(zipPath);
            }
            using (CancellationTokenSource cts = new CancellationTokenSource()) {
                _downloadCts = cts;
                try {
                    await ParallelHttpDownload.DownloadAsync(
                        plan.Url,
                        zipPath,
                        null,
                        (long bytes, long total, double mbps, int streams) => {
                            try {
                                Dispatcher.BeginInvoke(new Action(() => {
                                    int pct = total > 0 ? (int)Math.Min(100, bytes * 100L / total) : 0;
                                    SetDownloadProgress(pct, "Downloading changes...", bytes, total, mbps, streams);
                                }));
                            } catch {
                            }
                        },
                        null,
                        cts.Token);
                } finally {
                    _downloadCts = null;
                }
            }

            // A downloaded package whose hash differs from the plan is deleted and the delta is
            // abandoned.
            if (!UpdateApply.Sha256File(zipPath).Equals(plan.Sha256.Trim(), StringComparison.OrdinalIgnoreCase)) {
                File.Delete(zipPath);
                return false;
            }

            if (Directory.Exists(updateDir)) {
                Directory.Delete(updateDir, recursive: true);
            }
            ZipFile.ExtractToDirectory(zipPath, updateDir);
            File.Delete(zipPath);

            List<PlannedFile> files = [];
            if (plan.Files is not null) {
                for (int i = 0; i < plan.Files.Count; i++) {
                    UpdatePlanFileDto? file = plan.Files[i];
                    // A null entry abandons the whole delta rather than applying part of the list.
                    if (file is null) {
                        return false;
                    }
                    files.Add(new PlannedFile { Path = file.Path, Sha256 = file.Sha256 });
                }
            }
            // The spread copies the removal list into a fresh array, and a missing list becomes
            // empty.
            string[] removed = plan.Removed is null ? [] : [.. plan.Removed];
            string error = UpdateApply.Apply(installDir, updateDir, files.ToArray(), removed);
            if (error.Length > 0) {
                Console.WriteLine("Delta apply: " + error);
                return false;
            }
            appversionRaw = await CheckAppVersionAsync();
            string appversion = NormalizeVersion(appversionRaw);
            string apiversion = NormalizeVersion(await CheckVersionAPIAsync());
            // The delta counts only if the installed version now equals the server version;
            // otherwise the update folder is left in place.
            if (!string.Equals(appversion, apiversion, StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            TryUpdateDisplayVersionRegistry(appversion);
            if (Directory.Exists(updateDir)) {
                Directory.Delete(updateDir, recursive: true);
            }
            Dispatcher.Invoke(() => SetProgressUi(100, "Update complete"));
            return true;
        }

        /// <summary>
        /// Full-package install. Progress moves through fixed stages: 100 for download done, then
        /// 10, 30, 55, 80, 92 and 100. It returns true only when the version after copying equals
        /// the server version. The early returns for no write access or cancellation skip the final
        /// block that hides the progress panel.
        /// </summary>
        private async Task<bool> UpdateAppByDownloadZipAndExtractAsync() {
            bool updatedsuccess = false;
            string installDir = InstallDir;
            string zipPath = Path.Combine(installDir, "update.zip");
            string updateDir = Path.Combine(installDir, "update");
            try {
                if (!EnsureInstallDirectoryWritable()) {
                    return false;
                }

                // Called on the UI thread, unlike the Task.Run-wrapped calls elsewhere.
                string downloadURL = UpdaterApi.UpdateZipUrl();
                if (string.IsNullOrWhiteSpace(downloadURL) || !downloadURL.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidOperationException("Bad download URL: " + downloadURL);
                }

                if (File.Exists(zipPath)) {
                    File.Delete(zipPath);
                }

                Dispatcher.Invoke(() => HideDeltaFiles());
                try {
                    using (CancellationTokenSource cts = new CancellationTokenSource()) {
                        _downloadCts = cts;
                        try {
                            await ParallelHttpDownload.DownloadAsync(
                                downloadURL,
                                zipPath,
                                null,
                                (long bytes, long total, double mbps, int streams) => {
                                    try {
                                        Dispatcher.BeginInvoke(new Action(() => {
                                            // Zero or fewer streams is shown as a connection check
                                            // at 0% instead of download figures.
                                            if (streams <= 0) {
                                                SetProgressUi(0, "Checking connection...");
                                                return;
                                            }
                                            int pct = total > 0 ? (int)Math.Min(100, bytes * 100L / total) : 0;
                                            SetDownloadProgress(pct, "Downloading package...", bytes, total, mbps, streams);
                                        }));
                                    } catch {
                                    }
                                },
                                (string status) => {
                                    try {
                                        Dispatcher.BeginInvoke(new Action(() => {
                                            // Only the two known status strings change the label,
                                            // and the bar keeps its current value; other statuses
                                            // are ignored.
                                            if (status == "retry-single") {
                                                SetProgressUi(ProgressBar!.Value, "Retrying with a single connection...");
                                            } else if (status == "retry") {
                                                SetProgressUi(ProgressBar!.Value, "Stalled - retrying download...");
                                            }
                                        }));
                                    } catch {
                                    }
                                },
                                cts.Token);
                        } finally {
                            _downloadCts = null;
                        }
                    }
                } catch (OperationCanceledException) {
                    // Cancellation here comes from Retry, Verify or Reinstall, and the retry loop
                    // decides the next step from the flags.
                    return false;
                } catch (TimeoutException) {
                    // Rethrown with a clearer message. It is not an IOException, so the outer
                    // handler reports it as a plain update failure.
                    throw new TimeoutException("Download stalled - no data received for over a minute.");
                }

                Dispatcher.Invoke(() => SetProgressUi(100, "Download done"));
                await Task.Delay(400);
                Dispatcher.Invoke(() => SetProgressUi(10, "Extracting…"));

                if (Directory.Exists(updateDir)) {
                    Directory.Delete(updateDir, recursive: true);
                }
                ZipFile.ExtractToDirectory(zipPath, updateDir);
                File.Delete(zipPath);

                Dispatcher.Invoke(() => SetProgressUi(30, "Stopping LanneRen…"));
                StopLanneRenProcesses();

                DirectoryInfo updateDirectoryInfo = new DirectoryInfo(updateDir);
                DirectoryInfo programDirectoryInfo = new DirectoryInfo(installDir);
                // Read-only is cleared only on top-level files, so the copy can overwrite them.
                string[] files = Directory.GetFiles(installDir, "*.*", SearchOption.TopDirectoryOnly);
                foreach (string file in files) {
                    try {
                        File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                    } catch {
                    }
                }

                Dispatcher.Invoke(() => SetProgressUi(55, "Copying files…"));
                // The frame-server services are stopped right before copying; CopyFilesRecursively
                // stops them again if the camera DLL is still locked.
                StopCameraFrameServer();
                CopyFilesRecursively(updateDirectoryInfo, programDirectoryInfo);

                Dispatcher.Invoke(() => SetProgressUi(80, "Verifying version…"));
                string appversionRaw = await CheckAppVersionAsync();
                string appverion = NormalizeVersion(appversionRaw);
                string apiversion = NormalizeVersion(await CheckVersionAPIAsync());

                // This comparison is ordinal and case-sensitive, unlike the OrdinalIgnoreCase
                // comparisons elsewhere.
                if (appverion == apiversion) {
                    updatedsuccess = true;
                    TryUpdateDisplayVersionRegistry(appverion);
                    Dispatcher.Invoke(() => SetProgressUi(92, "Cleaning temp…"));
                    if (Directory.Exists(updateDir)) {
                        Directory.Delete(updateDir, recursive: true);
                    }
                }
                Dispatcher.Invoke(() => SetProgressUi(100, "Update complete"));
            } catch (OperationCanceledException) {
                return false;
            } catch (Exception ex) {
                Console.WriteLine("Update error: " + ex.Message);
                // Access and I/O errors, which include files in use, trigger another writability
                // attempt. A non-elevated process then restarts elevated and exits; an elevated
                // one reports the folder it still cannot write to.
                if (ex is UnauthorizedAccessException || ex is IOException) {
                    Dispatcher.Invoke(() => SetProgressUi(0, "Permission issue - fixing…"));
                    EnsureInstallDirectoryWritable();
                    await Task.Delay(1500);
                    if (!App.IsRunningAsAdministrator()) {
                        RestartAsAdmin();
                    } else {
                        Dispatcher.Invoke(() => SetProgressUi(0, "Still no write access: " + installDir));
                    }
                } else {
                    Dispatcher.Invoke(() => SetProgressUi(0, "Update failed"));
                }
            }
            Dispatcher.Invoke(() => {
                HideDeltaFiles();
                DownloadProgress!.Visibility = Visibility.Collapsed;
            });
            return updatedsuccess;
        }

        /// <summary>
        /// Assembly.Location can be empty, for example in a single-file app, hence the fallback to
        /// the main module path. The runas verb with shell execute asks for elevation, and
        /// Environment.Exit ends this process right after the elevated copy starts.
        /// </summary>
        private void RestartAsAdmin() {
            try {
                string exePath = Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrEmpty(exePath)) exePath = Process.GetCurrentProcess().MainModule.FileName;
                Process.Start(new ProcessStartInfo {
                    FileName = exePath,
                    WorkingDirectory = InstallDir,
                    Verb = "runas",
                    UseShellExecute = true
                });
                Environment.Exit(0);
            } catch (Exception ex) {
                MessageBox.Show("Failed to restart with administrator rights.\n\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Legacy full zip install in the working directory (download, extract, copy).
        /// </summary>
        private async Task<bool> UpdateAppByDownloadZipAndExtract() {
            bool updatedsuccess = false;
            string downloadURL = UpdaterApi.UpdateZipUrl();
            // Every path here is relative, so it depends on the current directory, which
            // EnsureInstallDirectoryWritable sets to the install folder.
            if (File.Exists("update.zip")) {
                File.Delete("update.zip");
            }
            using (WebClient dl = new WebClient()) {
                dl.DownloadFile(downloadURL, "update.zip");
            }
            if (Directory.Exists("update")) {
                Directory.Delete("update", recursive: true);
            }
            ZipFile.ExtractToDirectory("update.zip", "update");
            File.Delete("update.zip");
            // Only the first process found with the application's name is killed.
            Process[] processes = Process.GetProcessesByName("lanneren");
            if (processes.Length != 0) {
                processes[0].Kill();
            }
            // Unlike the async version, this clears read-only on files in every subfolder as well.
            string[] files = Directory.GetFiles(".", "*.*", SearchOption.AllDirectories);
            foreach (string file in files) {
                FileAttributes attributes = File.GetAttributes(file);
                attributes &= ~FileAttributes.ReadOnly;
                File.SetAttributes(file, attributes);
            }
            StopCameraFrameServer();
            CopyFilesRecursively(new DirectoryInfo("update"), new DirectoryInfo("."));
            string appversionRaw = await CheckAppVersionAsync();
            string appverion = NormalizeVersion(appversionRaw);
            string apiversion = NormalizeVersion(await CheckVersionAPIAsync());
            if (appverion == apiversion) {
                updatedsuccess = true;
                Directory.Delete("update", recursive: true);
            } else {
                updatedsuccess = false;
            }
            return updatedsuccess;
        }

        /// <summary>
        /// Runs sc.exe stop for each of the two services and waits up to 4 s for each. Failures,
        /// such as a missing service or no rights, are ignored. It then blocks the calling thread
        /// for 250 ms.
        /// </summary>
        private static void StopCameraFrameServer() {
            foreach (string serviceName in new[] { "FrameServer", "FrameServerMonitor" }) {
                try {
                    using Process? sc = Process.Start(new ProcessStartInfo {
                        FileName = "sc.exe",
                        Arguments = "stop " + serviceName,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                    sc?.WaitForExit(4000);
                } catch {
                }
            }
            Thread.Sleep(250);
        }

        /// <summary>
        /// An empty string from CopyPackage means success. An error naming the camera DLL gets one
        /// retry after the frame-server services are stopped again. Any other error only shows a
        /// message box, so the caller continues and its version check decides the result.
        /// </summary>
        private void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target) {
            string error = UpdateApply.CopyPackage(source.FullName, target.FullName);
            if (error.Length == 0) {
                return;
            }
            if (error.IndexOf("SwCamSource.dll", StringComparison.OrdinalIgnoreCase) >= 0) {
                StopCameraFrameServer();
                error = UpdateApply.CopyPackage(source.FullName, target.FullName);
                if (error.Length == 0) {
                    return;
                }
            }
            MessageBox.Show("Error copying files: " + error);
        }

        private async Task<string> CheckAppVersionAsync() {
            return await Task.Run(() => {
                string dir = InstallDir;
                try {
                    string exePath = Path.Combine(dir, "lanneren.exe");
                    if (File.Exists(exePath)) {
                        FileVersionInfo vi = FileVersionInfo.GetVersionInfo(exePath);
                        if (!string.IsNullOrWhiteSpace(vi.FileVersion)) {
                            return NormalizeVersion(vi.FileVersion);
                        }
                    }
                } catch (Exception ex) {
                    Console.WriteLine("Error reading lanneren FileVersion: " + ex.Message);
                }
                string manifestPath = Path.Combine(dir, "lanneren.exe.manifest");
                if (File.Exists(manifestPath)) {
                    string[] manifestLines = File.ReadAllLines(manifestPath);
                    foreach (string manifestLine in manifestLines) {
                        if (manifestLine.Contains("<assemblyIdentity name=\"lanneren\" version=")) {
                            string[] parts = manifestLine.Split('"');
                            if (parts.Length > 3) {
                                return NormalizeVersion(parts[3]);
                            }
                            break;
                        }
                    }
                }
                return "Not Found";
            });
        }

        /// <summary>
        /// Maps the server reply "0" and any exception to "Error", so both fail IsValidVersion.
        /// </summary>
        private async Task<string> CheckVersionAPIAsync() {
            return await Task.Run(() => {
                try {
                    string v = NormalizeVersion(UpdaterApi.AppVersion());
                    return v == "0" ? "Error" : v;
                } catch (Exception ex) {
                    Console.WriteLine("Error checking version API: " + ex.Message);
                    return "Error";
                }
            });
        }

        /// <summary>
        /// Row item bound to DeltaFileList: Name holds the slash-normalized path and Size the text
        /// from FormatFileSize.
        /// </summary>
        private sealed class DeltaFileRow {
            public string? Name { get; set; }
            public string? Size { get; set; }
        }
    }
}

#pragma warning restore CS1591
