/*
 * Holds the data shapes for a benchmark ranking feature: an exception carrying a code and an
 * optional detail, two sets of flag and string settings, a ranking row and a paged result record.
 * Only BenchRankLocal has behavior. It reads and writes itself as JSON in a fixed file under
 * AppPaths.Data and swallows every IO or parse error. Loading falls back to defaults and trims
 * Modes to four known names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using lanneren.Core;

namespace lanneren.Services.Bench;

public sealed class BenchInstallException : Exception
{
    public string Code { get; }
    public string Detail { get; }
    /// <summary>
    /// The base exception message is the code itself, so Message and Code match; Detail stays null
    /// unless given.
    /// </summary>
    public BenchInstallException(string code, string detail = null) : base(code) { Code = code; Detail = detail; }
}

public sealed class BenchRankPref
{
    public bool Submit { get; set; } = true;
    public string Nick { get; set; } = "";
    public string Anon { get; set; } = "";
    public bool ShowBios { get; set; } = true;
    public bool ShowSpec { get; set; } = true;
    public bool ShowAvatar { get; set; } = true;
    public bool ShowNick { get; set; } = true;
    public bool ShowBoard { get; set; } = true;
    public bool ShowRaw { get; set; } = true;
}

public sealed class BenchRankLocal
{
    public bool Mine { get; set; }
    public bool Auto { get; set; } = true;
    public List<string> Modes { get; set; } = new() { "quick", "cpu", "ram", "gpu" };
    public string Board { get; set; } = "";
    public bool   UsePro { get; set; } = true;

    /// <summary>
    /// Recomputed on every access from AppPaths.Data, so Load and Save always use the same path.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.Data, "bench", "rankpref.json");
    public static BenchRankLocal Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var o = JsonSerializer.Deserialize<BenchRankLocal>(File.ReadAllText(FilePath));
                // Keeps only the four known mode names and drops repeats in first-seen order, so
                // ["cpu","x","cpu","gpu"] becomes ["cpu","gpu"]; a null Modes in the file throws
                // here and is caught, giving defaults.
                if (o != null) { o.Modes = o.Modes.Where(m => m == "quick" || m == "cpu" || m == "ram" || m == "gpu").Distinct().ToList(); return o; }
            }
        }
        catch { }
        // A missing file, bad JSON, or a null result from deserializing all end here with default
        // settings.
        return new BenchRankLocal();
    }
    /// <summary>
    /// Creates the folder first so the write can succeed on a fresh install; any failure is
    /// ignored, so changes may silently not persist.
    /// </summary>
    public void Save() { try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, JsonSerializer.Serialize(this)); } catch { } }
    public BenchRankLocal() { }
}

public sealed class BenchRankRow
{
    public int Rank { get; init; }
    public string Name { get; init; } = "";
    public bool Anon { get; init; }
    public string Av { get; init; } = "";
    public string Cpu { get; init; } = "";
    public string Gpu { get; init; } = "";
    public string Ram { get; init; } = "";
    public string Board { get; init; } = "";
    public IReadOnlyDictionary<string, int> Parts { get; init; } = new Dictionary<string, int>();
    public string RamKit { get; init; } = "";
    public string RamIc { get; init; } = "";
    public bool Me { get; init; }
    public bool Tie { get; init; }
    public int Score { get; init; }
    public bool Prov { get; init; }
    public DateTime At { get; init; }
    public string Ver { get; init; } = "";
    public JsonElement? Bios { get; init; }
    public JsonElement? Raw { get; init; }
}

public sealed record BenchRankPage(bool Ok, string Error, IReadOnlyList<BenchRankRow> Rows, int Total,
    int? MyRank, int? MyScore, string Suite, IReadOnlyList<string> Suites)
{
    /// <summary>
    /// Page and Pages default to 1 when an initializer does not set them.
    /// </summary>
    public int Page { get; init; } = 1;
    public int Pages { get; init; } = 1;
    public int? MyPage { get; init; }
    public BenchRankRow? MeRow { get; init; }
}
