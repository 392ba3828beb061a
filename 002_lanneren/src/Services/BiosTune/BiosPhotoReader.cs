/*
 * Reads BIOS setting values from photos by sending each image to the server endpoint
 * bios_photo_read and merging the returned key, label and value entries into one result with a
 * message for the user. ReadAsync turns files on disk into JPEG bytes through HwDumpClient and
 * counts the ones that fail. It then hands the bytes to ReadJpegsAsync, which calls FriendsApi
 * once per image, in order. Across images the first value read for a key wins. ErrorText turns
 * server error codes into localized text, and the remaining-reads count from the last response
 * that reported one is added to the message. DemoResult returns fixed sample values with Demo set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Services.BiosTune.HwDump;

namespace lanneren.Services.BiosTune;

/// <summary>Jedna odczytana wartość BIOS-u. <see cref="Key"/> to klucz finderki (vdd, trfc2...), a Label to nazwa którą widać na zdjęciu.</summary>
internal sealed class BiosPhotoValue
{
    /// <summary>
    /// ReadJpegsAsync deduplicates by Key case-insensitively, so keys that differ only in case
    /// count as one.
    /// </summary>
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";
}

/// <summary>Wynik odczytu zdjęć: albo lista wartości do podstawienia w formularzu, albo informacja co poszło nie tak.</summary>
internal sealed class BiosPhotoResult
{
    /// <summary>
    /// True when at least one value was read, or when the demo data is returned.
    /// </summary>
    public bool Available { get; init; }
    public bool Demo { get; init; }
    public string Message { get; init; } = "";
    public IReadOnlyList<BiosPhotoValue> Values { get; init; } = Array.Empty<BiosPhotoValue>();
}

/// <summary>
/// Klient endpointu <c>bios_photo_read</c>: zdjęcia z BIOS-u idą na serwer,
/// który zwraca <c>{key,label,value}</c>. Gdy nic nie znaleziono, wynik niesie
/// wyraźny komunikat zamiast zgadywania.
/// </summary>
internal static class BiosPhotoReader
{
    /// <summary>Pełny słownik finderki.</summary>
    public static readonly string[] QuestionKeys =
        { "vdd", "vddq", "vpp", "refresh", "trfc1", "trfc2", "trfcsb", "trefi" };

    /// <summary>
    /// Passes the key and its built-in Polish fallback text to LangExtension.Get.
    /// </summary>
    private static string T(string key, string fallback) => LangExtension.Get(key, fallback);

    /// <summary>Wczytuje pliki z dysku, koduje do JPEG i odczytuje wszystkimi kluczami finderki.</summary>
    public static Task<BiosPhotoResult> ReadAsync(IReadOnlyList<string> imagePaths, CancellationToken ct = default)
        => ReadAsync(imagePaths, QuestionKeys, ct);

    /// <summary>To samo dla wybranego podzbioru kluczy.</summary>
    public static async Task<BiosPhotoResult> ReadAsync(IReadOnlyList<string> imagePaths,
        IReadOnlyList<string> keys, CancellationToken ct = default)
    {
        var jpegs = new List<byte[]>();
        // Counts paths for which NormalizeImageAsync returned null; those images are skipped
        // instead of failing the whole read.
        var unreadable = 0;
        foreach (var path in imagePaths)
        {
            // Cancellation is checked between files; ReadJpegsAsync checks again before each
            // request.
            ct.ThrowIfCancellationRequested();
            var j = await HwDumpClient.NormalizeImageAsync(path).ConfigureAwait(false);
            if (j != null) jpegs.Add(j);
            else unreadable++;
        }
        var result = await ReadJpegsAsync(jpegs, keys, ct).ConfigureAwait(false);
        // When every file loaded, the server result is returned unchanged.
        if (unreadable <= 0) return result;
        // For example, with 2 of 5 files unreadable the sentence carries 2 and follows any server
        // message after a space.
        var extra = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            T("bt_photo_unreadable",
              "Nie udało się wczytać {0} zdjęć (obsługiwane: JPG, PNG, WEBP, BMP; HEIC tylko z rozszerzeniem Windows)."), unreadable);
        // Only Available, Values and Message are carried over, so Demo stays false here.
        return new BiosPhotoResult
        {
            Available = result.Available,
            Values = result.Values,
            Message = string.IsNullOrEmpty(result.Message) ? extra : result.Message + " " + extra
        };
    }

    /// <summary>Wysyła po jednym żądaniu na zdjęcie i zbiera wartości bez duplikatów z
    /// kilku ekranów (pierwsza odczytana wartość danego klucza wygrywa).</summary>
    public static async Task<BiosPhotoResult> ReadJpegsAsync(IReadOnlyList<byte[]> jpegs,
        IReadOnlyList<string> keys, CancellationToken ct = default)
    {
        // Also reached when every file was unreadable, so no request is sent without an image.
        if (jpegs.Count == 0)
            return new BiosPhotoResult { Available = false,
                Message = T("bt_photo_none", "Dodaj zdjęcie albo zrzut ekranu.") };

        // Case-insensitive, so "VDD" from one screen and "vdd" from another are merged into one
        // key.
        var seen = new Dictionary<string, BiosPhotoValue>(StringComparer.OrdinalIgnoreCase);
        var error = "";
        // The value -1 means no response reported a remaining count, which leaves out the quota
        // sentence.
        var left = -1;

        foreach (var jpeg in jpegs)
        {
            ct.ThrowIfCancellationRequested();
            // Each image is sent as base64 with the same comma-joined key list, for example
            // "vdd,vddq,vpp".
            var res = await FriendsApi.CallAsync("bios_photo_read", new Dictionary<string, string>
            {
                ["img"] = Convert.ToBase64String(jpeg),
                ["keys"] = string.Join(",", keys)
            }).ConfigureAwait(false);

            // Read before the success check, so a failed response can still report the quota;
            // later responses overwrite earlier ones.
            if (res.Root.ValueKind == JsonValueKind.Object &&
                res.Root.TryGetProperty("remaining", out var rem) && rem.TryGetInt32(out var remN)) left = remN;

            if (!res.Ok)
            {
                // Only the most recent error is kept, and a later successful image does not clear
                // it.
                error = res.Error;
                // Naruszenie polityki nie zależy od zdjęcia, więc kolejne tylko zużyłoby limit.
                if (res.Error is "daily_limit" or "need_pro" or "not_configured" or "not_deployed" or "auth" or "banned")
                    break;
                // Errors not listed above, such as too_big or rate_limited, affect only this
                // image, so the next one is still tried.
                continue;
            }
            // A successful response without a values array adds nothing.
            if (!res.Root.TryGetProperty("values", out var arr) || arr.ValueKind != JsonValueKind.Array) continue;
            foreach (var v in arr.EnumerateArray())
            {
                var vk = v.TryGetProperty("key", out var ki) ? ki.GetString() ?? "" : "";
                var val = v.TryGetProperty("value", out var vv) ? vv.GetString() ?? "" : "";
                // Entries with an empty key or value are dropped, and a key already seen keeps the
                // value from the earlier image.
                if (vk.Length == 0 || val.Length == 0 || seen.ContainsKey(vk)) continue;
                // When label is missing or null, the key is used as the label.
                seen[vk] = new BiosPhotoValue { Key = vk,
                    Label = v.TryGetProperty("label", out var li) ? li.GetString() ?? vk : vk, Value = val };
            }
        }

        // For example, remaining 3 gives a leading space plus the quota sentence with 3, appended
        // to whichever message follows.
        var leftText = left >= 0
            ? " " + string.Format(System.Globalization.CultureInfo.CurrentCulture,
                T("bt_photo_left", "Zostało {0} odczytów AI dzisiaj."), left)
            : "";
        // A partial success still returns Available true and shows the last error's text next to
        // the values.
        if (seen.Count > 0)
            return new BiosPhotoResult
            {
                Available = true,
                Values = seen.Values.ToList(),
                Message = ErrorText(error) + leftText
            };
        // With no values and no error, the user is told that nothing was found and is asked to
        // type the values in by hand.
        return new BiosPhotoResult
        {
            Available = false,
            Message = (error.Length > 0 ? ErrorText(error) : T("bt_photo_nothing", "AI nie znalazło na zdjęciach żadnej z szukanych wartości. Przepisz je ręcznie.")) + leftText
        };
    }

    /// <summary>Tekst dla użytkownika zamiast surowego kodu błędu.</summary>
    private static string ErrorText(string code) => code switch
    {
        "" => "",
        "not_configured" or "not_deployed" => T("bt_photo_unavailable",
            "Odczyt zdjęć przez AI jeszcze nie działa na serwerze. Zdjęcie zostaje obok formularza: przepisz wartości ręcznie."),
        "daily_limit" => T("bt_photo_e_limit", "Wykorzystano dzisiejszy limit AI (wspólny z czatem wsparcia)."),
        "need_pro" => T("bt_photo_e_pro", "Odczyt zdjęć przez AI jest w Pro."),
        "too_big" or "bad_format" or "bad_image" => T("bt_photo_e_image", "Serwer nie przyjął jednego ze zdjęć (format albo rozmiar)."),
        "rate_limited" => T("bt_photo_e_rate", "Za dużo odczytów naraz. Spróbuj za chwilę."),
        "auth" => T("bt_photo_e_auth", "Zaloguj się ponownie do Konta."),
        _ => T("bt_photo_e_net", "Nie udało się połączyć z serwerem. Spróbuj za chwilę.")
    };

    /// <summary>Dane demo do podglądu UI.</summary>
    public static BiosPhotoResult DemoResult() => new()
    {
        Available = true,
        Demo = true,
        Values = new[]
        {
            new BiosPhotoValue { Key = "vdd", Label = "DRAM VDD Voltage", Value = "1.400" },
            new BiosPhotoValue { Key = "vddq", Label = "DRAM VDDQ Voltage", Value = "1.400" },
            new BiosPhotoValue { Key = "vpp", Label = "DRAM VPP Voltage", Value = "1.800" },
            new BiosPhotoValue { Key = "refresh", Label = "Bank Refresh Mode", Value = "Auto" },
            new BiosPhotoValue { Key = "trfc2", Label = "Trfc2", Value = "Auto" }
        }
    };
}
