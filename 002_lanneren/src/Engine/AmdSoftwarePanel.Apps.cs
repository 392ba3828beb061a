using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace lanneren.Engine
{
    /// <summary>
    /// The apps page's half: the catalog's "amdcp" functions as options, the helper's status
    /// (GPUs, driver) and one helper run that sets every ticked option ("script" with one
    /// "set &lt;key&gt; &lt;value&gt;" per option, as restore sends them one by one).
    /// </summary>
    public static partial class AmdSoftwarePanel
    {
        private static IEnumerable<string> Tokens(string functions) =>
            (functions ?? "").Split(';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

        /// <summary>True when the ';' function list holds the "amdcp" token (alone or with its options).</summary>
        public static bool HasToken(string functions) =>
            Tokens(functions).Any(t => t.StartsWith(FunctionToken, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>The options of a ';' function list: "amdcp_&lt;key&gt;=&lt;value&gt;" (or "amdcp_&lt;key&gt;" with no value), each ticked.</summary>
        public static List<Option> ParseOptionsFromFunctions(string functions)
        {
            var list = new List<Option>();
            foreach (var t in Tokens(functions))
            {
                if (!t.StartsWith(FunctionToken + "_", System.StringComparison.OrdinalIgnoreCase)) continue;
                string rest = t[(FunctionToken.Length + 1)..];
                int eq = rest.IndexOf('=');
                string key = (eq < 0 ? rest : rest[..eq]).Trim().ToLowerInvariant();
                if (key.Length == 0 || list.Any(o => o.Key == key)) continue;
                list.Add(new Option { Key = key, Value = eq < 0 ? "" : rest[(eq + 1)..].Trim(), Enabled = true });
            }
            return list;
        }

        /// <summary>The GPU names of a status reply ("gpus": names or objects with "name"); empty for none.</summary>
        public static List<string> GpuNames(JsonDocument? doc)
        {
            var names = new List<string>();
            if (doc == null || doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("gpus", out var gpus) || gpus.ValueKind != JsonValueKind.Array)
                return names;
            foreach (var g in gpus.EnumerateArray())
            {
                string? n = g.ValueKind == JsonValueKind.String ? g.GetString()
                    : g.ValueKind == JsonValueKind.Object && g.TryGetProperty("name", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
                if (!string.IsNullOrWhiteSpace(n)) names.Add(n.Trim());
            }
            return names;
        }

        /// <summary>AMD Software is usable: the helper answers its status with at least one GPU.</summary>
        public static async Task<bool> DetectAsync()
        {
            var r = await RunAsync("status").ConfigureAwait(false);
            using (r.Json) return r.Ok && GpuNames(r.Json).Count > 0;
        }

        /// <summary>The driver version of the helper's status ("driver"); "" when unknown.</summary>
        public static async Task<string> ReadDriverVersionAsync()
        {
            var r = await RunAsync("status").ConfigureAwait(false);
            using (r.Json)
            {
                if (r.Ok && r.Json != null && r.Json.RootElement.ValueKind == JsonValueKind.Object
                    && r.Json.RootElement.TryGetProperty("driver", out var d) && d.ValueKind == JsonValueKind.String)
                    return d.GetString() ?? "";
            }
            return "";
        }

        /// <summary>One "script" run for the ticked options; options whose key or value would break the quoting are left out.</summary>
        public static string BuildApplyArgs(IEnumerable<Option> options)
        {
            var sets = (options ?? Enumerable.Empty<Option>())
                .Where(o => o != null && o.Enabled && o.Key.Length > 0 && o.Key.IndexOfAny(new[] { ' ', '"', ';' }) < 0 && o.Value.IndexOfAny(new[] { '"', ';' }) < 0)
                .Select(o => $"set {o.Key} {o.Value}".TrimEnd());
            return $"script \"{string.Join(";", sets)}\"";
        }

        /// <summary>Runs a script built by BuildApplyArgs; the reply's "results" holds one status per key.</summary>
        public static Task<RunResult> RunScriptAsync(string args) => RunAsync(args);
    }
}
