/*
 * Sends licensing and catalog requests to a web API and turns its plain-text replies into
 * booleans, strings, string arrays or parsed catalog lists. Each API action in this class posts a
 * form dictionary through PostRequestAsync, which passes the url through ApiAddress.Resolve before
 * ApiHttpTransport sends it. Hardware id and server date come from a new Functions instance on
 * each call. ItsOkAsync retries only when an exception is thrown. CheckLicenseTypeAsync first
 * checks the App's cached license, then keeps a per-instance error counter that drives recursive
 * retries and a fixed fallback value.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Management;

namespace lanneren.Engine
{
    /// <summary>
    /// Managed HTTP client for the licensing API.
    /// </summary>
    public sealed partial class SwApiClient
    {
        private readonly string[] _responsesSaved = new string[64];
        private readonly string[] _uniquePostData = new string[64];
        /// <summary>
        /// Every request method below passes this decoded value as the url.
        /// </summary>
        private static string ApiPhpUrl = lanneren.Engine.ApiCrypto.ApiCrypto.B64DecodeUtf8(
            "YUhSMGNITTZMeTkzWTI5bkxtMWtMbVJpY3k5aGNHa3VjR2h3");

        private int _reservedCounter;
        private int _errorCheckLicenseTypeCounter;

        /// <summary>
        /// Returns Base64 of the UTF-8 bytes, so "ab" becomes "YWI=". DecryptCredential reverses
        /// this.
        /// </summary>
        public string EncryptCredential(string str)
        {
            byte[] encbuff = Encoding.UTF8.GetBytes(str);
            return Convert.ToBase64String(encbuff);
        }

        public string DecryptCredential(string str)
        {
            // A string that is not valid Base64 throws FormatException. Invalid UTF-8 sequences
            // decode to replacement characters.
            Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
            byte[] todecodeByte = Convert.FromBase64String(str);
            int charCount = utf8Decoder.GetCharCount(todecodeByte, 0, todecodeByte.Length);
            char[] decodedChar = new char[charCount];
            utf8Decoder.GetChars(todecodeByte, 0, todecodeByte.Length, decodedChar, 0);
            return new string(decodedChar);
        }

        public async Task<bool> CheckUsernameAsync(string username = "")
        {
            string responses = await PostRequestAsync(ApiPhpUrl, new Dictionary<string, string>
            {
                { "action", "check_username" },
                { "username", username }
            }).ConfigureAwait(false);
            // This is an exact, case-sensitive match, so any other reply, including an error text,
            // gives false.
            return responses == "User found";
        }

        public async Task<bool> CheckLoginAsync(string username = "", string password = "")
        {
            string responses = await PostRequestAsync(ApiPhpUrl, new Dictionary<string, string>
            {
                { "action", "check_login" },
                { "username", username },
                { "password", password }
            }).ConfigureAwait(false);
            // The same exact-match rule applies: only the one success text counts.
            return responses == "Authentication pass";
        }

        public string GetHwid()
        {
            return new Functions().GetHwid();
        }

        public async Task<string> GetCurrentServerDateAsync()
        {
            string responses = await new Functions().GetCurrentServerDateAsync().ConfigureAwait(false);
            return responses;
        }

        /// <summary>
        /// Only exceptions trigger a retry, and a reply that differs from the success text returns
        /// false at once. With the defaults, the first two failures each wait 3000 ms and the third
        /// returns false.
        /// </summary>
        public async Task<bool> ItsOkAsync(int maxAttempts = 3, int delayMs = 3000)
        {
            for (int i = 1; i <= maxAttempts; i++)
            {
                try
                {
                    // The server date is fetched again on each attempt inside the try, so a
                    // failure there also uses up an attempt. App.Username and App.Password are
                    // read with null-forgiving operators and must be set beforehand.
                    var values = new Dictionary<string, string>
                    {
                        { "action", "its_ok" },
                        { "hwid", GetHwid() },
                        { "currentDate", await GetCurrentServerDateAsync().ConfigureAwait(false) },
                        { "sub_findID", GetHwid() },
                        { "username", App.Username! },
                        { "password", App.Password! },
                        { "machinename", Environment.MachineName },
                        { "giveToMe", EncryptCredential(App.Username! + "|" + GetHwid()) },
                        { "lastPing", string.Empty }
                    };

                    string responses = await PostRequestAsync(ApiPhpUrl, values).ConfigureAwait(false);
                    return responses == "its_ok: ok";
                }
                catch
                {
                    if (i == maxAttempts)
                    {
                        return false;
                    }
                    await Task.Delay(delayMs).ConfigureAwait(false);
                }
            }

            // This line is reached only when maxAttempts is below 1, because the loop body then
            // never runs.
            return false;
        }

        public async Task<IReadOnlyList<GameCatalogLiteEntry>> GetGameCatalogLiteAsync()
        {
            string json = await PostRequestAsync(ApiPhpUrl, new Dictionary<string, string>
            {
                { "action", "get_games_lite" }
            }).ConfigureAwait(false);
            return GameCatalogLiteJson.ParseArray(json);
        }

        public async Task<IReadOnlyList<AppCatalogLiteEntry>> GetAppCatalogLiteAsync()
        {
            string json = await PostRequestAsync(ApiPhpUrl, new Dictionary<string, string>
            {
                { "action", "get_apps_lite" }
            }).ConfigureAwait(false);
            return AppCatalogLiteJson.ParseArray(json);
        }

        public async Task<string[]> GetAppsAsync()
        {
            string responses = await PostRequestAsync(ApiPhpUrl, new Dictionary<string, string>
            {
                { "action", "retrieve_distinctApp" }
            }).ConfigureAwait(false);
            // Splits on the literal ".ext", so "a.extb" gives ["a", "b"]. A trailing separator
            // leaves an empty last entry.
            return responses.Split(".ext");
        }

        public async Task<string> CheckLicenseTypeAsync(bool forceRefresh = false)
        {
            // With no running App there is no cache or license key, so the fallback value is
            // returned straight away.
            App? currentApp = Microsoft.UI.Xaml.Application.Current as App;
            if (currentApp is null)
            {
                return "0easyoptimizer.4.0.s";
            }

            // A verified cached key skips the network call unless forceRefresh is set.
            if (!forceRefresh && currentApp.IsLicenseKeyVerified())
            {
                return currentApp.CachedLicenseType();
            }

            string licenseType = await PostRequestAsync(ApiPhpUrl, new Dictionary<string, string>
            {
                { "action", "check_LicenseType" },
                { "username", App.Username! },
                { "password", App.Password! },
                { "hwid", GetHwid() },
                { "gigel", currentApp.GetHWIDLicenceKey() },
                { "machinename", Environment.MachineName }
            }).ConfigureAwait(false);

            // Only these four exact strings count as a valid reply. On a forced refresh, the time
            // saved is 23 hours before now instead of now.
            if (licenseType is "0easyoptimizer.4.0.s" or "1easyoptimizer.4.0.s" or "2easyoptimizer.4.0.s" or "3easyoptimizer.4.0.s")
            {
                await currentApp.SaveLicenseKeyAsync(forceRefresh ? DateTime.UtcNow.AddHours(-23) : DateTime.UtcNow).ConfigureAwait(false);
                return licenseType;
            }

            // Tracing from 0: replies that are not valid increment the counter and recurse, so
            // after 13 failing posts one call returns the fallback with the counter at 13. The
            // next failing call moves it to 14, and the one after that resets it to 0. A valid
            // reply leaves the counter unchanged.
            if (_errorCheckLicenseTypeCounter > 13)
            {
                _errorCheckLicenseTypeCounter = 0;
                return "0easyoptimizer.4.0.s";
            }
            if (_errorCheckLicenseTypeCounter >= 12)
            {
                _errorCheckLicenseTypeCounter = _errorCheckLicenseTypeCounter + 1;
                return "0easyoptimizer.4.0.s";
            }
            if (_errorCheckLicenseTypeCounter >= 4)
            {
                _errorCheckLicenseTypeCounter = _errorCheckLicenseTypeCounter + 1;
                return await CheckLicenseTypeAsync(forceRefresh).ConfigureAwait(false);
            }
            // Only counter values 0 to 3 reach this branch, because 4 and above were handled
            // before it.
            if (_errorCheckLicenseTypeCounter < 5)
            {
                _errorCheckLicenseTypeCounter = _errorCheckLicenseTypeCounter + 1;
                return await CheckLicenseTypeAsync(forceRefresh).ConfigureAwait(false);
            }

            return licenseType;
        }

        public async Task<string> PostRequestAsync(string url, Dictionary<string, string> values)
        {
            // The reply body is returned unchanged, and any exception from the transport
            // propagates to the caller.
            string response = await lanneren.Engine.ApiCrypto.ApiHttpTransport.PostFormAsync(ApiAddress.Resolve(url), values).ConfigureAwait(false);
            return response;
        }
    }
}
