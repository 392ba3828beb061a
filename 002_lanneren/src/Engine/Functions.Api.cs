using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Management;
using lanneren.Models;

namespace lanneren.Engine
{
    /// <summary>
    /// The account, licence, trial and catalogue calls of the API (form posts with the API
    /// credentials and an "action"), the machine's HWID, the internet check and safe browser
    /// opening. Every licence, trial and HWID answer comes from the server: a reply that is not
    /// an explicit yes (or no reply at all) counts as no.
    /// </summary>
    public partial class Functions
    {
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>The API's own address is a placeholder; the ApiAddress setting points it at a server.</summary>
        private const string ApiUrl = "https://api.lanneren.example/api.php";
        private const string SiteUrl = "https://lanneren.example";

        private static readonly object HwidLock = new();
        private static string _hwid;
        private static DateTime _netCheckedUtc = DateTime.MinValue;
        private static bool _netOnline;
        private static readonly TimeSpan NetCacheFor = TimeSpan.FromSeconds(30);

        /// <summary>The last browser sign-in link AutoLogin made ("" before the first).</summary>
        public static string LastAutoLoginUrl { get; private set; } = "";

        public string mysqlapiurl() => ApiUrl;
        public string mysqlapilogin() => ApiSecrets.Login();
        public string mysqlapipass() => ApiSecrets.Pass();
        public string mysqlapihash() => ApiSecrets.Hash();

        // ---- registry and plain posts ----

        /// <summary>A string value under HKCU\<paramref name="registryKey"/>; "" when absent or off Windows.</summary>
        public static string Get(string registryKey, string name)
        {
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(registryKey)) return string.Empty;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(registryKey);
                return key?.GetValue(name)?.ToString() ?? string.Empty;
            }
            catch (Exception) { return string.Empty; }
        }

        public static string Post(string url, Dictionary<string, string> values) => new Functions().PostRequest(url, values);

        /// <summary>Posts <paramref name="action"/> with the API credentials and the given fields; "OFFLINE" when it fails.</summary>
        private Task<string> ApiAsync(string action, params (string Key, string Value)[] fields)
        {
            var values = new Dictionary<string, string>
            {
                { "action", action },
                { "api_user", mysqlapilogin() },
                { "api_password", mysqlapipass() },
                { "secret_code", mysqlapihash() }
            };
            foreach (var (k, v) in fields) values[k] = v ?? string.Empty;
            return PostRequestAsync(mysqlapiurl(), values);
        }

        private string Api(string action, params (string Key, string Value)[] fields)
            => ApiAsync(action, fields).ConfigureAwait(false).GetAwaiter().GetResult();

        private static bool IsOffline(string reply) => string.IsNullOrWhiteSpace(reply) || reply.Trim() == "OFFLINE";

        private static string Clean(string reply) => IsOffline(reply) ? string.Empty : reply.Trim().Trim('"');

        // ---- internet ----

        private static bool TryGetCachedInternetState(out bool online)
        {
            online = _netOnline;
            return DateTime.UtcNow - _netCheckedUtc < NetCacheFor;
        }

        public void InvalidateInternetCache() => _netCheckedUtc = DateTime.MinValue;

        /// <summary>Online when the API host answers anything over HTTP within 5 s.</summary>
        public async Task<bool> CheckInternetConnection()
        {
            if (TryGetCachedInternetState(out bool cached)) return cached;
            bool online;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var response = await client.GetAsync(ApiAddress.Resolve(mysqlapiurl()), cts.Token).ConfigureAwait(false);
                online = true;
            }
            catch (Exception) { online = false; }
            _netOnline = online;
            _netCheckedUtc = DateTime.UtcNow;
            return online;
        }

        /// <summary>"OK" when online, "Error" when not.</summary>
        public string CheckForInternetConnection()
            => CheckInternetConnection().ConfigureAwait(false).GetAwaiter().GetResult() ? "OK" : "Error";

        /// <summary>True when an up, non-loopback interface has a default gateway.</summary>
        public static bool LooksLikeWan()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                    n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.GetIPProperties().GatewayAddresses.Any(g => g.Address != null && !g.Address.Equals(System.Net.IPAddress.Any)));
            }
            catch (Exception) { return false; }
        }

        // ---- HWID ----

        private static bool IsEmptyOrCommandError(string raw)
            => string.IsNullOrWhiteSpace(raw)
               || raw.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
               || raw.IndexOf("not recognized", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Drops whitespace and control characters.</summary>
        private static string CleanOutput(string raw)
            => new string((raw ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());

        /// <summary>Board UUIDs vendors leave unset: one repeated digit, or the well-known sequence.</summary>
        private static bool IsPlaceholderUuid(string value)
        {
            string hex = new string((value ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            return hex.Length == 0 || hex.Distinct().Count() == 1 || hex == "03000200040005000006000700080009";
        }

        private static bool IsInvalidHwid(string value)
            => IsEmptyOrCommandError(value)
               || IsPlaceholderUuid(value)
               || value.IndexOf("O.E.M", StringComparison.OrdinalIgnoreCase) >= 0
               || value.IndexOf("Default string", StringComparison.OrdinalIgnoreCase) >= 0;

        private static string Wmi(string cls, string prop)
        {
            if (!OperatingSystem.IsWindows()) return string.Empty;
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls);
                foreach (ManagementObject mo in searcher.Get())
                    using (mo) return mo[prop]?.ToString() ?? string.Empty;
            }
            catch (Exception) { }
            return string.Empty;
        }

        /// <summary>Board UUID, board serial, CPU id and BIOS serial that look real, without repeats.</summary>
        public List<string> GetHwidCandidates()
        {
            var list = new List<string>();
            AddHwidSourceValue("uuid", Wmi("Win32_ComputerSystemProduct", "UUID"), list);
            AddHwidCandidate(Wmi("Win32_BaseBoard", "SerialNumber"), list);
            AddHwidCandidate(Wmi("Win32_Processor", "ProcessorId"), list);
            AddHwidCandidate(Wmi("Win32_BIOS", "SerialNumber"), list);
            return list;
        }

        /// <summary>
        /// This machine's id: the one anchored earlier when there is one, else 32 hex digits of a
        /// SHA-256 over the hardware candidates (the machine name when none can be read), then anchored.
        /// </summary>
        public string GetHwid()
        {
            lock (HwidLock)
            {
                if (!string.IsNullOrEmpty(_hwid)) return _hwid;
                var frozen = UserDataVault.IsInitialized ? HwidAnchorStore.ReadFrozenFingerprints() : Array.Empty<string>();
                if (frozen.Count > 0)
                    return _hwid = frozen[0];
                var candidates = GetHwidCandidates();
                string source = candidates.Count > 0 ? string.Join("|", candidates) : Environment.MachineName;
                _hwid = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).Substring(0, 32);
                if (UserDataVault.IsInitialized)
                    HwidAnchorStore.PersistLocal(_hwid, source, null, null, candidates.Count > 0 ? "wmi" : "machinename", candidates);
                return _hwid;
            }
        }

        // ---- login ----

        /// <summary>The saved user name and password (callers read [0] and [1]); two empty strings when none is saved.</summary>
        public string[] GetLoginData()
        {
            try
            {
                if (!UserDataVault.IsInitialized || !UserDataVault.UserDataJsonExists()) return new[] { "", "" };
                var o = JObject.Parse(UserDataVault.ReadUserDataJson() ?? "{}");
                string user = (string)o["username"] ?? "";
                string pass = Encryption.Decrypt((string)o["password"] ?? "");
                return user.Length == 0 ? new[] { "", "" } : new[] { user, pass };
            }
            catch (JsonException) { return new[] { "", "" }; }
        }

        /// <summary>
        /// Only the reply "Authentication pass" signs in (the login window, the saved login at start, the session
        /// check); the account's credentials are then kept in App.Username/App.Password for the calls that send them.
        /// </summary>
        public async Task<bool> CheckLoginAsync(string username, string password)
        {
            if (Clean(await ApiAsync("check_login", ("username", username), ("password", password)).ConfigureAwait(false)) != "Authentication pass")
                return false;
            App.Username = username;
            App.Password = password;
            return true;
        }

        /// <summary>"OK" when the account's HWID is this machine's (or, with <paramref name="setIfEmpty"/>, was set to it); else the server's reply.</summary>
        public async Task<string> CheckHwidSetLoginAsync(string username, string password, bool setIfEmpty)
        {
            string reply = Clean(await ApiAsync("check_hwid_set_login", ("username", username), ("password", password),
                ("hwid", GetHwid()), ("set_if_empty", setIfEmpty ? "1" : "0")).ConfigureAwait(false));
            return reply.Length == 0 ? "Error" : reply;
        }

        public Task<string> CheckHwidOrSetIfEmptyAsync(string username, string password) => CheckHwidSetLoginAsync(username, password, true);

        /// <summary>True only for the reply "active".</summary>
        public async Task<bool> CheckLicenseStatusAsync()
            => string.Equals(Clean(await ApiAsync("check_license_status", ("username", App.Username), ("password", App.Password), ("hwid", GetHwid())).ConfigureAwait(false)),
                "active", StringComparison.OrdinalIgnoreCase);

        /// <summary>"pro" for a paid tier (1..3) or "pro"; everything else, errors included, is "basic".</summary>
        public async Task<string> CheckLicenseTypeAsync(bool forceRefresh)
        {
            string reply = Clean(await ApiAsync("check_LicenseType", ("username", App.Username), ("password", App.Password),
                ("hwid", GetHwid()), ("force", forceRefresh ? "1" : "0")).ConfigureAwait(false));
            return reply is "pro" or "1easyoptimizer.4.0.s" or "2easyoptimizer.4.0.s" or "3easyoptimizer.4.0.s" ? "pro" : "basic";
        }

        public string CheckLicenseType(bool forceRefresh) => CheckLicenseTypeAsync(forceRefresh).ConfigureAwait(false).GetAwaiter().GetResult();

        public async Task RefreshLicenseInfoAsync(bool forceRefresh, CancellationToken cancellationToken = default)
        {
            if (Microsoft.UI.Xaml.Application.Current is not App app || !app.IsLoggedIn) return;
            string type = await CheckLicenseTypeAsync(forceRefresh).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            app.license_type = type;
        }

        /// <summary>Signs the running app out to a guest, as the account page's sign-out does (AppLogoutService).</summary>
        private static Task ApplyGuestLogoutAsync(App app) => lanneren.Services.AppLogoutService.ApplyGuestLogoutAsync();

        public async Task FreeApiLoginAsync() => await ApiAsync("free_api_login", ("hwid", GetHwid())).ConfigureAwait(false);

        public Task<string> ListDevicesAsync(string login, string password)
            => ApiAsync("list_devices", ("username", login), ("password", password), ("hwid", GetHwid()));

        public Task<string> ReplaceDeviceAsync(string login, string password, int deviceSlot)
            => ApiAsync("replace_device", ("username", login), ("password", password), ("hwid", GetHwid()), ("device", deviceSlot.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        public string RedeemLoginCode(string code) => Clean(Api("redeem_login_code", ("code", code), ("hwid", GetHwid())));

        // ---- automatic (browser / QR) login ----

        /// <summary>The secret of the running sign-in session (it never goes into the link) and its poll.</summary>
        private static string _hashAL = "";
        private static System.Timers.Timer _autologinchecker;
        private string mysqlid = "";
        private int timeout;

        /// <summary>
        /// Opens a sign-in session for this machine on the server, makes its link (LastAutoLoginUrl, for the
        /// browser and the QR), opens it when asked and polls the session each second for three minutes.
        /// </summary>
        public void AutoLogin(string lang, bool openBrowser)
        {
            var old = _autologinchecker;
            _autologinchecker = null;
            old?.Stop();
            old?.Dispose();
            LastAutoLoginUrl = "";
            _hashAL = Guid.NewGuid().ToString("N");
            if (!TryParseAutoLoginSessionId(Clean(Api("autologin_start", ("hash_al", _hashAL), ("hwid", GetHwid()))), out mysqlid))
            {
                lanneren.Views.NotificationWindow.Show(lanneren.Properties.Langs.lang.AutoLogin_SessionFailed, lanneren.Views.NotificationWindowTypes.red);
                return;
            }
            LastAutoLoginUrl = lanneren.Services.TrialUpsellService.GetDesktopAutologinUrl(lang, mysqlid, GetHwid(), null);
            if (openBrowser) OpenBrowserSafe(LastAutoLoginUrl);
            timeout = 180;
            var checker = new System.Timers.Timer(1000) { AutoReset = false };
            checker.Elapsed += CheckAutoLoginStatus;
            _autologinchecker = checker;
            checker.Start();
        }

        /// <summary>The server's session id: hex digits only.</summary>
        private static bool TryParseAutoLoginSessionId(string reply, out string id)
        {
            id = reply.Length >= 16 && reply.All(Uri.IsHexDigit) ? reply : "";
            return id.Length > 0;
        }

        /// <summary>One poll of the session; a newer session or the end of the wait stops it.</summary>
        private void CheckAutoLoginStatus(object sender, System.Timers.ElapsedEventArgs e)
        {
            var checker = (System.Timers.Timer)sender;
            if (checker != _autologinchecker) return;
            string status = Clean(Api("autologin_status", ("hash_al", _hashAL), ("session", mysqlid)));
            if (status == "ready") AutoLoginPasswordGenerateSucces();
            else if (status != "expired" && --timeout > 0 && checker == _autologinchecker) checker.Start();
        }

        /// <summary>
        /// Takes the confirmed account's "login|password" once and stores it as the login window stores a
        /// sign-in (the password encrypted); autologinbool then tells the window to sign in with it.
        /// </summary>
        private void AutoLoginPasswordGenerateSucces()
        {
            string reply = Clean(Api("autologin_credentials", ("hash_al", _hashAL), ("session", mysqlid)));
            int sep = reply.IndexOf('|');
            if (sep <= 0) return;
            UserDataVault.WriteUserDataJson("{\"username\":\"" + reply.Substring(0, sep) + "\",\"password\":\"" + Encrypt(reply.Substring(sep + 1)) + "\"}");
            if (Microsoft.UI.Xaml.Application.Current is App app) app.autologinbool = true;
        }

        // ---- trial ----

        /// <summary>When the server says this machine's trial started ("" when none or unknown).</summary>
        public string CheckTrialDataStart() => Clean(Api("check_trial_start", ("hwid", GetHwid())));

        public bool HasParseableTrialStart(string start) => TryParseUtc(start, out _);

        /// <summary>True once seven days have passed since <paramref name="start"/>; an unreadable start counts as used.</summary>
        public bool IsSevenDayTrialConsumedOnApi(string start)
            => !TryParseUtc(start, out var startUtc) || DateTime.UtcNow - startUtc >= TimeSpan.FromDays(7);

        private static bool TryParseUtc(string text, out DateTime utc)
        {
            utc = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (!DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc))
                return false;
            return true;
        }

        /// <summary>The local marker says this machine's trial has ended ("0").</summary>
        public bool CheckTrialFinishedFile()
            => UserDataVault.IsInitialized && UserDataVault.HasTestIni() && (UserDataVault.ReadTestIni() ?? "").Trim() == "0";

        /// <summary>The server's trial state for this machine ("active", "expired", "none").</summary>
        public string CheckTrialFileResponse()
        {
            string reply = Clean(Api("check_trial", ("hwid", GetHwid()))).ToLowerInvariant();
            return reply.Length == 0 ? "none" : reply;
        }

        /// <summary>
        /// Time left of a trial from the last licence snapshot, measured on the trusted time
        /// (LicenseOfflineGuard: server time of the last sync plus the time since); false without a trial
        /// snapshot or trusted time.
        /// </summary>
        public bool TryGetTrialRemaining(out TimeSpan left, bool allowOffline = true)
        {
            left = TimeSpan.Zero;
            return UserDataVault.IsInitialized && lanneren.Services.LicenseOfflineGuard.TryGetOfflineTrialRemaining(out left);
        }

        /// <summary>Asks the server to start this machine's trial; its reply ("OK" when started).</summary>
        public string StartTrialFunc() => Clean(Api("start_trial", ("hwid", GetHwid()), ("machinename", Environment.MachineName)));

        public string TrialIpBanCheck() => Clean(Api("trial_ip_ban_check", ("hwid", GetHwid())));

        /// <summary>
        /// The trial check: a trial the server reports active for this machine goes on (tb "tr", trialbool); nothing
        /// starts or grants one here. Without one, <paramref name="openPlans"/> opens the plans page.
        /// </summary>
        public async Task BTNTrial(bool openPlans = false)
        {
            bool active = await Task.Run(CheckTrialFileResponse).ConfigureAwait(false) == "active";
            if (active && Microsoft.UI.Xaml.Application.Current is App app)
            {
                app.tb = "tr";
                app.trialbool = true;
            }
            else if (!active && openPlans)
                OpenBrowserSafe(SiteUrl + "/pricing");
        }

        // ---- partner licence ----

        /// <summary>The partner licence's end date, or "None" / "Expired" / "Error".</summary>
        public string PartnerLicense()
        {
            string reply = Clean(Api("partner_license", ("hwid", GetHwid())));
            return reply.Length == 0 ? "None" : reply;
        }

        public string GetPartnerName() => Clean(Api("partner_name", ("hwid", GetHwid())));

        public void OpenPartnerLink() => OpenBrowserSafe(SiteUrl + "/partner");

        // ---- server info ----

        public async Task<string> GetCurrentServerDateAsync() => Clean(await ApiAsync("get_current_date").ConfigureAwait(false));

        public string GetCurretnServerDate() => GetCurrentServerDateAsync().ConfigureAwait(false).GetAwaiter().GetResult();

        public async Task<string> GetNextPaymentDateAsync(bool refresh, CancellationToken cancellationToken)
        {
            string reply = Clean(await ApiAsync("next_payment", ("username", App.Username), ("password", App.Password), ("refresh", refresh ? "1" : "0")).ConfigureAwait(false));
            cancellationToken.ThrowIfCancellationRequested();
            if (Microsoft.UI.Xaml.Application.Current is App app) app.nextPayment = reply;
            return reply;
        }

        /// <summary>The newest published version ("Error" when unknown).</summary>
        public async Task<string> CheckVersionAsync()
        {
            string reply = Clean(await ApiAsync("app_version_check").ConfigureAwait(false));
            return reply.Length == 0 ? "Error" : reply;
        }

        /// <summary>Records the running and newest versions, which decides whether an update is forced.</summary>
        public async Task RefreshReleaseValidityAsync()
        {
            string newest = await CheckVersionAsync().ConfigureAwait(false);
            ReleaseValidity.Record(CurrentVersion(), newest == "Error" ? "" : newest);
        }

        private static string CurrentVersion() => Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";

        public async Task<string> GetLastestChangeLogAsync() => Clean(await ApiAsync("get_changelog").ConfigureAwait(false));

        public async Task ClientStampAsync()
            => await ApiAsync("client_stamp", ("hwid", GetHwid()), ("version", CurrentVersion())).ConfigureAwait(false);

        public async Task OnlineHeartbeatAsync()
            => await ApiAsync("online_heartbeat", ("hwid", GetHwid()), ("username", App.Username)).ConfigureAwait(false);

        public List<Alert> GetAlerts()
        {
            try { return JsonConvert.DeserializeObject<List<Alert>>(Clean(Api("get_alerts", ("hwid", GetHwid())))) ?? new List<Alert>(); }
            catch (JsonException) { return new List<Alert>(); }
        }

        public string CheckOptimizeUpdateDate(string id) => Clean(Api("check_optimize_update_date", ("id", id)));

        // ---- catalogue ----

        private async Task<List<T>> ListAsync<T>(string action)
        {
            try { return JsonConvert.DeserializeObject<List<T>>(Clean(await ApiAsync(action).ConfigureAwait(false))) ?? new List<T>(); }
            catch (JsonException) { return new List<T>(); }
        }

        public Task<List<GameCatalogLiteEntry>> GetGameCatalogLiteAsync() => ListAsync<GameCatalogLiteEntry>("get_games_lite");

        public Task<List<AppCatalogLiteEntry>> GetAppCatalogLiteAsync() => ListAsync<AppCatalogLiteEntry>("get_apps_lite");

        private async Task<string[]> NamesAsync(string action)
            => Clean(await ApiAsync(action).ConfigureAwait(false)).Split(".ext").Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

        public Task<string[]> GetGamesAsync() => NamesAsync("retrieve_distinctGame");

        public Task<string[]> GetAppsAsync() => NamesAsync("retrieve_distinctApp");

        public string[] GetApps() => GetAppsAsync().ConfigureAwait(false).GetAwaiter().GetResult();

        public string[] GetGamesWithTimeout(int timeoutMs) => GetGamesWithTimeoutAsync(timeoutMs).ConfigureAwait(false).GetAwaiter().GetResult();

        public string[] GetAppsWithTimeout(int timeoutMs) => GetAppsWithTimeoutAsync(timeoutMs).ConfigureAwait(false).GetAwaiter().GetResult();

        // ---- UI helpers ----

        /// <summary>Opens an http(s) link in the browser a URL shortcut names (its third argument) with the
        /// shortcut's mode, a new window in the default browser, else through the default browser;
        /// anything else is refused.</summary>
        public int? OpenBrowserSafe(string url, TrayUrlBrowserMode mode = TrayUrlBrowserMode.ReuseTab, object owner = null)
        {
            if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return null;
            string browser = owner as string is { Length: > 0 } chosen ? chosen
                : mode == TrayUrlBrowserMode.NewWindow ? lanneren.Core.InstalledBrowserHelper.TryGetDefaultBrowserExecutable() : null;
            if (lanneren.Core.InstalledBrowserHelper.TryLaunchUrl(uri.AbsoluteUri, mode, browser) is int pid) return pid;
            try { using Process p = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); return p?.Id; }
            catch (Exception ex) { Debug.WriteLine("[OpenBrowserSafe] " + ex.Message); return null; }
        }
    }
}
