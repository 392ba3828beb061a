using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace lanneren.Engine;

/// <summary>
/// The Steam client options the Apps page offers for steam.exe (catalogue tokens "steam" /
/// "steam_*"): in-game overlay, GPU web views, H.264 hardware decoding, background shader
/// processing and downloads while playing. Overlay, shader and download switches are lines of each
/// Steam user's config\localconfig.vdf; GPU web views and H.264 are values under HKCU\Software\Valve\Steam.
/// </summary>
public static class SteamClientSettings
{
    private const string SteamKey = @"Software\Valve\Steam";
    private const string OverlayKey = "EnableGameOverlay";
    private const string ShaderKey = "EnableShaderBackgroundProcessing";
    private const string DownloadsKey = "AllowDownloadsDuringGameplay";
    private const string GpuWebKey = "GPUAccelWebViewsV3";
    private const string H264Key = "H264HWAccel";

    public sealed class State
    {
        public bool Installed { get; set; }
        public bool OverlayOff { get; set; }
        public bool GpuWebOff { get; set; }
        public bool H264Off { get; set; }
        public bool ShaderBackgroundOff { get; set; }
        public bool DownloadsWhilePlayingOff { get; set; }
    }

    public sealed class ApplyResult
    {
        public bool Ok { get; set; }
        public bool SteamMissing { get; set; }
        public bool SteamRunning { get; set; }
    }

    /// <summary>A catalogue Function list ("a;b;c") that names the Steam client options.</summary>
    public static bool HasToken(string functions)
    {
        foreach (var t in (functions ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (t.Equals("steam", StringComparison.OrdinalIgnoreCase) || t.StartsWith("steam_", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    public static bool IsInstalled() => SteamFolder().Length > 0;

    /// <summary>The options as Steam has them now; an option Steam never wrote counts as on (Steam's default).</summary>
    public static State Read()
    {
        var state = new State { Installed = IsInstalled() };
        if (!state.Installed) return state;
        var text = LocalConfigs().Select(p => { try { return File.ReadAllText(p); } catch { return ""; } }).FirstOrDefault(t => t.Length > 0) ?? "";
        state.OverlayOff = VdfValue(text, OverlayKey) == "0";
        state.ShaderBackgroundOff = VdfValue(text, ShaderKey) == "0";
        state.DownloadsWhilePlayingOff = VdfValue(text, DownloadsKey) == "0";
        state.GpuWebOff = RegistryValue(GpuWebKey) == 0;
        state.H264Off = RegistryValue(H264Key) == 0;
        return state;
    }

    /// <summary>Writes every option of <paramref name="state"/>; Steam reads them when it starts.</summary>
    public static ApplyResult Apply(State state)
    {
        var result = new ApplyResult { SteamRunning = Process.GetProcessesByName("steam").Length > 0 };
        if (!IsInstalled()) { result.SteamMissing = true; return result; }
        try
        {
            var configs = LocalConfigs().ToList();
            foreach (var path in configs)
            {
                var text = File.ReadAllText(path);
                text = SetVdfValue(text, OverlayKey, state.OverlayOff ? "0" : "1");
                text = SetVdfValue(text, ShaderKey, state.ShaderBackgroundOff ? "0" : "1");
                text = SetVdfValue(text, DownloadsKey, state.DownloadsWhilePlayingOff ? "0" : "1");
                File.WriteAllText(path, text);
            }
            using (var key = Registry.CurrentUser.CreateSubKey(SteamKey))
            {
                key.SetValue(GpuWebKey, state.GpuWebOff ? 0 : 1, RegistryValueKind.DWord);
                key.SetValue(H264Key, state.H264Off ? 0 : 1, RegistryValueKind.DWord);
            }
            result.Ok = configs.Count > 0;
        }
        catch { result.Ok = false; }
        return result;
    }

    private static string SteamFolder()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(SteamKey);
            if (key?.GetValue("SteamPath") is string p && Directory.Exists(p)) return Path.GetFullPath(p);
        }
        catch { }
        return "";
    }

    private static IEnumerable<string> LocalConfigs()
    {
        var userdata = Path.Combine(SteamFolder(), "userdata");
        if (!Directory.Exists(userdata)) yield break;
        foreach (var user in Directory.GetDirectories(userdata))
        {
            var path = Path.Combine(user, "config", "localconfig.vdf");
            if (File.Exists(path)) yield return path;
        }
    }

    private static int? RegistryValue(string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(SteamKey);
            return key?.GetValue(name) is int v ? v : null;
        }
        catch { return null; }
    }

    private static Regex Pair(string key) => new("\"" + Regex.Escape(key) + "\"\\s+\"(?<v>[^\"]*)\"", RegexOptions.IgnoreCase);

    private static string? VdfValue(string vdf, string key)
    {
        var m = Pair(key).Match(vdf);
        return m.Success ? m.Groups["v"].Value : null;
    }

    // Replaces the value where the key stands; a key Steam never wrote goes into the "system" block
    // (made at the top of the root block when it is missing).
    private static string SetVdfValue(string vdf, string key, string value)
    {
        var m = Pair(key).Match(vdf);
        if (m.Success)
            return vdf.Substring(0, m.Groups["v"].Index) + value + vdf.Substring(m.Groups["v"].Index + m.Groups["v"].Length);
        var line = "\t\t\"" + key + "\"\t\t\"" + value + "\"\n";
        var system = Regex.Match(vdf, "\"system\"\\s*\\{", RegexOptions.IgnoreCase);
        if (system.Success)
            return vdf.Insert(system.Index + system.Length, "\n" + line);
        int root = vdf.IndexOf('{');
        if (root < 0) return vdf;
        return vdf.Insert(root + 1, "\n\t\"system\"\n\t{\n" + line + "\t}\n");
    }
}
