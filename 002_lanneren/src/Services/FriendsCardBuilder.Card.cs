using System.Linq;
using System.Reflection;
using LibreHardwareMonitor.Hardware;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Core;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// This PC's player card as friends see it: "hw" (CPU, GPU, RAM, Windows), "fps" (the last measured
/// games: average, 1% low, 95th percentile frame time in ms, seconds) and "app" (version, PRO).
/// FriendCardContent shows a friend's card beside this one.
/// </summary>
internal static partial class FriendsCardBuilder
{
    /// <summary>The card as JSON. withThumbnail asks for the card's picture too; the card has none, so both forms are the same.</summary>
    public static string BuildJson(bool withThumbnail = true)
    {
        var card = new JObject
        {
            ["v"] = 1,
            ["hw"] = Hardware(),
            ["fps"] = Games(),
            ["app"] = new JObject
            {
                ["version"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "",
                ["pro"] = Microsoft.UI.Xaml.Application.Current is App app && LicenseAccessGate.HasProCatalog(app),
            },
        };
        return card.ToString(Formatting.None);
    }

    /// <summary>A setting changed that the card shows: the next upload goes out without waiting for its interval.</summary>
    public static void ForceNextUpload() => _lastUploadUtc = DateTime.MinValue;

    private static JObject Hardware()
    {
        string cpu = "", gpu = "";
        try
        {
            HardwareSnapshot.Walk(HardwareDataCollector.Instance.GetHardwareSnapshot(), hw =>
            {
                if (hw.Type == HardwareType.Cpu && cpu.Length == 0) cpu = hw.Name;
                else if (hw.Type is HardwareType.GpuNvidia or HardwareType.GpuAmd && gpu.Length == 0) gpu = hw.Name;
                else if (hw.Type == HardwareType.GpuIntel && gpu.Length == 0) gpu = hw.Name;
            });
        }
        catch { }
        long ram = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return new JObject
        {
            ["cpu"] = cpu,
            ["gpu"] = gpu,
            ["ram_gb"] = ram > 0 ? (int)Math.Round(ram / 1073741824.0) : 0,
            ["os"] = Environment.OSVersion.VersionString,
        };
    }

    /// <summary>The newest session of each game (at most MaxGames games, sessions under MinSessionSec left out).</summary>
    private static JArray Games()
    {
        var list = new JArray();
        if (!FpsSessionVault.IsInitialized) return list;
        var rows = FpsSessionVault.GetRecentAll()
            .Where(r => r.DurationSec >= MinSessionSec && r.AvgFps > 0)
            .GroupBy(r => r.ProcessName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(r => r.EndedUtc).First())
            .OrderByDescending(r => r.EndedUtc)
            .Take(MaxGames);
        foreach (var r in rows)
        {
            list.Add(new JObject
            {
                ["game"] = r.ProcessName,
                ["avg"] = Math.Round(r.AvgFps, 1),
                ["low1"] = Math.Round(r.OnePercentLowFps, 1),
                ["p95_ms"] = Math.Round(r.P95FrameMs, 2),
                ["sec"] = (int)r.DurationSec,
                ["at"] = r.EndedUtc.ToString("o"),
            });
        }
        if (list.Count > 0) _lastSessionUtc = rows.Max(r => r.EndedUtc);
        return list;
    }
}
