using System.Management;

namespace lanneren.Engine;

/// <summary>
/// What this PC has (CPU, GPU, RAM, boot disk), read once through WMI; the PRO advice and the
/// configurator read it from <see cref="Current"/>.
/// </summary>
public sealed class HwProfile
{
    private static readonly Lazy<HwProfile> _current = new Lazy<HwProfile>(Read);

    public static HwProfile Current => _current.Value;

    public string CpuName { get; private init; } = "";
    public string GpuName { get; private init; } = "";
    public int Threads { get; private init; } = Math.Max(1, Environment.ProcessorCount);
    public int RamGb { get; private init; }
    public bool IgpuOnly { get; private init; }
    public bool BootHdd { get; private init; }

    /// <summary>A battery is present (laptop).</summary>
    public bool OnBattery { get; private init; }

    /// <summary>8 GB or less (0 = unknown counts as not low).</summary>
    public bool LowRam => RamGb > 0 && RamGb <= 8;

    public bool WeakCpu => Threads <= 4;

    /// <summary>A PC where turning the shell off during a session frees a noticeable share.</summary>
    public bool IsLeanForExplorer => LowRam || WeakCpu;

    public string Summary => string.IsNullOrWhiteSpace(CpuName) ? "" : $"{CpuName} ({Threads} threads)";

    private static HwProfile Read()
    {
        var gpus = Query("SELECT Name FROM Win32_VideoController", "Name");
        string ramBytes = Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", "TotalPhysicalMemory").FirstOrDefault() ?? "";
        int ramGb = ulong.TryParse(ramBytes, out var bytes) ? (int)Math.Round(bytes / 1073741824.0) : 0;
        return new HwProfile
        {
            CpuName = (Query("SELECT Name FROM Win32_Processor", "Name").FirstOrDefault() ?? "").Trim(),
            GpuName = gpus.FirstOrDefault(g => !IsIntegrated(g)) ?? gpus.FirstOrDefault() ?? "",
            RamGb = ramGb,
            IgpuOnly = gpus.Count > 0 && gpus.All(IsIntegrated),
            BootHdd = SystemDiskIsHdd(),
            OnBattery = Query("SELECT Name FROM Win32_Battery", "Name").Count > 0,
        };
    }

    private static bool IsIntegrated(string gpu)
    {
        if (string.IsNullOrWhiteSpace(gpu)) return true;
        if (gpu.Contains("Intel", StringComparison.OrdinalIgnoreCase))
            return !gpu.Contains("Arc", StringComparison.OrdinalIgnoreCase);
        // AMD APUs report "Radeon(TM) Graphics" or "Radeon Vega"; discrete cards carry a model (RX ...).
        return gpu.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
            && !gpu.Contains(" RX", StringComparison.OrdinalIgnoreCase)
            && !gpu.Contains("Pro W", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>MediaType 3 (HDD) of the physical disk holding the system drive.</summary>
    private static bool SystemDiskIsHdd()
    {
        string letter = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").TrimEnd('\\', ':');
        if (letter.Length != 1) return false;
        const string storage = @"root\Microsoft\Windows\Storage";
        string disk = Query($"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{letter[0]}'", "DiskNumber", storage).FirstOrDefault();
        if (string.IsNullOrEmpty(disk) || !int.TryParse(disk, out var number)) return false;
        string media = Query($"SELECT MediaType FROM MSFT_PhysicalDisk WHERE DeviceId = '{number}'", "MediaType", storage).FirstOrDefault();
        return media == "3";
    }

    private static List<string> Query(string wql, string property, string scope = @"root\CIMV2")
    {
        var values = new List<string>();
        if (!OperatingSystem.IsWindows()) return values;
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, wql);
            foreach (ManagementBaseObject row in searcher.Get())
            {
                using (row)
                {
                    var v = row[property]?.ToString();
                    if (!string.IsNullOrWhiteSpace(v)) values.Add(v);
                }
            }
        }
        catch (ManagementException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        catch (UnauthorizedAccessException) { }
        return values;
    }
}
