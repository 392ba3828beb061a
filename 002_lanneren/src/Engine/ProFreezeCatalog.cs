/*
 * Builds the list of processes offered for freezing. It snapshots running process names, merges
 * two built-in name lists with names fetched from a remote service when the license allows, and
 * passes every name through normalization and skip rules. It then removes names in the app's
 * catalog skip list. At most 50 rows come back, sorted running first, then recommended, then by
 * name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Engine.ApiCrypto;
using lanneren.Services;

namespace lanneren.Engine;

public static class ProFreezeCatalog
{
    /// <summary>
    /// Checked case-insensitively by IsUsableName, so these names never become rows, even when the
    /// remote list contains them.
    /// </summary>
    private static readonly string[] NeverFreeze =
    [
        "explorer", "dwm", "csrss", "winlogon", "lsass", "smss", "services", "svchost", "audiodg", "conhost",
        "RuntimeBroker", "Taskmgr", "lanneren", "EasyAntiCheat", "EasyAntiCheat_EOS", "BEService",
        "FaceitClient", "FACEIT", "vgc", "vgtray", "RiotClientServices", "VALORANT-Win64-Shipping",
        "cs2", "csgo", "dota2", "FortniteClient-Win64-Shipping", "League of Legends", "steam", "SteamService",
        "steamwebhelper", "NVIDIA Overlay", "NVIDIA Share", "nvcontainer", "amdow", "RadeonSoftware"
    ];

    /// <summary>
    /// Added with the recommended flag set.
    /// </summary>
    private static readonly string[] Recommended =
    [
        "OneDrive", "Microsoft.Photos", "PhotosApp", "PhoneExperienceHost", "YourPhone", "Widgets", "WidgetsService",
        "MicrosoftTeams", "ms-teams", "Teams", "Slack", "EpicWebHelper", "AdobeCollabSync", "CCXProcess",
        "AdobeIPCBroker", "Cortana", "GameBar", "GameBarFTServer", "GameBarPresenceWriter", "XboxApp", "XboxPcAppFT",
        "SkypeApp", "Copilot"
    ];

    /// <summary>
    /// Added unflagged, and also consulted by IsOptionalName so remote names found here are not
    /// flagged as recommended.
    /// </summary>
    private static readonly string[] Optional =
    [
        "Spotify", "chrome", "msedge", "firefox", "brave", "opera", "operagx", "Discord", "DiscordPTB", "DiscordCanary",
        "EpicGamesLauncher", "SearchHost"
    ];

    /// <summary>PRO catalog: API excludes, license gate, API-backed skips, then heuristic skips. Max 50 rows.</summary>
    public static async Task<List<ProFreezeCandidate>> BuildCandidatesAsync()
    {
        HashSet<string> running;
        // If enumeration itself fails the set stays empty, so every row ends up with Running
        // false.
        try
        {
            running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Process p in Process.GetProcesses())
            {
                // A process that exits or denies access while its name is read is skipped instead
                // of aborting the snapshot.
                try
                {
                    if (!string.IsNullOrWhiteSpace(p.ProcessName))
                        running.Add(p.ProcessName.Trim());
                }
                catch
                {
                }
            }
        }
        catch
        {
            running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // Yields nothing when the license gate fails or any request fails, leaving only the
        // built-in lists.
        IEnumerable<string> api = await TryFetchApiSuspendAsync().ConfigureAwait(false);

        var map = new Dictionary<string, ProFreezeCandidate>(StringComparer.OrdinalIgnoreCase);
        foreach (string n in Recommended)
            AddOrUpdate(n, recommended: true);
        foreach (string n in Optional)
            AddOrUpdate(n, recommended: false);
        // Flags are only ever raised, never cleared, so "Teams" returned remotely keeps the flag
        // it got from Recommended.
        foreach (string n in api)
            AddOrUpdate(n, !IsOptionalName(n));

        // Runs after the merge so banned names are removed whichever source supplied them.
        DropSkippedCatalogNames(map);

        // Descending on booleans puts true first; a running "chrome" therefore outranks a stopped
        // "OneDrive". Taking 50 after sorting trims stopped, unflagged names first.
        return map.Values
            .OrderByDescending(c => c.Running)
            .ThenByDescending(c => c.Recommended)
            .ThenBy(c => c.ProcessName, StringComparer.OrdinalIgnoreCase)
            .Take(50)
            .ToList();

        void AddOrUpdate(string name, bool recommended)
        {
            name = Normalize(name);
            if (!IsUsableName(name)) return;
            if (!map.TryGetValue(name, out ProFreezeCandidate? candidate))
            {
                candidate = new ProFreezeCandidate { ProcessName = name };
                map[name] = candidate;
            }

            if (recommended) candidate.Recommended = true;
            // Recomputed on each call for a name, which gives the same result each time.
            candidate.Running = running.Contains(name);
        }
    }

    /// <summary>Removes rows named in the app's catalog suspend skip list.</summary>
    private static void DropSkippedCatalogNames(Dictionary<string, ProFreezeCandidate> map)
    {
        try
        {
            // Without an App instance or its optimizeProApp there is nothing to ban; any exception
            // below is swallowed and leaves the map unchanged.
            if (Application.Current is not App { optimizeProApp: { } opt }) return;
            var banned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in ProProcessListUi.ParseNames(opt.GetApiCatalogSuspendSkip()))
                banned.Add(ProcessSkipLists.NormalizeName(raw));

            if (banned.Count == 0) return;

            foreach (string normalized in banned)
                map.Remove(normalized);
        }
        catch
        {
        }
    }

    private static bool IsOptionalName(string name)
    {
        return Optional.Any(o => o.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private static string Normalize(string name)
    {
        // Example: " Slack.exe " becomes "Slack"; whitespace-only input becomes empty and is then
        // rejected by IsUsableName.
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        name = name.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        // The second trim covers "foo .exe", which becomes "foo".
        return name.Trim();
    }

    private static bool IsUsableName(string name)
    {
        // Accepts only 2 to 64 characters.
        if (string.IsNullOrWhiteSpace(name) || name.Length < 2 || name.Length > 64) return false;
        if (name.IndexOf('<') >= 0 || name.IndexOf('>') >= 0) return false;
        // Any name containing "missing_login" or "error" in any case is dropped, including a real
        // process with such text in its name.
        if (name.IndexOf("missing_login", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        if (name.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        // Any skip classification other than None excludes the name.
        if (ProcessSkipLists.ClassifyFreezeSkip(name) != ProcessSkipKind.None) return false;
        return !NeverFreeze.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private static async Task<IEnumerable<string>> TryFetchApiSuspendAsync()
    {
        try
        {
            App? app = Application.Current as App;
            if (app is null) return Array.Empty<string>();
            // Only trial users, trial partners, or logged-in users whose license_type equals "pro"
            // in any case reach the network; others get an empty list.
            if (!app.trialbool && !app.trialPartner &&
                !(app.IsLoggedIn && string.Equals(app.license_type, "pro", StringComparison.OrdinalIgnoreCase)))
                return Array.Empty<string>();

            var api = new SwApiClient();
            // The same dictionary is reused for the second request with only the action changed.
            var values = new Dictionary<string, string>
            {
                ["action"] = "get_process_to_suspend",
                ["api_user"] = ApiSecrets.Login(),
                ["api_password"] = ApiSecrets.Pass(),
                ["secret_code"] = ApiSecrets.Hash()
            };
            string raw = await api.PostRequestAsync("https://api.lanneren.com/", values).ConfigureAwait(false);
            // The reply is split on semicolons with empty entries dropped; entries are not trimmed
            // here because AddOrUpdate normalizes them later.
            string[] allow = string.IsNullOrWhiteSpace(raw)
                ? Array.Empty<string>()
                : raw.Split(';', StringSplitOptions.RemoveEmptyEntries);

            values["action"] = "get_excludes_process_to_suspend";
            raw = await api.PostRequestAsync("https://api.lanneren.com/", values).ConfigureAwait(false);
            // Excludes are normalized, so "Foo.exe" in this list removes "foo" from the allow
            // list.
            HashSet<string> excludes = string.IsNullOrWhiteSpace(raw)
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(raw.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(Normalize), StringComparer.OrdinalIgnoreCase);

            // The filter is lazy and runs when BuildCandidatesAsync enumerates it.
            return allow.Where(n => !excludes.Contains(Normalize(n)));
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
