using System.Text.Json;

namespace lanneren.Services.BiosTune.HwDump;

/// <summary>Client for the server's hardware-dump calls: the sharing configuration, the locally stored
/// consent, uploading a dump with its screenshots, and listing or deleting the user's own dumps.</summary>
internal static class HwDumpClient {
    /// <summary>When true, an unreachable or unreadable configuration answer is treated as enabled.
    /// Always false in this build.</summary>
    public static bool ForcedForDebug => false;
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);
    private static HwDumpConfig? _cached;
    private static string _cachedFor = "";
    private static DateTime _cachedUtc = DateTime.MinValue;

    /// <summary>Reads whether dumping is switched on for this platform ('hwdump_config'), cached for
    /// ten minutes per platform. Any failure is read as enabled off, wanted off and no consent version.</summary>
    public static async Task<HwDumpConfig> GetConfigAsync(string platform, bool fresh = false)
    {
        // The cache holds one platform at a time, so asking for another platform fetches again and
        // replaces the entry. A "fresh" call always goes to the server.
        if (!fresh && _cached != null && _cachedFor == platform && DateTime.UtcNow - _cachedUtc < Ttl) return _cached;
        // This all-off default is what any non-Ok answer or thrown call leaves behind.
        HwDumpConfig cfg = new(false, false, "");
        try
        {
            FriendsResult r = await FriendsApi.CallAsync("hwdump_config", new()
            {
                ["platform"] = platform,
            }).ConfigureAwait(false);
            if (r.Ok)
            {
                // A missing field, a non-integer value or a non-object root all count as 0, so
                // only an explicit 1 turns a flag on.
                bool on = Int(r.Root, "enabled") == 1, wanted = Int(r.Root, "wanted") == 1;
                string ver = r.Root.TryGetProperty("consent_ver", out JsonElement v) ? v.GetString() ?? "" : "";
                cfg = new(on, wanted, ver);
            }
            // With ForcedForDebug set, an answer that does not enable dumping is still treated as enabled.
            if (ForcedForDebug && !cfg.Enabled) cfg = cfg with { Enabled = true };
            return Remember(platform, cfg);
        }
        catch (Exception) { return Remember(platform, ForcedForDebug ? cfg with { Enabled = true } : cfg); }
    }

    /// <summary>
    /// A failed lookup is also cached for the full ten minutes, so the server is not retried on
    /// every call during an outage.
    /// </summary>
    private static HwDumpConfig Remember(string platform, HwDumpConfig cfg)
    {
        _cached = cfg; _cachedFor = platform; _cachedUtc = DateTime.UtcNow;
        return cfg;
    }

    private static int Int(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out JsonElement e) && e.TryGetInt32(out int v) ? v : 0;

    private static string ConsentFile => Path.Combine(BiosTuneStore.Folder, "hwdump-consent.json");

    public static HwDumpConsent LoadConsent()
    {
        // A missing, empty or unparsable file reads as a fresh default consent rather than an
        // error.
        try { if (File.Exists(ConsentFile)) return JsonSerializer.Deserialize<HwDumpConsent>(File.ReadAllText(ConsentFile)) ?? new(); }
        catch (Exception) { }
        return new();
    }

    public static void SaveConsent(HwDumpConsent consent)
    {
        try
        {
            Directory.CreateDirectory(BiosTuneStore.Folder);
            // The consent is written to a side file and then moved over the real one, so a reader
            // never sees a half-written file. Any failure is swallowed, which leaves the previous
            // consent in place.
            string tmp = ConsentFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(consent));
            File.Move(tmp, ConsentFile, overwrite: true);
        }
        catch (Exception) { }
    }

    /// <summary>Consent only counts against the same versioned terms: a yes given for one version does
    /// not carry over when the terms change. <c>serverVer</c> is the <c>consent_ver</c> from
    /// 'hwdump_config'; empty means sharing is switched off.</summary>
    public static bool ConsentValid(HwDumpConsent c, string serverVer) => c.On && !string.IsNullOrEmpty(serverVer) && c.Ver == serverVer;

    /// <summary>Sends one dump (the text package, and once the server has accepted it, up to
    /// <see cref="MaxImages"/> JPEG screenshots under the same id via 'hwdump_img_put'). The result
    /// reports how many images were accepted.</summary>
    public static async Task<HwDumpSendResult> SendAsync(string uploadB64, string consentVer, IReadOnlyList<byte[]> jpegs)
    {
        FriendsResult r = await FriendsApi.CallAsync("hwdump_put", new()
        {
            ["dump"] = uploadB64,
            ["consent_ver"] = consentVer,
        }).ConfigureAwait(false);
        if (!r.Ok) return new(false, 0, string.IsNullOrEmpty(r.Error) ? "unavailable" : r.Error);
        // If the answer carries no usable id, the loop below sends no images, and the result still
        // reports success with id 0.
        long id = r.Root.TryGetProperty("id", out JsonElement e) && e.TryGetInt64(out long v) ? v : 0;
        // Each image carries an explicit idx so sending them one at a time keeps their order.
        int sent = 0;
        // Extra screenshots beyond MaxImages are silently dropped. A failed image does not stop
        // the ones after it.
        for (int i = 0; i < jpegs.Count && i < MaxImages && id > 0; i++)
        {
            FriendsResult ir = await FriendsApi.CallAsync("hwdump_img_put", new()
            {
                ["id"] = id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["idx"] = i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["img"] = Convert.ToBase64String(jpegs[i]),
            }).ConfigureAwait(false);
            if (ir.Ok) sent++;
        }
        // Clearing the cache makes the next GetConfigAsync ask the server again after an upload.
        _cached = null;
        return new HwDumpSendResult(true, id, "", sent);
    }

    private const int MaxImageBytes = 130 * 1024;
    public const int MaxImages = 3;

    /// <summary>Lists the user's own dumps. Returns whether the server actually answered, separately
    /// from the rows, so callers can tell an unreachable server from an empty list.</summary>
    public static async Task<(bool Ok, List<HwDumpSent> Rows)> ListAsync()
    {
        List<HwDumpSent> rows = new();
        FriendsResult r = await FriendsApi.CallAsync("hwdump_list", null).ConfigureAwait(false);
        // An unreachable lister must read as "don't change anything", not as "zero rows"; only a
        // reachable server gets to be authoritative about the list.
        if (!r.Ok) return (false, rows);
        if (r.Root.TryGetProperty("dumps", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
        foreach (JsonElement e in arr.EnumerateArray())
        {
            long id = e.TryGetProperty("id", out JsonElement idE) && idE.TryGetInt64(out long idV) ? idV : 0;
            // A missing timestamp becomes 0, which maps to the Unix epoch rather than to no date.
            long atL = e.TryGetProperty("at", out JsonElement atE) && atE.TryGetInt64(out long atV) ? atV : 0;
            rows.Add(new HwDumpSent(
                id,
                DateTimeOffset.FromUnixTimeSeconds(atL).UtcDateTime,
                e.TryGetProperty("platform", out JsonElement p) ? p.GetString() ?? "" : "",
                e.TryGetProperty("status", out JsonElement st) ? st.GetString() ?? "" : "",
                e.TryGetProperty("reward_code", out JsonElement rc) ? rc.GetString() ?? "" : "",
                e.TryGetProperty("reward_until", out JsonElement ru) && ru.TryGetInt64(out long ruL) && ruL > 0 ? DateTimeOffset.FromUnixTimeSeconds(ruL).UtcDateTime : (DateTime?)null,
                e.TryGetProperty("reason", out JsonElement rs) ? rs.GetString() ?? "" : ""));
        }
        return (true, rows);
    }

    /// <summary>Deletes one of the user's own dumps from the server, or all of them when
    /// <paramref name="id"/> is not positive (optionally withdrawing them).</summary>
    public static async Task<bool> DeleteAsync(long id, bool withdraw = false)
    {
        // The withdraw flag is only sent with a delete-all request. A single-id delete ignores it.
        Dictionary<string, string> args = id > 0
            ? new() { ["id"] = id.ToString(System.Globalization.CultureInfo.InvariantCulture) }
            : new() { ["all"] = "1", ["withdraw"] = withdraw ? "1" : "0" };
        FriendsResult r = await FriendsApi.CallAsync("hwdump_delete", args).ConfigureAwait(false);
        return r.Ok;
    }

    /// <summary>Reads the image and fits it under <see cref="MaxImageBytes"/> by stepping down from
    /// 1600 to 800px on the longer side at declining JPEG quality. Returns null if the file is missing,
    /// too large, unreadable, or can't be brought under the cap even at the smallest size.</summary>
    public static async Task<byte[]?> NormalizeImageAsync(string path)
    {
        try
        {
            FileInfo fi = new(Path.GetFullPath(path));
            // Files over 40 MiB are refused before decoding.
            if (!fi.Exists || fi.Length > 40L * 1024 * 1024) return null;
            using FileStream fs = File.OpenRead(fi.FullName);
            using Windows.Storage.Streams.IRandomAccessStream ras = fs.AsRandomAccessStream();
            Windows.Graphics.Imaging.BitmapDecoder decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(ras);

            // There are at most 12 encodes: four sizes times three qualities. Size is reduced only
            // after all three qualities have failed at the larger size.
            uint[] maxSides = { 1600, 1280, 1024, 800 };
            foreach (uint maxSide in maxSides)
            {
                double[] qualities = { 0.82, 0.68, 0.55 };
                foreach (double quality in qualities)
                {
                    byte[] bytes = await EncodeAsync(decoder, maxSide, quality);
                    if (bytes.Length <= MaxImageBytes) return bytes;
                }
            }
            // Reaching this point means even 800px at quality 0.55 stayed above MaxImageBytes.
            return null;
        }
        catch (Exception) { return null; }
    }

    private static async Task<byte[]> EncodeAsync(Windows.Graphics.Imaging.BitmapDecoder decoder, uint maxSide, double quality)
    {
        uint ow = decoder.OrientedPixelWidth, oh = decoder.OrientedPixelHeight;
        // The scale never exceeds 1, so small images are never enlarged, and for them every size
        // step encodes the same pixels. For example, a 4000x3000 image at maxSide 1600 gets a
        // scale of 0.4 and becomes 1600x1200.
        double scale = Math.Min(1.0, (double)maxSide / Math.Max(ow, oh));
        // The scaled size is given in stored (unrotated) pixels, because the transform is applied
        // before EXIF orientation. The longer side is the same either way, so the oriented sizes
        // give the same scale.
        Windows.Graphics.Imaging.BitmapTransform transform = new()
        {
            ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale)),
            ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale)),
            InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant,
        };
        using Windows.Graphics.Imaging.SoftwareBitmap bmp = await decoder.GetSoftwareBitmapAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Ignore,
            transform,
            Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        using Windows.Storage.Streams.InMemoryRandomAccessStream ms = new();
        // ImageQuality must be a Single in the 0–1 range, so the double is passed with an explicit
        // Single type.
        Windows.Graphics.Imaging.BitmapPropertySet props = new()
        {
            { "ImageQuality", new Windows.Graphics.Imaging.BitmapTypedValue(quality, Windows.Foundation.PropertyType.Single) },
        };
        Windows.Graphics.Imaging.BitmapEncoder enc = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, ms, props);
        enc.SetSoftwareBitmap(bmp);
        // The encoder writes nothing to the stream until it is flushed, so ms.Size is read only
        // after this.
        await enc.FlushAsync();
        byte[] arr = new byte[ms.Size];
        ms.Seek(0);
        using Windows.Storage.Streams.DataReader rdr = new(ms.GetInputStreamAt(0));
        await rdr.LoadAsync((uint)ms.Size);
        rdr.ReadBytes(arr);
        return arr;
    }
}
