using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Engine.Windows;
using lanneren.Models;
using lanneren.Properties.Langs;

namespace lanneren.Engine
{
    /// <summary>
    /// The Basic optimizer's system steps: DNS (show, reset, manual, fastest server), the two power
    /// plans, the Windows/Xbox service groups, scheduled report tasks, temp files and Defender's
    /// preferences. Each step goes through the Windows tools (netsh, powercfg, sc, schtasks);
    /// off Windows a step does nothing.
    /// </summary>
    public partial class OptimizePC
    {
        /// <summary>The app's fast plan (a copy of Ultimate Performance) and Windows' Balanced plan.</summary>
        public const string FastPlanGuid = "5ccf1c47-24f8-4735-8805-5d4666b05446";
        public const string BasicPlanGuid = "381b4222-f694-41f0-9685-ff5bb260df2e";
        private const string UltimatePlanGuid = "e9a42b02-d5df-448d-aa00-03f14749eb61";

        /// <summary>Public resolvers the speed test compares.</summary>
        private static readonly string[] DnsCandidates =
        {
            "1.1.1.1", "1.0.0.1", "8.8.8.8", "8.8.4.4", "9.9.9.9", "149.112.112.112",
            "208.67.222.222", "208.67.220.220", "94.140.14.14", "94.140.15.15", "76.76.2.0", "185.228.168.9",
        };

        /// <summary>The start type Windows ships a BasicOptiCatalog service with; one not named here starts on demand.</summary>
        private static readonly Dictionary<string, string> ShippedStart = new(StringComparer.OrdinalIgnoreCase)
        {
            ["DiagTrack"] = "auto", ["PcaSvc"] = "auto", ["MapsBroker"] = "delayed-auto", ["RemoteRegistry"] = "disabled",
            ["RemoteAccess"] = "disabled", ["gupdate"] = "delayed-auto", ["edgeupdate"] = "delayed-auto", ["iphlpsvc"] = "auto",
            ["NetTcpPortSharing"] = "disabled", ["WSearch"] = "delayed-auto",
        };

        private static readonly string[] ReportTasks =
        {
            @"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator",
            @"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip",
            @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser",
            @"\Microsoft\Windows\Application Experience\ProgramDataUpdater",
            @"\Microsoft\Windows\Windows Error Reporting\QueueReporting",
            @"\Microsoft\Windows\Feedback\Siuf\DmClient",
        };

        /// <summary>A power plan as Windows has it now; null fields were not readable.</summary>
        public readonly struct PowerPlanLive
        {
            public bool Found { get; init; }
            public int? MonitorMin { get; init; }
            public int? SleepMin { get; init; }
            public int? DiskMin { get; init; }
            public string Name { get; init; }
            public string Description { get; init; }
        }

        // ---- commands ----

        /// <summary>
        /// Runs a cmd.exe command line hidden. With <paramref name="waitForOutput"/> it waits and returns
        /// what the command printed; otherwise it returns "" at once. Off Windows, or when it cannot start, "".
        /// </summary>
        public string ExecuteCommand(string command, bool waitForOutput)
        {
            if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(command)) return string.Empty;
            try
            {
                var psi = new ProcessStartInfo("cmd.exe", "/c " + command)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = waitForOutput,
                    RedirectStandardError = waitForOutput,
                };
                using var p = Process.Start(psi);
                if (p == null || !waitForOutput) return string.Empty;
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private string Run(string command) => ExecuteCommand(command, true);

        // ---- DNS ----

        /// <summary>The DNS servers of the first connected adapter with a gateway ("" when none).</summary>
        public void GetCurrentDnsServers(out string primary, out string secondary)
        {
            primary = secondary = string.Empty;
            var dns = ActiveAdapters()
                .SelectMany(a => a.GetIPProperties().DnsAddresses)
                .Where(d => d.AddressFamily == AddressFamily.InterNetwork)
                .Select(d => d.ToString())
                .Distinct()
                .ToList();
            if (dns.Count > 0) primary = dns[0];
            if (dns.Count > 1) secondary = dns[1];
        }

        /// <summary>"primary, secondary", "primary" or "-".</summary>
        public string GetCurrentDnsDisplay()
        {
            GetCurrentDnsServers(out var primary, out var secondary);
            if (string.IsNullOrWhiteSpace(primary)) return "-";
            return string.IsNullOrWhiteSpace(secondary) ? primary : primary + ", " + secondary;
        }

        /// <summary>
        /// "reset" gives every connected adapter its DNS from DHCP again; any other value is
        /// "primary[,secondary]" to set. Returns the DNS shown afterwards.
        /// </summary>
        public string DNSOptimize(string mode)
        {
            if (string.Equals(mode?.Trim(), "reset", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var a in ActiveAdapters())
                    Run($"netsh interface ip set dns name=\"{a.Name}\" source=dhcp");
                Run("ipconfig /flushdns");
                return GetCurrentDnsDisplay();
            }

            var parts = (mode ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0 && TryApplyManualDns(parts[0], parts.Length > 1 ? parts[1] : string.Empty, out var applied, out _))
                return applied;
            return GetCurrentDnsDisplay();
        }

        /// <summary>
        /// Sets an IPv4 primary (required) and secondary (optional) DNS on every connected adapter.
        /// A bad address, or no connected adapter, fails with a message for the user.
        /// </summary>
        public bool TryApplyManualDns(string primary, string secondary, out string appliedDns, out string errorMessage)
        {
            appliedDns = string.Empty;
            primary = (primary ?? string.Empty).Trim();
            secondary = (secondary ?? string.Empty).Trim();
            if (!IsIPv4(primary))
            {
                errorMessage = lang.DnsManual_InvalidPrimary;
                return false;
            }
            if (secondary.Length > 0 && !IsIPv4(secondary))
            {
                errorMessage = lang.DnsManual_InvalidSecondary;
                return false;
            }

            var adapters = ActiveAdapters().ToList();
            if (adapters.Count == 0 || !OperatingSystem.IsWindows())
            {
                errorMessage = lang.DnsPing_Error;
                return false;
            }

            foreach (var a in adapters)
            {
                Run($"netsh interface ip set dns name=\"{a.Name}\" static {primary} primary");
                if (secondary.Length > 0)
                    Run($"netsh interface ip add dns name=\"{a.Name}\" {secondary} index=2");
            }
            Run("ipconfig /flushdns");
            appliedDns = secondary.Length > 0 ? primary + ", " + secondary : primary;
            errorMessage = string.Empty;
            return true;
        }

        /// <summary>Opens the manual DNS dialog; the DNS it applied, or null when closed without applying.</summary>
        public async Task<string> ShowManualDnsDialogAsync(Window owner)
        {
            GetCurrentDnsServers(out var primary, out var secondary);
            var dialog = new DnsManualWindow();
            if (owner != null) dialog.AttachOwner(owner);
            dialog.SetInitialValues(primary, secondary);
            var tcs = new TaskCompletionSource<bool>();
            dialog.Closed += (_, _) => tcs.TrySetResult(dialog.DialogResult == true);
            dialog.ActivatePainted();
            return await tcs.Task.ConfigureAwait(true) ? dialog.AppliedDns : null;
        }

        /// <summary>Opens the DNS speed test, runs it and returns the DNS it applied (null when none).</summary>
        public async Task<string> GetBestDNSAsync(Window owner)
        {
            var window = new DnsPingWindow();
            if (owner != null) window.AttachOwner(owner);
            window.ActivatePainted();
            return await RunDnsSpeedTestAsync(window, GetCurrentDnsDisplay()).ConfigureAwait(true);
        }

        /// <summary>
        /// Pings every candidate resolver, lists the ones that answer, marks the fastest and applies it
        /// (with the second fastest as secondary). Returns the applied DNS, null when cancelled or none answered.
        /// </summary>
        public async Task<string> RunDnsSpeedTestAsync(DnsPingWindow window, string currentDns)
        {
            window.SetCurrentDns(currentDns);
            window.BeginScan();
            var token = window.ScanToken;
            var times = new List<(string Server, long Ms)>();
            try
            {
                for (int i = 0; i < DnsCandidates.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    long? ms = await PingAverageAsync(DnsCandidates[i], token).ConfigureAwait(true);
                    if (ms.HasValue)
                    {
                        times.Add((DnsCandidates[i], ms.Value));
                        window.AddPingResult(new DnsPingResult { DnsServer = DnsCandidates[i] });
                    }
                    window.SetProgress(i + 1, DnsCandidates.Length);
                }

                if (times.Count == 0)
                {
                    window.SetCompletionStatus(lang.DnsPing_NotFound, false);
                    return null;
                }

                var ranked = times.OrderBy(t => t.Ms).Select(t => t.Server).ToList();
                window.MarkBestResult(ranked[0]);
                if (!TryApplyManualDns(ranked[0], ranked.Count > 1 ? ranked[1] : string.Empty, out var applied, out var error))
                {
                    window.SetCompletionStatus(error, false);
                    return null;
                }
                window.SetCurrentDns(applied);
                window.SetCompletionStatus(lang.DnsPing_Applied, true);
                return applied;
            }
            catch (OperationCanceledException)
            {
                window.SetCompletionStatus(lang.DnsPing_Cancelled, false);
                return null;
            }
            finally
            {
                window.EndScan();
            }
        }

        private static async Task<long?> PingAverageAsync(string server, CancellationToken token)
        {
            long total = 0;
            int ok = 0;
            using var ping = new Ping();
            for (int i = 0; i < 3; i++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var reply = await ping.SendPingAsync(IPAddress.Parse(server), 1000).ConfigureAwait(true);
                    if (reply.Status == IPStatus.Success)
                    {
                        total += reply.RoundtripTime;
                        ok++;
                    }
                }
                catch (PingException) { }
            }
            return ok == 0 ? null : total / ok;
        }

        private static bool IsIPv4(string text) =>
            IPAddress.TryParse(text, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork && text.Count(c => c == '.') == 3;

        private static IEnumerable<NetworkInterface> ActiveAdapters()
        {
            NetworkInterface[] all;
            try { all = NetworkInterface.GetAllNetworkInterfaces(); }
            catch (NetworkInformationException) { yield break; }
            foreach (var a in all)
            {
                if (a.OperationalStatus != OperationalStatus.Up
                    || a.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || a.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;
                if (a.GetIPProperties().GatewayAddresses.Count == 0) continue;
                yield return a;
            }
        }

        // ---- power plans ----

        public static bool IsSmoothPlanActive() =>
            new OptimizePC().Run("powercfg /getactivescheme").IndexOf(FastPlanGuid, StringComparison.OrdinalIgnoreCase) >= 0;

        public static PowerPlanLive ReadFastPlanLive() => ReadPlanLive(FastPlanGuid);

        public static PowerPlanLive ReadBasicPlanLive() => ReadPlanLive(BasicPlanGuid);

        private static PowerPlanLive ReadPlanLive(string guid)
        {
            var pc = new OptimizePC();
            string list = pc.Run("powercfg /list");
            string line = list.Split('\n').FirstOrDefault(l => l.IndexOf(guid, StringComparison.OrdinalIgnoreCase) >= 0);
            if (line == null) return new PowerPlanLive();
            int open = line.IndexOf('('), close = line.LastIndexOf(')');
            return new PowerPlanLive
            {
                Found = true,
                Name = open >= 0 && close > open ? line.Substring(open + 1, close - open - 1).Trim() : null,
                MonitorMin = ParseAcMinutes(pc.Run($"powercfg /query {guid} SUB_VIDEO VIDEOIDLE")),
                SleepMin = ParseAcMinutes(pc.Run($"powercfg /query {guid} SUB_SLEEP STANDBYIDLE")),
                DiskMin = ParseAcMinutes(pc.Run($"powercfg /query {guid} SUB_DISK DISKIDLE")),
            };
        }

        /// <summary>The AC index of a "powercfg /query" reply ("...AC Power Setting Index: 0x00000258") in minutes.</summary>
        internal static int? ParseAcMinutes(string query)
        {
            foreach (var l in (query ?? string.Empty).Split('\n'))
            {
                int at = l.IndexOf("AC Power Setting Index:", StringComparison.OrdinalIgnoreCase);
                if (at < 0) continue;
                string hex = l.Substring(at + "AC Power Setting Index:".Length).Trim();
                if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex.Substring(2);
                if (int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int seconds))
                    return seconds / 60;
            }
            return null;
        }

        /// <summary>
        /// On: makes the fast plan (from Ultimate Performance when missing), applies the saved options,
        /// USB selective suspend off, and activates it. Off: back to Balanced with its saved options.
        /// </summary>
        public Task PowerPlanChange(bool on) => Task.Run(() =>
        {
            if (!OperatingSystem.IsWindows()) return;
            if (on)
            {
                if (!ReadFastPlanLive().Found)
                    Run($"powercfg -duplicatescheme {UltimatePlanGuid} {FastPlanGuid}");
                ApplyPowerPlanOptions();
                Run($"powercfg /setacvalueindex {FastPlanGuid} 2a737441-1930-4402-8d77-b2bebba308a3 48e6b7a6-50f5-4782-a5d4-53bb8f07e226 0");
                Run($"powercfg /setactive {FastPlanGuid}");
            }
            else
            {
                ApplyPowerPlanOptions();
                Run($"powercfg /setactive {BasicPlanGuid}");
            }
        });

        /// <summary>Writes the saved names and monitor/sleep/disk timeouts into the plans that exist.</summary>
        public void ApplyPowerPlanOptions()
        {
            if (Application.Current is not App app || !OperatingSystem.IsWindows()) return;
            if (ReadFastPlanLive().Found)
                ApplyPlan(FastPlanGuid, app.PowerPlanFastName, app.PowerPlanFastDesc,
                    app.PowerPlanFastMonitorTimeoutMin, app.PowerPlanFastSleepTimeoutMin, app.PowerPlanFastDiskTimeoutMin);
            ApplyPlan(BasicPlanGuid, app.PowerPlanBasicName, null,
                app.PowerPlanBasicMonitorTimeoutMin, app.PowerPlanBasicSleepTimeoutMin, app.PowerPlanBasicDiskTimeoutMin);
        }

        private void ApplyPlan(string guid, string name, string description, int monitorMin, int sleepMin, int diskMin)
        {
            if (!string.IsNullOrWhiteSpace(name))
                Run($"powercfg /changename {guid} \"{name.Replace("\"", "")}\"" +
                    (string.IsNullOrWhiteSpace(description) ? "" : $" \"{description.Replace("\"", "")}\""));
            foreach (var (sub, setting, minutes) in new[] { ("SUB_VIDEO", "VIDEOIDLE", monitorMin), ("SUB_SLEEP", "STANDBYIDLE", sleepMin), ("SUB_DISK", "DISKIDLE", diskMin) })
            {
                int seconds = Math.Max(0, minutes) * 60;
                Run($"powercfg /setacvalueindex {guid} {sub} {setting} {seconds}");
                Run($"powercfg /setdcvalueindex {guid} {sub} {setting} {seconds}");
            }
        }

        // ---- services, tasks, temp, Defender ----

        /// <summary>True: stops and disables the Basic catalogue's Windows groups whose Basic option is on; false: puts back each of their services' default start.</summary>
        public Task OptimizeWindowsServices(bool optimize) => Task.Run(() => SetServices(CatalogServices(Application.Current as App, false, optimize), optimize));

        /// <summary>True: stops and disables the Xbox group when Basic's Xbox option is on; false: back to manual start.</summary>
        public Task XboxOptimizeServices(bool optimize) => Task.Run(() => SetServices(CatalogServices(Application.Current as App, true, optimize), optimize));

        /// <summary>
        /// The services of the catalogue's Windows (or Xbox) groups with their default start; to disable
        /// (optimize), only the groups whose Basic option is on.
        /// </summary>
        internal static (string Name, string Start)[] CatalogServices(App app, bool xbox, bool optimize) =>
            BasicOptiCatalog.Tasks()
                .Where(g => (g.Item1 == "xbox") == xbox && (!optimize || BasicGroupOn(app, g.Item1)))
                .SelectMany(g => g.Item2)
                .Select(n => (n, ShippedStart.GetValueOrDefault(n, "demand")))
                .ToArray();

        private static bool BasicGroupOn(App app, string group) => app is not null && group switch
        {
            "telemetry" => app.BasicSvcTelemetry,
            "location" => app.BasicSvcLocation,
            "remote" => app.BasicSvcRemote,
            "network" => app.BasicSvcNetwork,
            "search" => app.BasicSvcSearch,
            _ => app.TurnOfXbox,
        };

        /// <summary>
        /// One of Basic's service steps, on the BasicOptiCatalog group its name gives ("telemetry",
        /// "location", "remote", "search"), through ServiceTweaks as the live option switch does:
        /// on stops the group's services, off starts again the ones a stop there stopped.
        /// </summary>
        public Task BasicServiceStep(string group, bool on)
        {
            var (stop, start) = BasicServicePlan(group, on);
            return on ? Services.ServiceTweaks.StopSelectedAsync(stop) : Services.ServiceTweaks.StartStoppedAsync(start);
        }

        /// <summary>The services a Basic service step stops and the ones it starts again.</summary>
        internal static (IReadOnlyList<string> Stop, IReadOnlyList<string> Start) BasicServicePlan(string group, bool on)
        {
            var names = BasicOptiCatalog.Group(group);
            return on ? (names, Array.Empty<string>()) : (Array.Empty<string>(), names);
        }

        private void SetServices((string Name, string Start)[] services, bool optimize)
        {
            if (!OperatingSystem.IsWindows()) return;
            foreach (var (name, start) in services)
            {
                if (optimize)
                {
                    Run($"sc stop {name}");
                    Run($"sc config {name} start= disabled");
                }
                else
                {
                    Run($"sc config {name} start= {start}");
                    if (start.EndsWith("auto")) Run($"sc start {name}");
                }
            }
        }

        /// <summary>True: disables the telemetry/error report tasks; false: enables them again.</summary>
        public Task OptimizeScheduledTasks(bool optimize) => Task.Run(() =>
        {
            if (!OperatingSystem.IsWindows()) return;
            foreach (var task in ReportTasks)
                Run($"schtasks /Change /TN \"{task}\" {(optimize ? "/Disable" : "/Enable")}");
        });

        /// <summary>Basic's temp clean: the temp folders its page picked (CleanTempTargets, user / Windows temp).</summary>
        public void OptimizeTempFiles() => CleanTempFolders(Management.BasicTempTargets.Parse(
            Management.UserDataVault.IsInitialized ? Management.UserDataVault.GetSettingValue("CleanTempTargets") : null));

        /// <summary>Deletes what can be deleted in the given temp folders (BasicTempTargets ids); files in use stay.</summary>
        private static void CleanTempFolders(IEnumerable<string> targets)
        {
            foreach (var folder in targets.Select(Management.BasicTempTargets.Folder).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var file in SafeEnumerate(() => Directory.EnumerateFiles(folder)))
                    try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                foreach (var dir in SafeEnumerate(() => Directory.EnumerateDirectories(folder)))
                    try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>The Tools page's temp clean: temp folders and the DNS cache.</summary>
        public void TempClean()
        {
            CleanTempFolders(Management.BasicTempTargets.All);
            Run("ipconfig /flushdns");
        }

        private static List<string> SafeEnumerate(Func<IEnumerable<string>> list)
        {
            try { return list().ToList(); }
            catch (IOException) { return new List<string>(); }
            catch (UnauthorizedAccessException) { return new List<string>(); }
        }

        /// <summary>Turns Defender's real-time, behaviour and cloud protection back on (admin).</summary>
        public void RestoreWindowsDefenderPreferences()
        {
            if (!OperatingSystem.IsWindows()) return;
            Run("powershell -NoProfile -ExecutionPolicy Bypass -Command \"Set-MpPreference -DisableRealtimeMonitoring $false " +
                "-DisableBehaviorMonitoring $false -DisableIOAVProtection $false -MAPSReporting Advanced -SubmitSamplesConsent SendSafeSamples\"");
        }

        /// <summary>Starts the PowerShell 7 install through winget in a visible console.</summary>
        public void InstallPowershell()
        {
            if (!OperatingSystem.IsWindows()) return;
            try
            {
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c winget install --id Microsoft.PowerShell --source winget --accept-package-agreements --accept-source-agreements & pause")
                { UseShellExecute = true })?.Dispose();
            }
            catch (System.ComponentModel.Win32Exception) { }
        }
    }
}
