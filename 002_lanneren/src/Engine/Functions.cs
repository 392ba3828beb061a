/*
 * Gives the engine network-readiness polling, time-limited waits, form POST requests, hardware-ID
 * list building, JSON string reading, license and logout helpers. The timeout helpers race a task
 * against Task.Delay and return a fallback value if the delay finishes first. Network and game/app
 * lookups return false, "OFFLINE" or an empty array instead of throwing, so callers check those
 * values rather than catching exceptions.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Reflection.Metadata;

namespace lanneren.Engine
{
    public partial class Functions
    {
        public async Task<bool> WaitUntilNetworkReadyAsync(
            int maxWaitMs = 45000, int pollMs = 1000, Action<int, int>? onAttempt = null)
        {
            var sw = Stopwatch.StartNew();
            int attempt = 0;
            bool firstPass = true;
            while (sw.ElapsedMilliseconds < maxWaitMs)
            {
                // A positive cached state ends the wait at once, and the callback gets the current
                // attempt count without incrementing it.
                if (TryGetCachedInternetState(out var cachedState) && cachedState)
                {
                    onAttempt?.Invoke(attempt, (int)Math.Min(maxWaitMs, sw.ElapsedMilliseconds));
                    return true;
                }

                bool online = await CheckInternetConnection();
                if (online) return true;
                onAttempt?.Invoke(++attempt, (int)Math.Min(maxWaitMs, sw.ElapsedMilliseconds));

                // Only the first retry waits at most 400 ms, so a slow start is caught quickly.
                // With pollMs 1000 the waits are 400, then 1000, 1000, and so on. Each wait is
                // also clamped to the time left, so the loop never overshoots maxWaitMs.
                int baseDelay = firstPass ? Math.Min(400, pollMs) : pollMs;
                long remaining = maxWaitMs - sw.ElapsedMilliseconds;
                if (remaining <= 0) break;
                await Task.Delay((int)Math.Min(baseDelay, remaining));
                firstPass = false;
            }
            return false;
        }

        public static async Task<T> WithTimeoutAsync<T>(System.Threading.Tasks.Task<T> task, int timeoutMs, T fallbackOnTimeout)
        {
            if (task == null) return fallbackOnTimeout;
            // A task that has already completed is read synchronously, which skips creating a
            // timer.
            if (task.IsCompleted) return task.Result;

            var timeoutTask = System.Threading.Tasks.Task.Delay(timeoutMs);
            var completed = await System.Threading.Tasks.Task.WhenAny(task, timeoutTask);
            if (completed == task)
            {
                return await task;
            }

            // On timeout the original task keeps running. This continuation only writes a debug
            // line when that task ends, faulted or not.
            _ = task.ContinueWith(t =>
            {
                try { System.Diagnostics.Debug.WriteLine(t.IsFaulted ? "[WithTimeoutAsync] task faulted" : "[WithTimeoutAsync] task done"); }
                catch { }
            }, System.Threading.Tasks.TaskScheduler.Default);

            return fallbackOnTimeout;
        }

        /// <summary>
        /// Blocks the calling thread until the async POST finishes, so it shares its "OFFLINE"
        /// result on failure.
        /// </summary>
        public string PostRequest(string url, Dictionary<string, string> values)
            => PostRequestAsync(url, values).ConfigureAwait(false).GetAwaiter().GetResult();

        private void AddHwidSourceValue(string source, string raw, List<string> list)
        {
            // The checks run both before and after CleanOutput, because cleaning can turn a
            // usable-looking value into an empty one or an error. Placeholder UUIDs are dropped,
            // and duplicates are compared without regard to case.
            if (IsEmptyOrCommandError(raw)) return;
            string cleanedRaw = CleanOutput(raw);
            if (IsEmptyOrCommandError(cleanedRaw)) return;
            if (IsPlaceholderUuid(cleanedRaw)) return;
            if (list.Any(value => string.Equals(value, cleanedRaw, StringComparison.OrdinalIgnoreCase))) return;
            list.Add(cleanedRaw);
        }


        private void AddHwidCandidate(string raw, List<string> list)
        {
            // Uses the same before-and-after cleaning check and case-insensitive dedupe as
            // AddHwidSourceValue, but with IsInvalidHwid as the single filter.
            if (IsInvalidHwid(raw)) return;
            string cleanedRaw = CleanOutput(raw);
            if (IsInvalidHwid(cleanedRaw)) return;
            if (list.Any(value => string.Equals(value, cleanedRaw, StringComparison.OrdinalIgnoreCase))) return;
            list.Add(cleanedRaw);
        }

        public async Task<string> PostRequestAsync(string url, Dictionary<string, string> values)
        {
            try
            {
                var content = new System.Net.Http.FormUrlEncodedContent(values);
                // An HTTP error status does not throw here, so its response body is returned like
                // any other. Only thrown exceptions map to "OFFLINE".
                var response = await client.PostAsync(ApiAddress.Resolve(url), content).ConfigureAwait(false);
                var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return responseString;
            }
            catch
            {
                return "OFFLINE";
            }
        }

        private string GetApiUsed(ref string? apiUsed)
        {
            // Lazily fills the caller's variable, so CheckTrialDataStart runs again only while
            // that variable is still null.
            apiUsed ??= CheckTrialDataStart();
            return apiUsed;
        }

        private static string ReadJsonString(string name, JsonElement root)
        {
            if (!root.TryGetProperty(name, out var value)
                || value.ValueKind == JsonValueKind.Null
                || value.ValueKind == JsonValueKind.Undefined)
                return string.Empty;
            // Values that are not strings return their raw JSON text, so the number 5 becomes "5"
            // and true becomes "true". A missing property or JSON null gives an empty string.
            if (value.ValueKind != JsonValueKind.String) return value.ToString();
            return value.GetString() ?? string.Empty;
        }

        private Task RefreshLicenseSilentlyAsync() => RefreshLicenseInfoAsync(false, default(System.Threading.CancellationToken));

        public static Task ForceLogoutRecoverAsync(string? reason)
        {
            // The cast throws if the running application is not of type App.
            App app = (App)Microsoft.UI.Xaml.Application.Current;
            return ApplyGuestLogoutAsync(app);
        }

        public async Task<string[]> GetGamesWithTimeoutAsync(int timeoutMs = 12000)
        {
            try
            {
                var task = GetGamesAsync();
                var timeout = Task.Delay(timeoutMs);
                var completed = await Task.WhenAny(task, timeout);
                // A timeout and a failure both give an empty array, so callers cannot tell "no
                // games" apart from "lookup failed".
                if (completed == task)
                    return await task;
                return Array.Empty<string>();
            }
            catch { return Array.Empty<string>(); }
        }

        public async Task<string[]> GetAppsWithTimeoutAsync(int timeoutMs = 12000)
        {
            try
            {
                var task = GetAppsAsync();
                var timeout = Task.Delay(timeoutMs);
                var completed = await Task.WhenAny(task, timeout);
                // Follows the same timeout pattern as the games lookup, with the same empty-array
                // result on timeout or exception.
                if (completed == task)
                    return await task;
                return Array.Empty<string>();
            }
            catch { return Array.Empty<string>(); }
        }
    }
}
