using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace lanneren.Core
{
    /// <summary>
    /// Utilities for discovering and launching Epic Games Launcher library entries via the
    /// com.epicgames.launcher:// URL protocol.
    /// </summary>
    public static class EpicGamesHelper
    {
        /// <summary>Protocol prefix that triggers the Epic Games Launcher handler.</summary>
        private const string LaunchUriPrefix = "com.epicgames.launcher://apps/";

        /// <summary>Default install manifest folder written by the Epic Games Launcher.</summary>
        private const string ManifestFolder = @"C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests";

        /// <summary>
        /// Guards every read and write of _manifestCache; a null cache means the manifests have not
        /// been loaded yet.
        /// </summary>
        private static readonly object ManifestCacheLock = new object();
        /// <summary>
        /// Every caller of GetManifests receives this same list instance, so changes made to the
        /// returned list also change the cache.
        /// </summary>
        private static List<EpicGameManifest> _manifestCache;

        /// <summary>
        /// Attempts to extract the app slug from a launch command.
        /// Returns false if the command is not an Epic Games protocol URI.
        /// </summary>
        public static bool TryParseAppSlug(string command, out string slug)
        {
            // The out value is assigned before any early return; a false result can still leave
            // slug as an empty string when the slug text is blank.
            slug = null;
            if (string.IsNullOrWhiteSpace(command)) return false;

            // Accepts "com.epicgames.launcher://apps/<slug>?action=launch...".
            var idx = command.IndexOf(LaunchUriPrefix, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;

            var start = idx + LaunchUriPrefix.Length;
            // A command that ends right after the prefix has no slug.
            if (start >= command.Length) return false;

            // The '"' delimiter lets a quoted command such as "\"com...apps/X\" -arg" still yield
            // just X.
            var end = command.IndexOfAny(new[] { '?', '/', '&', '"' }, start);
            // With no delimiter the slug runs to the end of the text.
            if (end < 0) end = command.Length;

            slug = command.Substring(start, end - start).Trim();
            return !string.IsNullOrWhiteSpace(slug);
        }

        /// <summary>
        /// Builds a com.epicgames.launcher:// protocol command for a library slug.
        /// </summary>
        public static string BuildLaunchCommandUri(string appSlug, string arguments = "")
        {
            // Returns null rather than an empty string for a blank slug.
            if (string.IsNullOrWhiteSpace(appSlug)) return null;

            // Surrounding slashes are trimmed, so "/Fortnite/" becomes ".../apps/Fortnite".
            var uri = "com.epicgames.launcher://apps/" + appSlug.Trim().Trim('/');
            if (!string.IsNullOrWhiteSpace(arguments))
            {
                // Example: arguments "action=launch silent=true" produce
                // "?action=launch&silent=true".
                uri += "?" + NormalizeUriArguments(arguments);
            }

            return uri;
        }


        /// <summary>
        /// True when the text is a launcher protocol URI that names an app slug.
        /// </summary>
        public static bool IsEpicLaunchCommand(string command) => TryParseAppSlug(command, out _);

        /// <summary>
        /// Blank input becomes an empty string, which lets TryParseManifestFile treat a missing
        /// LaunchCommand as absent and build one from AppName.
        /// </summary>
        public static string NormalizeLaunchCommand(string q)
        {
            if (string.IsNullOrWhiteSpace(q)) return string.Empty;
            return q.Trim();
        }

        private static string EnsureSilentLaunchUri(string command)
        {
            // Uses '&' when the command already has a query string; otherwise this appends the
            // first parameter.
            var sep = command.IndexOf('?') >= 0 ? '&' : '?';
            // Any existing "silent=" value, including silent=false, is left unchanged.
            if (command.IndexOf("silent=", StringComparison.OrdinalIgnoreCase) < 0)
                command += sep + "silent=true";
            return command;
        }

        private static string NormalizeUriArguments(string args)
        {
            if (string.IsNullOrWhiteSpace(args)) return string.Empty;

            // A leading '?' is dropped so callers can pass either "?a=1" or "a=1".
            var cleaned = args.Trim().TrimStart('?');

            var parts = cleaned.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // A single token, even one with '&' inside, is returned as it is; only
            // whitespace-separated pieces are joined. Example: "a=1 &b=2" becomes "a=1&b=2".
            if (parts.Length > 1)
            {
                cleaned = string.Join("&", parts
                    .Select(p => p.Trim().TrimStart('&', '?'))
                    .Where(p => p.Length > 0));
            }

            return cleaned;
        }

        /// <summary>
        /// Starts the Epic Games Launcher when it is not running and waits for its process to appear.
        /// Returns false when the launcher was already running or could not be started.
        /// </summary>
        public static async Task<bool> EnsureLauncherRunningAsync(bool runAsAdmin = false)
        {
            // A false result therefore also means the launcher was already running, not only that
            // starting it failed.
            if (Process.GetProcessesByName("EpicGamesLauncher").Any()) return false;

            var exe = TryResolveLauncherExecutable();
            if (string.IsNullOrWhiteSpace(exe) == false)
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = true
                };

                // The "runas" verb asks for elevation and only takes effect with UseShellExecute;
                // it is skipped when this process is already elevated.
                if (runAsAdmin && IsCurrentProcessElevated() == false)
                    psi.Verb = "runas";

                // A refused elevation prompt or a missing file throws here and is reported as
                // false.
                try { Process.Start(psi); }
                catch (Exception) { return false; }

                // Polls up to 40 times at 500 ms, about 20 seconds, for the launcher process to
                // appear.
                for (int i = 0; i < 40; i++)
                {
                    if (Process.GetProcessesByName("EpicGamesLauncher").Any()) return true;
                    await Task.Delay(500).ConfigureAwait(false);
                }

                // A final check after the last delay catches a process that appeared during it.
                return Process.GetProcessesByName("EpicGamesLauncher").Any();
            }

            // Reached when no launcher executable was found in either Program Files location.
            return false;
        }


private static bool IsCurrentProcessElevated()
{
    try
    {
        // The identity is disposed when the block ends.
        using var id = WindowsIdentity.GetCurrent();
        if (id == null) return false;
        var p = new WindowsPrincipal(id);
        return p.IsInRole(WindowsBuiltInRole.Administrator);
    }
    catch (Exception)
    {
        // Any failure counts as not elevated, so callers asking for admin will request "runas".
        return false;
    }
}

        /// <summary>
        /// Passes the protocol command as an argument to the launcher executable; true only means
        /// the process was started, not that the game ran.
        /// </summary>
        private static bool TryLaunchViaEpicLauncherExecutable(string normalizedCommand, bool runAsAdmin)
        {
            var exe = TryResolveLauncherExecutable();
            if (string.IsNullOrWhiteSpace(exe)) return false;

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = normalizedCommand,
                UseShellExecute = true
            };

            if (runAsAdmin && IsCurrentProcessElevated() == false)
                psi.Verb = "runas";

            try { Process.Start(psi); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// With UseShellExecute the shell looks up the registered handler for the protocol scheme.
        /// </summary>
        private static bool TryLaunchViaShellProtocol(string normalizedCommand)
        {
            var psi = new ProcessStartInfo
            {
                FileName = normalizedCommand,
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            try { Process.Start(psi); return true; }
            catch (Exception) { return false; }
        }

        private static void TryLaunchViaUrlHandler(string normalizedCommand)
        {
            // Errors are swallowed, so callers get no signal of success or failure.
            try { Process.Start(new ProcessStartInfo(normalizedCommand) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        private static string TryResolveLauncherExecutable()
        {
            // Tries the x86 Program Files folder first and falls back to Program Files when that
            // path is empty.
            var prog = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (string.IsNullOrWhiteSpace(prog)) prog = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            if (string.IsNullOrWhiteSpace(prog) == false)
            {
                var p = Path.Combine(prog, "Epic Games", "Launcher", "Portal", "Binaries", "Win32", "EpicGamesLauncher.exe");
                if (File.Exists(p)) return p;
            }

            // Second probe under Program Files; both probes look in the Win32 binaries folder, and
            // null is returned when neither file exists.
            var p64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (string.IsNullOrWhiteSpace(p64) == false)
            {
                var p = Path.Combine(p64, "Epic Games", "Launcher", "Portal", "Binaries", "Win32", "EpicGamesLauncher.exe");
                if (File.Exists(p)) return p;
            }

            return null;
        }

        /// <summary>
        /// Reads all Epic Games Launcher install manifests from the default manifest folder.
        /// </summary>
        public static List<EpicGameManifest> GetManifests()
        {
            // Returns cached results after the first load; call InvalidateManifestCache to pick up
            // newly installed games.
            return LoadManifests();
        }

        /// <summary>
        /// Finds a manifest by AppName or DisplayName using a case-insensitive comparison.
        /// </summary>
        public static EpicGameManifest TryResolveManifest(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return null;

            // Three passes in priority order: exact AppName, exact DisplayName, then substring of
            // either. For example "fort" has no exact match but finds DisplayName "Fortnite".
            // Within a pass, the first manifest in file order wins.
            var needle = query.Trim();
            var manifests = GetManifests();

            // Prefer exact slug or display name matches before falling back to contains-style matching.
            return manifests.FirstOrDefault(m =>
                       string.Equals(m.AppName, needle, StringComparison.OrdinalIgnoreCase))
                   ?? manifests.FirstOrDefault(m =>
                       string.Equals(m.DisplayName, needle, StringComparison.OrdinalIgnoreCase))
                   ?? manifests.FirstOrDefault(m =>
                       (!string.IsNullOrWhiteSpace(m.DisplayName) &&
                        m.DisplayName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) ||
                       (!string.IsNullOrWhiteSpace(m.AppName) &&
                        m.AppName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>Returns the launch command for a resolved manifest.</summary>
        public static string ResolveLaunchCommand(EpicGameManifest manifest)
        {
            // Both resolvers accept null and return null.
            return manifest == null ? null : manifest.LaunchCommandUri;
        }

        /// <summary>Returns the icon path for a resolved manifest.</summary>
        public static string ResolveGameIconPath(EpicGameManifest manifest)
        {
            return manifest == null ? null : manifest.IconPath;
        }

        /// <summary>
        /// Resolves the launch executable path from an install folder, an executable name,
        /// and an optional explicit executable override.
        /// </summary>
        public static string ResolveLaunchExecutablePath(string installLocation,
                                                         string executableName,
                                                         string explicitExecutable = null)
        {
            // An explicit override wins over executableName when it is not blank.
            if (!string.IsNullOrWhiteSpace(explicitExecutable))
            {
                var trimmed = explicitExecutable.Trim().Trim('"');
                // Rooted paths and bare ".exe" names are returned as they are, without checking
                // that the file exists, unlike ResolveExecutablePath.
                if (Path.IsPathRooted(trimmed)) return trimmed;
                if (LooksLikeExecutable(trimmed)) return trimmed;
                // With no install folder the override is dropped and the lookup falls through to
                // executableName.
                if (!string.IsNullOrWhiteSpace(installLocation))
                    return Path.Combine(installLocation, trimmed.TrimStart('\\', '/'));
            }

            return ResolveExecutablePath(installLocation, executableName);
        }

        private static bool LooksLikeExecutable(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            return value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Combines an install folder with an executable name when that file exists.
        /// </summary>
        public static string ResolveExecutablePath(string installLocation, string executableName)
        {
            if (string.IsNullOrWhiteSpace(installLocation) ||
                string.IsNullOrWhiteSpace(executableName))
            {
                return null;
            }

            // A rooted executableName ignores installLocation; the result is null unless the file
            // exists.
            var candidate = Path.IsPathRooted(executableName)
                ? executableName
                : Path.Combine(installLocation, executableName);

            return File.Exists(candidate) ? candidate : null;
        }

        private static List<EpicGameManifest> LoadManifests()
        {
            lock (ManifestCacheLock)
            {
                // Only the first call, or the first call after invalidation, scans the disk.
                if (_manifestCache != null) return _manifestCache;

                var list = new List<EpicGameManifest>();

                // A missing folder or an exception during the scan returns a fresh empty list
                // without filling the cache, so the next call scans again.
                try
                {
                    if (!Directory.Exists(ManifestFolder)) return list;

                    foreach (var path in Directory.GetFiles(ManifestFolder, "*.item", SearchOption.TopDirectoryOnly))
                    {
                        // Files that cannot be read are skipped rather than failing the whole
                        // load.
                        if (!TryParseManifestFile(path, out var manifest)) continue;
                        list.Add(manifest);
                    }
                }
                catch (Exception) { return new List<EpicGameManifest>(); }

                _manifestCache = list;
                return list;
            }
        }

        /// <summary>Drops the in-memory manifest cache so the next read reparses the manifest files.</summary>
        public static void InvalidateManifestCache()
        {
            lock (ManifestCacheLock) { _manifestCache = null; }
        }

        private static bool TryParseManifestFile(string path, out EpicGameManifest manifest)
        {
            manifest = null;

            try
            {
                var json = File.ReadAllText(path);

                // Fields are pulled by pattern matching instead of a JSON parser; each key takes
                // its first string value anywhere in the file.
                var appName = ExtractJsonValue(json, "AppName");
                var displayName = ExtractJsonValue(json, "DisplayName");
                var installLocation = ExtractJsonValue(json, "InstallLocation");
                var executableName = ExtractJsonValue(json, "LaunchExecutable");
                var launchCommandUri = NormalizeLaunchCommand(ExtractJsonValue(json, "LaunchCommand"));

                if (string.IsNullOrWhiteSpace(launchCommandUri) &&
                    string.IsNullOrWhiteSpace(appName) == false)
                {
                    // With no LaunchCommand the URI is built from AppName; if both are blank it
                    // stays an empty string.
                    launchCommandUri = BuildLaunchCommandUri(appName);
                }

                // No override is passed, so effectiveExe is null when the LaunchExecutable file
                // does not exist.
                var effectiveExe = ResolveLaunchExecutablePath(
                    installLocation,
                    executableName);

                manifest = new EpicGameManifest
                {
                    AppName = appName,
                    DisplayName = displayName,
                    InstallLocation = installLocation,
                    LaunchExecutable = executableName,
                    LaunchCommandUri = launchCommandUri,
                    IconPath = ResolveGameIconPath(installLocation, effectiveExe)
                };

                return true;
            }
            catch (Exception)
            {
                // A read failure makes LoadManifests skip this file.
                return false;
            }
        }

        private static string ExtractJsonValue(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key)) return null;

            // The lazy group stops at the next double quote, and a non-string value such as a
            // number or boolean does not match, yielding null.
            var pattern = "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\\"(.*?)\\\"";
            var match = Regex.Match(json, pattern, RegexOptions.Singleline);
            if (!match.Success) return null;

            // Unescaping turns JSON's doubled backslashes into single ones, so "C:\\Games\\X"
            // becomes C:\Games\X.
            return Regex.Unescape(match.Groups[1].Value);
        }

        private static string ResolveGameIconPath(string installLocation, string executablePath)
        {
            if (string.IsNullOrWhiteSpace(installLocation)) return null;

            try
            {
                // A Game.ico at the top of the install folder is preferred over any nested copy.
                var direct = Path.Combine(installLocation, "Game.ico");
                if (File.Exists(direct)) return direct;

                // The recursive search picks the match with the shortest full path; access errors
                // or a missing folder are swallowed.
                var nestedIco = Directory.GetFiles(installLocation, "Game.ico", SearchOption.AllDirectories)
                    .OrderBy(p => p.Length)
                    .FirstOrDefault();
                if (string.IsNullOrWhiteSpace(nestedIco) == false) return nestedIco;
            }
            catch (Exception) { }

            // Falls back to the executable path, which may itself be null.
            return executablePath;
        }

    }
}
