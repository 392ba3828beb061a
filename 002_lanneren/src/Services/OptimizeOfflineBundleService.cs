/*
 * Fetches a sealed, license-bound optimize bundle from the API, caches it, and reads it back
 * offline. RefreshAfterLicenseSyncAsync posts a JSON request built from the static ApiAction and
 * BundleVersionClient fields and passes the raw reply to TrySaveFromApiJson. MarkOnlineFetchBegin
 * and MarkOnlineFetchEnd wrap the fetch so the busy flag and last-fetch time stay current. Readers
 * load the bundle from UserDataVault, reject it unless it is still valid, then decrypt the seal
 * with the bound and local hardware ids before parsing the payload. Both static string fields are
 * placed into every request, so they should be set before the first fetch.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using lanneren.Core.Compat;
using lanneren.Engine;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Management;

namespace lanneren.Services
{
    public static partial class OptimizeOfflineBundleService
    {
        public static string ApiAction;
        public static string BundleVersionClient;
        private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan OnlineDebounce = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan MaxOfflineLifetime = TimeSpan.FromHours(48);

        /// <summary>
        /// Set to 1 while a fetch runs and 0 otherwise; it is written only through Interlocked.
        /// </summary>
        private static int _onlineFetchBusy;
        private static long _lastOnlineFetchUtcTicks;
        private static string _rememberedHwid = string.Empty;

        internal static void MarkOnlineFetchBegin()
        {
            Interlocked.Exchange(ref _onlineFetchBusy, 1);
        }

        internal static void MarkOnlineFetchEnd()
        {
            // The timestamp is written before the flag is cleared, and both are full-fence
            // exchanges, so a thread that sees the flag at 0 also sees the new time.
            Interlocked.Exchange(ref _lastOnlineFetchUtcTicks, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref _onlineFetchBusy, 0);
        }

        public static async Task WarmBeforeAutostartAsync(string licenseType, bool isTrial)
        {
            await LicenseOfflineGuard.WarmBeforeHardwareCheckAsync(licenseType, isTrial).ConfigureAwait(false);
        }

        public static async Task RefreshAfterLicenseSyncAsync(
            SwApiClient api,
            string licenseType,
            bool isTrial,
            DateTime? validUntilUtc,
            bool force = false)
        {
            // ShouldSkipApiRefresh receives force, so a forced refresh can go past whatever the
            // skip check looks at.
            if (ShouldSkipApiRefresh(licenseType, isTrial, force))
            {
                return;
            }

            // The finally block ends the fetch even when the request or the save throws, so the
            // busy flag cannot stay stuck at 1.
            MarkOnlineFetchBegin();
            try
            {
                string json = await FetchOfflineOptimizeBundleAsync(api, licenseType, isTrial).ConfigureAwait(false);
                TrySaveFromApiJson(json);
            }
            finally
            {
                MarkOnlineFetchEnd();
            }
        }

        private static async Task<string> FetchOfflineOptimizeBundleAsync(
            SwApiClient api,
            string licenseType,
            bool isTrial)
        {
            // The body is built by string concatenation, with each value placed as it stands; for
            // example, a trial call sends "trial":true and a non-trial call sends "trial":false.
            StringContent body = new StringContent(
                "{\"action\":\"" + ApiAction + "\",\"trial\":" + (isTrial ? "true" : "false") + ",\"client_bundle\":\""
                + BundleVersionClient + "\",\"license_type\":\"" + licenseType + "\"}",
                System.Text.Encoding.UTF8,
                "application/json");
            return await api.PostApiRawAsync(body).ConfigureAwait(false);
        }

        public static void LogDebugSnapshot(string why)
        {
            LicenseOfflineGuard.LogDebugState(why);
            UserDataVault.OptimizeOfflineBundle b;
            if (UserDataVault.TryLoadOptimizeOfflineBundle(out b))
            {
                DateTime validUtc;
                TryParseUtc(b.ValidUntilUtc, out validUtc);
            }

            BasicOptiCatalog.LogDebugGroups();
        }

        public static bool TryGetValidUntilLocal(out DateTime validUntilLocal)
        {
            validUntilLocal = default(DateTime);
            UserDataVault.OptimizeOfflineBundle b;
            if (!UserDataVault.TryLoadOptimizeOfflineBundle(out b))
            {
                return false;
            }

            DateTime utc;
            if (!TryParseUtc(b.ValidUntilUtc, out utc))
            {
                return false;
            }

            // The stored UTC instant is converted with the machine's current time zone for
            // display.
            validUntilLocal = utc.ToLocalTime();
            return true;
        }

        public static bool TryGetPayloadObject(out JObject payload)
        {
            payload = null;
            UserDataVault.OptimizeOfflineBundle b;
            if (!UserDataVault.TryLoadOptimizeOfflineBundle(out b))
            {
                return false;
            }

            // An expired bundle is rejected before decryption is tried, so an old payload is never
            // returned.
            if (!IsBundleStillValid(b))
            {
                return false;
            }

            return TryOpenSealedPayload(b, out payload);
        }

        public static void RememberHwid(string hwid)
        {
            // A blank or whitespace id is ignored, so the previously remembered id stays in place.
            if (!string.IsNullOrWhiteSpace(hwid))
            {
                _rememberedHwid = hwid.Trim();
            }
        }

        private static bool TryOpenSealedPayload(UserDataVault.OptimizeOfflineBundle b, out JObject payload)
        {
            payload = null;
            if (b == null)
            {
                return false;
            }

            string json;
            // The seal takes the bound id and the local id from LocalHwidForSeal, plus the
            // bundle's flags, dates and seal parts; any failure returns false with a null payload.
            if (!OfflineBundleSeal.TryDecrypt(
                    b.BoundHwid,
                    LocalHwidForSeal(b.BoundHwid),
                    b.BasicEnabled,
                    b.ProEnabled,
                    b.SealValidUntil,
                    b.IssuedAtUnix,
                    b.LicenseType,
                    b.IsTrial,
                    b.SealIv,
                    b.SealTag,
                    b.SealEnc,
                    b.SealMac,
                    out json))
            {
                return false;
            }

            try
            {
                payload = JObject.Parse(json);
                // The payload decrypts and parses, but it counts only if it has a basic catalog or
                // a pro kill section; otherwise the method returns false while the payload is
                // still set.
                return HasBasicCatalog(payload) || HasProKill(payload);
            }
            catch
            {
                payload = null;
                return false;
            }
        }

        private static bool TryParseUtc(string value, out DateTime utc)
        {
            utc = default(DateTime);
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            DateTime parsed;
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            {
                return false;
            }

            // A string with no offset parses as Unspecified and is taken as UTC unchanged; a
            // string with an offset such as +02:00 parses as Local and is converted, so
            // 12:00+02:00 becomes 10:00 UTC.
            utc = parsed.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                : parsed.ToUniversalTime();
            return true;
        }
    }
}
