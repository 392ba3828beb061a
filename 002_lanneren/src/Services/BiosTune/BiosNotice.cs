/*
 * Fetches the BIOS notice state from the server through FriendsApi, turns the JSON reply into a
 * BiosNoticeState and caches it in _last, which Last exposes. AcceptAsync acknowledges a version
 * and, on success, marks the cached state as hidden, unlocked and acknowledged, so GetAsync must
 * run first for that update to apply. Text fills the localized message with a date in the current
 * culture.
 */
using System.Globalization;
using System.Text.Json;
using lanneren.Core;

namespace lanneren.Services.BiosTune;

/// <summary>
/// Komunikat dotyczący zmian regulaminu i polityki prywatności w obrębie
/// optymalizacji i pomocy BIOS.
/// </summary>
internal sealed record BiosNoticeState(
    bool Show, bool Unlocked, bool Acked,
    string Ver, DateTime? Effective, bool ServerOk,
    string Err = "");

internal static class BiosNotice
{
    public static string TextVer = "10";
    public static readonly DateTime EffectiveFallback = new(2026, 11, 30);
    public static string PolicyUrlPl = "2==;/=3;=:0.6.49:4/.:2=<.13;;/0=1;<B:@0=4/E.:5;5220}12/-<.2=</E>:C7A.7:==CC7@/=0=E7B@41<7:;60254@<;60203:C72.7.22=5000/=58zol"; // zaszyty adres URL
    public static string TermsUrlPl = "zf@{I:CD-<@2@17.IAA758.<59.z-@]2<8J229:ri{:fJ88x</1z/-~4za}4cu0a+7teiB"; // zaszyty adres URL
    /// <summary>
    /// Null until the first GetAsync completes; each return from GetAsync overwrites it.
    /// </summary>
    private static BiosNoticeState? _last;

    public static BiosNoticeState? Last => _last;

    /// <summary>Pobiera stan komunikatu z serwera.</summary>
    public static async Task<BiosNoticeState> GetAsync()
    {
        // Preset so the fallback state still carries an error if the call throws before any result
        // arrives.
        var err = "unavailable";
        try
        {
            var r = await FriendsApi.CallAsync("bios_notice_get").ConfigureAwait(false);
            err = r.Error;
            if (r.Ok && r.Root.ValueKind == JsonValueKind.Object)
            {
                bool show = Int(r.Root, "show") == 1;
                bool acked = Int(r.Root, "acked") == 1;
                // If the server omits "unlocked", it is the inverse of show: a notice that is not
                // shown leaves the feature unlocked.
                bool unlocked = r.Root.TryGetProperty("unlocked", out _)
                    ? Int(r.Root, "unlocked") == 1
                    : !show;
                string ver = r.Root.TryGetProperty("ver", out var t)
                    ? (t.GetString() ?? "")
                    : "";
                // Only an exact yyyy-MM-dd string parses; anything else gives null.
                DateTime? eff = r.Root.TryGetProperty("effective", out var e)
                    && DateTime.TryParseExact(e.GetString(), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var ed)
                    ? ed
                    : (DateTime?)null;
                // A shown notice whose version differs from the expected one is dropped: Show
                // false, Unlocked true, acked kept.
                if (show && ver != "2026-11-15")
                    return _last = new(false, true, acked,
                        ver, eff, true);
                return _last = new(show, unlocked, acked, ver, eff, true);
            }
        }
        catch { }
        // Used for a failed call, a non-object root, or any exception: hidden, locked, ServerOk
        // false.
        return _last = new(false, false, false, "2026-11-15", null, false, err);
    }

    /// <summary>Zapisuje akceptację wersji komunikatu. True = zapisano w usłudze.</summary>
    public static async Task<bool> AcceptAsync(string ver)
    {
        try
        {
            var r = await FriendsApi.CallAsync("bios_notice_ack",
                new Dictionary<string, string> { ["ver"] = ver })
                .ConfigureAwait(false);
            // A success without a cached state returns true but updates nothing.
            if (r.Ok && _last != null)
                _last = _last with { Show = false, Unlocked = true, Acked = true };
            return r.Ok;
        }
        catch { return false; }
    }

    /// <summary>
    /// Missing or non-int32 values count as 0, so "show": true or "1" reads as not shown.
    /// </summary>
    private static int Int(JsonElement root, string name)
        => root.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : 0;

    /// <summary>Tekst komunikatu z datą w formacie bieżącej kultury.</summary>
    public static string Text(DateTime effective)
        => LangExtension.Get("bt_notice_text2",
               "Optymalizacja BIOS (konfigurator beta i „Pomóż nam” z kodem BIOS40) działa "
             + "na nowych zasadach: Regulamin konta pkt J i Polityka prywatności, sekcja 5G. Dla wszystkich "
             + "obowiązują one od {0}. "
             + "Jeśli zaakceptujesz je teraz, obowiązują Cię od chwili akceptacji i od razu możesz "
             + "korzystać z Optymalizacji BIOS. Pozostałe funkcje zakładki BIOS działają bez zmian, "
             + "także bez akceptacji. Ceny i funkcje, z których już korzystasz, się nie zmieniają.")
           .Replace("{0}", effective.ToString("d", CultureInfo.CurrentCulture), StringComparison.Ordinal);
}
