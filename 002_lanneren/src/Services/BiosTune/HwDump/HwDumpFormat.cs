/*
 * Turns a hardware dump held as a JsonObject into indented JSON, a gzip-compressed base64 upload
 * string or a sectioned plain-text report. SetReference writes the "reference" block that ToText
 * prints, so it has to run before either form is built if that block should appear.
 * HasIdentifierKeys scans a dump for keys that look like machine or user identifiers.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;

namespace lanneren.Services.BiosTune.HwDump;

/// Rendering half of the hwdump format: reference fields, indented JSON, the compressed
/// upload form and the plain-text view.
internal static partial class HwDumpFormat
{
    /// <summary>
    /// Both option sets share the resolver and the relaxed encoder, which leaves characters such as
    /// '+' and non-ASCII letters unescaped; only indentation differs.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { TypeInfoResolver = new DefaultJsonTypeInfoResolver(), WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly JsonSerializerOptions Compact = new() { TypeInfoResolver = new DefaultJsonTypeInfoResolver(), WriteIndented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Rebuilds the reference block, replacing any earlier one. Only keys named in ReferenceFields
    /// are taken, in that order; other keys and blank values are dropped. Kept values are trimmed
    /// and cut to 24 characters, so "  3600  " is stored as "3600". If nothing survives, the source
    /// is recorded as "none".
    /// </summary>
    public static void SetReference(JsonObject dump, IReadOnlyDictionary<string, string> fields, string source)
    {
        var f = new JsonObject();
        foreach (var (field, _) in ReferenceFields)
            if (fields.TryGetValue(field, out var v) && !string.IsNullOrWhiteSpace(v))
                f[field] = v.Trim().Length > 24 ? v.Trim()[..24] : v.Trim();
        dump["reference"] = new JsonObject { ["source"] = f.Count > 0 ? source : "none", ["fields"] = f };
    }

    public static string ToJson(JsonObject dump) => dump.ToJsonString(Indented);

    /// Compact JSON, gzip, base64.
    public static string ToUpload(JsonObject dump)
    {
        var raw = Encoding.UTF8.GetBytes(dump.ToJsonString(Compact));
        using var ms = new MemoryStream();
        // The gzip stream is disposed before ToArray so its final block reaches ms; leaveOpen
        // keeps ms readable after that.
        using (var gz = new GZipStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            gz.Write(raw, 0, raw.Length);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Tested against keys only, ignoring case. Most patterns match anywhere in a key, so
    /// "board_serial" hits, while ip and sid are anchored and match only whole keys, so "zip" does
    /// not. The .? allows one separator or none, as in "asset_tag" or "assettag".
    /// </summary>
    [GeneratedRegex("serial|uuid|ppin|asset.?tag|computer.?name|user.?name|hostname|mac.?addr|^ip$|^sid$|product.?key", RegexOptions.IgnoreCase)]
    private static partial Regex IdentifierKey();

    /// <summary>
    /// Walks objects and arrays depth first and stops at the first matching key; values are never
    /// tested. A null child falls to the discard arm and counts as false.
    /// </summary>
    public static bool HasIdentifierKeys(JsonNode node) => node switch
    {
        JsonObject o => o.Any(kv => IdentifierKey().IsMatch(kv.Key) || HasIdentifierKeys(kv.Value!)),
        JsonArray a => a.Any(e => HasIdentifierKeys(e!)),
        _ => false,
    };

    /// <summary>
    /// Each block is printed only when its node has the expected JSON type, so a partial dump still
    /// renders, and missing scalar keys print as empty text.
    /// </summary>
    public static string ToText(JsonObject dump)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"LanneRen hwdump/1  {S(dump["created"])}  app {S(dump["app"])}");
        sb.AppendLine($"platform: {S(dump["platform"])}");
        if (dump["meta"] is JsonObject meta)
        {
            sb.AppendLine($"CPU: {S(meta["cpu_name"])}  CPUID(1).EAX={S(meta["cpu_fms"])}  microcode={S(meta["microcode"])}");
            sb.AppendLine($"Board: {S(meta["board_vendor"])} {S(meta["board_model"])} {S(meta["board_version"])}");
            sb.AppendLine($"BIOS: {S(meta["bios_vendor"])} {S(meta["bios_version"])} ({S(meta["bios_date"])})");
            sb.AppendLine($"System: {S(meta["sys_vendor"])} {S(meta["sys_model"])}  laptop={S(meta["laptop"])}  RAM={S(meta["ram_type"])}  Windows build {S(meta["win_build"])}  VBS={S(meta["vbs"])}  PawnIO={S(meta["pawnio"])}");
            if (meta["modules"] is JsonArray mods)
                foreach (var m in mods.OfType<JsonObject>())
                    sb.AppendLine($"  {S(m["slot"])}: {S(m["size_gb"])} GB  {S(m["speed"])}/{S(m["cfg_speed"])} MT/s  {S(m["maker"])} {S(m["part"])}");
        }
        if (dump["decoded"] is JsonObject decoded && decoded.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("DECODED (what LanneRen reads today)");
            sb.AppendLine(string.Join("  ", decoded.Select(kv => $"{kv.Key}={S(kv.Value)}")));
        }
        // A reference with no fields, which SetReference writes when it kept nothing, prints no
        // block.
        if (dump["reference"] is JsonObject reference && reference["fields"] is JsonObject refFields && refFields.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"REFERENCE ({S(reference["source"])})");
            sb.AppendLine(string.Join("  ", refFields.Select(kv => $"{kv.Key}={S(kv.Value)}")));
        }
        if (dump["sections"] is JsonArray sections)
            foreach (var s in sections.OfType<JsonObject>())
            {
                sb.AppendLine();
                sb.Append($"-- {S(s["name"])} [{S(s["status"])}]");
                if (s["version"] is not null) sb.Append($" version={S(s["version"])}");
                if (s["note"] is not null) sb.Append($"  {S(s["note"])}");
                sb.AppendLine();
                if (s["values"] is JsonObject values)
                    foreach (var kv in values) sb.Append(kv.Key).Append(": ").AppendLine(S(kv.Value));
                if (s["items"] is JsonArray items)
                    foreach (var item in items)
                    {
                        if (item is JsonObject io)
                            sb.AppendLine($"{S(io["hw"])} | {S(io["name"])} | {S(io["type"])} = {S(io["value"])}");
                        else sb.AppendLine(S(item));
                    }
            }
        return sb.ToString();
    }

    public static readonly (string Field, string Label)[] ReferenceFields =
    [
        ("mt", "MT/s"), ("cl", "CL"), ("trcd", "tRCD"), ("trp", "tRP"), ("tras", "tRAS"), ("trc", "tRC"), ("trfc", "tRFC"), ("trefi", "tREFI"),
        ("cr", "Command Rate / GDM"), ("gear", "Gear (Intel)"), ("fclk", "FCLK (AMD)"), ("vdd", "VDD / DRAM V"), ("vddq", "VDDQ"),
        ("vsoc", "SOC / SA"), ("vdd2", "VDD2 / IMC (Intel)"), ("agesa", "AGESA (AMD)"),
    ];

    /// <summary>
    /// Strings come back unchanged, doubles with up to four decimals and a '.' separator (3.14159
    /// gives "3.1416", 2.0 gives "2"), and bools as yes or no. Anything else, including arrays and
    /// objects, falls back to its compact JSON text.
    /// </summary>
    private static string S(JsonNode n)
    {
        if (n is null) return "";
        if (n is JsonValue v)
        {
            if (v.TryGetValue<string>(out var s)) return s ?? "";
            if (v.TryGetValue<double>(out var d)) return d.ToString("0.####", CultureInfo.InvariantCulture);
            if (v.TryGetValue<bool>(out var b)) return b ? "yes" : "no";
        }
        return n.ToJsonString();
    }
}
