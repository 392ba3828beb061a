using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace lanneren.Core
{
    /// <summary>
    /// Installed Steam games: the Steam folder from the registry, every library in
    /// steamapps\libraryfolders.vdf, and the appmanifest_*.acf of each library.
    /// </summary>
    internal static class SteamAppFinder
    {
        private static readonly Regex VdfPair = new("\"(?<k>[^\"]+)\"\\s+\"(?<v>[^\"]*)\"", RegexOptions.Compiled);

        public static List<Models.InstalledAppInfo> GetSteamInstalledGames()
        {
            var games = new List<Models.InstalledAppInfo>();
            foreach (var (appId, name, folder) in EnumerateGames())
            {
                games.Add(new Models.InstalledAppInfo
                {
                    DisplayName = name,
                    InstallLocation = folder,
                    PackageFolder = folder,
                    RegistryKeyName = "steam:" + appId,
                    SourceType = "Steam"
                });
            }
            return games;
        }

        /// <summary>The install folder of a Steam app id, or "" when it is not installed.</summary>
        public static string FindFolderByAppId(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId)) return "";
            foreach (var (id, _, folder) in EnumerateGames())
                if (id == appId.Trim()) return folder;
            return "";
        }

        private static IEnumerable<(string AppId, string Name, string Folder)> EnumerateGames()
        {
            foreach (var library in Libraries())
            {
                var apps = Path.Combine(library, "steamapps");
                string[] manifests;
                try { manifests = Directory.GetFiles(apps, "appmanifest_*.acf"); }
                catch { continue; }
                foreach (var manifest in manifests)
                {
                    Dictionary<string, string> values;
                    try { values = ReadPairs(File.ReadAllText(manifest)); }
                    catch { continue; }
                    if (!values.TryGetValue("appid", out var id) || !values.TryGetValue("installdir", out var dir)) continue;
                    var folder = Path.Combine(apps, "common", dir);
                    if (!Directory.Exists(folder)) continue;
                    yield return (id, values.TryGetValue("name", out var n) && n.Length > 0 ? n : dir, folder);
                }
            }
        }

        private static IEnumerable<string> Libraries()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var steam = SteamFolder();
            if (steam.Length == 0) yield break;
            if (seen.Add(steam)) yield return steam;

            string text;
            try { text = File.ReadAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf")); }
            catch { yield break; }
            foreach (Match m in VdfPair.Matches(text))
            {
                if (!m.Groups["k"].Value.Equals("path", StringComparison.OrdinalIgnoreCase)) continue;
                var path = m.Groups["v"].Value.Replace(@"\\", @"\");
                if (Directory.Exists(path) && seen.Add(path)) yield return path;
            }
        }

        private static string SteamFolder()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                if (key?.GetValue("SteamPath") is string p && Directory.Exists(p)) return Path.GetFullPath(p);
                using var lm = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
                if (lm?.GetValue("InstallPath") is string q && Directory.Exists(q)) return q;
            }
            catch
            {
            }
            return "";
        }

        /// <summary>Top-level and nested "key" "value" pairs; the first of a name wins.</summary>
        private static Dictionary<string, string> ReadPairs(string vdf)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in VdfPair.Matches(vdf))
                d.TryAdd(m.Groups["k"].Value, m.Groups["v"].Value);
            return d;
        }
    }
}
