using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using lanneren.Services.Bench;

namespace lanneren.Services.Config;

/// <summary>Where a background program stands for the run.</summary>
public enum BgGroup { Tools, Protected, Consider }

/// <summary>A background program seen at diagnosis time, with its memory and CPU use.</summary>
public sealed class BgProcess
{
    public string Name { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>What it is (the file description when it differs from the title).</summary>
    public string What { get; init; } = "";
    public string Label => Title;
    public int MemMb { get; init; }
    public double CpuPct { get; init; }
    public BgGroup Group { get; init; }
}

/// <summary>A background program offered for the pause list: already on it, covered by the catalog,
/// suggested by default, and the reason it was found (cfg_pre_why_&lt;Reason&gt;).</summary>
public sealed record BgPick(BgProcess P, bool OnList, bool Catalog, bool Default, string Reason);

/// <summary>One precheck tip: a setting, how it stands now, the recommended value and why.</summary>
public sealed record PcTip(string Title, string Current, string Recommended, string Why, TipLevel Level);

/// <summary>
/// What the configurator knows about this PC before a run: licence, CPU, GPU, RAM (and its slots),
/// laptop and power state, Windows, the Bench add-on and the background programs.
/// </summary>
internal sealed class ConfigDiagnosis
{
    /// <summary>Oldest Bench version the configurator drives.</summary>
    internal const string MinBenchVersion = "0.1.2";

    public bool Pro { get; init; }
    public string Cpu { get; init; } = "";
    public int Cores { get; init; }
    public int Threads { get; init; }
    public string Gpu { get; init; } = "";
    public int RamGb { get; init; }
    public RamLayout? Ram { get; init; }
    public bool Laptop { get; init; }
    public bool OnBattery { get; init; }
    public string Windows { get; init; } = "";
    public bool BenchInstalled { get; init; }
    public string BenchVersion { get; init; } = "";
    /// <summary>Installed and at least the version the configurator needs.</summary>
    public bool BenchLive { get; init; }
    public List<BgProcess> Background { get; init; } = new();

    // Security software stays running; capture and voice tools are what the player keeps open.
    private static readonly string[] ProtectedNames = { "MsMpEng", "NisSrv", "SecurityHealthService", "avp", "avgsvc", "AvastSvc", "bdagent", "ekrn", "mbamservice", "vgc", "vgtray", "EasyAntiCheat", "BEService", "FACEIT" };
    private static readonly string[] ToolNames = { "obs64", "obs32", "Streamlabs OBS", "Discord", "steam", "EpicGamesLauncher", "Battle.net", "nvcontainer", "RTSS", "MSIAfterburner" };
    private static readonly string[] SystemNames = { "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost", "fontdrvhost", "dwm", "explorer", "sihost", "ctfmon", "taskhostw", "RuntimeBroker", "SearchHost", "StartMenuExperienceHost", "ShellExperienceHost", "TextInputHost", "conhost", "dllhost", "audiodg", "spoolsv", "WmiPrvSE", "Memory Compression", "LanneRen", "LanneRen.Bench" };

    /// <summary>Reads the PC (takes about a second for the CPU sample of the background programs).</summary>
    public static ConfigDiagnosis Run()
    {
        var (cpu, cores) = ReadCpu();
        var inst = BenchInstaller.Installed;
        string ver = inst?.Version ?? "";
        bool live = inst != null && (inst.Dev || BenchInstaller.CompareVersions(ver, Configurator.MinBench ?? MinBenchVersion) >= 0);
        PowerState(out bool laptop, out bool battery);
        bool pro = false;
        try { pro = (Microsoft.UI.Xaml.Application.Current as App)?.HasProCatalogAccess() == true; } catch { }
        var ram = ConfigRamSlots.Read();
        return new ConfigDiagnosis
        {
            Pro = pro,
            Cpu = cpu,
            Cores = cores,
            Threads = Environment.ProcessorCount,
            Gpu = ReadGpu(),
            RamGb = ReadRamGb(ram),
            Ram = ram,
            Laptop = laptop,
            OnBattery = battery,
            Windows = WindowsText(),
            BenchInstalled = inst != null,
            BenchVersion = ver,
            BenchLive = live,
            Background = ReadBackground(),
        };
    }

    private static (string, int) ReadCpu()
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Name, NumberOfCores FROM Win32_Processor");
            foreach (ManagementObject o in s.Get())
                using (o) return (Convert.ToString(o["Name"])?.Trim() ?? "", Convert.ToInt32(o["NumberOfCores"] ?? 0));
        }
        catch (Exception ex) { Debug.WriteLine($"[Config] cpu: {ex.Message}"); }
        return ("", 0);
    }

    private static string ReadGpu()
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
            var names = s.Get().Cast<ManagementObject>().Select(o => { using (o) return Convert.ToString(o["Name"])?.Trim() ?? ""; }).ToList();
            // The discrete card before the integrated one and the Basic Display Adapter.
            return names.FirstOrDefault(n => n.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || n.Contains("Radeon RX", StringComparison.OrdinalIgnoreCase) || n.Contains("Arc", StringComparison.OrdinalIgnoreCase))
                ?? names.FirstOrDefault(n => n.Length > 0 && !n.Contains("Basic", StringComparison.OrdinalIgnoreCase)) ?? "";
        }
        catch (Exception ex) { Debug.WriteLine($"[Config] gpu: {ex.Message}"); return ""; }
    }

    private static int ReadRamGb(RamLayout? ram)
    {
        long gb = ram?.Slots.Where(x => x.Filled).Sum(x => x.Gb) ?? 0;
        if (gb > 0) return (int)gb;
        try { return (int)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024)); }
        catch { return 0; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    /// <summary>A laptop is a machine with a battery (BatteryFlag 128 = none, 255 = unknown).</summary>
    private static void PowerState(out bool laptop, out bool battery)
    {
        laptop = battery = false;
        try
        {
            if (!GetSystemPowerStatus(out var s)) return;
            laptop = s.BatteryFlag != 128 && s.BatteryFlag != 255;
            battery = laptop && s.ACLineStatus == 0;
        }
        catch { }
    }

    private static string WindowsText()
    {
        var v = Environment.OSVersion.Version;
        return (v.Build >= 22000 ? "Windows 11" : "Windows 10") + " (" + v.Build.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>Programs running beside the game: two CPU-time samples one second apart.</summary>
    private static List<BgProcess> ReadBackground()
    {
        int me = Environment.ProcessId;
        var first = new Dictionary<int, TimeSpan>();
        foreach (var p in Process.GetProcesses())
            using (p)
                try { if (p.Id > 4 && p.Id != me && p.SessionId != 0) first[p.Id] = p.TotalProcessorTime; } catch { }
        Thread.Sleep(1000);
        var byName = new Dictionary<string, (string title, string what, long mem, double cpu)>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
            using (p)
                try
                {
                    if (!first.TryGetValue(p.Id, out var t0)) continue;
                    string name = p.ProcessName;
                    if (SystemNames.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                    double cpu = (p.TotalProcessorTime - t0).TotalMilliseconds / 10.0 / Environment.ProcessorCount;
                    long mem = p.WorkingSet64;
                    string what = "";
                    try { what = p.MainModule?.FileVersionInfo.FileDescription?.Trim() ?? ""; } catch { }
                    byName.TryGetValue(name, out var had);
                    byName[name] = (had.title ?? (what.Length > 0 ? what : name), had.what ?? what, had.mem + mem, had.cpu + cpu);
                }
                catch { }
        var list = new List<BgProcess>();
        foreach (var (name, v) in byName)
        {
            BgGroup? grp = ProtectedNames.Contains(name, StringComparer.OrdinalIgnoreCase) ? BgGroup.Protected
                : ToolNames.Contains(name, StringComparer.OrdinalIgnoreCase) ? BgGroup.Tools
                : v.mem >= 150L * 1024 * 1024 || v.cpu >= 1.0 ? BgGroup.Consider : null;
            if (grp == null) continue;
            list.Add(new BgProcess
            {
                Name = name, Title = v.title, What = string.Equals(v.what, v.title, StringComparison.Ordinal) ? "" : v.what,
                MemMb = (int)(v.mem / (1024 * 1024)), CpuPct = Math.Round(v.cpu, 1), Group = grp.Value,
            });
        }
        return list.OrderBy(b => b.Group).ThenByDescending(b => b.MemMb).ToList();
    }
}
