using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H.NotifyIcon;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;
using lanneren.Engine;
using lanneren.Services;
using lanneren.Shell;

namespace lanneren.Views;

public sealed partial class HomeView : UserControl
{
    private sealed record RecentLaunch(string Id, string Name, string Exe, string Command);

    private bool _powershellChecking;

    private async Task CheckPowershellAsync()
    {
        // The flag stops overlapping probes when the check is triggered again before it finishes.
        if (_powershellChecking || Application.Current is not App app) return;
        _powershellChecking = true;
        try
        {
            // Silent PS 7 autodetection — never prompt from Home.
            // Background so no click waits on an Appx/registry probe.
            bool installed;
            try
            {
                installed = await Task.Run(PowerShellPrereqRouter.FindPowerShell7Async);
            }
            catch (Exception ex)
            {
                lanneren.Core.CrashProbe.Fail("Home.PwshCheck", ex);
                // A failed probe is treated as installed, so Home shows no upsell and no change is
                // forced.
                installed = true;    // probe failed: stay quiet (next launch re-checks)
            }
            // The Install PowerShell card shows only while PowerShell 7 is missing.
            if (PowershellNotFound != null) PowershellNotFound.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;

            if (installed)
            {
                // An unknown cache (null) is handled the same as true: prerelease available and
                // not mainstream.
                bool? home = app.GetCachedHomePowerShellMainstream();
                if (home == false)
                {
                    app.prerelease_available = false;
                    app.SavePowerShellChoice(mainstream: true, halt: false);
                }
                else if (home == true)
                {
                    app.prerelease_available = true;
                    app.SavePowerShellChoice(mainstream: false, halt: false);
                }
                else
                {
                    app.prerelease_available = true;
                    app.SavePowerShellChoice(mainstream: false, halt: false);
                }
            }
            else
            {
                app.prerelease_available = false;
                app.SavePowerShellChoice(mainstream: false, halt: false);
                // The upsell appears only when PowerShell 7 was really not found.
                ShowHomeClearRamUpsellBriefly();
            }
        }
        finally
        {
            _powershellChecking = false;
        }
    }

    private void ShowHomeClearRamUpsellBriefly()
    {
        if (HomeClearRamUpsellPanel is null) return;

        HomeClearRamUpsellPanel.Visibility = Visibility.Visible;
        if (HomeProUpsellPanel is not null)
            HomeProUpsellPanel.Visibility = Visibility.Collapsed;

        // One timer is reused. Removing the handler before adding it keeps it to a single
        // subscription, and Stop then Start restarts the full 3.2 s on each call.
        _ramUpsellTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.2) };
        _ramUpsellTimer.Tick -= RamUpsellTimer_Tick;
        _ramUpsellTimer.Tick += RamUpsellTimer_Tick;
        _ramUpsellTimer.Stop();
        _ramUpsellTimer.Start();
    }

    private void RamUpsellTimer_Tick(object? sender, object e)
    {
        _ramUpsellTimer?.Stop();
        if (HomeClearRamUpsellPanel is not null)
            HomeClearRamUpsellPanel.Visibility = Visibility.Collapsed;
        // The Pro upsell the brief clear-RAM upsell stood in for comes back, for users without Pro.
        if (HomeProUpsellPanel is not null)
            HomeProUpsellPanel.Visibility = HasProCatalogNow() ? Visibility.Collapsed : Visibility.Visible;
    }

    private void NavigateFromCockpit(MenuTarget target)
    {
        AppShell? shell = FindParent<AppShell>(this);
        if (shell is null) return;

        switch (target)
        {
            case MenuTarget.OptimizeBasic:
                shell.NavigateToOptimizeBasic();
                break;
            case MenuTarget.OptimizePro:
                shell.NavigateToOptimizePro();
                break;
            case MenuTarget.Mobile:
                shell.NavigateToMobile();
                break;
            case MenuTarget.Overlay:
                shell.NavigateToOverlay();
                break;
        }
    }

    private void ApplyCockpitSessionBusyUi(App app)
    {
        bool busyBasic = app.loadingBASIC;
        bool busyPro = app.loadingPRO;
        bool busyMobile = app.loadingMobile;

        // A pending autostart step locks its button without a spinner. Only a running step shows
        // the spinner.
        bool lockBasic = busyBasic || app.CockpitAutostartPendingBasic;
        bool lockPro = busyPro || app.CockpitAutostartPendingPro;
        bool lockMobile = busyMobile || app.CockpitAutostartPendingMobile;

        bool proIncluded = app.HasProCatalogAccess();

        ApplyBubbleBusy(
            OptimizeBasic_btn,
            OptimizeBasicBubbleHost,
            _optimizeBasicLoading,
            lockBasic,
            busyBasic,
            idleOpacity: 1.0);
        ApplyBubbleBusy(
            OptimizePro_btn,
            OptimizeProBubbleHost,
            _optimizeProLoading,
            lockPro,
            busyPro,
            idleOpacity: proIncluded ? 1.0 : 0.5);
        ApplyBubbleBusy(
            MobileServer_btn,
            MobileServerBubbleHost,
            _mobileServerLoading,
            lockMobile,
            busyMobile,
            idleOpacity: 1.0);

        string sessionText = BuildCockpitSessionStatusText(app);
        bool showSessionBanner = !string.IsNullOrWhiteSpace(sessionText);
        if (CockpitSessionStatusHost is not null)
            CockpitSessionStatusHost.Visibility = showSessionBanner ? Visibility.Visible : Visibility.Collapsed;
        if (CockpitSessionStatusText is not null && showSessionBanner)
            CockpitSessionStatusText.Text = sessionText;
        if (CockpitSessionStatusSpinner is not null)
            CockpitSessionStatusSpinner.Visibility = showSessionBanner ? Visibility.Visible : Visibility.Collapsed;

        bool nowSessionLoading = busyBasic || busyPro || busyMobile;
        _cockpitWasSessionLoading = nowSessionLoading;
    }

    private static string BuildCockpitSessionStatusText(App app)
    {
        // Only the exact "pl-PL" culture, in any case, gets the Polish fallback texts.
        bool isPl = string.Equals(app.language, "pl-PL", StringComparison.OrdinalIgnoreCase);

        // Only one running step is shown, in priority order: Basic, then PRO, then mobile, then
        // generic autostart.
        string? step = null;
        if (app.loadingBASIC && !string.IsNullOrWhiteSpace(app.optimizeBasicStepText))
            step = app.optimizeBasicStepText!.Trim();
        else if (app.loadingPRO && !string.IsNullOrWhiteSpace(app.optimizeProStepText))
            step = app.optimizeProStepText!.Trim();
        else if (app.loadingMobile)
            step = !string.IsNullOrWhiteSpace(app.optimizeMobileStepText)
                ? app.optimizeMobileStepText!.Trim()
                : (isPl ? "Uruchamianie serwera mobilnego…" : "Starting mobile server…");
        else if (app.CockpitAutostartSessionActive)
            step = isPl ? "Autostart w toku…" : "Autostart in progress…";

        // An empty string means no banner: nothing is running and no autostart session is active.
        if (string.IsNullOrWhiteSpace(step) && !app.CockpitAutostartSessionActive)
            return string.Empty;

        var queueParts = new System.Collections.Generic.List<string>();
        // Queued steps that are already running are left out of the "next" list.
        if (app.CockpitAutostartPendingBasic && !app.loadingBASIC)
            queueParts.Add("Basic");
        if (app.CockpitAutostartPendingPro && !app.loadingPRO)
            queueParts.Add("PRO");
       if (app.CockpitAutostartPendingMobile && !app.loadingMobile)
            queueParts.Add(isPl ? "serwer mobilny" : "mobile server");

        if (queueParts.Count == 0)
            return step ?? string.Empty;

        string nextLine = isPl
            ? "dalej: " + string.Join(", ", queueParts)
            : "next: " + string.Join(", ", queueParts);

        // When the autostart session is active with no step text, the line starts with a generic
        // "Autostart" prefix.
        if (string.IsNullOrWhiteSpace(step))
            return "Autostart - " + nextLine;

        return step + "  ·  " + nextLine;
    }

    private static void ApplyBubbleBusy(
        Button? button,
        Border? host,
        Microsoft.UI.Xaml.Controls.Image? loading,
        bool busy,
        bool showSpinner,
        double idleOpacity)
    {
        if (button is null) return;
        button.IsEnabled = !busy;
        // Locked buttons dim to 0.45 while running and 0.62 while only queued. When idle, PRO uses
        // 0.5 without catalog access.
        button.Opacity = busy
            ? (showSpinner ? 0.45 : 0.62)
            : idleOpacity;

        if (host is not null)
            host.Opacity = busy ? (showSpinner ? 0.55 : 0.72) : 1.0;

        if (loading is not null)
            loading.Visibility = showSpinner ? Visibility.Visible : Visibility.Collapsed;
    }

    private void EnsureFoundTimer()
    {
        if (_foundTimer is not null) return;
        _foundTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        // The found list, covers and launch commands are rebuilt every 45 s. Any failure is
        // swallowed by the loader.
        _foundTimer.Tick += async (_, _) => await LoadFoundGamesAsync();
        _foundTimer.Start();
    }

    private static GameCardItem? ParseHomeGameLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        string[] p = line.Split('|');
        // A line needs at least an id and a name. The third field feeds both the cover image and
        // the icon.
        if (p.Length < 2) return null;
        return new GameCardItem
        {
            Id = p[0],
            Name = p.Length > 1 ? p[1] : "",
            ImagePath = p.Length > 2 ? p[2] : "",
            IconPath = p.Length > 2 ? p[2] : "",
            Exe = p.Length > 3 ? p[3] : "",
            Functions = p.Length > 4 ? p[4] : "",
            PathNeed = p.Length > 5 ? p[5] : "",
            PathNeedSteam = p.Length > 6 ? p[6] : "",
        };
    }

    private void HomeFoundGamesHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        RelayoutFoundGames();
    }

    /// <summary>
    /// Lays the found game cards out from the <b>left</b> in an explicit Grid
    /// whose columns are re-resolved on resize. Card height follows a 16:9
    /// ratio of the column width. Cards beyond the shown count are collapsed;
    /// the leftover cards of a partial last row go into a nested Grid that
    /// spans the full width.
    /// </summary>
    private void RelayoutFoundGames()
    {
        if (_foundLayoutBusy || HomeFoundGamesHost is null || _foundCovers.Count == 0) return;
        // Padding is subtracted so the columns fill only the content area. A zero width before the
        // first measure skips the layout.
        double width = HomeFoundGamesHost.ActualWidth - HomeFoundGamesHost.Padding.Left - HomeFoundGamesHost.Padding.Right;
        if (width <= 0) return;

        const double gap = 10;
        int have = _foundCovers.Count;
        // This is how many 144-px cards plus 10-px gaps fit in the row. Example: width 800 gives
        // floor(810/154) = 5. The result is clamped to 1..8.
        int fit = (int)Math.Floor((width + gap) / (144 + gap));
        fit = Math.Clamp(fit, 1, 8);

        int np;
        int show;
        if (have <= fit)
        {
            np = Math.Max(1, have);
            show = have;
        }
        else
        {
            // With maxRows of 1, the number shown equals the column count, so the widest option
            // (fit) always wins. Example: have=12, fit=5 gives 5 columns, 5 cards shown, and the
            // other 7 collapsed.
            np = ChooseFoundWrapColumns(have, fit, 1);
            show = Math.Min(have, np);
        }

        // Cards that don't fill a whole row go into _foundLastRow instead of the main grid.
        int leftover = show % np;
        int mainCount = leftover == 0 ? show : show - leftover;
        int fullRows = np == 0 ? 0 : mainCount / np;
        // There is always at least one row, even when no card is shown.
        int totalRows = Math.Max(1, fullRows + (leftover > 0 ? 1 : 0));

        // Card height tracks the column width at 16:9.
        double tileHeight = Math.Max(48, (width - (gap * Math.Max(0, np - 1))) / Math.Max(1, np)) * 9.0 / 16.0;
        tileHeight = Math.Round(tileHeight);

        // Changing Children and definitions can raise SizeChanged again. This flag stops
        // RelayoutFoundGames from re-entering while the grid is half built.
        _foundLayoutBusy = true;
        try
        {
            // An element can have only one parent. Every tile and the nested row must be detached
            // before they are added back below.
            DetachFoundCovers();
            HomeFoundGamesHost.ColumnDefinitions.Clear();
            HomeFoundGamesHost.RowDefinitions.Clear();

            for (int c = 0; c < np; c++)
                HomeFoundGamesHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int r = 0; r < totalRows; r++)
                HomeFoundGamesHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (int i = 0; i < _foundCovers.Count; i++)
            {
                FrameworkElement host = _foundCovers[i];
                if (i >= show)
                {
                    host.Visibility = Visibility.Collapsed;
                    continue;
                }

                host.Visibility = Visibility.Visible;
                host.Height = tileHeight;
                host.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumnSpan(host, 1);
                Grid.SetRowSpan(host, 1);
                // Positions are reset first so collapsed tiles and leftover tiles don't keep a
                // stale row or column from an earlier layout.
                Grid.SetRow(host, 0);
                Grid.SetColumn(host, 0);

                // Tiles at or past mainCount are added only through _foundLastRow below.
                if (i < mainCount)
                {
                    Grid.SetColumn(host, i % np);
                    Grid.SetRow(host, i / np);
                    HomeFoundGamesHost.Children.Add(host);
                }
            }

            if (leftover > 0)
            {
                _foundLastRow.ColumnDefinitions.Clear();
                for (int c = 0; c < leftover; c++)
                    _foundLastRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                for (int c = 0; c < leftover; c++)
                {
                    FrameworkElement host = _foundCovers[mainCount + c];
                    Grid.SetColumn(host, c);
                    Grid.SetRow(host, 0);
                    _foundLastRow.Children.Add(host);
                }

                Grid.SetRow(_foundLastRow, fullRows);
                Grid.SetColumn(_foundLastRow, 0);
                // The nested grid spans every main column so its leftover cards share the full
                // width.
                Grid.SetColumnSpan(_foundLastRow, np);
                HomeFoundGamesHost.Children.Add(_foundLastRow);
            }
        }
        finally
        {
            _foundLayoutBusy = false;
        }
    }

    /// <summary>
    /// Pick the wrap column count: most cards shown (show=min(have,cols*maxRows)),
    /// then fewest empty cells in the last row, then more columns.
    /// </summary>
    private static int ChooseFoundWrapColumns(int have, int fit, int maxRows)
    {
        fit = Math.Max(1, fit);

        int bestCols = fit;
        int bestShow = Math.Min(have, fit * maxRows);
        int bestEmpty = FoundLastRowEmpty(bestShow, bestCols);

        for (int cols = fit; cols >= 1; cols--)
        {
            int show = Math.Min(have, cols * maxRows);
            int empty = FoundLastRowEmpty(show, cols);

            bool better = show > bestShow
                || (show == bestShow && empty < bestEmpty)
                || (show == bestShow && empty == bestEmpty && cols > bestCols);

            if (better)
            {
                bestCols = cols;
                bestShow = show;
                bestEmpty = empty;
            }
        }

        return bestCols;
    }

    private static int FoundLastRowEmpty(int show, int cols)
    {
        // Zero columns count as no empty cells, which keeps the modulo below safe.
        if (cols <= 0) return 0;
        int left = show % cols;
        return left == 0 ? 0 : cols - left;
    }

    private void DetachFoundCovers()
    {
        foreach (FrameworkElement tile in _foundCovers)
        {
            if (tile.Parent is Panel p)
                p.Children.Remove(tile);
        }

        if (_foundLastRow.Parent is Panel last)
            last.Children.Remove(_foundLastRow);

        // The nested grid is emptied so its children can be re-added to it on the next layout.
        _foundLastRow.Children.Clear();
        _foundLastRow.ColumnDefinitions.Clear();
        Grid.SetColumnSpan(_foundLastRow, 1);
    }

    private static double CoverCornerRadius()
    {
        // A missing or non-CornerRadius resource falls back to a 10 px radius.
        object? resource = Application.Current?.Resources["SwRadiusS"];
        if (resource is CornerRadius cr)
            return cr.TopLeft;
        return 10;
    }

    private static List<RecentLaunch> ReadRecentLaunches()
    {
        var rows = new List<RecentLaunch>();
        string name = "lastrungamesnew.txt";
        if (!lanneren.Engine.Management.TempDataVault.IsInitialized ||
            !lanneren.Engine.Management.TempDataVault.EntryExists(name)) return rows;
        // Latest launch first (file order is oldest→newest).
        string[] fileLines = lanneren.Engine.Management.TempDataVault.ReadLines(name);
        // Walking the file backwards puts the newest launch at index 0. The first-wins maps built
        // from this list therefore keep the latest entry for each key.
        for (int i = fileLines.Length - 1; i >= 0; i--)
        {
            string l = fileLines[i];
            string[] p = l.Split('|');
            if (p.Length >= 3)
            {
                string exe = "";
                string cmd;
                if (p.Length >= 4)
                {
                    exe = p[2].Trim();
                    // With four or more fields, p[2] is the exe and the command may itself contain
                    // '|', so the rest is joined back together. The three-field form has no exe.
                    cmd = string.Join("|", p.Skip(3));
                }
                else
                    cmd = p[2];

                rows.Add(new RecentLaunch(p[0].Trim(), p[1].Trim(), exe, cmd.Trim()));
            }
        }
        return rows;
    }

    private static List<GameCardItem> OrderFoundByRecent(
        List<GameCardItem> installed,
        List<RecentLaunch> recent)
    {
        var byId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var byExe = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < recent.Count; i++)
        {
            if (recent[i].Id.Length > 0 && !byId.ContainsKey(recent[i].Id))
                byId[recent[i].Id] = i;
            if (recent[i].Name.Length > 0 && !byName.ContainsKey(recent[i].Name))
                byName[recent[i].Name] = i;
            string stem = ExeToken(recent[i].Exe);
            if (stem.Length > 0 && !byExe.ContainsKey(stem)) byExe[stem] = i;
            // The recorded name is also indexed as an exe token, so a game whose exe stem matches
            // a launch name can rank by it.
            string cmdStem = ExeToken(recent[i].Name);
            if (cmdStem.Length > 0 && !byExe.ContainsKey(cmdStem)) byExe[cmdStem] = i;
        }

        // Games are sorted by recent-play rank, and ties keep their order from the scan file.
        return installed
            .Select((GameCardItem game, int index) =>
                (game, index, rank: ScanOrderRecentRank(game, byId, byName, byExe, index)))
            .OrderBy(row => row.rank)
            .ThenBy(row => row.index)
            .Select(row => row.game)
            .ToList();
    }

    private static Dictionary<string, string> RecentLaunchCommands(List<RecentLaunch> recent)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in recent)
        {
            if (!IsLaunchCommand(row.Command)) continue;
            // Rows arrive newest first, so the first command per id or name is the latest one.
            // Rows whose command is not launchable are skipped.
            if (row.Id.Length > 0 && !map.ContainsKey("id:" + row.Id))
                map["id:" + row.Id] = row.Command;
            if (row.Name.Length > 0 && !map.ContainsKey("name:" + row.Name))
                map["name:" + row.Name] = row.Command;
        }
        return map;
    }

    private static string LookupLaunch(
        Dictionary<string, string> map,
        GameCardItem game)
    {
        if (!string.IsNullOrWhiteSpace(game.Id) &&
            map.TryGetValue("id:" + game.Id, out string? byId))
            return byId;
        if (!string.IsNullOrWhiteSpace(game.Name) &&
            map.TryGetValue("name:" + game.Name, out string? byName))
            return byName;
        return "";
    }

    private static string ExeToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        string p = value.Trim();
        // Path.GetFileName can throw on invalid path characters. In that case the trimmed value is
        // used as it is.
        try { p = Path.GetFileName(p); } catch { }
        // The comparison is case-insensitive, so "Game.EXE" and "game" give the same token.
        if (p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            p = p[..^4];
        return p;
    }

    private static bool IsLaunchCommand(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return false;
        string c = command.Trim();
        // A command counts as launchable if it uses the SHELL| form or a URI scheme, or if it
        // names an existing file.
        if (c.StartsWith("SHELL|", StringComparison.OrdinalIgnoreCase)) return true;
        if (c.Contains("://", StringComparison.Ordinal)) return true;
        if (File.Exists(c)) return true;
        int end = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // This handles quoted paths with arguments: text up to ".exe" is trimmed of quotes and
        // checked on disk.
        if (end > 0 && File.Exists(c[..(end + 4)].Trim().Trim('"'))) return true;
        return false;
    }

#if HOME_SCRIPTSCAN_GENERATION // stays out: its launch-path scan half exists nowhere (InstalledGameProcessScan and its risk-games PowerShell script, Powerscript, DataVaultPaths, HomeStatusLogPoll, GameVaultRunStore); HomeView.Members resolves from the scanned exe alone
    /// <summary>
    /// Fills in a launch path for found games that have no recorded launch
    /// command, so their cards can still start the game.
    /// </summary>
    private async Task ResolveMissingLaunchAsync(
        List<GameCardItem> found,
        Dictionary<string, string> known)
    {
        if (found.Count == 0) return;
        // These are keys of games that have neither an id nor a name command in the map. Games
        // with no id and no name can't be keyed and are skipped.
        var unknown = found
            .Where(g => LookupLaunch(known, g).Length == 0)
            .Select(FoundKey)
            .Where(k => k.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (unknown.Count == 0) return;

        string? legacy = null;
        string? resolved = null;
        try
        {
            var task = Task.Run(() =>
            {
                string scriptPath = InstalledGameProcessScan.GetRiskGamesScriptPath();
                string raw = Powerscript.ScriptMethodWinGet(scriptPath).GetAwaiter().GetResult();
                return InstalledGameProcessScan.ExtractRiskGamesBlock(
                    InstalledGameProcessScan.SanitizeRiskGamesPowerShellOutput(raw));
            });
            // The scan gets at most 4 seconds. Its result is used only if it has already completed
            // successfully; otherwise the legacy file is tried.
            await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(4)));
            resolved = task.IsCompletedSuccessfully ? task.Result : null;
        }
        catch
        {
        }
        // The legacy list is read only when the script gave nothing usable.
        if (string.IsNullOrWhiteSpace(resolved))
        {
            string legacyPath = DataVaultPaths.ForName("legacy_games.txt");
            legacy = File.Exists(legacyPath) ? File.ReadAllText(legacyPath) : null;
        }
        foreach (var game in found)
        {
            var key = FoundKey(game);
            if (key.Length == 0 || !unknown.Contains(key)) continue;

            // The exe is chosen in this order: the script's advertised path, then the scanned Exe,
            // then the legacy list. Any candidate that doesn't exist on disk is skipped.
            string? exe = InstalledGameProcessScan.ResolveAdvertisedExePath(game, resolved);
            if (string.IsNullOrWhiteSpace(exe)) exe = game.Exe;
            if (string.IsNullOrWhiteSpace(exe) && !string.IsNullOrWhiteSpace(legacy))
                exe = HomeStatusLogPoll.FindLegacyExePath(legacy, game.Name);
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                continue;

            foreach (var id in GameVaultRunStore.GetLaunchRecordIdsForGame(game.Id, game.Name))
                GameVaultRunStore.TryStamp(id, exe);
            // FoundKey uses the same "id:"/"name:" form as the command map, so LookupLaunch finds
            // the resolved exe for this tile.
            known[key] = exe;
        }
    }
#endif

    private static string FoundKey(GameCardItem game)
    {
        // The id takes priority over the name. An empty result means the game can't be keyed for
        // covers or launches.
        if (!string.IsNullOrWhiteSpace(game.Id)) return "id:" + game.Id;
        if (!string.IsNullOrWhiteSpace(game.Name)) return "name:" + game.Name;
        return "";
    }
}
