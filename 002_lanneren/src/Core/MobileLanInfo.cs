/*
 * Finds this machine's usable IPv4 LAN addresses and builds the pairing text and QR image a phone
 * scans to connect. EnumV4 walks the network interfaces, tags each address as virtual or real, and
 * sorts them with LanRank so the likeliest home-network address comes first. ListV4 caches that
 * list for 2.5 seconds and QrPng caches its last image, both under one shared lock. ListV4ForPhone
 * and WorseDefault apply the same ranking so callers can pick or replace a default address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using QRCoder;

namespace lanneren.Core;

internal static class MobileLanInfo
{
    private static readonly object CacheLock = new();
    private static string _qrKey = "";
    private static byte[]? _qrPng;

    public static string Payload(string ip, int port, string user, string? ticket = null)
    {
        var u = string.IsNullOrWhiteSpace(user) ? Environment.UserName : user.Trim();
        u = u.Replace("|", "", StringComparison.Ordinal);
        var p = $"swpair|{ip}|{port}|{u}";
        var t = (ticket ?? "").Replace("|", "", StringComparison.Ordinal).Trim();
        if (!string.IsNullOrEmpty(t)) p += $"|{t}";
        return p;
    }

    /// <summary>
    /// Keeps a single cached image keyed by the exact payload text, so asking again for the same
    /// payload reuses the PNG bytes. The QR uses error-correction level M and 6 pixels per module.
    /// The returned array is the cached instance.
    /// </summary>
    public static byte[] QrPng(string payload)
    {
        var text = payload ?? "";
        lock (CacheLock)
            if (_qrPng != null && string.Equals(_qrKey, text, StringComparison.Ordinal))
                return _qrPng;
        var data = new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(6, true);
        lock (CacheLock)
        {
            _qrKey = text;
            _qrPng = png;
        }
        return png;
    }

    private static List<Addr>? _listCache;
    private static long _listAt;

    /// <summary>
    /// Caches the enumeration for 2500 ms of Environment.TickCount64. Enumeration runs outside the
    /// lock, and every caller within the window receives the same list instance.
    /// </summary>
    public static List<Addr> ListV4()
    {
        lock (CacheLock)
            if (_listCache != null && Environment.TickCount64 - _listAt < 2500)
                return _listCache;
        var list = EnumV4();
        lock (CacheLock)
        {
            _listCache = list;
            _listAt = Environment.TickCount64;
        }
        return list;
    }

    /// <summary>
    /// Drops host-only and virtual addresses. If that leaves nothing, it returns the full list,
    /// which may itself be empty.
    /// </summary>
    public static List<Addr> ListV4ForPhone()
    {
        var all = ListV4();
        var lan = all.Where(a => !IsHostOnly(a)).ToList();
        if (lan.Count > 0) return lan;
        return all;
    }

    /// <summary>
    /// If interface enumeration throws, the result is an empty list. If one interface's properties
    /// throw, only that interface is skipped.
    /// </summary>
    private static List<Addr> EnumV4()
    {
        var list = new List<Addr>();
        NetworkInterface[] ifs;
        try
        {
            ifs = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch
        {
            return list;
        }

        foreach (var n in ifs)
        {
            // Interfaces that are down, loopback or tunnel contribute no addresses.
            if (n.OperationalStatus != OperationalStatus.Up) continue;
            if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            var name = n.Name + " " + n.Description;
            var virt = IsVirtual(name);
            var kind = n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "wifi"
                : n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? "eth"
                : "other";
            UnicastIPAddressInformationCollection? uni = null;
            try
            {
                uni = n.GetIPProperties().UnicastAddresses;
            }
            catch
            {
                continue;
            }

            foreach (var u in uni)
            {
                if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(u.Address)) continue;
                var b = u.Address.GetAddressBytes();
                // Skips 169.254.x.x link-local addresses.
                if (b.Length >= 2 && b[0] == 169 && b[1] == 254) continue;
                var hostOnly = IsHostOnlyIp(b);
                list.Add(new Addr
                {
                    Ip = u.Address.ToString(),
                    Name = n.Name,
                    Kind = kind,
                    Virtual = virt || hostOnly
                });
            }
        }

        // Sorts by ascending LanRank, then by IP text, so ties have a stable order.
        return list.OrderBy(LanRank).ThenBy(a => a.Ip, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns true when a current default exists but ranks strictly worse than the best candidate,
    /// or when there is no current default. A missing best never counts as better.
    /// </summary>
    public static bool WorseDefault(Addr? cur, Addr? best)
    {
        if (cur == null) return true;
        if (best == null) return false;
        return LanRank(cur) > LanRank(best);
    }

    public static bool IsHostOnly(Addr? a)
    {
        if (a == null) return true;
        if (a.Virtual) return true;
        return TryBytes(a.Ip, out var b) && IsHostOnlyIp(b);
    }

    private static int LanRank(Addr a)
    {
        if (IsHostOnly(a)) return 80 + NicRank(a.Kind);
        if (!TryBytes(a.Ip, out var b)) return 70;
        if (b[0] == 192 && b[1] == 168) return NicRank(a.Kind);
        if (b[0] == 10) return 10 + NicRank(a.Kind);
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return 25 + NicRank(a.Kind);
        return 50 + NicRank(a.Kind);
    }

    private static int NicRank(string kind) =>
        kind == "wifi" ? 0 : kind == "eth" ? 1 : 3;

    /// <summary>
    /// Succeeds only when the text parses to at least 4 bytes, so the b[0] and b[1] reads in
    /// LanRank are in range.
    /// </summary>
    private static bool TryBytes(string ip, out byte[] b)
    {
        b = Array.Empty<byte>();
        if (!IPAddress.TryParse(ip, out var a) || a == null) return false;
        b = a.GetAddressBytes();
        return b.Length >= 4;
    }

    /// <summary>
    /// Only 172.17.x.x is treated as host-only.
    /// </summary>
    private static bool IsHostOnlyIp(byte[] b)
    {
        if (b.Length < 2) return false;
        if (b[0] == 172 && b[1] == 17) return true;
        return false;
    }

    public static IPAddress? SubnetBroadcast(string ip)
    {
        var p = (ip ?? "").Split('.');
        if (p.Length != 4) return null;
        if (!byte.TryParse(p[0], out var a) || !byte.TryParse(p[1], out var b)
            || !byte.TryParse(p[2], out var c)) return null;
        return new IPAddress([a, b, c, 255]);
    }

    /// <summary>
    /// Matches lower-cased "Name Description" text against a fixed list of substrings. Any single
    /// hit marks every address on that interface as Virtual.
    /// </summary>
    private static bool IsVirtual(string name)
    {
        var n = (name ?? "").ToLowerInvariant();
        return n.Contains("hyper-v", StringComparison.Ordinal)
               || n.Contains("hyperv", StringComparison.Ordinal)
               || n.Contains("vethernet", StringComparison.Ordinal)
               || n.Contains("default switch", StringComparison.Ordinal)
               || n.Contains("virtual adapter", StringComparison.Ordinal)
               || n.Contains("virtual ethernet", StringComparison.Ordinal)
               || n.Contains("vmware", StringComparison.Ordinal)
               || n.Contains("virtualbox", StringComparison.Ordinal)
               || n.Contains("vbox", StringComparison.Ordinal)
               || n.Contains("wsl", StringComparison.Ordinal)
               || n.Contains("docker", StringComparison.Ordinal)
               || n.Contains("br-windows", StringComparison.Ordinal)
               || n.Contains("tailscale", StringComparison.Ordinal)
               || n.Contains("zerotier", StringComparison.Ordinal)
               || n.Contains("radmin", StringComparison.Ordinal)
               || n.Contains("hamachi", StringComparison.Ordinal)
               || n.Contains("nordlynx", StringComparison.Ordinal)
               || n.Contains("wireguard", StringComparison.Ordinal)
               || n.Contains("vpn", StringComparison.Ordinal)
               || n.Contains("bluetooth", StringComparison.Ordinal)
               || n.Contains("wi-fi direct", StringComparison.Ordinal)
               || n.Contains("hosted network", StringComparison.Ordinal);
    }

    /// <summary>
    /// One IPv4 address of an interface. Kind is "wifi", "eth" or "other" as set by EnumV4.
    /// </summary>
    public sealed class Addr
    {
        public string Ip { get; init; } = "";
        public string Name { get; init; } = "";
        public string Kind { get; init; } = "";
        public bool Virtual { get; init; }
    }
}
