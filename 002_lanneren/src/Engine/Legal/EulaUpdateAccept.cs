/*
 * Tracks whether the user has accepted the license agreement and whether the server reports a
 * newer revision that must be accepted again. One file holds an acceptance flag and another holds
 * the accepted revision date. EnsureRevisionAcceptedAsync reads both, fetches the server metadata,
 * and opens a dialog only when a stored date exists and differs from the server's. Dates pass
 * through NormalizeIso, so only yyyy-MM-dd strings are stored or compared.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Engine.Windows;

namespace lanneren.Engine.Legal;

public static class EulaUpdateAccept
{
    // Endpoint serwera z informacją kiedy ostatnia umowa została zaktualizowana.
    public static string MetaUrl = "https://api-v2.lanneren.example/eula-meta";

    public sealed class EulaMeta
    {
        public string Updated { get; init; } = "";
        public string UrlPl { get; init; } = "https://lanneren.example/pl/umowa-licencyjna-aplikacji-lanneren/";
        public string UrlEn { get; init; } = "https://lanneren.example/lanneren-application-license-agreement/";
    }

    public static string DefaultUrlPl = "https://lanneren.example/pl/umowa-licencyjna-aplikacji-lanneren/";
    public static string DefaultUrlEn = "https://lanneren.example/lanneren-application-license-agreement/";

    private static string DatName = "eula.dat";
    private static string TxtName = "eula.txt";
    private static readonly Regex IsoDate = new("^\\d{4}-\\d{2}-\\d{2}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Shared client with an 8-second timeout; a timeout throws inside FetchMetaAsync, which then
    /// returns null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public static void Record() => RecordAccepted("2026-11-19");

    /// <summary>
    /// Writes the flag first and then the date. An unparsable date falls back to the fixed default
    /// revision.
    /// </summary>
    public static void RecordAccepted(string updatedIso)
    {
        string dir = AppPaths.Root;
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, TxtName), "true");
        WriteAcceptedDate(NormalizeIso(updatedIso) ?? "2026-11-19");
    }

    public static bool IsRecorded()
    {
        try
        {
            var path = Path.Combine(AppPaths.Root, TxtName);
            if (!File.Exists(path)) return false;
            return File.ReadAllText(path).Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static async Task<bool> EnsureRevisionAcceptedAsync(Window owner)
    {
        // Returns true when no acceptance flag exists, so this check only re-prompts users who
        // accepted earlier.
        if (!IsRecorded()) return true;

        var meta = await FetchMetaAsync().ConfigureAwait(true);
        // An unreachable server or a rejected response lets the user continue rather than blocking
        // offline use.
        if (meta == null) return true;

        var current = ReadAcceptedDate();
        // There is a flag but no valid stored date, for example when the date file is missing. The
        // server's date is adopted as accepted without prompting.
        if (string.IsNullOrEmpty(current))
        {
            WriteAcceptedDate(meta.Updated);
            return true;
        }
        if (string.Equals(current, meta.Updated, StringComparison.Ordinal))
            return true;

        return await ShowChangedAsync(owner, meta).ConfigureAwait(true);
    }

    public static string ReadAcceptedDate()
    {
        try
        {
            var path = Path.Combine(AppPaths.Root, DatName);
            if (!File.Exists(path)) return "";

            // Only the first line counts, and stripping '\r' handles CRLF files. For example,
            // "2026-11-19T10:00\r\nx" yields "2026-11-19".
            var firstLine = (File.ReadAllText(path).Replace("\r", "").Split('\n').FirstOrDefault() ?? "").Trim();
            return NormalizeIso(firstLine) ?? "";
        }
        catch
        {
            return "";
        }
    }

    public static void WriteAcceptedDate(string updatedIso)
    {
        var iso = NormalizeIso(updatedIso) ?? "2026-11-19";
        var dir = AppPaths.Root;
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, DatName), iso + Environment.NewLine);
    }

    private static async Task<EulaMeta?> FetchMetaAsync()
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, MetaUrl);
            req.Headers.TryAddWithoutValidation("User-Agent", "LanneRen/" + GlobalVariables.CurrentAppVersion);
            req.Headers.TryAddWithoutValidation("Accept", "application/json");

            using var res = await Http.SendAsync(req).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return null;

            var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(text);

            // "ok" must be the JSON boolean true. GetBoolean throws on any other kind, and the
            // catch turns that into null.
            if (!doc.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                return null;

            var updated = NormalizeIso(doc.RootElement.TryGetProperty("updated", out var u) ? u.GetString() : null);
            if (updated == null) return null;

            string urlPl = DefaultUrlPl;
            string urlEn = DefaultUrlEn;
            if (doc.RootElement.TryGetProperty("urls", out var urls) && urls.ValueKind == JsonValueKind.Object)
            {
                // An empty or whitespace URL keeps the default. A non-string value makes GetString
                // throw, which discards the whole response.
                if (urls.TryGetProperty("pl", out var pl)) urlPl = NonEmpty(pl.GetString(), urlPl);
                if (urls.TryGetProperty("en", out var en)) urlEn = NonEmpty(en.GetString(), urlEn);
            }

            return new EulaMeta { Updated = updated, UrlPl = urlPl, UrlEn = urlEn };
        }
        catch
        {
            return null;
        }
    }

    private static async Task<bool> ShowChangedAsync(Window owner, EulaMeta meta)
    {
        var tcs = new TaskCompletionSource<bool>();

        // Uses the owner's dispatcher, otherwise the current thread's. If neither exists, the
        // result is false, which is treated as not accepted.
        var queue = owner?.DispatcherQueue ?? DispatcherQueue.GetForCurrentThread();
        if (queue == null) return false;

        void ShowOnUi()
        {
            try
            {
                var dlg = new EulaChangedWindow(meta);
                // Finished and Closed both complete the task. TrySetResult lets whichever fires
                // first decide, and later calls are ignored.
                dlg.Finished += () => tcs.TrySetResult(dlg.Accepted);
                dlg.Closed += (_, _) => tcs.TrySetResult(dlg.Accepted);
            }
            catch
            {
                tcs.TrySetResult(false);
            }
        }

        // Runs immediately when already on the UI thread; otherwise the call is queued, and a
        // failed enqueue counts as not accepted.
        if (queue.HasThreadAccess) ShowOnUi();
        else if (!queue.TryEnqueue(ShowOnUi)) return false;

        // 180000 ms is three minutes. If the dialog has not finished by then, the result is false.
        var completed = await Task.WhenAny(tcs.Task, Task.Delay(180000)).ConfigureAwait(true);
        if (completed != tcs.Task) return false;
        return await tcs.Task.ConfigureAwait(true);
    }

    private static string? NormalizeIso(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();
        // Keeps the first ten characters, so "2026-11-19T08:00:00Z" becomes "2026-11-19".
        // "2026-1-9" fails the pattern and yields null.
        if (s.Length >= 10) s = s.Substring(0, 10);
        return IsoDate.IsMatch(s) ? s : null;
    }

    /// <summary>
    /// Returns the trimmed value, or the fallback when the value is null, empty or whitespace.
    /// </summary>
    private static string NonEmpty(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
