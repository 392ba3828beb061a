/*
 * Shared JSON options for pipe traffic: names kept as declared, compact output, and trailing
 * commas and comments tolerated on read.
 */
using System.Text.Json;

namespace lanneren.Engine.IPC;

public static class JsonCfg
{
    public static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };
}
