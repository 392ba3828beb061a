/*
 * Launches tray shortcuts and the contents of tray groups. A shortcut command is trimmed, and a
 * bare install folder is resolved to a launch command. The window placement is chosen, and URL or
 * folder commands are mapped to StartApp's opener keys before StartApp runs and the launch is
 * recorded. Groups wait their launch delay, then run children one after another, recursing into
 * nested groups and pausing on delay items.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Engine.Management;
using lanneren.Models;

namespace lanneren.Services;

public static class TrayLaunchService
{
    public static async Task LaunchShortcutAsync(TrayShortcut shortcut, TrayGroupWindowPlacement? groupPlacement = null, bool? runAsAdmin = null)
    {
        // A null shortcut or a blank command launches nothing.
        if (shortcut == null || string.IsNullOrWhiteSpace(shortcut.Command))
            return;

        var cmd = shortcut.Command.Trim();
        // A bare existing directory that is neither a SHELL| command nor a scheme URL is treated
        // as an install folder. If the scanner returns nothing or just the same folder, the launch
        // is abandoned.
        if (!cmd.StartsWith("SHELL|", StringComparison.OrdinalIgnoreCase) && !cmd.Contains("://", StringComparison.Ordinal)
            && System.IO.Directory.Exists(cmd) && !System.IO.File.Exists(cmd))
        {
            var resolved = InstalledAppScanner.ResolveLaunchCommand(new InstalledAppInfo
            {
                DisplayName = shortcut.Name,
                InstallLocation = cmd,
                IconPath = shortcut.IconPath
            });
            if (string.IsNullOrWhiteSpace(resolved) || string.Equals(resolved, cmd, StringComparison.OrdinalIgnoreCase))
                return;
            cmd = resolved;
        }

        // The shortcut's own enabled placement wins; otherwise an enabled group placement is used;
        // otherwise none.
        var placement = shortcut.WindowPlacement.Enabled ? shortcut.WindowPlacement
            : groupPlacement is { Enabled: true } ? groupPlacement
            : null;

        var exeName = string.Empty;
        // If the file name cannot be taken from the command, the shortcut name stands in for it.
        try { exeName = System.IO.Path.GetFileName(cmd); } catch { exeName = shortcut.Name ?? string.Empty; }

        // Stored URL and folder commands (URL|, PATH|) go to StartApp's own openers by its keys, the
        // URL one with the shortcut's browser mode; other commands start as they stand.
        var kind = TrayShortcutCommandHelper.DetectKind(cmd);
        var startExe = kind == TrayShortcutCommandKind.Url ? "OPEN_URL" : kind == TrayShortcutCommandKind.Folder ? "OPEN_FOLDER" : exeName;
        var startCmd = kind is TrayShortcutCommandKind.Url or TrayShortcutCommandKind.Folder ? TrayShortcutCommandHelper.GetDisplayValue(cmd, kind) : cmd;

        try
        {
            var addons = new Engine.Addons();
            await addons.StartApp(
                shortcut.Name ?? exeName,
                startExe,
                startCmd,
                runAsAdmin ?? shortcut.RunAsAdmin,
                placement,
                shortcut.Arguments,
                shortcut.UrlBrowserMode,
                shortcut.UrlBrowserExecutable)
                .ConfigureAwait(false);
            try
            {
                // This runs only if StartApp finishes without throwing; the first argument is
                // passed as an empty string.
                TempDataVault.RememberLastRunGame("", shortcut.Name ?? "", exeName, cmd);
            }
            catch { }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Starts the launch on the UI thread without waiting for it (phone macros call this off the UI thread).</summary>
    public static void LaunchShortcutOnUi(TrayShortcut shortcut, TrayGroupWindowPlacement? groupPlacement)
    {
        if (shortcut == null) return;
        // The returned task is discarded, so callers get no completion or error signal.
        lanneren.Core.Compat.UiDispatcher.BeginInvoke(() => _ = LaunchShortcutAsync(shortcut, groupPlacement));
    }

    internal static async Task RunGroupChildrenAsync(TrayGroup group, TrayGroupWindowPlacement? groupPlacement)
    {
        // Zero or negative delays skip the initial wait.
        if (group.LaunchDelayMs > 0)
            await Task.Delay(group.LaunchDelayMs).ConfigureAwait(false);

        // Children run sequentially, and each launch is awaited before the next starts.
        foreach (var child in group.Children)
            await RunTrayItemAsync(child, groupPlacement).ConfigureAwait(false);
    }

    private static async Task RunTrayItemAsync(ITrayItem item, TrayGroupWindowPlacement? groupPlacement)
    {
        switch (item)
        {
            case TrayShortcut shortcut:
                await LaunchShortcutAsync(shortcut, groupPlacement).ConfigureAwait(false);
                break;
            case TrayGroup nested:
                // Nested groups receive the same placement that was passed in, not one of their
                // own.
                await RunGroupChildrenAsync(nested, groupPlacement).ConfigureAwait(false);
                break;
            // Delay items with zero or negative DelayMs, and any other item types, match no case
            // and are skipped.
            case TrayDelay delay when delay.DelayMs > 0:
                await Task.Delay(delay.DelayMs).ConfigureAwait(false);
                break;
        }
    }
}
