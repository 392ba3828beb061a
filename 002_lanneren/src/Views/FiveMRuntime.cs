using System.IO;
using System.Text.RegularExpressions;

// The add-on runtime pieces the games page's CS2 config, game mods and FiveM list loaders call
// (OptimizeGamesV.Cs2AndMinecraft.cs). Small: only what those loaders call.
namespace lanneren.Views
{
    internal static class FindGames
    {
        /// <summary>The game's install folder from the installed-games search; "" when not found.</summary>
        public static string GetInstallLocation(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            string path = new lanneren.Engine.optimizeGames().FindPathIfGameIsInstalled(name);
            return string.IsNullOrWhiteSpace(path) || path == "no" || path.Contains("SHELL|", StringComparison.OrdinalIgnoreCase) ? "" : path;
        }

        public static string GetGamePath(string name) => GetInstallLocation(name);

        /// <summary>The profile the game's mod menu is kept under: the game's name as one file-name segment.</summary>
        public static string GetProfile(string gameName)
            => string.Concat((gameName ?? "").Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

        /// <summary>An add-on's install record (Args: its state text).</summary>
        public sealed class AddonInstallCheck
        {
            public string Args { get; init; } = "";
        }

        /// <summary>
        /// What the add-on runtime recorded for a key. No add-on runtime in the sources writes such
        /// records, so none is known: Args is empty (the caller then goes by its own keys).
        /// </summary>
        public static AddonInstallCheck GetAddonInstallCheck(string key) => new();

        /// <summary>The version stamp file an optimization leaves in the game folder.</summary>
        public static string GetOptimizeStampFile(string gameFolder, string key)
            => Path.Combine(gameFolder ?? "", "lanneren_" + string.Concat((key ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".stamp");
    }

    /// <summary>The version stamps of installed FiveM optimizations (a stamp file holds the version text).</summary>
    internal static class NumberedVersionStamp
    {
        /// <summary>The numbered stamp ("paw") of the key in the game folder.</summary>
        public static bool TryReadPaw(string gameFolder, string key, out int paw)
        {
            paw = 0;
            return TryReadVersion(FindGames.GetOptimizeStampFile(gameFolder, key), out string text) && int.TryParse(text, out paw) && paw > 0;
        }

        public static bool TryReadVersion(string stampFile, out string version)
        {
            version = "";
            try
            {
                if (!File.Exists(stampFile)) return false;
                version = (File.ReadLines(stampFile).FirstOrDefault() ?? "").Trim();
                return version.Length > 0;
            }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// Whether an installed key is a stamp entry ("stamp:group:option") rather than an option;
        /// the page's installed keys hold options only, so this is false for them.
        /// </summary>
        public static bool TrySplitStampKey(string key, out string group, out string option)
        {
            group = option = "";
            var parts = (key ?? "").Split(':');
            if (parts.Length != 3 || !parts[0].Equals("stamp", StringComparison.OrdinalIgnoreCase)) return false;
            group = parts[1];
            option = parts[2];
            return true;
        }
    }

    internal static class RSPath
    {
        public static bool IsWindows => OperatingSystem.IsWindows();
    }

    /// <summary>The command line's "{...}" tokens: the FiveM options the app was started with.</summary>
    internal static class CommandLine
    {
        public static HashSet<string> GetFivemDataInBrackets()
            => new(Regex.Matches(Environment.CommandLine ?? "", @"{([^}]+)}").Select(m => m.Groups[1].Value.Trim()), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>One FiveM data.txt entry in the list: its key, label, whether it is on, how often it is listed.</summary>
    public sealed class FiveMItemVM
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Installed { get; set; }
        public int m_reps;

        public override string ToString() => Name;
    }

    internal static class ModSelectionCodec
    {
        /// <summary>An option id as stored: trimmed, lower case, '_' for spaces.</summary>
        public static string CanonicalizeOptimizeId(string id) => (id ?? "").Trim().Replace(' ', '_').ToLowerInvariant();
    }

    /// <summary>
    /// The CS2 config picture beside the editor. No renderer for it is in the sources, so there is
    /// no picture (empty bytes; the page then shows the editor alone).
    /// </summary>
    internal static class Cs2ConfigPreview
    {
        public static byte[] Render(string content) => Array.Empty<byte>();
    }

    /// <summary>One mod of a game's mod menu.</summary>
    public sealed class GameModEntry
    {
        public string id { get; set; } = "";
        public string name { get; set; } = "";
        public string ini { get; set; } = "";
        public string file { get; set; } = "";
        public string reg_file { get; set; } = "";
        public string reg_key { get; set; } = "";
        public string template { get; set; } = "";
    }

    /// <summary>
    /// The game mod menu's data: the mods manifest (scripts\mods.json: a list of GameModEntry with a
    /// "game" id) and the saved picks (setting "Mods_&lt;game&gt;", ids split by ';').
    /// </summary>
    internal static class ModRuntime
    {
        private static List<(string Game, GameModEntry Mod)> _manifest = new();

        public static int ModMenuRevisionBump { get; set; }

        public static string GameInfoText => lanneren.Core.LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal)
            ? "Wybierz optymalizacje do zainstalowania." : "Pick the optimizations to install.";

        public static void EnsureManifest(string scriptsDir)
        {
            var list = new List<(string, GameModEntry)>();
            try
            {
                string file = Path.Combine(scriptsDir ?? "", "mods.json");
                if (File.Exists(file))
                    foreach (var o in Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(file)).OfType<Newtonsoft.Json.Linq.JObject>())
                        list.Add(((string?)o["game"] ?? "", o.ToObject<GameModEntry>() ?? new GameModEntry()));
            }
            catch (Exception ex) when (ex is IOException or Newtonsoft.Json.JsonException) { }
            _manifest = list;
        }

        public static List<GameModEntry> GameGroups(string gameId, string gameName)
            => _manifest.Where(m => string.Equals(m.Game, gameId, StringComparison.OrdinalIgnoreCase) || string.Equals(m.Game, gameName, StringComparison.OrdinalIgnoreCase)).Select(m => m.Mod).ToList();

        public static IEnumerable<string> SelectedIds(string gameName)
            => ((Microsoft.UI.Xaml.Application.Current as App)?.SettingStringRead("Mods_" + gameName, "") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>The mod template the game's own package uses: its id.</summary>
        public static string GameTemplateId(string gameId) => gameId ?? "";
    }

    internal static class ModMenuUi
    {
        /// <summary>Keeps the mod menu's revision for the profile (setting "&lt;menu&gt;_rev"), raised by the bump.</summary>
        public static void ApplyRevisionForProfile(App app, string profile, string menu, int bump)
        {
            string key = menu + "_rev" + (string.IsNullOrEmpty(profile) ? "" : "_" + profile);
            int rev = int.TryParse(app.SettingStringRead(key, "0"), out var r) ? r : 0;
            if (bump > 0) app.SettingStringSave(key, (rev + bump).ToString());
        }
    }

    /// <summary>
    /// The game's mod list in the page's mods panel: one check box a mod (checked when picked or
    /// installed) and the hint line under them.
    /// </summary>
    internal sealed class GameModOptions
    {
        private readonly Microsoft.UI.Xaml.Controls.StackPanel _panel;

        internal GameModOptions(Microsoft.UI.Xaml.Controls.StackPanel panel) => _panel = panel;

        public void SetAll(int done, int total, string text)
        {
            if (total > 0 || !string.IsNullOrEmpty(text))
                _panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = total > 0 ? $"{text} {done}/{total}".Trim() : text });
        }

        public void SetModel(List<GameModEntry> mods, Dictionary<string, int> repCount, List<string> saved, Dictionary<string, string> installed,
            int groupCount, Dictionary<string, int> fileRepCount, string hint, Dictionary<string, string> fileKey, int installedFileSets)
        {
            _panel.Children.Clear();
            foreach (var m in mods)
                _panel.Children.Add(new Microsoft.UI.Xaml.Controls.CheckBox
                {
                    Content = string.IsNullOrWhiteSpace(m.name) ? m.id : m.name,
                    IsChecked = saved.Contains(m.id, StringComparer.OrdinalIgnoreCase) || installed.ContainsKey(m.id),
                });
            if (!string.IsNullOrWhiteSpace(hint))
                _panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = hint, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
        }
    }
}
