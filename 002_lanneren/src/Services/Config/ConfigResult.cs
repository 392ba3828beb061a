using System;
using System.Collections.Generic;
using System.Text.Json;

namespace lanneren.Services.Config;

/// <summary>
/// One configurator run as kept in history.json: who ran it (PRO or free), the answers, the arenas,
/// the seek's view (and the second arena's), the text report, the background suggestions and when
/// it was applied.
/// </summary>
internal sealed class ConfigResult
{
    private static readonly JsonSerializerOptions ViewOptions = new() { IncludeFields = true };

    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
    public bool Pro { get; set; }
    public ConfigAnswers? Answers { get; set; }
    public string Cpu { get; set; } = "";
    public string Gpu { get; set; } = "";
    public bool RestorePoint { get; set; }
    /// <summary>done | stop | error.</summary>
    public string Phase { get; set; } = "";
    public string Arena { get; set; } = "";
    public string Arena2 { get; set; } = "";
    /// <summary>Why the second arena gave no result (empty when it did or was skipped).</summary>
    public string Note2 { get; set; } = "";
    public string ViewJson { get; set; } = "";
    public string View2Json { get; set; } = "";
    public string Report { get; set; } = "";
    public List<string> Suggest { get; set; } = new();
    /// <summary>Local time text of the last apply; empty when never applied.</summary>
    public string Applied { get; set; } = "";

    /// <summary>The main seek's view; null when nothing was stored or it does not read.</summary>
    public SeekView? View() => Read(ViewJson);

    /// <summary>The second arena's view; null when there was none.</summary>
    public SeekView? View2() => Read(View2Json);

    private static SeekView? Read(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<SeekView>(json, ViewOptions); }
        catch (JsonException) { return null; }
    }
}
