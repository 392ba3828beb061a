using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// Network latency (PRO "NetworkLatencyPro"): no multimedia network throttling, and on every
/// connected TCP/IP interface the ACK of each segment at once (TcpAckFrequency 1) with Nagle's
/// delay off (TCPNoDelay 1).
/// </summary>
public static class NetworkLatencyTweaks
{
    private const string Profile = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    private const string Interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";

    public static void Normal()
    {
        string before = "throttle=" + SysOptReg.ReadDword(Registry.LocalMachine, Profile, "NetworkThrottlingIndex");
        SysOptReg.WriteDword(Registry.LocalMachine, Profile, "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF));
        int touched = 0;
        using (var root = Registry.LocalMachine.OpenSubKey(Interfaces, false))
        {
            foreach (var id in root?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var nic = root.OpenSubKey(id, false);
                if (nic == null || !IsConnected(nic.GetValue("DhcpIPAddress") as string, nic.GetValue("IPAddress") as string[])) continue;
                SysOptReg.WriteDword(Registry.LocalMachine, Interfaces + "\\" + id, "TcpAckFrequency", 1);
                SysOptReg.WriteDword(Registry.LocalMachine, Interfaces + "\\" + id, "TCPNoDelay", 1);
                touched++;
            }
        }
        TweakSnapshot.Record("NetworkLatencyTweaks", before,
            "throttle=" + SysOptReg.ReadDword(Registry.LocalMachine, Profile, "NetworkThrottlingIndex") + " interfaces=" + touched);
    }

    /// <summary>An interface with an address: a DHCP lease or a static address other than 0.0.0.0.</summary>
    internal static bool IsConnected(string dhcpAddress, string[] staticAddresses)
    {
        static bool Real(string a) => !string.IsNullOrWhiteSpace(a) && a.Trim() != "0.0.0.0";
        return Real(dhcpAddress) || (staticAddresses ?? Array.Empty<string>()).Any(Real);
    }
}
