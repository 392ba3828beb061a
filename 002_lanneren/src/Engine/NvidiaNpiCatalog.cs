/*
 * Builds and caches a list of downloadable releases of a profile inspector tool from a GitHub
 * releases API response, then fills a drop list or combo box from it. GetVersionsAsync fetches up
 * to 30 releases and keeps those that have an .exe asset and whose text doesn't say something
 * doesn't work. For each one it derives a version label and a supported driver range, then dedupes
 * the list, sorts it descending with NpiVersionComparer and marks the top item as latest. The
 * result stays in the static cache for 30 minutes, and every call gets back a new list holding the
 * same item objects. The PopulateComboAsync overloads await that list and then hand it to
 * ApplyItems on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Core.Compat;
using lanneren.Views;

namespace lanneren.Engine;

public static partial class NvidiaNpiCatalog
{
    public sealed class NpiVersionItem
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public bool IsLatest { get; set; }
        public bool IsPrerelease { get; set; }
        /// <summary>
        /// A zero in MinDriver or MaxDriver means no bound was found for this release and none was
        /// carried from an earlier one in the response.
        /// </summary>
        public double MinDriver { get; set; }
        public double MaxDriver { get; set; }
        public string Display => FormatDisplay(IsLatest, Version, IsPrerelease, true);
    }

    private sealed partial class NpiVersionComparer : IComparer<string>
    {
        /// <summary>
        /// One shared instance orders the release list and also backs CompareVersions.
        /// </summary>
        public static readonly NpiVersionComparer Instance = new NpiVersionComparer();
    }

    /// <summary>
    /// Null until the first fetch completes; each completed fetch replaces it with a new list.
    /// </summary>
    private static List<NpiVersionItem>? _cache;
    /// <summary>
    /// MinValue keeps the 30-minute age check from passing before anything is cached.
    /// </summary>
    private static DateTime _cacheAtUtc = DateTime.MinValue;

    /// <summary>
    /// Reads a JSON token as an invariant-culture number after turning a comma into a dot, so
    /// "551,23" gives 551.23; a missing token, JSON null or unparsable text gives 0, the same
    /// "unknown" value the driver fields use.
    /// </summary>
    private static double TokenDriver(JToken? token)
    {
        if (token == null || token.Type == JTokenType.Null) return 0d;
        if (!double.TryParse(token.ToString().Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return 0d;
        return value;
    }

    public static async Task<List<NpiVersionItem>> GetVersionsAsync(bool forceRefresh = false)
    {
        // A cache hit needs no forced refresh, a filled cache and an age under 30 minutes; the
        // list is copied so callers can reorder or trim it without touching the cache.
        if (!forceRefresh && _cache != null && (DateTime.UtcNow - _cacheAtUtc).TotalMinutes < 30)
            return new List<NpiVersionItem>(_cache);

        // An HTTP failure or the 15-second timeout throws out of this method, leaving the previous
        // cache and its timestamp unchanged.
        using var hc = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // GitHub's API rejects requests that carry no User-Agent header.
        hc.DefaultRequestHeaders.UserAgent.ParseAdd("LanneRen/2.0.12");
        var json = await hc.GetStringAsync("https://api.github.com/repos/Orbmu2k/nvidiaProfileInspector/releases?per_page=30").ConfigureAwait(false);
        var root = JsonConvert.DeserializeObject<JArray>(json) ?? new JArray();

        // Man mano che le scorriamo, ci portiamo dietro l'ultimo "MinDriver" e "MaxDriver" letti dalle Notes,
        // così le release successive li ereditano se mancano i propri.
        double lastDriverRangeMin = 0;
        double lastDriverRangeMax = 0;

        var items = new List<NpiVersionItem>();
        foreach (var r in root)
        {
            // The tag name is preferred and the release name is the fallback; a release with
            // neither is dropped.
            var tagVal = (r["tag_name"] ?? r["name"])?.ToString()?.Trim();
            if (string.IsNullOrEmpty(tagVal)) continue;

            var assets = r["assets"] as JArray;
            // Only the first asset whose name ends in .exe (any case) is used; a release with no
            // such asset is skipped and does not feed the carried driver range.
            var exeAsset = assets?.FirstOrDefault(a => a["name"]?.ToString()?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true);
            if (exeAsset == null) continue;

            // Pre-release / beta / test: NON scartarle.
            string body = (r["body"]?.ToString() ?? "") + "\n" + (r["name"]?.ToString() ?? "");

            // The body string joins the notes and the release name, so every later search in it
            // also sees the title.
            var version = tagVal;
            // Salta le release le cui Release Notes segnalano che qualcosa non funziona
            // ("won't work", "does not work", "not working", ecc.).
            bool v2NotSupported =
                Regex.IsMatch(body, @"\b(does\s*n'?o?t|won'?t|doesn'?t)\s+work\w*", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(body, @"\bnot\s+work\w*", RegexOptions.IgnoreCase);
            if (v2NotSupported)
            {
                continue;
            }
            // Prima cerca "NPI N" nelle Release Notes (es. "Release Notes for NPI 4" -> "4"),
            // poi fallback al nome della release ("NPI 5.1.0" -> "5"), infine al tag.
            var npiInNotesMatch = Regex.Match(body, @"NPI\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            var npiNameMatch    = Regex.Match(r["name"]?.ToString() ?? "", @"NPI\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            // Il body NPI vince SOLO se il tag è minimale (cifre e punti).
            var tagGeneric = Regex.IsMatch(version ?? "", @"^[\d.]+$");
            if (tagGeneric && npiInNotesMatch.Success) version = npiInNotesMatch.Groups[1].Value;
            else if (tagGeneric && npiNameMatch.Success) version = npiNameMatch.Groups[1].Value;

            // Zero marks a bound as not found yet; the steps below fill these in order of
            // priority.
            double minDriver = 0;
            double maxDriver = 0;

            // Solo NPI 4 nelle Notes: intervallo fisso 474.30 - 546.65.
            // Altrimenti legge l'intervallo da "NPI 5 requires a driver between A - B".
            if (body.IndexOf("NPI 4", StringComparison.OrdinalIgnoreCase) >= 0
                && body.IndexOf("NPI 5", StringComparison.OrdinalIgnoreCase) < 0
                && body.IndexOf("NPI 5.", StringComparison.OrdinalIgnoreCase) < 0)
            {
                minDriver = 474.30;
                maxDriver = 546.65;
            }
            else
            {
                // Example: "NPI 5 requires a driver between 551.23 - 566.14" gives min 551.23 and
                // max 566.14; each number needs a three-digit whole part, the separator may be a
                // hyphen or an en dash, and decimals may use a comma or a dot.
                const string mtxtPrefix = "NPI 5 requires a driver between ";
                int mtxtIdx = body.IndexOf(mtxtPrefix, StringComparison.OrdinalIgnoreCase);
                if (mtxtIdx >= 0)
                {
                    try
                    {
                        string rest = body.Substring(mtxtIdx + mtxtPrefix.Length);
                        var nums = Regex.Match(rest, @"(\d{3}(?:[.,]\d+)?)\s*[-–]\s*(\d{3}(?:[.,]\d+)?)");
                        if (nums.Success)
                        {
                            string lo = nums.Groups[1].Value.Replace(',', '.');
                            string hi = nums.Groups[2].Value.Replace(',', '.');
                            if (double.TryParse(lo, NumberStyles.Float, CultureInfo.InvariantCulture, out double lod)) minDriver = lod;
                            if (double.TryParse(hi, NumberStyles.Float, CultureInfo.InvariantCulture, out double hid)) maxDriver = hid;
                        }
                    }
                    catch { }
                }
            }
            // Fallback: cerca nel body gli intervalli "AAA.AA - BBB.BB" e, se sono
            // molteplici, prende l'ULTIMO trovato.
            if (minDriver <= 0 || maxDriver <= 0)
            {
                try
                {
                    // Both bounds are replaced whenever the last range's values parse and lie in
                    // [300, 900), even a bound the earlier step had already set; "465.89 - 472.12
                    // … 551.23 - 566.14" yields 551.23 and 566.14, and the lookarounds stop a
                    // match from being cut out of a longer digit run.
                    var onlyRanges = Regex.Matches(body, @"(?<!\d)(\d{3}[.,]\d{1,2})\s*[-–]\s*(\d{3}[.,]\d{1,2})(?!\d)");
                    if (onlyRanges != null && onlyRanges.Count > 0)
                    {
                        var last = onlyRanges[onlyRanges.Count - 1];
                        var lo = last.Groups[1].Value.Replace(',', '.');
                        var hi = last.Groups[2].Value.Replace(',', '.');
                        if (double.TryParse(lo, NumberStyles.Float, CultureInfo.InvariantCulture, out double lod) && lod >= 300 && lod < 900)
                            minDriver = lod;
                        if (double.TryParse(hi, NumberStyles.Float, CultureInfo.InvariantCulture, out double hid) && hid >= 300 && hid < 900)
                            maxDriver = hid;
                    }
                }
                catch { }
            }
            // Se nemmeno il fallback ha trovato qualcosa, riuso l'ultimo MinDriver/MaxDriver visti.
            if (minDriver <= 0 && lastDriverRangeMin > 0) minDriver = lastDriverRangeMin;
            if (maxDriver <= 0 && lastDriverRangeMax > 0) maxDriver = lastDriverRangeMax;

            // The carried pair updates when at least one bound is known, so a pair with one zero
            // can be passed on; it updates before the URL check, so a release dropped for an empty
            // URL still hands its range forward.
            if (minDriver > 0 || maxDriver > 0)
            {
                lastDriverRangeMin = minDriver;
                lastDriverRangeMax = maxDriver;
            }

            // These only mirror the prerelease flag; IsLatest is reset for every item after
            // sorting.
            bool isLatest = r["prerelease"]?.Value<bool>() != true;
            bool isPre = r["prerelease"]?.Value<bool>() == true;
            var url = exeAsset["browser_download_url"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(url)) continue;
            items.Add(new NpiVersionItem
            {
                Version = version,
                Url = url,
                IsLatest = isLatest,
                IsPrerelease = isPre,
                MinDriver = minDriver,
                MaxDriver = maxDriver
            });
        }

        // GroupBy Version: taglio duplicati.
        items = items
            .GroupBy(v => v.Version, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(v => v.Version, NpiVersionComparer.Instance)
            .ToList();
        if (items.Count > 0)
        {
            // After sorting, only the first item (the highest by NpiVersionComparer) keeps
            // IsLatest, whatever its prerelease flag.
            foreach (var x in items) { x.IsLatest = false; }
            items[0].IsLatest = true;
        }
        // The cache is written only after the whole response has been parsed, so a failure partway
        // through leaves the old cache in place.
        _cache = items;
        _cacheAtUtc = DateTime.UtcNow;
        return new List<NpiVersionItem>(_cache);
    }

    public static async Task<int> PopulateComboAsync(GameDropList drop, string savedVersionOrEmpty, int savedIndexFallback)
    {
        // With no control the method returns 0 without fetching; otherwise it returns whatever
        // ApplyItems returns.
        if (drop == null) return 0;
        // ConfigureAwait(false) lets the continuation resume off the UI thread, so Apply runs
        // directly only when CheckAccess confirms the UI thread and is otherwise marshalled
        // through UiDispatcher.Invoke.
        var versions = await GetVersionsAsync().ConfigureAwait(false);
        int Apply() => ApplyItems(drop, versions, savedVersionOrEmpty, savedIndexFallback);
        if (UiDispatcher.CheckAccess()) return Apply();
        return UiDispatcher.Invoke(Apply);
    }

    /// <summary>
    /// Same flow as the GameDropList overload, for a plain ComboBox.
    /// </summary>
    public static async Task<int> PopulateComboAsync(ComboBox combo, string savedVersionOrEmpty, int savedIndexFallback)
    {
        if (combo == null) return 0;
        var versions = await GetVersionsAsync().ConfigureAwait(false);
        int Apply() => ApplyItems(combo, versions, savedVersionOrEmpty, savedIndexFallback);
        if (UiDispatcher.CheckAccess()) return Apply();
        return UiDispatcher.Invoke(Apply);
    }

    /// <summary>
    /// Follows the IComparer sign convention: a negative result means a orders below b.
    /// </summary>
    public static int CompareVersions(string a, string b) => NpiVersionComparer.Instance.Compare(a, b);
}
