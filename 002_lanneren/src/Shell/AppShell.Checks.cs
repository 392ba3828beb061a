/*
 * Holds shell helpers for guest logout, walking sidebar menu buttons, applying a support-guide
 * step to app settings or services, and searching the visual tree for controls of one type. It
 * also holds three launch-time checks: a display refresh-rate check, a version comparison, and a
 * server alert fetch. Each check catches its own errors and ends by updating the shell UI, so a
 * failure never reaches the caller.
 */
using H.NotifyIcon;
using H.NotifyIcon.Core;
using LibreHardwareMonitor.Hardware;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Models;
using lanneren.Scripts;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;
using lanneren.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using Windows.System;

namespace lanneren.Shell
{
    public sealed partial class AppShell : UserControl
    {
        /// <summary>
        /// This is async void, so callers cannot await it; the footer refresh runs only after the
        /// logout task completes.
        /// </summary>
        private async void ApplyGuestLogout()
        {
            await AppLogoutService.ApplyGuestLogoutAsync();
            RefreshFooterStatusUi();
        }

        /// <summary>
        /// Yields lazily in a fixed order: Radio_menu buttons, then Menu_Account and Menu_Friends,
        /// then Radio_menu_tail buttons when that panel exists.
        /// </summary>
        private IEnumerable<RadioButton> EnumerateSidebarMenuLeaves()
        {
            foreach (RadioButton rb in Radio_menu.Children.OfType<RadioButton>())
                yield return rb;
            yield return Menu_Account;
            yield return Menu_Friends;
            if (Radio_menu_tail is not null)
            {
                foreach (RadioButton rb in Radio_menu_tail.Children.OfType<RadioButton>())
                    yield return rb;
            }
        }

        /// <summary>
        /// Returns null on success and an error message otherwise; the message is Polish or English
        /// depending on SupportGuide.Polish(). It returns "app" when the current application is not
        /// an App.
        /// </summary>
        private async Task<string?> CompleteSupportStepAsync(SupportGuideStep step)
        {
            App? app = Application.Current as App;
            if (app is null)
                return "app";

            // Only the exact, case-sensitive value "on" turns a feature on; every other value,
            // including null, turns it off.
            bool wantOn = step.Value == "on";
            bool pl = SupportGuide.Polish();

            switch (step.Focus)
            {
                case "autostart_app":
                    if (!app.AutoStartChange(wantOn))
                        return pl ? "Windows nie zapisał autostartu." : "Windows did not save the autostart.";
                    // The cached flag is set only after AutoStartChange reports success, so a
                    // failed write leaves it unchanged.
                    app.autostart = wantOn;
                    return null;

                case "optimize_basic":
                    await OptimizeRunner.OptimizeBasic_Run(wantOn);
                    return null;

                case "optimize_pro":
                    if (!app.HasProCatalogAccess())
                        return SupportGuide.LicenseReply();
                    await OptimizeRunner.OptimizePro_Run(wantOn);
                    return null;

                case "overlay":
                    if (!app.HasProCatalogAccess())
                        return SupportGuide.LicenseReply();
                    app.SettingUse("OverlayHudEnabled", wantOn);
                    OverlayHudService.ApplyEnabled();
                    return null;

                case "mobile":
                    Mobile_server? server = app._mobileServer;
                    if (server is null)
                        return pl ? "Serwer telefonu jeszcze nie gotowy." : "The phone server is not ready yet.";

                    // The server is toggled only when its state differs from the request; asking
                    // for on while it already runs does nothing.
                    if (wantOn && !server.CheckServerStatus())
                        await server.StartServerAsync();
                    else if (!wantOn && server.CheckServerStatus())
                        server.StopServer();
                    return null;

                case "autostart_basic":
                    // Each autostart case persists the setting, mirrors it into the matching App
                    // member, then raises the UI notification.
                    app.SettingUse("optimizeautostart", wantOn);
                    app.AutostartOptimize = wantOn;
                    app.NotifyAutostartUiChanged();
                    return null;

                case "autostart_pro":
                    app.SettingUse("optimizeproautostart", wantOn);
                    app.autostartoptimizepro = wantOn;
                    app.NotifyAutostartUiChanged();
                    return null;

                case "autostart_mobile":
                    app.SettingUse("AutostartMobileServer", wantOn);
                    app.AutostartMobileAppBool = wantOn;
                    app.NotifyAutostartUiChanged();
                    return null;
            }

            // An unrecognised focus key also returns null, so callers treat it as success.
            return null;
        }

        /// <summary>
        /// Depth-first pre-order search that excludes the root itself. A match is yielded before
        /// its own descendants, so nested matches are also returned.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
        {
            int childCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);

                if (child is T t)
                    yield return t;

                foreach (var descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        private async Task CheckRefreshBarAsync()
        {
            DisplayMonitors.MonitorInfo? candidate = null;
            try
            {
                // DisplayMonitors.Read runs on a pool thread; ConfigureAwait(true) resumes on the
                // captured context before ShowRefreshBar runs.
                List<DisplayMonitors.MonitorInfo> monitors = await Task.Run(() => DisplayMonitors.Read()).ConfigureAwait(true);
                // Picks the first monitor below its maximum refresh rate whose key has not yet
                // been recorded as seen.
                candidate = monitors.FirstOrDefault(m => m.BelowMax && !SeenNew.Has(RefreshBarKey(m)));
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("Refresh bar", ex);
            }
            // This runs even after a failure, with a null candidate.
            ShowRefreshBar(candidate);
        }

        private async Task CheckMutesAsync()
        {
            try
            {
                string version = ((await new Functions().CheckVersionAsync().ConfigureAwait(false)) ?? "").Trim().Trim('"');
                // A blank reply, or one containing "error", is treated as no answer and changes
                // nothing.
                if (!string.IsNullOrWhiteSpace(version) && !version.Contains("error", StringComparison.OrdinalIgnoreCase))
                {
                    string currentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
                    // This is a plain string equality check against the assembly version, so any
                    // mismatch, even an older server value, shows the update prompt.
                    if (string.Equals(version, currentVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        App? application = Application.Current as App;
                        if (application is not null)
                        {
                            application.IsUpToDate = true;
                        }
                        ShowAllert("hide", "none");
                    }
                    else
                        ShowAllert("update", version);
                }
            }
            catch (Exception)
            {
                // update check is best-effort; stay silent when offline
            }
        }

        // Server Alerts — fetch on launch, queue new ones, show max 1 popup per visit.
        private async Task CheckServerAlertsAsync()
        {
            App? app = Application.Current as App;
            // When alerts are disabled, nothing is fetched.
            if (app is null || !app.alerts_enabled) return;
            List<Alert>? fetched;
            try
            {
                var alerts = Task.Run(() => new Functions().GetAlerts());
                // Bounded so a hung fetch does not keep the check waiting.
                if (await Task.WhenAny(alerts, Task.Delay(15000)).ConfigureAwait(false) != alerts) return;
                fetched = await alerts.ConfigureAwait(false);
            }
            catch { return; /* silent — alerts are non-critical */ }

            if (fetched == null || fetched.Count == 0) return;

            // Ids are compared after trimming the alert's Id, and alerts with null or blank ids
            // are dropped.
            var skipped = UserDataVault.ParseAlertsSkippedIds(UserDataVault.GetAlertsSkippedIds());
            var filtered = fetched.Where(a => a != null && !string.IsNullOrWhiteSpace(a.Id) && !skipped.Contains(a.Id.Trim())).ToList();
            if (filtered.Count == 0) return;

            // The awaits above use ConfigureAwait(false), so execution may be on a pool thread
            // here; UI work is marshalled to the dispatcher.
            if (!UiDispatcher.CheckAccess())
                UiDispatcher.Invoke(ShowAlerts);
            else
                ShowAlerts();

            void ShowAlerts()
            {
                try
                {
                    // Because filtered is non-empty here, toShow is always 1: the first alert is
                    // shown and the rest are queued for later.
                    int toShow = Math.Min(1, filtered.Count);
                    for (int i = 0; i < toShow; i++)
                        MenuShow(filtered[i]);
                    // Skip(1) matches the single alert shown above; changing toShow without
                    // changing this would drop or repeat alerts.
                    UserDataVault.AddServerAlertsQueue(filtered.Skip(1).ToList());
                }
                catch (Exception ex) { CrashProbe.Fail("AppShell", ex); }
            }
        }

        /// <summary>
        /// If the trial warning is declined, no login window opens. The Closed handler is attached
        /// before Activate so the close event is not missed.
        /// </summary>
        private async void Reg_inter(object sender, RoutedEventArgs e)
        {
            if (!await LoginTrialWarnDialog.ConfirmIfNeededAsync())
                return;

            LoginWindow loginWindow = new LoginWindow();
            loginWindow.Closed += OnWindowClosed;
            loginWindow.Activate();
        }
    }
}
