/*
 * Lists Windows audio render endpoints, scores each one by its name, and picks an output device
 * id. ListRenderAsync skips entries that have no id or name, then sorts the rest by score (highest
 * first) and then by name. PickId prefers the saved id. Failing that, it takes the first device
 * scoring 70 or more, so it relies on the descending order from ListRenderAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Media.Devices;

namespace lanneren.Core;

internal readonly record struct MobileAudioOutDev(string Id, string Name, int Score);

internal static class MobileAudioOut
{
    public static string SettingKey = "mobileAudioOutputDeviceId";

    public static async Task<IReadOnlyList<MobileAudioOutDev>> ListRenderAsync()
    {
        var list = new List<MobileAudioOutDev>();
        try
        {
            var infos = await DeviceInformation.FindAllAsync(MediaDevice.GetAudioRenderSelector());
            foreach (var d in infos)
            {
                if (d is null || string.IsNullOrWhiteSpace(d.Id)) continue;
                if (string.IsNullOrWhiteSpace(d.Name)) continue;
                list.Add(new MobileAudioOutDev(d.Id, d.Name.Trim(), Score(d.Name)));
            }
        }
        catch { }
        // Enumeration failures are swallowed, so the list may be empty or partial. Putting the
        // highest scores first is what lets PickId take the first device that qualifies.
        return list
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns the saved id, matched case-insensitively but returned in the list's own casing. With
    /// no match, it returns the first device scoring 70 or above, and otherwise an empty string.
    /// </summary>
    public static string PickId(IReadOnlyList<MobileAudioOutDev> devices, string saved)
    {
        if (!string.IsNullOrWhiteSpace(saved))
            foreach (var d in devices)
                if (string.Equals(d.Id, saved, StringComparison.OrdinalIgnoreCase)) return d.Id;
        foreach (var d in devices)
            if (d.Score >= 70) return d.Id;
        return "";
    }

    public static int Score(string name)
    {
        var n = (name ?? "").ToLowerInvariant();
        var vac = n.Contains("vb-audio", StringComparison.Ordinal)
               || n.Contains("vbcable", StringComparison.Ordinal)
               || n.Contains("vb cable", StringComparison.Ordinal);
        var inp = n.Contains("input", StringComparison.Ordinal);
        // The cable-letter checks run before the input checks, so a name like "cable a input" with
        // a vac marker scores 80, not 100.
        if (n.Contains("cable-a", StringComparison.Ordinal) || n.Contains("cable a", StringComparison.Ordinal))
            return vac ? 80 : 60;
        if (n.Contains("cable-b", StringComparison.Ordinal) || n.Contains("cable b", StringComparison.Ordinal))
            return vac ? 75 : 55;
        if (n.Contains("cable-c", StringComparison.Ordinal) || n.Contains("cable-d", StringComparison.Ordinal)
            || n.Contains("cable c", StringComparison.Ordinal) || n.Contains("cable d", StringComparison.Ordinal))
            return vac ? 72 : 50;
        // This is reached only when no cable letter matched; for example, "vbcable input" scores
        // 100 here.
        if (vac && inp && n.Contains("cable", StringComparison.Ordinal)) return 100;
        if (vac && inp) return 70;
        if (n.Contains("voicemeeter", StringComparison.Ordinal) && inp) return 40;
        return 0;
    }
}
