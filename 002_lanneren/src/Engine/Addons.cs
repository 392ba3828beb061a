using System.Diagnostics;
using LibreHardwareMonitor.Hardware;
using Microsoft.UI.Xaml;
using Microsoft.Win32;
using H.NotifyIcon;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Models;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Windows.Devices.WiFi;
using static Windows.ApplicationModel.Core.CoreApplication;
using Windows.Storage;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Windows.ApplicationModel.Background;
using System.Runtime.InteropServices;
using Windows.Storage.Streams;

namespace lanneren.Engine;
public partial class Addons
{

    private readonly AppStartTruSmooth appStartTruSmooth = new();

    public async Task StartApp(string gameName, string exeFileName, string startcommand, bool runAsAdmin = false, TrayGroupWindowPlacement? groupWindowPlacement = null, string? launchArguments = null, TrayUrlBrowserMode urlBrowserMode = TrayUrlBrowserMode.ReuseTab, string? urlBrowserExecutable = null)
    {
        // The processes running before any launch: the placement context below moves only windows of
        // processes not in this set.
        HashSet<int>? knownGroupProcessIds = groupWindowPlacement?.CapturePidStates().Keys.ToHashSet();

        //Actual StartApp Here
        switch (exeFileName) //Check if its a SteamVR App
        {
            case "vrstartup.exe":
                //Cannot Proceed if Steam is not installed.
                if (SteamManager.ReadSteamPathFromRegistry() == null) return;

                // Steam is started only when no "steam" process exists, so an already running
                // client is never launched twice.
                if (!(Process.GetProcessesByName("steam").Length > 0))
                {
                    // The registry is read again here, so the Steam path is resolved twice per VR
                    // launch.
                    await HandleShellCommand(SteamManager.ReadSteamPathFromRegistry() + "\\steam.exe", runAsAdmin);
                    // Wait until Steam is actually running before applying window settings
                    await WaitForProcess("steam", 15);
                }

                //Launch Steam VR
                switch (startcommand) //for Url type command
                {
                    case "steam://run/250820":
                        await JustRunApp("steam://", "run/250820");
                        break;
                    case "steam://rungameid/250820":
                        await JustRunApp("steam://", "rungameid/250820");
                        break;
                    default:
                        await JustRunApp(startcommand);
                        break;
                }

                // Only when the games page's "close SteamVR after start" is on for this entry. This
                // runs without being awaited, so StartApp returns while the SteamVR handoff is
                // still pending. Any failure is logged inside the method.
                if (appStartTruSmooth.CheckSteamVRStart(gameName) == "1")
                    _ = Task.Run(() => CloseSteamVRAfterstart());
                break;
            default:
                try
                {
                    var exe = exeFileName;
                    switch (exeFileName)
                    {
                        case "TIMEOUT":
                            // Here startcommand holds a delay in milliseconds; a non-numeric value
                            // throws and is swallowed by the catch below.
                            await Task.Delay(int.Parse(startcommand));
                            break;
                        case "OPEN_URL":
                            await OPEN_URL(startcommand, urlBrowserMode, urlBrowserExecutable);
                            break;
                        case "OPEN_FOLDER":
                            await OPEN_FOLDER(startcommand, runAsAdmin);
                            break;

                        case "epicLauncher":
                            await HandleEpicGamesLauncher(startcommand, runAsAdmin);
                            break;
                        case "riotGames":
                            await HandleRiotGamesLauncher(startcommand, runAsAdmin);
                            break;
                        case "shell:appsFolder":
                            await HandleShellCommand(startcommand, runAsAdmin);
                            break;
                        // A stored SHELL| command (tray shortcut editor, the games page's Minecraft/Riot
                        // entries) names a Start/Apps-folder app: it starts as shell:appsFolder\<value>.
                        case var _ when TrayShortcutCommandHelper.DetectKind(startcommand) == TrayShortcutCommandKind.Shell:
                            await JustRunAppShell(TrayShortcutCommandHelper.GetDisplayValue(startcommand, TrayShortcutCommandKind.Shell));
                            break;
                        default:
                            {

                                ResolveLaunchParts(startcommand, launchArguments, exe, out string resolvedFileName, out string? resolvedArguments);
                                await RunAndCloseNewExplorers(startcommand, launchArguments, exe, runAsAdmin);

                                // The start monitor the games page keeps for this game gets its windows.
                                string startMonitor = appStartTruSmooth.CheckMonitorStart(gameName);
                                // "no" marks a game with no saved monitor, as the page reads it.
                                if (!string.IsNullOrWhiteSpace(startMonitor) && startMonitor != "no")
                                    _ = MoveWindowToMonitor(startMonitor, exe);

                                // After explorer opens, set up a clean static placement if configured.
                                // We bypass FileSystemWatcher entirely here — it misses new PIDs from
                                // apps like VS Code because it only watches known PIDs, not new ones.
                                if (groupWindowPlacement is not null)
                                {
                                    lanneren.Core.TrayGroupPlacementContext.Current = new lanneren.Core.TrayGroupPlacementContext(groupWindowPlacement, knownGroupProcessIds);
                                    // The placement context stays live for
                                    // securePlacementTimeoutMs; only windows that appear in that
                                    // span are placed. Current is then disposed and cleared so a
                                    // later launch starts without this group's layout.
                                    await Task.Delay(securePlacementTimeoutMs);
                                    lanneren.Core.TrayGroupPlacementContext.Current?.Dispose();
                                    lanneren.Core.TrayGroupPlacementContext.Current = null;
                                }
                                break;
                            }

                    }

                }
                catch (Exception Ex)
                {

                }
                // Every non-VR entry minimizes the helper to the tray, even when the launch
                // failed. VR entries leave this to CloseSteamVRAfterstart.
                App.NotifyIcon.MinimizeToTray();
                break;
        }
    }

    private async Task<int?> OPEN_URL(string url, TrayUrlBrowserMode urlBrowserMode = TrayUrlBrowserMode.ReuseTab, string? urlBrowserExecutable = null)
    {
        try
        {
            var functions = new Functions();
            return functions.OpenBrowserSafe(url, urlBrowserMode, urlBrowserExecutable);
        }
        catch (Exception)
        {

        }
        return null;
    }

    private Task OPEN_FOLDER(string path, bool runAsAdmin = false)
    {
        try
        {
            // If path starts with shell:appsFolder, it actually targets an application
            if (path.StartsWith("shell:appsFolder", StringComparison.OrdinalIgnoreCase))
            {
                return HandleShellCommand(path, runAsAdmin);
            }

            // Folders go through the same executable launcher; the path serves as both target and
            // resolved name.
            LaunchExecutable(path, string.Empty, runAsAdmin, path, null);

            // Return a small delay to mimic async behaviors used in this flow
            return Task.Delay(1500);
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Error opening path: " + ex.Message);
            return Task.CompletedTask;
        }
    }

    private async Task HandleEpicGamesLauncher(string startcommand, bool runAsAdmin = false)
    {
        try
        {
            // The returned online flag is inverted and passed to the manifest reader as its offline flag.
            bool isOnline = await InternetConnectivityManager.Current.EnsureMachineOnlineAsync().ConfigureAwait(false);
            var epicManager = new EpicGameManifest(!isOnline);
            var appName = await epicManager.GetGameName(startcommand);

            if (!string.IsNullOrEmpty(appName))
            {
                // The launcher URI is only opened when a game name was found; otherwise nothing
                // starts and nothing is logged.
                Process.Start(new ProcessStartInfo
                {
                    FileName = $"com.epicgames.launcher://apps/{appName}?action=launch&silent=true",
                    UseShellExecute = true,
                    WorkingDirectory = System.Environment.CurrentDirectory,
                    Verb = "open"
                });
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Error opening path: " + ex.Message);
        }
    }

    private async Task HandleRiotGamesLauncher(string startcommand, bool runAsAdmin = false)
    {
        try
        {
            var (gameName, gameId) = new RiotGamesManager().GetRiotGameIdAndNameFromPath(startcommand);
            // The game name takes priority; the ID is used only when no name was found.
            if (!string.IsNullOrEmpty(gameName))
            {
                await JustRunApp($"riotclient://launch-game/{gameName}");
            }
            else if (!string.IsNullOrEmpty(gameId))
            {
                await JustRunApp("riotclient://launch-game/", gameId);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Error opening path: " + ex.Message);
        }
    }

    /// <summary>
    /// Mimics keyboard command window entry
    /// </summary>
    private async Task HandleShellCommand(string startcommand, bool runAsAdmin = false)
    {
        try
        {
            try
            {
                LaunchExecutable(startcommand, string.Empty, runAsAdmin, startcommand, null);
                await Task.Delay(1500);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error opening path: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Error opening path: " + ex.Message);
        }
    }

    private async Task WaitForProcess(string processName, int timeoutSeconds)
    {
        int waited = 0;
        // Polls every 500 ms. With timeoutSeconds = 15 the loop stops after 31 polls, about 15.5
        // seconds, and it never reports whether the process appeared.
        while (!Process.GetProcessesByName(processName).Any())
        {
            await Task.Delay(500);
            waited++;
            if (waited > timeoutSeconds * 2) break;
        }
    }
    public static async Task JustRunAppShell(string appUserModelName)
    {
        LaunchShellApp(appUserModelName, false);
        await Task.Delay(1500);
    }

    private static void ResolveLaunchParts(string? commandOrPath, string? extraArguments, string combinedFallback, out string fileName, out string? arguments)
    {
        var trimmedPath = commandOrPath?.Trim() ?? string.Empty;
        var trimmedArgs = extraArguments?.Trim() ?? string.Empty;

        // When both a path and extra arguments are given, they are used as they stand with
        // surrounding quotes removed. Otherwise the pieces are joined and split again, and
        // combinedFallback is used only when the path is empty.
        if (!string.IsNullOrEmpty(trimmedPath) && !string.IsNullOrEmpty(trimmedArgs))
        {
            fileName = trimmedPath.Trim('"');
            arguments = trimmedArgs;
            return;
        }

        SplitLaunchCommand(string.IsNullOrEmpty(trimmedPath) ? combinedFallback : CombineCommandParts(trimmedPath, trimmedArgs), out fileName, out arguments);
    }

    public static async Task JustRunApp(string applicationPath, string arg = "", bool runAsAdmin = false)
    {
        try
        {
            LaunchExecutable(applicationPath, arg, runAsAdmin, applicationPath, null);
            await Task.Delay(1500);
        }
        catch (Exception Ex)
        {

        }

    }

    public static async Task RunAndCloseNewExplorers(string commandOrPath, string? extraArguments, string combinedFallback, bool runAsAdmin = false)
    {
        ResolveLaunchParts(commandOrPath, extraArguments, combinedFallback, out var resolvedFileName, out var resolvedArguments);
        // Any of the three inputs can mark the launch as a protocol or URL; the first match in
        // this order is launched with no arguments.
        if (IsProtocolOrUrlLaunch(resolvedFileName) ||
            IsProtocolOrUrlLaunch(commandOrPath) ||
            IsProtocolOrUrlLaunch(combinedFallback))
        {
            var url = IsProtocolOrUrlLaunch(resolvedFileName) ? resolvedFileName : IsProtocolOrUrlLaunch(commandOrPath) ? commandOrPath! : combinedFallback;
            LaunchExecutable(url.Trim(), string.Empty, runAsAdmin, url, null);
            await Task.Delay(1500);
            return;
        }

        // The raw command and arguments go through, not the resolved parts; those are passed on
        // only as hints.
        LaunchExecutable(commandOrPath, extraArguments, runAsAdmin, resolvedFileName, combinedFallback);
        await Task.Delay(1500);
    }

    // mod - multiple launch of same exe wont move each new window to monitor 13-03-2025
    public static async Task MoveWindowToMonitor(string monitorNumber, string exeFileName)
    {
        try
        {
            // Every ".exe" is removed from the name, even one in the middle, so process names must
            // not contain it.
            string processName = exeFileName.Replace(".exe", "");

            // The short delay lets a just-launched window get its main handle before the snapshot
            // is taken.
            await Task.Delay(500);

            // Snapshot PIDs that already have visible windows before this move
            var preExistingPids = System.Diagnostics.Process.GetProcessesByName(processName)
                .Where(p => p.MainWindowHandle != nint.Zero)
                .Select(p => p.Id)
                .ToHashSet();

            // Move the original window if it already exists
            var originalProc = System.Diagnostics.Process.GetProcessesByName(processName)
                .FirstOrDefault(p => p.MainWindowHandle != nint.Zero);

            // Only the first process with a window is moved here; other existing instances stay
            // where they are.
            if (originalProc is not null)
                WindowPositioning.MoveProcessByMonitor(originalProc, monitorNumber);

            // Watch for new windows spawned after the original — covers multi-window apps
            // like VS Code where user passes extra args causing a second process to appear
            await WindowPositioning.MoveNewWindowsAsync(processName, monitorNumber, preExistingPids);
        }
        catch (Exception Ex)
        {
            App.Current.gameConsoleLog?.RecordError("AddOn", $"MoveWindowToMonitor failed for {exeFileName}: {Ex.Message}");
            Debug.WriteLine($"MoveWindowToMonitor failed for {exeFileName}: {Ex.Message}");
        }
    }

    public async Task CloseSteamVRAfterstart()
    {
        try
        {

            //Wait until Steam vr done loading
            await ProcessLifecycleService.WaitForAnySteamVrHandoffAsync(TimeSpan.FromSeconds(30));

            //Close the steam VR startup application
            App.NotifyIcon.ScheduleClose();
        }
        catch (Exception Ex)
        {
            App.Current.gameConsoleLog?.RecordError("AddOn", $"CloseSteamVRAfterstart failed: {Ex.Message}");
            Debug.WriteLine($"CloseSteamVRAfterstart failed: {Ex.Message}");
        }
    }
}
