using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// The display adapters' driver keys (the Display class under Control\Class): the PRO GPU
/// switches below write their values into each adapter key that has a driver.
/// </summary>
internal static class GpuClassKeys
{
    private const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>"...\0000", "...\0001" for each adapter with a DriverDesc; none off Windows.</summary>
    internal static List<string> Adapters(string vendorWord = null)
    {
        var list = new List<string>();
        if (!OperatingSystem.IsWindows()) return list;
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(DisplayClass, writable: false);
            foreach (var name in root?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                if (name.Length != 4 || !name.All(char.IsDigit)) continue;
                using var k = root.OpenSubKey(name, writable: false);
                if (k?.GetValue("DriverDesc") is not string desc) continue;
                if (vendorWord != null && desc.IndexOf(vendorWord, StringComparison.OrdinalIgnoreCase) < 0) continue;
                list.Add(DisplayClass + "\\" + name);
            }
        }
        catch (Exception)
        {
        }
        return list;
    }

    /// <summary>Writes one DWORD into each adapter key and records the change as one snapshot line.</summary>
    internal static void Write(string tweak, IEnumerable<string> keys, params (string Name, int Value)[] values)
    {
        foreach (var key in keys)
        {
            string before = string.Join(" ", values.Select(v => v.Name + "=" + SysOptReg.ReadDword(Registry.LocalMachine, key, v.Name)));
            foreach (var (name, value) in values)
                SysOptReg.WriteDword(Registry.LocalMachine, key, name, value);
            TweakSnapshot.Record(tweak, before, string.Join(" ", values.Select(v => v.Name + "=" + SysOptReg.ReadDword(Registry.LocalMachine, key, v.Name))));
        }
    }
}

/// <summary>PRO "ExpandPhysx": PhysX runs on the NVIDIA GPU instead of being left to automatic (CPU) selection.</summary>
public static class PhysxGpuPinning
{
    public static void Normal() =>
        GpuClassKeys.Write("PhysxGpuPinning", GpuClassKeys.Adapters("NVIDIA"), ("PhysXAutomaticSelection", 0), ("PhysXGpuSelected", 1));
}

/// <summary>PRO "ReBarResize": Resizable BAR allowed in the AMD/NVIDIA driver of each adapter.</summary>
public static class ReBarHelper
{
    public static void Normal() =>
        GpuClassKeys.Write("ReBarHelper", GpuClassKeys.Adapters(), ("KMD_EnableReBarForLegacyASIC", 1), ("KMD_RebarControlMode", 1), ("KMD_RebarControlSupport", 1));
}

/// <summary>PRO "AGP": DirectDraw and Direct3D keep AGP/GART texturing on (DisableAGPSupport = 0).</summary>
public static class AgpApertureHelper
{
    public static void Normal()
    {
        if (!OperatingSystem.IsWindows()) return;
        foreach (var key in new[] { @"SOFTWARE\Microsoft\DirectDraw", @"SOFTWARE\Microsoft\Direct3D" })
        {
            string before = "agpOff=" + SysOptReg.ReadDword(Registry.LocalMachine, key, "DisableAGPSupport");
            SysOptReg.WriteDword(Registry.LocalMachine, key, "DisableAGPSupport", 0);
            TweakSnapshot.Record("AgpApertureHelper", key + " " + before, "agpOff=0");
        }
    }
}
