/*
 * Fetches the process lists from a remote endpoint and gathers them into a snapshot for a caller
 * to apply. LoadAsync checks the app and the license gate, reads the endpoint address through
 * Functions.Get, and then posts one request per list through FetchAsync. Each request carries the
 * same login, password and hash but a different action. The requests run one after another, and
 * the snapshot is marked loaded only after the last one returns. LoadAndApplyAsync loads a
 * snapshot and then hands it to a caller-supplied callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace lanneren.Engine
{
    /// <summary>Loads the process lists from the configured API endpoint.</summary>
    internal static partial class ProApiLists
    {
        internal static async Task<Dictionary<string, ProcessSkipKind>> FetchLevelsAsync(
            string url, string action, string login, string password, string hash)
        {
            // The blocking post runs on the thread pool, and every request sends kind set to inner
            // along with the action and credentials.
            string payload = await Task.Run(() => Functions.Post(url, new Dictionary<string, string>
            {
                ["action"] = action,
                ["login"] = login,
                ["password"] = password,
                ["hash"] = hash,
                ["kind"] = "inner"
            })).ConfigureAwait(false);

            return ParseLevels(payload);
        }

        internal static async Task<string[]> FetchAsync(
            string url, string action, string login, string password, string hash)
        {
            string payload = await Task.Run(() => Functions.Post(url, new Dictionary<string, string>
            {
                ["action"] = action,
                ["login"] = login,
                ["password"] = password,
                ["hash"] = hash,
                ["kind"] = "inner"
            })).ConfigureAwait(false);

            // A null, empty or whitespace-only reply gives an empty array and never reaches Parse.
            if (string.IsNullOrWhiteSpace(payload))
                return Array.Empty<string>();

            return Parse(payload);
        }

        internal static async Task<ProApiListSnapshot> LoadAsync()
        {
            var snap = new ProApiListSnapshot();
            // An early return here leaves Loaded false and every list empty, which happens when
            // the current application isn't an App or lacks the pro catalog.
            if (Application.Current is not App app || !ApiCrypto.LicenseAccessGate.HasProCatalog(app))
                return snap;

            // A blank address also ends the load early with the unloaded snapshot.
            string url = await Task.Run(() => Functions.Get(ApiAddress.RegistryKey, ApiAddress.ValueName)).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(url))
                return snap;

            var functions = new Functions();
            string login = functions.mysqlapilogin(), pass = functions.mysqlapipass(), hash = functions.mysqlapihash();

            // These seven requests are awaited in sequence, one at a time, and an exception from
            // any of them propagates so no snapshot is returned.
            snap.ExcludesPro = await FetchAsync(url, "FetchListPro", login, pass, hash).ConfigureAwait(false);
            snap.ProcessToKill = await FetchAsync(url, "FetchList", login, pass, hash).ConfigureAwait(false);
            snap.ProcessToKillReenable = await FetchAsync(url, "FetchListReenable", login, pass, hash).ConfigureAwait(false);
            snap.ProcessToSuspend = await FetchAsync(url, "FetchListToDelayedKill", login, pass, hash).ConfigureAwait(false);
            snap.ProcessToKillExcludes = await FetchAsync(url, "FetchExPKill", login, pass, hash).ConfigureAwait(false);
            snap.ProcessToSuspendExcludes = await FetchAsync(url, "FetchExPSuspend", login, pass, hash).ConfigureAwait(false);
            snap.RamCleanExcludes = await FetchAsync(url, "FetchMemClnExclusion", login, pass, hash).ConfigureAwait(false);

            // The built-in levels for the RAM clean excludes.
            snap.RamCleanLevelsRaw = BuiltInRamLevels();

            // Loaded is set only after every list has arrived, so callers can tell a real result
            // from the empty default.
            snap.Loaded = true;
            return snap;
        }

        internal static async Task LoadAndApplyAsync(Action<ProApiListSnapshot> apply)
        {
            var snap = await LoadAsync().ConfigureAwait(false);
            // Because of ConfigureAwait(false), apply may run off the UI thread.
            apply(snap);
        }
    }

    /// <summary>
    /// Fields start as empty arrays and an empty string, so a snapshot from an early return can be
    /// read without null checks.
    /// </summary>
    internal sealed class ProApiListSnapshot
    {
        public bool Loaded;
        public string[] ExcludesPro = Array.Empty<string>();
        public string[] ProcessToKill = Array.Empty<string>();
        public string[] ProcessToKillReenable = Array.Empty<string>();
        public string[] ProcessToSuspend = Array.Empty<string>();
        public string[] ProcessToKillExcludes = Array.Empty<string>();
        public string[] ProcessToSuspendExcludes = Array.Empty<string>();
        public string[] RamCleanExcludes = Array.Empty<string>();
        public string RamCleanLevelsRaw = "";
    }
}
