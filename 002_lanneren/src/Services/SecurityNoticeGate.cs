/*
 * Asks a remote API at launch whether to show a security notice. If the answer says yes, it hides
 * the main window, closes tray menus, shows a non-dismissible notice in Polish or English, and
 * exits the process. FetchAsync turns a timeout, any failure, a non-JSON body or flags other than
 * ok=1 and show=1 into null, which means no notice. ShowAsync builds the window on the UI
 * dispatcher and waits until the window finishes or closes, or until a time limit passes. CaseId
 * adds a short code derived from the hardware id.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Windows;

namespace lanneren.Services;

/// <summary>Server-driven security notice: each launch asks the API whether to show a
/// non-dismissible interstitial, after which the process exits.</summary>
public static class SecurityNoticeGate
{
    private static string FallbackPl = "Twoje dane zostały zabezpieczone i zostaną przekazane na Policję."
        + " W celu wyjaśnienia sprawy próby obejścia zabezpieczeń aplikacji prosimy o informację na email security@notice.example";
    private static string FallbackEn = "Your data has been secured and will be handed over to the Police."
        + " To clarify this attempt to circumvent the application's security,"
        + " please contact us at security@notice.example";
    private static string ContactEmail = "security@notice.example";

    /// <summary>
    /// Applies when the caller passes no fetch timeout, so a slow API delays launch by at most this
    /// long.
    /// </summary>
    private static readonly TimeSpan DefaultFetchTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Caps the wait on the notice window, so a window that never completes or closes still lets
    /// the exit happen.
    /// </summary>
    private static readonly TimeSpan DialogTimeout = TimeSpan.FromMinutes(10);

    /// <summary>Returns true only when a notice was shown; the process is exited afterwards.
    /// Returns false when no notice is due or the check fails.</summary>
    public static async Task<bool> RunAsync(Window shellWindow, TimeSpan? fetchTimeout = null)
    {
        try
        {
            var notice = await FetchAsync(fetchTimeout ?? DefaultFetchTimeout);
            if (notice == null) return false;
            if (shellWindow != null)
            {
                try { Core.Compat.WindowAppWindow.TryHide(shellWindow); } catch { }
                try { TrayContextMenuService.CloseAll(); } catch { }
            }
            // Errors from showing the notice are swallowed, so the process still exits once a
            // notice was due.
            try { await ShowAsync(shellWindow, notice); } catch (Exception) { }
            ExitManager.ExitWithLog(0, "Security notice.", true);
            return true;
        }
        catch (Exception) { return false; }
    }

    private static async Task<Notice> FetchAsync(TimeSpan timeout)
    {
        try
        {
            var post = new Dictionary<string, string>
            {
                ["action"] = "security_notice",
                ["api_user"] = ApiSecrets.Login(),
                ["api_password"] = ApiSecrets.Pass(),
                ["secret_code"] = ApiSecrets.Hash()
            };
            var response = new SwApiClient().PostRequestAsync("https://api.service.example/", post);
            // Races the request against the delay. If the delay wins, the request is left running
            // but ignored.
            var winner = await Task.WhenAny(response, Task.Delay(timeout)).ConfigureAwait(false);
            if (!ReferenceEquals(winner, response)) return null;

            // A null response becomes an empty string, which then fails the '{' check instead of
            // throwing.
            var body = ((await response.ConfigureAwait(false)) ?? string.Empty).Trim();
            if (!body.StartsWith('{')) return null;
            var j = JObject.Parse(body);
            // A missing or non-numeric flag casts to null and counts as "no notice". Only ok=1
            // together with show=1 goes on.
            if ((int?)j["ok"] != 1 || (int?)j["show"] != 1) return null;
            // A missing or blank text for either language is replaced by that language's built-in
            // fallback.
            return new Notice(NonEmpty(j["pl"]?.Value<string>(), FallbackPl),
                              NonEmpty(j["en"]?.Value<string>(), FallbackEn));
        }
        catch (Exception) { return null; }
    }

    private sealed record Notice(string Pl, string En);

    /// <summary>Shows the non-dismissible notice window on the owner's dispatcher (or the current
    /// thread's) and waits until it completes, closes, or the dialog timeout elapses.</summary>
    private static async Task ShowAsync(Window owner, Notice notice)
    {
        var polish = Application.Current is App a
            && AppLanguage.IsPolish(a.language);
        var text = polish ? notice.Pl : notice.En;
        var title = polish ? "Zabezpieczenia LanneRen" : "LanneRen security";
        var caseId = CaseId();

        var tcs = new TaskCompletionSource();
        var dq = owner?.DispatcherQueue ?? DispatcherQueue.GetForCurrentThread();
        // With no dispatcher the method returns at once without showing anything. RunAsync still
        // exits afterwards.
        if (dq == null) return;
        void OnThread()
        {
            try
            {
                var w = new SecurityNoticeWindow(title, text, ContactEmail, caseId, polish);
                // TrySetResult allows both Completed and Closed to fire without throwing on the
                // second call.
                w.Completed += () => tcs.TrySetResult();
                w.Closed += (_, _) => tcs.TrySetResult();
                w.ActivatePainted();
            }
            catch (Exception) { tcs.TrySetResult(); }
        }
        if (dq.HasThreadAccess) OnThread();
        else if (!dq.TryEnqueue(OnThread)) return;
        await Task.WhenAny(tcs.Task, Task.Delay(DialogTimeout));
    }

    /// <summary>Case number derived from a hash of the device's hardware id.</summary>
    private static string CaseId()
    {
        try
        {
            var hwid = new SwApiClient().GetHwid();
            if (string.IsNullOrWhiteSpace(hwid)) return "-";
            // Keeps the first 12 uppercase hex characters of the SHA-256 digest. For example,
            // A1B2C3D4E5F6 is shown as A1B2-C3D4-E5F6.
            var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hwid))).Substring(0, 12);
            return $"{h[..4]}-{h.Substring(4, 4)}-{h[8..]}";
        }
        catch { return "-"; }
    }

    /// <summary>
    /// Values that are not blank are trimmed before use.
    /// </summary>
    private static string NonEmpty(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
