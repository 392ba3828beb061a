using System.IO;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views
{
    /// <summary>The games page members its CS2 config, Minecraft, game mods and FiveM loaders call.</summary>
    public sealed partial class OptimizeGamesV
    {
        /// <summary>The game's mod list: the page's mods panel.</summary>
        private GameModOptions? ModOptions => func_gamemods_modlist is null ? null : new GameModOptions(func_gamemods_modlist);

        private GameModOptions? ModProgress => ModOptions;

        /// <summary>The FiveM list.</summary>
        private ListView? FiveM => FiveMLv;

        /// <summary>The FiveM install line: its count text is the info bar's message, its action label the title.</summary>
        private FiveMModsLine? FiMods => FiModsLabel is null ? null : new FiveMModsLine(FiModsLabel);

        internal sealed class FiveMModsLine
        {
            private readonly InfoBar _bar;

            internal FiveMModsLine(InfoBar bar) => _bar = bar;

            public string Text { get => _bar.Message; set => _bar.Message = value; }

            public object Content { get => _bar.Title; set => _bar.Title = value?.ToString() ?? ""; }
        }

        /// <summary>Launch options to leave out for the game; none is set on this page.</summary>
        private string? _launch_options_skip;

        /// <summary>Keeps the launch options to leave out for the game (setting "LaunchOptionsSkip_&lt;game&gt;").</summary>
        private Task SaveLaunchOptionsSkipAsync(string gameName, string skip)
        {
            AppCurrent?.SettingStringSave("LaunchOptionsSkip_" + gameName, skip ?? "");
            return Task.CompletedTask;
        }

        /// <summary>The CS2 network rate (cl_updaterate of the user config), shown and cached.</summary>
        private Task CheckCs2Hz()
        {
            var m = Regex.Match(Cs2EditorText() ?? "", @"(?im)^\s*cl_updaterate\s+""?(\d+)");
            if (!m.Success) return Task.CompletedTask;
            App.CachedCs2Hz = m.Groups[1].Value;
            SetCs2Status((IsPl() ? "Aktualny parametr sieci (Hz): " : "Current network rate (Hz): ") + App.CachedCs2Hz);
            return Task.CompletedTask;
        }

        /// <summary>The game's first optimize screen: for Minecraft, the loader and mods install.</summary>
        private Task ShowFirstRunScreenAsync(string kind)
        {
            if (kind == "minecraft") OptimizeMCBtnClick(this, new RoutedEventArgs());
            return Task.CompletedTask;
        }

        private void ShowOptimizedHint() => SetVis(McOptimizeHint, true);

        private void UpdateProfileMenuReadyHint(int count)
            => SetActionStatus(L("Gotowych optymalizacji: {0}", "Optimizations ready: {0}", count));

        /// <summary>
        /// FiveM data.txt lines into list entries: "{key}" lines (with %variables% filled in) become
        /// one entry a key, on when the command line named it; a key listed again counts a repeat.
        /// </summary>
        private void readLines(Dictionary<string, string> vars, List<string> lines, HashSet<string> onKeys, List<FiveMItemVM> items, ref bool repetitions, string[] pattern)
        {
            foreach (var raw in lines)
            {
                string line = Regex.Replace(raw, "%([^%]+)%", m => vars.TryGetValue(m.Groups[1].Value.Trim().ToLowerInvariant(), out var v) ? v : m.Value);
                var key = Regex.Match(line, @"{([^}]+)}");
                if (!key.Success) continue;
                string k = key.Groups[1].Value.Trim();
                var item = items.FirstOrDefault(i => equalsCaseInsens(i.Key, k));
                if (item != null) { item.m_reps++; repetitions = true; continue; }
                string desc = raw.Contains("//") ? raw.Substring(raw.IndexOf("//", StringComparison.Ordinal) + 2).Trim() : "";
                items.Add(new FiveMItemVM { Key = k, Name = ApplyFiveMDataLabel(k, desc), Installed = onKeys.Contains(k), m_reps = 1 });
            }
        }

        /// <summary>A data.txt group is FiveM's unless it names another game ("game/..." keys).</summary>
        private static bool FiveMGroupBelongsToGame(string groupKey)
            => !string.IsNullOrWhiteSpace(groupKey) && !groupKey.Contains('/');

        /// <summary>The spellings one option is stored under: as written and with '_' for spaces.</summary>
        private static IEnumerable<string> ResolveFiveMAppKeys(string group, string option)
            => new[] { option, option?.Replace(' ', '_') }.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase)!;

        private static IEnumerable<string> ResolveFiveMEquivalentKeys(string group, string option)
            => ResolveFiveMAppKeys(group, option).Append(ModSelectionCodec.CanonicalizeOptimizeId(option)).Distinct(StringComparer.OrdinalIgnoreCase);

        private string FiveMFolder => !string.IsNullOrWhiteSpace(AppCurrent?.Fivem_path) ? AppCurrent!.Fivem_path : FindGames.GetGamePath("FiveM");

        /// <summary>The option's version from its stamp in the FiveM folder.</summary>
        private bool TryGetBestNumberedAppVersion(string group, string option, out string version)
        {
            version = "";
            string folder = FiveMFolder;
            return !string.IsNullOrWhiteSpace(folder) && NumberedVersionStamp.TryReadVersion(FindGames.GetOptimizeStampFile(folder, option), out version);
        }

        /// <summary>A group's version: the stamp's number (1 when it is none).</summary>
        private static int GetFiveMGroupVersion(string group, string option, string version)
            => int.TryParse(version, out int v) && v > 0 ? v : 1;

        /// <summary>Makes the group's options one choice: exclusive, each on by its install key.</summary>
        private static void BuildFiveMExclusiveOptions(FiveMModGroup group, HashSet<string> installed)
        {
            foreach (var o in group.Options)
            {
                o.IsMutuallyExclusive = true;
                if (!o.Installed) o.Installed = installed.Contains(GetFiveMOptionInstallKey(group, o));
            }
        }

        /// <summary>How many of the group's options are among the installed keys.</summary>
        private int CountFiveMInstalledFiles(string groupKey)
            => _fivemInstalledKeys.Count(k => equalsCaseInsens(k, groupKey)
                || k.StartsWith(groupKey + "\u001F", StringComparison.OrdinalIgnoreCase)
                || k.StartsWith(groupKey + ":", StringComparison.OrdinalIgnoreCase));

        /// <summary>A leftover option found on disk that the installed keys do not have.</summary>
        private static bool FiveMGroupHasMissingFileForInstalledOption(FiveMModGroup group)
            => group.Options.Any(o => o.IsSmoothLeftoverInstalledOption && !o.Installed);

        private int GetLocalFiveMWorkTotal() => _fivemInstalledKeys.Count;

        /// <summary>Drops leftover markers for options the data file lists already.</summary>
        private static void RemovePhantomAddonMarkers(FiveMModGroup group)
            => group.Options.RemoveAll(o => o.IsSmoothLeftoverInstalledOption
                && group.Options.Any(x => !ReferenceEquals(x, o) && !x.IsSmoothLeftoverInstalledOption && equalsCaseInsens(x.OptionKey, o.OptionKey)));
    }
}
