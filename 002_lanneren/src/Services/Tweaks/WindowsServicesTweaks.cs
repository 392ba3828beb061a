using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// Services (PRO "Servicesoptim"): background services a gaming PC rarely needs start only on
/// demand (start type 3, manual) instead of at boot; a service that is not installed, or already
/// manual or disabled, is left as it is.
/// </summary>
public static class WindowsServicesTweaks
{
    private const string Services = @"SYSTEM\CurrentControlSet\Services";

    private static readonly string[] GroupOne =
    {
        "MapsBroker", "RetailDemo", "WerSvc", "Fax", "PcaSvc", "WSearch",
    };

    public static void ApplyGroupOne()
    {
        var changed = new List<string>();
        foreach (var name in GroupOne)
        {
            int start = SysOptReg.ReadDword(Registry.LocalMachine, Services + "\\" + name, "Start");
            // 2 = automatic; 3 manual and 4 disabled are already on demand, -1 not installed.
            if (start != 2) continue;
            SysOptReg.WriteDword(Registry.LocalMachine, Services + "\\" + name, "Start", 3);
            changed.Add(name);
        }
        if (changed.Count > 0)
            TweakSnapshot.Record("WindowsServicesTweaks", string.Join(",", changed) + "=auto", string.Join(",", changed) + "=manual");
    }
}
