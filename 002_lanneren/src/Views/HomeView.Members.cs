using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Services;

namespace lanneren.Views;

// The cockpit's members its parts call that none of them holds.
public sealed partial class HomeView
{
    /// <summary>
    /// The health card's Run: the report's rows that start ticked (CockpitHealthService.Build) go
    /// through the shell's health run, one step after another; never while a run is going on.
    /// </summary>
    private async void PcHealthRun_Click(object sender, RoutedEventArgs e)
    {
        var picked = _health?.Actions.Where(a => a.DefaultChecked).ToList();
        if (picked is not { Count: > 0 } || App.ResolveMainWindow()?.AppShell is not { HealthRunActive: false }) return;
        await RunCockpitHealthActionsAsync(picked);
    }

    /// <summary>Rank of a found game by its latest launch: the smallest recent index matching its id, name or exe stem; unmatched games rank last.</summary>
    private static int ScanOrderRecentRank(GameCardItem game, Dictionary<string, int> byId,
        Dictionary<string, int> byName, Dictionary<string, int> byExe, int index)
    {
        int best = int.MaxValue;
        if (!string.IsNullOrEmpty(game.Id) && byId.TryGetValue(game.Id, out var r)) best = Math.Min(best, r);
        if (!string.IsNullOrEmpty(game.Name) && byName.TryGetValue(game.Name, out r)) best = Math.Min(best, r);
        var stem = ExeToken(game.Exe);
        if (stem.Length > 0 && byExe.TryGetValue(stem, out r)) best = Math.Min(best, r);
        return best;
    }

    /// <summary>
    /// Found games with no recorded launch command get their scanned exe as the command, when it
    /// exists on disk; the card's Start chip then carries it and shows, as BuildFoundCover sets it.
    /// </summary>
    private async Task ResolveMissingLaunchAsync(List<GameCardItem> found, Dictionary<string, string> known)
    {
        var resolved = await Task.Run(() =>
        {
            var list = new List<(string Key, string Exe)>();
            foreach (var game in found)
            {
                var key = FoundKey(game);
                if (key.Length == 0 || LookupLaunch(known, game).Length > 0) continue;
                if (!string.IsNullOrWhiteSpace(game.Exe) && File.Exists(game.Exe))
                    list.Add((key, game.Exe));
            }
            return list;
        }).ConfigureAwait(true);
        foreach (var (key, exe) in resolved)
        {
            if (!_foundLaunch.TryGetValue(key, out var start)) continue;
            start.Tag = exe;
            start.Visibility = IsLaunchCommand(exe) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>The cover plate shows the card's own banner, image or icon (a file or an address), the first one there is.</summary>
    private static Task FillCoverBannerAsync(FrameworkElement cover, GameCardItem game)
    {
        if (cover.Tag is not Image image) return Task.CompletedTask;
        foreach (var candidate in new[] { game.BannerPath, game.ImagePath, game.IconPath })
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            Uri? uri = null;
            if (candidate.Contains("://", StringComparison.Ordinal)) Uri.TryCreate(candidate, UriKind.Absolute, out uri);
            else if (File.Exists(candidate)) uri = new Uri(Path.GetFullPath(candidate));
            if (uri == null) continue;
            image.Source = new BitmapImage(uri);
            break;
        }
        return Task.CompletedTask;
    }

    /// <summary>Finds an installed PowerShell 7 (pwsh.exe) in its install folders or on the PATH.</summary>
    private static class PowerShellPrereqRouter
    {
        public static Task<bool> FindPowerShell7Async()
        {
            var candidates = new List<string>();
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                if (!string.IsNullOrEmpty(root)) candidates.Add(Path.Combine(root, "PowerShell", "7", "pwsh.exe"));
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                candidates.Add(Path.Combine(dir.Trim('"'), "pwsh.exe"));
            return Task.FromResult(candidates.Any(File.Exists));
        }
    }
}
