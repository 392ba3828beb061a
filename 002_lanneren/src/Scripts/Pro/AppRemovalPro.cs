/*
 * Removes a fixed set of preinstalled Store app packages, then runs registry and WMI maintenance,
 * reporting progress through an optional callback and a shared window. RemoveUnnecessaryApps first
 * gets installed package names from GetInstalledAppxPackagesAsync. It then removes each listed app
 * that is installed, in parallel PowerShell runspaces, two at a time. After all removals finish it
 * updates ContentDeliveryManager registry values, removes matching provisioned packages and runs
 * two winmgmt commands, in that order. A single local step counter is advanced by the removal
 * tasks and by every later phase.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.Management.Automation;

namespace lanneren.Scripts.Pro;

public static partial class AppRemovalPro
{
    /// <summary>
    /// Each entry is used three ways: as an exact, case-insensitive match against installed package
    /// names to decide what gets removed, as a wildcard pattern for Remove-AppxPackage, and as a
    /// DisplayName in the provisioned-package filter.
    /// </summary>
    private static readonly List<string> AppsToRemove =
    [
        "Clipchamp.Clipchamp",
        "Microsoft.BingWeather",
        "Microsoft.BingNews",
        "Microsoft.Getstarted",
        "Microsoft.MicrosoftSolitaireCollection",
        "Microsoft.People",
        "Microsoft.YourPhone",
        "Microsoft.WindowsCommunicationsApps",
        "Microsoft.ZuneMusic",
        "Microsoft.Office.OneNote",
        "Microsoft.SkypeApp",
        "Microsoft.GamingApp",
        "Microsoft.WindowsMaps",
        "Microsoft.Todos",
        "Microsoft.MicrosoftOfficeHub",
        "Microsoft.ZuneVideo",
        "Microsoft.Windows.DevHome",
        "Microsoft.DevHome",
        "Microsoft.OutlookForWindows",
        "Microsoft.Teams",
        "Microsoft.XboxApp",
        "Microsoft.XboxGameOverlay",
        "Microsoft.XboxGamingOverlay",
        "Microsoft.XboxSpeechToTextOverlay",
        "Microsoft.XboxGameCallableUI",
        "Microsoft.LinkedIn",
        "Microsoft.Windows.Ai.Copilot.Provider",
        "Microsoft.Copilot",
        "MSTeams",
        "MicrosoftCorporationII.MicrosoftFamily",
        "MicrosoftCorporationII.QuickAssist",
        "MicrosoftTeams",
        "Microsoft.GetHelp",
        "Microsoft.Microsoft3DViewer",
        "Microsoft.MicrosoftStickyNotes",
        "myphone.exe",
        "10130KBL.BingWeather",
        "MicrosoftWindows.65313537.win7based",
        "C27EB4BA.DropboxOEM",
        "Microsoft.MicrosoftJournal",
        "Microsoft.MSPaint",
        "Microsoft.News",
        "Microsoft.QuickAssist",
        "Microsoft.Reader",
        "Microsoft.SkypeWiFi_11.1269.1001.0_neutral__kzf8qxf38zg5c",
        "Microsoft.StickyNotes",
        "Microsoft.WindowsPCHealthCheck_3.9.2204.14001_neutral__cw5n1h2txyewy",
        "MicrosoftCorporationII.MicrosoftFamily_1.23114.50.0_x64__8wekyb3d8bbwe",
        "MicrosoftCorporationII.QuickAssist_2025.422.28.0_x64__8wekyb3d8bbwe",
        "MicrosoftCorporationII.MicrosoftFamily_1.23114.50.0_x64__8wekyb3d8bbwe",
        "MicrosoftCorporationII.MicrosoftFamily_1.23114.50.0_neutral__8wekyb3d8bbwe",
        "MicrosoftCorporationII.MicrosoftFamily_1.23114.50.0_neutral_~_8wekyb3d8bbwe",
        "MicrosoftTeams_1.3.0.31303_x64__8wekyb3d8bbwe",
        "MicrosoftOfficeHub_3.1.23092.19002_neutral__8wekyb3d8bbwe",
        "Microsoft.GethelpPackage_11.2212.198.0_neutral__8wekyb3d8bbwe",
        "Microsoft.Microsoft3DViewer_21.12.3012.0_x64__8wekyb3d8bbwe",
        "Microsoft.MicrosoftStickyNotes_23123.1108.5.0_x64__8wekyb3d8bbwe",
        "41D2E9EE.Furmark",
        "MagicOctopusMedia-OhBarnacles",
        "CorsairLLC.CORSAIR",
        "WinZipComputingLLC.WinZipUniversal",
        "StudYne.TSPU",
        "XINFINITYV.PCMARK10",
        "NERDSOFTWARE.SYSINTERNALSSUITE",
        "3012311f-fab5-52cd-8a22-0c894712fa06"
    ];

    /// <summary>
    /// Value names under the current user's ContentDeliveryManager key, passed with false to
    /// SequenceMatchesTypeMask before the provisioned-package step.
    /// </summary>
    private static readonly string[] ContentDeliveryManagerKeys =
    [
        @"ContentDeliveryAllowed",
        @"FeatureManagementEnabled",
        @"RemediationRequired",
        @"RotatingLockScreenOverlayEnabled",
        @"SlideshowEnabled",
        @"SoftLandingEnabled",
        @"SubscribedContent-310093Enabled",
        @"SubscribedContent-310093Enabled",
        @"SubscribedContent-338389Enabled",
        @"SubscribedContent-338393Enabled",
        @"SubscribedContent-338388Enabled",
        @"SubscribedContent-338387Enabled",
        @"SubscribedContent-353698Enabled",
        @"SubscribedContent-353694Enabled",
        @"SystemPaneSuggestionsEnabled"
    ];

    /// <summary>
    /// Removes unnecessary pre-installed Windows applications and provisioned packages
    /// to free up disk space and reduce system resource usage.
    /// </summary>
    /// <param name="logAction">Optional action to log progress messages and step completion.</param>
    /// <param name="initialStep">The starting step number for progress tracking (default: 0).</param>
    /// <returns>True if the removal process completed successfully, false otherwise.</returns>
    public static async Task<bool> RemoveUnnecessaryApps(Action<string, int>? logAction = null, int initialStep = 0)
    {
        // Allows at most two concurrent PowerShell runspaces; every task releases in finally, so a
        // removal that throws cannot block the others.
        var throttler = new SemaphoreSlim(2);
        // Starts at 1 and only a failing removal task sets it to 0, so the returned result
        // reflects the per-user removals alone; the later registry, provisioned and WMI steps
        // never change it.
        int successFlag = 1;
        int currentProgressStep = initialStep;
        int appRemovalBaseStep = initialStep;
        var installedPackages = await GetInstalledAppxPackagesAsync();
        // Sizes the progress denominator below, counting only listed names found in the installed
        // set.
        int targetedApps = AppsToRemove.Count(app => installedPackages.Contains(app));

        var tasks = new List<Task>();
        foreach (var app in AppsToRemove)
        {
            // Names with no exact installed match are skipped, so an absent app never starts a
            // runspace.
            if (!installedPackages.Contains(app)) continue;
            // Because of the wildcards, any package whose name contains the entry is removed for
            // all users, not just the exact match.
            var powershellCmd = $"Get-AppxPackage -AllUsers *{app}* | Remove-AppxPackage -AllUsers";
            tasks.Add(Task.Run(async () =>
            {
                await throttler.WaitAsync();
                try
                {
                    using var powerShellInstance = PowerShell.Create();
                    powerShellInstance.AddScript(powershellCmd);
                    powerShellInstance.Invoke();
                    // PowerShell reports cmdlet failures on the error stream rather than by
                    // throwing, so the stream is checked after Invoke; any error, including the
                    // ones left out of the log below, clears successFlag.
                    if (powerShellInstance.Streams.Error.Count > 0)
                    {
                        if (logAction != null)
                        {
                            foreach (var error in powerShellInstance.Streams.Error)
                            {
                                // Errors with this message are only omitted from the log; they
                                // still count toward the failure.
                                if (error.Exception.Message.Contains("All SIDs inside tokenGroup should have attribute NtCoreLib"))
                                {
                                    continue;
                                }

                                // Each logged error advances the step counter by two.
                                logAction.Invoke($"Error removing package for app {app}", ++currentProgressStep);
                                logAction.Invoke($"{powerShellInstance.Streams.Error.Count} Error(s) while removing {app}: {error.Exception.Message}", ++currentProgressStep);
                            }
                        }
                        Interlocked.Exchange(ref successFlag, 0);
                    }
                    else
                    {
                        if (logAction != null)
                        {
                            logAction.Invoke($"Removed package for {app}", ++currentProgressStep);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (logAction != null)
                    {
                        logAction.Invoke($"Error removing package for app {app}", ++currentProgressStep);
                        logAction.Invoke($"Error while removing {app}: {ex.Message}", ++currentProgressStep);
                    }
                    Interlocked.Exchange(ref successFlag, 0);
                }
                finally
                {
                    throttler.Release();
                    // Every task adds one step here whatever the outcome, so with logging a
                    // successful app adds two steps: the "Removed" message and this increment.
                    Interlocked.Increment(ref currentProgressStep);
                    if (logAction != null)
                        logAction.Invoke($"Completed step {currentProgressStep}", currentProgressStep); // Progress logging
                    // Progress is measured from the starting step against two steps per targeted
                    // app plus four. For example, with 5 targeted apps the denominator is 14;
                    // after the first successful removal with logging the counter is base + 2, so
                    // 2/14*100 = 14.28, truncated to 14.
                    double progress = ((currentProgressStep - appRemovalBaseStep) / ((2d * targetedApps) + 4d)) * 100;
                    int percentage = (int)progress;
                    // Stores the value in the window's shared progressInt field, then asks the
                    // window to redraw using it together with progressIntAdd.
                    Interlocked.Exchange(ref ModernWindow.Instance.progressInt, percentage);
                    ModernWindow.Instance.UpdateProgress(
                        ModernWindow.Instance.progressInt,
                        ModernWindow.Instance.progressIntAdd);
                }
            }));
        }

        // Every per-user removal must finish before the registry and provisioned steps begin.
        await Task.WhenAll(tasks);

        // The remaining phases advance the counter by fixed jumps of 3, 3, 4 and 1, regardless of
        // how many apps were removed.
        currentProgressStep += 3;

        if (logAction != null)
            logAction.Invoke($"Completed step {currentProgressStep}", currentProgressStep); // Progress logging

        // Registry work runs on a pool thread; CreateSubKey opens the key, or creates it if
        // absent.
        await Task.Run(() =>
        {
            using RegistryKey CDMKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager");
            SequenceMatchesTypeMask(CDMKey, ContentDeliveryManagerKeys, false);

            // The pattern only matches when the value is stored as a DWORD, so a missing value or
            // one of another type is left in place.
            if (CDMKey.GetValue("SubscribedContent-310093Enabled") is int OEMPreInstalledAppsEnabled)
            {
                CDMKey.DeleteValue("SubscribedContent-310093Enabled");
            }

            // RegWalk and ApplyRegistrySecurity run after the ContentDeliveryManager values are
            // handled, on the same pool thread.
            RegWalk();
            ApplyRegistrySecurity();
        }
        );

        // Builds a PowerShell array literal from every listed name in single quotes; entries A and
        // B give @('A','B'). Only provisioned packages whose DisplayName is in that array are
        // removed from the running image.
        var powershellCmd2 = "Get-AppxProvisionedPackage -Online | Where-Object { $_.DisplayName -in @(" + string.Join(",", AppsToRemove.Select(a => $"'{a}'")) + ") } | Remove-AppProvisionedPackage -Online";

        // Awaited so that provisioned removal completes before the WMI commands start.
        await ExecuteAppRemovalProcessAsync(powershellCmd2, logAction);

        currentProgressStep += 3;
        if (logAction != null)
            logAction.Invoke($"Completed step {currentProgressStep}", currentProgressStep); //Logs Each Progress step

        currentProgressStep += 4;
        if (logAction != null)
            logAction.Invoke($"Completed step {currentProgressStep}", currentProgressStep); //Logs Each Progress step

        Log("Starting WMI removal process...");

        if (logAction != null)
            logAction.Invoke($"Completed step {currentProgressStep}", currentProgressStep);

        // winmgmt /salvagerepository checks the WMI repository for consistency and rebuilds it if
        // it is inconsistent; cmd runs it without a window.
        var portscan = new ProcessStartInfo
        {
            FileName = @"cmd.exe",
            Arguments = @"/c winmgmt /salvagerepository",
            UseShellExecute = false,
            CreateNoWindow = true
        };

        var proc = Process.Start(portscan);
        // Blocks the current thread until cmd exits, so the resync below never overlaps the
        // salvage.
        proc!.WaitForExit();
        if (logAction != null)
            logAction.Invoke("Windows Management Instrumentation Repository Salvaged", currentProgressStep);

        if (logAction != null)
            logAction.Invoke($"Completed step {currentProgressStep:D}", currentProgressStep); // Progress logging

        // winmgmt /resyncperf re-registers the system performance libraries with WMI.
        portscan = new ProcessStartInfo
        {
            FileName = @"cmd.exe",
            Arguments = @"/c winmgmt /resyncperf",
            UseShellExecute = false,
            CreateNoWindow = true
        };

        proc = Process.Start(portscan);
        proc!.WaitForExit();

        if (logAction != null)
            logAction.Invoke($"Completed step {(currentProgressStep += 0001):D}", currentProgressStep);

        Log("Cleanup is complete.", logAction);

        return successFlag == 1;
    }

    /// <summary>
    /// Retrieves a set of installed AppX package names using PowerShell.
    /// </summary>
    /// <returns>A task that returns a set of installed AppX package names.</returns>
    private static Task<HashSet<string>> GetInstalledAppxPackagesAsync()
    {
        // Enumeration runs in a separate powershell.exe process on a pool thread, which prints
        // only each package's Name, one per line.
        return Task.Run(() =>
        {
            // Case-insensitive, so list entries match installed names whatever their casing.
            var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = @"-ExecutionPolicy Bypass -Command ""Get-AppxPackage -AllUsers | Select-Object -ExpandProperty Name""",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            using var reader = process!.StandardOutput;
            // Output is read to the end before WaitForExit, so the child cannot stall on a full
            // redirected pipe while the parent waits for it to exit.
            while (!reader.EndOfStream)
            {
                // Trimming and skipping blank lines keeps console padding and empty lines out of
                // the set.
                var line = reader.ReadLine()?.Trim();
                if (!string.IsNullOrEmpty(line))
                    installed.Add(line);
            }
            process.WaitForExit();
            return installed;
        });
    }
}
