using System.Net;

namespace lanneren.Core;

/// <summary>Desktop snapshot ("shot") switch of the phone companion and how a phone's address is shown.</summary>
internal static class MobileShotSettings
{
    /// <summary>The "shot" feat switch (MobileShotEnabled).</summary>
    public static bool IsEnabled => MobileFeatSettings.On("shot");

    /// <summary>A client address as people read it: IPv4-mapped IPv6 and ports dropped.</summary>
    public static string DisplayIp(string? raw)
    {
        var s = (raw ?? "").Trim();
        if (IPAddress.TryParse(s, out var ip))
            return (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
        if (IPEndPoint.TryParse(s, out var ep))
            return (ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address).ToString();
        return s;
    }
}
