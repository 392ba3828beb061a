/*
 * Finds browser executables on Windows and opens URLs through several launch routes. The default
 * browser comes from the per-user https UserChoice ProgId and, failing that, from the machine-wide
 * http open command; the executable is cut out of the command text by
 * ExtractExecutableFromCommand. Enumeration yields that default first, then any fixed install
 * paths that exist, skipping case-insensitive repeats. GetInstalledBrowserOptions turns the
 * enumeration into menu options behind a leading default entry. Each launch helper catches every
 * exception and reports failure as false or null instead of throwing.
 */
using Microsoft.Win32;
using lanneren.Models;
using System.Diagnostics;

namespace lanneren.Core
{
    public static partial class InstalledBrowserHelper
    {
        /// <summary>
        /// Any exception, such as a registry access error, gives an empty string instead.
        /// </summary>
        public static string TryGetDefaultBrowserExecutable()
        {
            try
            {
                // The per-user https choice is tried first; the http class fallback runs only when
                // that yields no existing file.
                string executable = TryGetUserChoiceBrowserExecutable();
                if (!string.IsNullOrWhiteSpace(executable))
                    return executable;

                using RegistryKey? key = Registry.ClassesRoot.OpenSubKey(@"http\shell\open\command");
                object? value = key?.GetValue("");
                // Unlike the UserChoice route, this result is not checked with File.Exists.
                return ExtractExecutableFromCommand(value as string);
            }
            catch
            {
                return string.Empty;
            }
        }

        public static List<TrayInstalledBrowserOption> GetInstalledBrowserOptions()
        {
            List<TrayInstalledBrowserOption> options = new();
            // This entry's ExecutablePath is empty, which sets it apart from discovered entries:
            // blank paths are skipped below, so those are never empty.
            options.Add(new TrayInstalledBrowserOption
            {
                ExecutablePath = string.Empty,
                Label = "Default browser"
            });

            // Paths are compared case-insensitively, so "C:\X.exe" and "c:\x.exe" give one option.
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (string exe in EnumerateInstalledBrowserExecutables())
            {
                if (string.IsNullOrWhiteSpace(exe) || !seen.Add(exe))
                    continue;

                options.Add(new TrayInstalledBrowserOption
                {
                    ExecutablePath = exe,
                    Label = GetBrowserDisplayName(exe)
                });
            }

            return options;
        }

        /// <summary>
        /// A lazy iterator: the registry reads and file checks run again each time the result is
        /// enumerated, and nothing runs before that.
        /// </summary>
        internal static IEnumerable<string> EnumerateInstalledBrowserExecutables()
        {
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

            string defaultBrowser = TryGetDefaultBrowserExecutable();
            // Adding the default to seen stops a candidate with the same path text from being
            // yielded twice; a differently written path to the same file is not caught.
            if (!string.IsNullOrWhiteSpace(defaultBrowser) && seen.Add(defaultBrowser))
                yield return defaultBrowser;

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string[] candidates =
            {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
                Path.Combine(localAppData, "Google", "Chrome", "Application", "chrome.exe"),
                @"C:\Program Files\Mozilla Firefox\firefox.exe",
                @"C:\Program Files (x86)\Mozilla Firefox\firefox.exe",
                Path.Combine(localAppData, "Mozilla Firefox", "firefox.exe"),
                @"C:\Program Files\BraveSoftware\Brave-Browser\Application\brave.exe",
                @"C:\Program Files (x86)\BraveSoftware\Brave-Browser\Application\brave.exe",
                Path.Combine(localAppData, "Programs", "Opera", "opera.exe")
            };

            foreach (string candidate in candidates)
            {
                // Candidates come out in list order, and only those present on disk at the time of
                // enumeration.
                if (File.Exists(candidate) && seen.Add(candidate))
                    yield return candidate;
            }
        }

        private static string TryGetUserChoiceBrowserExecutable()
        {
            // Only the https association is read here.
            string scheme = "https";
            using RegistryKey? userChoice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\" + scheme + @"\UserChoice");
            object? progIdValue = userChoice?.GetValue("ProgId");
            string? progId = progIdValue as string;
            if (string.IsNullOrWhiteSpace(progId))
                return string.Empty;

            using RegistryKey? command = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command");
            object? value = command?.GetValue("");
            string executable = ExtractExecutableFromCommand(value as string);
            // Only an existing file is returned, so a stale association falls through to the
            // caller's fallback.
            return File.Exists(executable) ? executable : string.Empty;
        }

        /// <summary>
        /// Example: "\"C:\Apps\b.exe\" -- \"%1\"" starts with a quote, so start is 1, end is the
        /// closing quote, and the result is C:\Apps\b.exe. Unquoted "C:\b.exe %1" is cut at the
        /// first space. An unquoted path containing spaces is therefore truncated there.
        /// </summary>
        private static string ExtractExecutableFromCommand(string? command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return string.Empty;

            string trimmed = command.Trim();
            int start = 0;
            int end;
            if (trimmed.StartsWith('"'))
            {
                start = 1;
                end = trimmed.IndexOf('"', 1);
            }
            else
            {
                end = trimmed.IndexOf(' ');
            }

            // When no closing quote or space is found, end is -1, so the whole trimmed string is
            // returned, leading quote included.
            return end > start ? trimmed.Substring(start, end - start) : trimmed;
        }

        public static bool TryShellExecuteUrl(string url)
        {
            try
            {
                // With shell execute the operating system chooses the handler registered for the
                // URL.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryCmdStartUrl(string url)
        {
            try
            {
                ProcessStartInfo startInfo = new()
                {
                    FileName = "cmd.exe",
                    Arguments = "/c start \"\" \"" + url.Replace("\"", "%22") + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // True means cmd.exe started, not that a browser opened the URL.
                Process.Start(startInfo);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryExplorerUrl(string url)
        {
            try
            {
                // The URL is passed unquoted as explorer's only argument.
                ProcessStartInfo startInfo = new()
                {
                    FileName = "explorer.exe",
                    Arguments = url,
                    UseShellExecute = false
                };
                Process.Start(startInfo);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryRundllUrl(string url)
        {
            try
            {
                ProcessStartInfo startInfo = new()
                {
                    FileName = "rundll32.exe",
                    Arguments = "url.dll,FileProtocolHandler " + url,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Process.Start(startInfo);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the path is blank, missing or fails to start, otherwise the started
        /// process id; mode only shapes the arguments built by BuildBrowserArguments.
        /// </summary>
        public static int? TryLaunchUrl(string url, TrayUrlBrowserMode mode, string? customBrowserPath)
        {
            if (string.IsNullOrWhiteSpace(customBrowserPath) || !File.Exists(customBrowserPath))
                return null;

            try
            {
                ProcessStartInfo startInfo = new()
                {
                    FileName = customBrowserPath,
                    Arguments = BuildBrowserArguments(url, customBrowserPath, mode),
                    UseShellExecute = false
                };

                Process? process = Process.Start(startInfo);
                return process?.Id;
            }
            catch
            {
                return null;
            }
        }
    }
}
