using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using lanneren.Engine.Management;

namespace lanneren.Engine
{
    // The form posts beside the licence calls: the friends endpoint (FriendsApi), the raw JSON action of
    // the offline bundle (OptimizeOfflineBundleService) and the saved login the views read.
    public sealed partial class SwApiClient
    {
        private const string UidSetting = "FriendsUid";
        private static readonly HttpClient RawHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>The saved user name and password (kept by Functions), or an empty array.</summary>
        public string[] GetLoginData() => new Functions().GetLoginData();

        /// <summary>The uid of the saved account (the guest's without one) for the friends calls: made once, then kept in the
        /// settings store; null before the store is open.</summary>
        public Task<string> GetUidOrEstablishAsync()
        {
            if (!UserDataVault.IsInitialized) return Task.FromResult<string>(null);
            string account = GetLoginData()[0].Trim().ToLowerInvariant();
            string setting = account.Length == 0 ? UidSetting : UidSetting + ":" + account;
            string uid = UserDataVault.GetSettingValue(setting);
            if (string.IsNullOrWhiteSpace(uid))
            {
                uid = Guid.NewGuid().ToString("N");
                UserDataVault.UpsertSettingValue(setting, uid);
            }
            return Task.FromResult(uid);
        }

        /// <summary>Posts the fields to <paramref name="path"/> on the API host, in the same transport as PostRequestAsync.</summary>
        public Task<string> FormPostAsync(string path, Dictionary<string, string> fields)
            => PostRequestAsync(new Uri(new Uri(ApiPhpUrl), path).ToString(), fields);

        /// <summary>Posts a raw body (a JSON action) to the API endpoint and returns the reply text.</summary>
        public async Task<string> PostApiRawAsync(HttpContent body)
        {
            using var response = await RawHttp.PostAsync(ApiAddress.Resolve(ApiPhpUrl), body).ConfigureAwait(false);
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }
}
