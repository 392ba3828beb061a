using System.Globalization;
using Newtonsoft.Json.Linq;
using lanneren.Engine.Management;

namespace lanneren.Services
{
    /// <summary>
    /// The bundle half: when a stored bundle still counts, which machine id opens its seal, what the
    /// opened payload must hold, when an API refresh is skipped, and saving a reply. The reply is the
    /// flat JSON SwDebug summarises (basic, pro, license_type, valid_until, iv, tag, enc, mac, hwid,
    /// issued_at, trial). A reply is stored only when its seal opens for this machine and it is still
    /// valid, so nothing here can make a bundle count that the server did not seal for this PC.
    /// </summary>
    public static partial class OptimizeOfflineBundleService
    {
        private static int _sessionTasksBlocked;

        /// <summary>
        /// Still valid: trusted time (LicenseOfflineGuard: server time + elapsed clock) is known, is
        /// not past valid_until (+ clock skew), and valid_until is not more than MaxOfflineLifetime
        /// ahead. Anything unknown counts as not valid.
        /// </summary>
        private static bool IsBundleStillValid(UserDataVault.OptimizeOfflineBundle b)
        {
            if (b == null || !TryParseUtc(b.ValidUntilUtc, out DateTime validUtc)) return false;
            if (!LicenseOfflineGuard.TryGetTrustedUtc(out DateTime now)) return false;
            return now <= validUtc + ClockSkew && validUtc - now <= MaxOfflineLifetime + ClockSkew;
        }

        /// <summary>This machine's id as remembered at start (RememberHwid); empty when none, which opens no seal.</summary>
        private static string LocalHwidForSeal(string boundHwid) => _rememberedHwid ?? string.Empty;

        private static bool HasBasicCatalog(JObject payload) => HasValues(payload?["basic"]);

        private static bool HasProKill(JObject payload) => HasValues(payload?["pro_kill"]);

        private static bool HasValues(JToken token) =>
            token != null && token.Type != JTokenType.Null && (token is JContainer c ? c.Count > 0 : token.ToString().Length > 0);

        /// <summary>No refresh while a fetch runs, while a PRO switch blocks session tasks, without a licence type, or (unless forced) within OnlineDebounce of the last fetch.</summary>
        private static bool ShouldSkipApiRefresh(string licenseType, bool isTrial, bool force)
        {
            if (Volatile.Read(ref _onlineFetchBusy) != 0 || Volatile.Read(ref _sessionTasksBlocked) != 0) return true;
            if (string.IsNullOrWhiteSpace(licenseType)) return true;
            if (force) return false;
            long last = Interlocked.Read(ref _lastOnlineFetchUtcTicks);
            return last != 0 && DateTime.UtcNow - new DateTime(last, DateTimeKind.Utc) < OnlineDebounce;
        }

        /// <summary>Stores the API reply as the offline bundle when its seal opens here and it is still valid; false otherwise (the stored one stays).</summary>
        private static bool TrySaveFromApiJson(string json)
        {
            JObject o;
            try { o = JObject.Parse(json ?? string.Empty); }
            catch (Newtonsoft.Json.JsonReaderException) { return false; }
            string S(string key) => o[key]?.Type == JTokenType.Null ? null : o[key]?.ToString();
            bool B(string key) => o[key] != null && (o[key].Type == JTokenType.Boolean ? (bool)o[key] : S(key) == "1" || string.Equals(S(key), "true", StringComparison.OrdinalIgnoreCase));
            var b = new UserDataVault.OptimizeOfflineBundle
            {
                ValidUntilUtc = WireToIsoUtc(S("valid_until")),
                SealValidUntil = S("valid_until"),
                BoundHwid = S("hwid"),
                BasicEnabled = B("basic"),
                ProEnabled = B("pro"),
                IssuedAtUnix = S("issued_at"),
                LicenseType = S("license_type"),
                IsTrial = B("trial"),
                SealIv = S("iv"),
                SealTag = S("tag"),
                SealEnc = S("enc"),
                SealMac = S("mac"),
            };
            if (!IsBundleStillValid(b) || !TryOpenSealedPayload(b, out _)) return false;
            UserDataVault.SaveOptimizeOfflineBundle(b);
            return true;
        }

        /// <summary>valid_until as the vault keeps it (ISO UTC): the wire sends unix seconds (also taken as text as it is).</summary>
        private static string WireToIsoUtc(string wire) =>
            long.TryParse(wire, NumberStyles.Integer, CultureInfo.InvariantCulture, out long unix) && unix >= 0 && unix <= 253402300799L
                ? DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.ToString("o", CultureInfo.InvariantCulture)
                : wire;

        /// <summary>A PRO switch that ends a running session: no new refresh starts, a running one is waited for, and the debounce starts over.</summary>
        [Obsolete("PRO switch hook kept for OptimizeRunner")]
        public static async Task ResetEverythingToLoadDefaultsAsync()
        {
            BlockNewSessionTasks();
            await WaitForOnlineFetchAsync().ConfigureAwait(false);
            Interlocked.Exchange(ref _lastOnlineFetchUtcTicks, 0);
        }

        /// <summary>While PRO switches, no bundle refresh starts (until TransitionToOffAsync).</summary>
        [Obsolete("PRO switch hook kept for OptimizeRunner")]
        public static void BlockNewSessionTasks() => Interlocked.Exchange(ref _sessionTasksBlocked, 1);

        /// <summary>PRO went off: a running refresh is waited for, then refreshes may start again.</summary>
        public static async Task TransitionToOffAsync()
        {
            await WaitForOnlineFetchAsync().ConfigureAwait(false);
            Interlocked.Exchange(ref _sessionTasksBlocked, 0);
        }

        private static async Task WaitForOnlineFetchAsync()
        {
            for (int i = 0; i < 100 && Volatile.Read(ref _onlineFetchBusy) != 0; i++)
                await Task.Delay(50).ConfigureAwait(false);
        }
    }
}
