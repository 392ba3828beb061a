using System.Net.NetworkInformation;

namespace lanneren.Core;

/// <summary>How this PC reaches the network: the LAN-only tweaks (QoS reserve) apply only over a wired link.</summary>
public static class NetworkPathKind
{
    /// <summary>True when a wired (Ethernet) adapter is up with a gateway; Wi-Fi alone gives false.</summary>
    public static bool AllowLanOnlyNetTweak()
    {
        try
        {
            foreach (var a in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (a.OperationalStatus != OperationalStatus.Up) continue;
                if (a.NetworkInterfaceType != NetworkInterfaceType.Ethernet
                    && a.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet
                    && a.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT
                    && a.NetworkInterfaceType != NetworkInterfaceType.FastEthernetFx)
                    continue;
                if (a.GetIPProperties().GatewayAddresses.Count > 0) return true;
            }
        }
        catch (NetworkInformationException)
        {
        }
        return false;
    }
}
