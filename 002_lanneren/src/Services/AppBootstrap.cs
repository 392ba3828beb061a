/*
 * Runs after launch: applies culture and records the hardware id on the App and in the offline
 * bundle service, then tries to restore a saved login. Every exception is swallowed, so startup
 * continues even if any step fails.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Engine;

namespace lanneren.Services;

public static class AppBootstrap
{
    public static async Task RunAfterLaunchAsync()
    {
        try
        {
            StartupPipeline.ApplyCulture();
            var api = new SwApiClient();
            var hwid = api.GetHwid();
            if (Application.Current is App app)
                app.hwid = hwid;
            OptimizeOfflineBundleService.RememberHwid(hwid);

            await TryRestoreSessionAsync(api).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    private static async Task TryRestoreSessionAsync(SwApiClient api)
    {
        if (Application.Current is not App app)
            return;

        var login = api.GetLoginData();
        // The first entry becomes the username; when it is blank, no session is restored.
        if (string.IsNullOrWhiteSpace(login[0]))
            return;

        var ok = await api.CheckLoginAsync(login[0], login[1]).ConfigureAwait(false);
        if (!ok)
            return;

        // Reached only after the server accepts the saved pair, and may run off the UI thread
        // because of ConfigureAwait(false).
        app.IsLoggedIn = true;
        app.username = login[0];
        app.license_type = await api.CheckLicenseTypeAsync(refresh: false).ConfigureAwait(false);
    }
}
