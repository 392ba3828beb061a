/*
 * Sends monitor-overclock and GPU-tuning results as fire-and-forget telemetry. Report and
 * ReportGpu both check one shared per-process counter, write a line through CrashProbe, build a
 * flat field map and hand it to SendAsync on the thread pool, so callers return at once. SendAsync
 * adds the driver version, machine id, login and app version to the map, then posts it. Every
 * failure on that path is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Scripts.SystemOpt;
using DM = lanneren.Scripts.SystemOpt.DisplayMonitors;

namespace lanneren.Services;

/// <summary>
/// Best-effort telemetry for monitor OC. Failures never surface to the user.
///
/// Reports are capped per session so a reset-loop can't flood the API.
/// </summary>
internal static class MonitorOcReporter
{
    /// <summary>
    /// Both report methods share this counter. It keeps rising after the cap, so once 20 reports
    /// have been attempted in this process, every later call returns at the first check.
    /// </summary>
    private const int MaxPerRun = 20;
    private static int _sent;

    // Per-monitor OC results.
    public static void Report(string vendor, DM.MonitorInfo m, string step,
                              int code, int hz = 0, string detail = "")
    {
        // Interlocked keeps the cap exact when reports come from several threads. With 20 already
        // counted, the 21st caller sees 21 and returns.
        if (Interlocked.Increment(ref _sent) > MaxPerRun) return;
        CrashProbe.Line($"DISP OC report {vendor} {step} code={code} hz={hz} {detail ?? ""}");

        string gpu = m.Gpu ?? "";
        var fields = new Dictionary<string, string>
        {
            ["vendor"] = vendor,
            ["gpu"] = gpu,
            ["monitor"] = m.Name ?? "",
            ["connector"] = m.Connector ?? "",
            ["resolution"] = $"{m.Width}x{m.Height}",
            ["base_hz"] = m.MaxHz.ToString(),
            ["hz"] = hz.ToString(),
            ["step"] = step,
            ["code"] = code.ToString(),
            ["detail"] = detail ?? "",
        };
        // The task is discarded, so nothing here observes its exceptions. SendAsync catches them
        // itself.
        _ = Task.Run(() => SendAsync(fields, gpu));
    }

    // GPU tuning telemetry. Same fields; no monitor geometry.
    public static void ReportGpu(string vendor, string gpu, string step,
                                 int code, string detail = "")
    {
        if (Interlocked.Increment(ref _sent) > MaxPerRun) return;
        CrashProbe.Line($"GPU tune report {vendor} {step} code={code} {detail ?? ""}");

        // The geometry keys are kept but blanked or zeroed, so both report kinds post the same key
        // set.
        var fields = new Dictionary<string, string>
        {
            ["vendor"] = vendor,
            ["gpu"] = gpu ?? "",
            ["monitor"] = "",
            ["connector"] = "",
            ["resolution"] = "",
            ["base_hz"] = "0",
            ["hz"] = "0",
            ["step"] = step,
            ["code"] = code.ToString(),
            ["detail"] = detail ?? "",
        };
        _ = Task.Run(() => SendAsync(fields, gpu ?? ""));
    }

    /// <summary>
    /// Runs on the thread pool and is the only user of the fields map, so adding "driver" here does
    /// not race the caller. The hwid, login and version lookups each have their own catch. A
    /// failing lookup leaves an empty string instead of losing the whole report.
    /// </summary>
    private static async Task SendAsync(Dictionary<string, string> fields, string gpu)
    {
        try
        {
            fields["driver"] = DriverVersion(gpu);
            var app = global::Microsoft.UI.Xaml.Application.Current as App;
            var functions = new Functions();
            string hwid = ""; try { hwid = functions.GetHwid() ?? ""; } catch { }
            string login = "";
            try
            {
                // Login data is read only for a logged-in session. Otherwise uLOGIN is sent empty.
                if (app?.IsLoggedIn == true)
                {
                    var data = functions.GetLoginData();
                    if (data != null && data.Length >= 1) login = data[0] ?? "";
                }
            }
            catch { }

            // App version so upgraded clients are identifiable in the reports.
            string appVer = "";
            try { appVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? ""; } catch { }

            // Copies the fields and adds the API action, the API login values and the client
            // identifiers. A key set here would override a copied key of the same name.
            var body = new Dictionary<string, string>(fields)
            {
                ["action"] = "monitor_oc_report",
                ["api"] = "1",
                ["newapi"] = "1",
                ["api_user"] = global::lanneren.Engine.ApiCrypto.ApiSecrets.Login(),
                ["api_password"] = global::lanneren.Engine.ApiCrypto.ApiSecrets.Pass(),
                ["secret_code"] = global::lanneren.Engine.ApiCrypto.ApiSecrets.Hash(),
                ["app_version"] = appVer,
                ["pc_hwid"] = hwid,
                ["uLOGIN"] = login,
                ["uHWID"] = hwid,
            };
            await functions.PostRequestAsync(functions.mysqlapiurl(), body).ConfigureAwait(false);
        }
        catch (Exception) { /* telemetry never blocks runtime */ }
    }

    /// <summary>
    /// Finds the driver by comparing each WMI video controller's name, ignoring case, with the
    /// given GPU name. The first match wins. No match, or a WMI error, yields "".
    /// </summary>
    private static string DriverVersion(string gpu)
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Name, DriverVersion FROM Win32_VideoController");
            foreach (ManagementObject o in s.Get())
            {
                // Disposes each WMI object as the loop goes, including the one whose value is
                // returned.
                using (o)
                {
                    if (string.Equals(o["Name"]?.ToString(), gpu, StringComparison.OrdinalIgnoreCase))
                        return o["DriverVersion"]?.ToString() ?? "";
                }
            }
        }
        catch { }
        return "";
    }
}
