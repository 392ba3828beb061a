using System.Text.Json;
using lanneren.Core;

namespace lanneren.Engine;

/// <summary>
/// The program's NVIDIA driver profile settings (NVIDIA Control Panel / Profile Inspector options
/// a catalog entry carries as "nvidiacp" functions): apply a preset, back up and restore the
/// current settings.
/// STAND-IN for the driver call: the NVIDIA driver settings API cannot be had here, so the
/// "driver write" stores the applied settings in nvidia-cp\current.json under the app folder; that
/// file is what backup (copy to backup.json) and restore (copy back) work on, for real.
/// </summary>
public sealed class NvidiaControlPanel
{
    /// <summary>The catalog function token that marks an entry with NVIDIA profile settings.</summary>
    private const string Token = "nvidiacp";

    /// <summary>One value per setting, as the catalog and the page write them ("off" = leave it).</summary>
    public sealed class PresetOptions
    {
        public string Power { get; set; } = "";
        public string TexFilter { get; set; } = "";
        public string Threaded { get; set; } = "";
        public string PreRender { get; set; } = "";
        public string Vsync { get; set; } = "";
        public string LodBias { get; set; } = "";
        public string LowLatency { get; set; } = "";
    }

    private static string Dir => Path.Combine(AppPaths.Root, "nvidia-cp");
    private static string CurrentFile => Path.Combine(Dir, "current.json");
    private static string BackupFile => Path.Combine(Dir, "backup.json");
    private static string UserOwnedFile => Path.Combine(Dir, "user-owned");

    public static bool IsNvidiaGpu() => GpuDisplayPicker.IsNvidia(HwProfile.Current.GpuName);

    /// <summary>True when the ';' function list holds the "nvidiacp" token (alone or with its settings, "nvidiacp_power=1").</summary>
    public static bool HasNvidiaCpToken(string functions) =>
        Tokens(functions).Any(t => t.StartsWith(Token, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The settings in a ';' function list: "nvidiacp_&lt;setting&gt;=&lt;value&gt;" (power, texfilter, threaded,
    /// prerender, vsync, lodbias, lowlatency); a setting not named stays "".
    /// </summary>
    public static PresetOptions ParseOptionsFromFunctions(string functions)
    {
        var o = new PresetOptions();
        foreach (var t in Tokens(functions))
        {
            int eq = t.IndexOf('=');
            if (eq < 0 || !t.StartsWith(Token + "_", StringComparison.OrdinalIgnoreCase)) continue;
            string value = t[(eq + 1)..].Trim();
            switch (t[(Token.Length + 1)..eq].Trim().ToLowerInvariant())
            {
                case "power": o.Power = value; break;
                case "texfilter": o.TexFilter = value; break;
                case "threaded": o.Threaded = value; break;
                case "prerender": o.PreRender = value; break;
                case "vsync": o.Vsync = value; break;
                case "lodbias": o.LodBias = value; break;
                case "lowlatency": o.LowLatency = value; break;
            }
        }
        return o;
    }

    private static IEnumerable<string> Tokens(string functions) =>
        (functions ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Writes the preset's settings ("off" ones left out) to the driver (stand-in: current.json). npiVersion names the Profile Inspector build the real write would use.</summary>
    public Task<bool> ApplyPresetAsync(PresetOptions options, string? npiVersion) => Task.Run(() =>
    {
        if (options == null || !IsNvidiaGpu()) return false;
        try
        {
            var settings = ReadCurrent();
            void Set(string key, string value)
            {
                if (string.IsNullOrEmpty(value) || value == "off" || value == "-") settings.Remove(key);
                else settings[key] = value;
            }
            Set("power", options.Power); Set("texfilter", options.TexFilter); Set("threaded", options.Threaded);
            Set("prerender", options.PreRender); Set("vsync", options.Vsync); Set("lodbias", options.LodBias);
            Set("lowlatency", options.LowLatency);
            Directory.CreateDirectory(Dir);
            File.WriteAllText(CurrentFile, JsonSerializer.Serialize(settings));
            return true;
        }
        catch (Exception ex) { CrashProbe.Fail("NvidiaControlPanel.ApplyPreset", ex); return false; }
    });

    /// <summary>Saves the current settings as the backup (an empty set when nothing was written yet).</summary>
    public Task<bool> BackupCurrentAsync(string? npiVersion) => Task.Run(() =>
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(BackupFile, JsonSerializer.Serialize(ReadCurrent()));
            return true;
        }
        catch (Exception ex) { CrashProbe.Fail("NvidiaControlPanel.Backup", ex); return false; }
    });

    /// <summary>Puts the backup's settings back; false without a backup.</summary>
    public Task<bool> RestoreBackupAsync(string? npiVersion) => Task.Run(() =>
    {
        if (!HasBackup()) return false;
        try
        {
            File.Copy(BackupFile, CurrentFile, overwrite: true);
            return true;
        }
        catch (Exception ex) { CrashProbe.Fail("NvidiaControlPanel.Restore", ex); return false; }
    });

    public bool HasBackup() => File.Exists(BackupFile);

    /// <summary>Marks the profile as set by the user on the page (a marker file beside the settings).</summary>
    public void MarkUserOwned()
    {
        try { Directory.CreateDirectory(Dir); File.WriteAllText(UserOwnedFile, DateTime.UtcNow.ToString("o")); }
        catch (Exception ex) { CrashProbe.Fail("NvidiaControlPanel.MarkUserOwned", ex); }
    }

    private static Dictionary<string, string> ReadCurrent()
    {
        try
        {
            if (File.Exists(CurrentFile))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(CurrentFile)) ?? new();
        }
        catch (JsonException) { }
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
