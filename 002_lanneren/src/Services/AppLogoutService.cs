/*
 * Resets the running app to a guest (basic) state. It first awaits the forced stop of the pro
 * session, then clears the stored credentials and the login, license and trial fields on the App
 * instance, records "basic" against the hardware id, and reloads settings from the vault. Last, it
 * raises the license and optimize-step UI notifications on the UI thread.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Core.Compat;
using lanneren.Engine.Management;
using lanneren.Views;

namespace lanneren.Services
{
    public static class AppLogoutService
    {
        public static async Task ApplyGuestLogoutAsync()
        {
            var app = Application.Current as App;
            if (app == null) return;

            // ConfigureAwait(false) lets the rest of the method resume off the UI thread, which is
            // why the dispatcher check below is needed.
            await ForceStopProSessionAsync(app).ConfigureAwait(false);

            app.optimizePro = false;
            // Failures here, in the license stamp and in the settings reload are all swallowed, so
            // the logout always runs to the end.
            try { UserDataVault.ClearCredentials(); } catch { }
            App.Username = App.Password = null;
            app.username = "";
            app.IsLoggedIn = false;
            app.license_type = "basic";
            app.nextPayment = "";
            app.trial_timer_status = "0";
            app.trialbool = false;
            app.trialPartner = false;
            app.tb = "";
            app.ClearCockpitBusyFlags();
            FriendsProfiles.Reset();

            try { LicenseOfflineGuard.StampLicenseType("basic", false, app.hwid); } catch { }

            try { AppSettingsLoader.LoadFromVault(app); } catch { }

            // Off the UI thread, the synchronous wrapper is marshalled through the dispatcher. On
            // it, the notifications run directly.
            if (!UiDispatcher.CheckAccess())
            {
                UiDispatcher.Invoke(() => RefreshMainWindowAndNotify(app));
                return;
            }

            await RefreshMainWindowAndNotifyAsync(app).ConfigureAwait(true);
        }

        private static void RefreshMainWindowAndNotify(App app)
        {
            // The returned task is not awaited, but it is always already completed, so no work is
            // left pending.
            RefreshMainWindowAndNotifyAsync(app);
        }

        private static Task RefreshMainWindowAndNotifyAsync(App app)
        {
            app.NotifyLicenseUiChanged();
            app.NotifyOptimizeStepUiChanged();
            return Task.CompletedTask;
        }

        private static Task ForceStopProSessionAsync(App app)
        {
            return OptimizeRunner.ForceStopProSessionAsync();
        }
    }
}
