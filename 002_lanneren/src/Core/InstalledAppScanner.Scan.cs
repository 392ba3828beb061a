/*
 * Builds one alphabetized list of installed Windows applications from several sources: registry
 * uninstall entries, GOG registry keys, Epic launcher manifests, Steam games from SteamAppFinder,
 * and WhatsApp package folders under WindowsApps. Each source adds InstalledAppInfo records to a
 * shared list. GetInstalledApplications then groups records that describe the same app by a key
 * built from the package or install folder, and keeps the record with the most metadata from each
 * group. The finished list and its timestamp are kept in static fields, so calls within ten
 * minutes return that same list instance without scanning again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace lanneren.Core
{
    /// <summary>
    /// Scans for ALL installed applications on the system.
    /// Dynamically discovers apps from registry, game launchers, and Store packages.
    /// </summary>
    public static partial class InstalledAppScanner
    {
        public static List<Models.InstalledAppInfo> GetInstalledApplications()
        {
            // The cache is served only when a list exists and was built less than ten local-clock
            // minutes ago. Callers get the shared list instance itself, so any change a caller
            // makes to it shows up in every later cached result.
            if (_cachedApplications != null && (DateTime.Now - _cacheTimestamp).TotalMinutes < 10)
                return _cachedApplications;

            var applications = new List<Models.InstalledAppInfo>();

            // Scan registry for installed applications
            ScanRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", applications, "Registry");
            // In a 64-bit process, Registry.LocalMachine opens the 64-bit view, so 32-bit
            // installers' entries are read through a second, explicitly 32-bit view. In a 32-bit
            // process the default view is already the 32-bit one, so one pass covers it. HKCU is
            // read only through its default view.
            if (Environment.Is64BitProcess)
            {
                using var localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                ScanRegistryKey(localMachine32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", applications, "Registry");
            }
            ScanRegistryKey(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", applications, "Registry");
            
            // Scan Steam installed games
            applications.AddRange(SteamAppFinder.GetSteamInstalledGames());

            // Scan GOG Galaxy
            applications.AddRange(GetGogGalaxyInstalledGames());

            // Scan Epic Games Launcher (respects custom install paths!)
            applications.AddRange(GetEpicGamesInstalledGames());
            
            // Scan UWP/Microsoft Store apps (WhatsApp, etc.)
            applications.AddRange(GetUWPInstalledApps());
            
            // Scan shell apps folder as fallback
            applications.AddRange(GetShellAppsFolderApps());

            // Deduplicate all lists and keep the entry with the best metadata across sources.
            // Different sources often have partial metadata (e.g. uninstall entries lack reliable icons).
            var merged = applications
                .GroupBy(a => GetGroupingKey(a))
                .Select(g => g.OrderByDescending(a =>
                {
                    // Worked example: a Registry record with icon and install location scores
                    // 4+2=6, and a Steam record with only an icon scores 4+1=5, so the Registry
                    // record wins. OrderByDescending is a stable sort, so on a tie the record
                    // added first wins, which makes registry entries win ties against the later
                    // sources.
                    int score = 0;
                    if (!string.IsNullOrEmpty(a.IconPath)) score += 4;
                    if (!string.IsNullOrEmpty(a.PackageFolder)) score += 3;
                    if (!string.IsNullOrEmpty(a.InstallLocation)) score += 2;
                    if (!a.SourceType.Equals("Registry", StringComparison.OrdinalIgnoreCase)) score += 1;
                    return score;
                }).First())
                .ToList();

            // Records with a blank display name are dropped only after merging, so a blank-named
            // record can still take a group's place before the filter removes it. OrderBy sorts
            // names with the default culture-sensitive comparer.
            _cachedApplications = merged
                .Where(a => !string.IsNullOrWhiteSpace(a.DisplayName))
                .OrderBy(a => a.DisplayName)
                .ToList();

            _cacheTimestamp = DateTime.Now;
            
            return _cachedApplications;
        }

        /// <summary>
        /// Adds one record per uninstall subkey that has a DisplayName, is not flagged
        /// SystemComponent=1, and has either an existing executable or an existing folder. Errors
        /// while opening the root key end the scan quietly. Errors on a single subkey skip only
        /// that subkey.
        /// </summary>
        private static void ScanRegistryKey(RegistryKey baseKey, string subKeyPath, List<Models.InstalledAppInfo> apps, string sourceType)
        {
            try
            {
                using var key = baseKey.OpenSubKey(subKeyPath);
                if (key == null) return;

                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    try
                    {
                        using var subKey = key.OpenSubKey(subKeyName);
                        if (subKey == null) continue;

                        var displayName = subKey.GetValue("DisplayName") as string;
                        if (string.IsNullOrEmpty(displayName)) continue;

                        // Skip system components
                        var systemComponent = subKey.GetValue("SystemComponent");
                        // The unboxing cast expects a DWORD. A value of any other registry type
                        // throws, and the per-entry catch then skips the entry.
                        if (systemComponent != null && (int)systemComponent == 1) continue;

                        var installLocation = subKey.GetValue("InstallLocation") as string;
                        var uninstallString = subKey.GetValue("UninstallString") as string;

                        string? commandPath = DetermineCommandPath(sourceType, installLocation, uninstallString);
                        // packageFolder is filled only when InstallLocation names an existing
                        // directory and does not start with "start". The trailing backslash is
                        // trimmed, so grouping keys match with or without it.
                        string packageFolder = IsRealFolder(installLocation) ? installLocation!.TrimEnd('\\') : "";

                        // File.Exists must also pass, so a path taken from the uninstall string
                        // only counts when that file is present. When the uninstall string names
                        // an uninstaller, that uninstaller can end up as the icon if GetIconPath
                        // finds nothing.
                        if (!string.IsNullOrEmpty(commandPath) && File.Exists(commandPath))
                        {
                            apps.Add(new Models.InstalledAppInfo
                            {
                                DisplayName = displayName,
                                InstallLocation = installLocation ?? "",
                                PackageFolder = packageFolder,
                                IconPath = GetIconPath(displayName, installLocation) ?? commandPath,
                                SourceType = sourceType
                            });
                        }
                        else if (!string.IsNullOrWhiteSpace(packageFolder))
                        {
                            // A real folder with no usable executable still produces a record, but
                            // without an IconPath, so it scores lower in the merge step.
                            apps.Add(new Models.InstalledAppInfo
                            {
                                DisplayName = displayName,
                                InstallLocation = packageFolder,
                                PackageFolder = packageFolder,
                                SourceType = sourceType
                            });
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Get installed GOG Galaxy games
        /// </summary>
        private static List<Models.InstalledAppInfo> GetGogGalaxyInstalledGames()
        {
            var games = new List<Models.InstalledAppInfo>();
            
            try
            {
                // Check GOG Galaxy registry
                const string gogRegistryPath = @"SOFTWARE\WOW6432Node\GOG.com\Games";
                // The WOW6432Node path is opened directly under HKLM, where the 64-bit view
                // exposes the 32-bit GOG keys. Each game subkey must carry both gameName and path,
                // or it is skipped.
                using var gogKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(gogRegistryPath);
                if (gogKey != null)
                {
                    foreach (var gameId in gogKey.GetSubKeyNames())
                    {
                        try
                        {
                            using var gameKey = gogKey.OpenSubKey(gameId);
                            if (gameKey == null) continue;

                            var gameName = gameKey.GetValue("gameName") as string;
                            var path = gameKey.GetValue("path") as string;

                            if (string.IsNullOrEmpty(gameName) || string.IsNullOrEmpty(path)) continue;

                            var exePath = FindGogExecutable(path, gameName);
                            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                            {
                                games.Add(new Models.InstalledAppInfo
                                {
                                    DisplayName = gameName,
                                    InstallLocation = path,
                                    IconPath = exePath,
                                    SourceType = "GOG Galaxy"
                                });
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return games;
        }

        /// <summary>
        /// Returns the largest top-level .exe in the game folder whose path does not contain
        /// "unins" or "crash", ignoring case. The filters test the full path, not only the file
        /// name. A missing or unreadable folder gives null.
        /// </summary>
        private static string? FindGogExecutable(string gamePath, string gameName)
        {
            try
            {
                var exeFiles = Directory.GetFiles(gamePath, "*.exe", SearchOption.TopDirectoryOnly);
                return exeFiles
                    .Where(f => !f.Contains("unins", StringComparison.OrdinalIgnoreCase))
                    .Where(f => !f.Contains("crash", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => new FileInfo(f).Length)
                    .FirstOrDefault();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Get installed Epic Games titles from the launcher manifests
        /// </summary>
        private static List<Models.InstalledAppInfo> GetEpicGamesInstalledGames()
        {
            // The manifest cache is cleared first so each full rescan reads the launcher's current
            // manifests.
            EpicGamesHelper.InvalidateManifestCache();
            var games = new List<Models.InstalledAppInfo>();

            foreach (var manifest in EpicGamesHelper.GetManifests())
            {
                if (string.IsNullOrWhiteSpace(manifest.DisplayName) || string.IsNullOrWhiteSpace(manifest.LaunchCommandUri)) continue;

                // InstallLocation holds the launch URI, not a folder, and no IconPath is set.
                // These records are grouped by that URI string, or by name when it is empty.
                games.Add(new Models.InstalledAppInfo
                {
                    DisplayName = manifest.DisplayName,
                    InstallLocation = manifest.LaunchCommandUri,
                    SourceType = "Epic Games"
                });
            }

            return games;
        }

        /// <summary>
        /// Get UWP/Microsoft Store apps (like WhatsApp) from the WindowsApps folder.
        /// </summary>
        private static List<Models.InstalledAppInfo> GetUWPInstalledApps()
        {
            // Only folders matching *WhatsApp* directly under the fixed WindowsApps path are
            // examined. The first one that holds WhatsApp.exe is added, and the rest are ignored.
            // Access errors on that folder leave the list empty.
            var apps = new List<Models.InstalledAppInfo>();

            try
            {
                // Get WindowsApps folder
                var packagesPath = @"C:\Program Files\WindowsApps";
                if (Directory.Exists(packagesPath))
                {
                    // Look for WhatsApp specifically
                    var whatsappFolders = Directory.GetDirectories(packagesPath, "*WhatsApp*");
                    foreach (var folder in whatsappFolders)
                    {
                        var exePath = Path.Combine(folder, "WhatsApp.exe");
                        if (File.Exists(exePath))
                        {
                            apps.Add(new Models.InstalledAppInfo
                            {
                                DisplayName = "WhatsApp",
                                InstallLocation = folder,
                                IconPath = exePath,
                                PackageFolder = folder,
                                SourceType = "UWP Store"
                            });
                            break; // Only need one WhatsApp
                        }
                    }
                }
            }
            catch { }

            return apps;
        }

        private static string? FindUWPAppExecutable(string packageFolder)
        {
            return InstalledCatalogNative.TryPackageFolder("UWP Store", packageFolder);
        }

        /// <summary>
        /// Fallback for apps from the Windows Shell apps folder; currently adds none.
        /// </summary>
        private static List<Models.InstalledAppInfo> GetShellAppsFolderApps()
        {
            // This is a fallback - most apps will be caught by registry scanning
            // Shell apps are complex and usually also in registry
            return new List<Models.InstalledAppInfo>();
        }

        /// <summary>
        /// True only for a non-blank value that does not start with "start" and names an existing
        /// directory. This lets launch commands stored in location fields fall through as "not a
        /// folder".
        /// </summary>
        private static bool IsRealFolder(string? path)
        {
            return !string.IsNullOrWhiteSpace(path) && !IsStartCommand(path) && Directory.Exists(path);
        }

        /// <summary>
        /// Maps a location to a folder: an existing directory returns itself, an existing file
        /// returns its parent directory, and a blank value or a "start" command returns empty. Any
        /// other string comes back unchanged.
        /// </summary>
        private static string FolderOrSelf(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || IsStartCommand(path)) return string.Empty;
            if (Directory.Exists(path)) return path;
            if (File.Exists(path)) return Path.GetDirectoryName(path) ?? "";
            return path;
        }

        private static bool IsStartCommand(string? cmd)
        {
            return !string.IsNullOrWhiteSpace(cmd) &&
                   cmd.Trim().StartsWith("start", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeAppName(string name)
        {
            return name.Trim().ToLower();
        }

        /// <summary>
        /// The key comes from PackageFolder, or from InstallLocation when PackageFolder is null. If
        /// that value is empty, the lowercased, trimmed display name is the key instead. So records
        /// lacking a location merge by name only.
        /// </summary>
        private static string GetGroupingKey(Models.InstalledAppInfo app)
        {
            var path = app.PackageFolder ?? app.InstallLocation ?? "";
            if (string.IsNullOrEmpty(path)) return NormalizeAppName(app.DisplayName ?? "");
            
            // For UWP apps (whatsapp, chrome, etc), group by package folder base name
            // E.g. Microsoft.ChromeApp_119...~/App_Win and .../App_Win_x64__64...~/App_Win
            var dirName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            
            // AppX packages have structure: PackageName_Version_Arch__PackageId
            // PackageeFamilyName = PackageName_PackageId
            // So we collapse to family name to avoid having x86 and x64 in the list
            if (dirName.Contains('_') && dirName.Contains("__"))
            {
                var parts = dirName.Split('_');
                if (parts.Length >= 2)
                {
                    // Collapse "Microsoft.ChromeApp_119.4.177_x64__4b5rf01z13728" -> "Microsoft.ChromeApp_4b5rf01z13728"
                    var packageName = parts[0];
                    var packageId = dirName.Substring(dirName.LastIndexOf('_') + 1);
                    return $"{packageName}_{packageId}".ToLowerInvariant(); // collapse arch out
                }
            }
            
            // Plain folders group by their full path, so apps whose folders share a last segment
            // under different parents stay separate.
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant(); // Group by folder path
        }

        private static string? ExtractExePathFromCommand(string command)
        {
            try
            {
                if (command.StartsWith("\""))
                {
                    int endQuote = command.IndexOf("\"", 1);
                    if (endQuote > 0)
                    {
                        var path = command.Substring(1, endQuote - 1);
                        if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                            return path;
                    }
                }
                else
                {
                    var firstSpace = command.IndexOf(' ');
                    if (firstSpace > 0)
                    {
                        var path = command.Substring(0, firstSpace);
                        if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                            return path;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Try to guess the executable path from UWP app ID
        /// </summary>
        private static string? GuessAppPathQuickly(string appId)
        {
            return null; // Simplified - just return null, we don't have reliable launch path
        }

        /// <summary>
        /// Determine the correct launch command for an app
        /// </summary>
        private static string? DetermineCommandPath(string type, string? installLocation, string? uninstallString)
        {
            // The Steam, Epic, GOG and UWP branches hand back installLocation unchanged.
            // ScanRegistryKey, the caller shown here, passes "Registry", so it goes on to the
            // folder search.
            if (type == "Steam")
            {
                return installLocation; // Steam URI
            }
            
            if (type == "Epic Games")
            {
                return installLocation; // Epic Games URI
            }

            if (type == "GOG Galaxy")
            {
                return installLocation; // Exe path from registry
            }

            if (type.StartsWith("UWP", StringComparison.OrdinalIgnoreCase))
            {
                // This is handled separately in LaunchUWPApp
                return installLocation;
            }
            
            // Folder search: among top-level executables, names containing unins, update, setup,
            // helper or crash are dropped, and the largest remaining file is returned. For
            // example, game.exe (50 MB) beats launcher.exe (2 MB), while updater.exe is excluded
            // outright.
            if (!string.IsNullOrEmpty(installLocation) && Directory.Exists(installLocation))
            {
                try
                {
                    var exes = Directory.GetFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly)
                        .Where(exe => !Path.GetFileName(exe).ToLower().Contains("unins") &&
                                    !Path.GetFileName(exe).ToLower().Contains("update") &&
                                    !Path.GetFileName(exe).ToLower().Contains("setup") &&
                                    !Path.GetFileName(exe).ToLower().Contains("helper") &&
                                    !Path.GetFileName(exe).ToLower().Contains("crash"))
                        .OrderByDescending(f => new FileInfo(f).Length)  // Largest = main executable
                        .ToList();
                        
                    if (exes.Count > 0)
                        return exes[0];
                }
                catch { }
            }

            // This step is reached when there is no usable folder or no executable survives the
            // filters. The result may be the uninstaller itself or a bare relative name, which the
            // caller's File.Exists then checks.
            if (!string.IsNullOrEmpty(uninstallString))
            {
                return ExtractExePathFromCommand(uninstallString);
            }

            return null;
        }

        /// <summary>
        /// Get the icon path for an app
        /// </summary>
        private static string? GetIconPath(string displayName, string? installLocation)
        {
            // Name match first: for "Foo Bar", cleanName is "foobar". That matches FooBar.exe
            // exactly, and "foo bar launcher.exe" through the space-keeping Contains test. This
            // first step applies none of the uninstaller/helper filters. Only when no name matches
            // does it fall back to the same largest-filtered-exe rule as DetermineCommandPath.
            if (!string.IsNullOrEmpty(installLocation) && Directory.Exists(installLocation))
            {
                // Try to find executable with same name in install dir as main executable
                try
                {
                    var cleanName = displayName.Replace(" ", "").ToLower();
                    var exes = Directory.GetFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly);
                    
                    // First try exact name match
                    var exactMatch = exes.FirstOrDefault(e => 
                        Path.GetFileNameWithoutExtension(e).ToLower() == cleanName ||
                        Path.GetFileNameWithoutExtension(e).ToLower().Contains(displayName.ToLower()));
                    
                    if (exactMatch != null) return exactMatch;
                    
                    // Fallback to largest exe that is not an uninstaller or helper
                    var mainExe = exes
                        .Where(e => !Path.GetFileName(e).ToLower().Contains("unins") &&
                                    !Path.GetFileName(e).ToLower().Contains("update") &&
                                    !Path.GetFileName(e).ToLower().Contains("setup") &&
                                    !Path.GetFileName(e).ToLower().Contains("helper") &&
                                    !Path.GetFileName(e).ToLower().Contains("crash"))
                        .OrderByDescending(e => new FileInfo(e).Length)
                        .FirstOrDefault();

                    if (mainExe != null) return mainExe;
                }
                catch { }
            }

            // Null here lets the caller fall back to the command path as the icon source.
            return null;
        }
    }
}
