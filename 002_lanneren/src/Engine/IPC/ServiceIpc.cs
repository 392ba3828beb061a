/*
 * Defines the request and response envelopes used on the service pipe, and a helper that sends one
 * request to the fixed pipe name. RequestAsync turns the payload into a JsonElement, calls
 * PipeClient, and throws InvalidOperationException when the response is not Ok. Otherwise it
 * deserializes the response payload into T.
 */
using System.Text.Json;

namespace lanneren.Engine.IPC;

public struct PipeRequest
{
    public string Op { get; set; }
    public JsonElement? Payload { get; set; }
}

public struct PipeResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public JsonElement? Payload { get; set; }

    /// <summary>
    /// The object is round-tripped through serialization so that it travels as raw JSON; a null
    /// object leaves Payload null.
    /// </summary>
    public static PipeResponse OkObj(object? obj = null) => new()
    {
        Ok      = true,
        Error   = null,
        Payload = obj is null ? null : JsonDocument.Parse(JsonSerializer.Serialize(obj, JsonCfg.Opts)).RootElement
    };

    /// <summary>
    /// Blank messages fall back to "IPC error", so Error is never empty on failure.
    /// </summary>
    public static PipeResponse Err(string msg) => new()
    {
        Ok      = false,
        Error   = string.IsNullOrWhiteSpace(msg) ? "IPC error" : msg,
        Payload = null
    };
}

public static class ServiceIpc
{
    private static string PIPE_NAME;

    static ServiceIpc()
    {
        PIPE_NAME="LanneRen.Service";
    }

    public static async Task<T?> RequestAsync<T>(string op, object? payload = null, int timeoutMs = 4000)
    {
        var req = new PipeRequest
        {
            Op      = op,
            Payload = payload is null ? null
                : JsonDocument.Parse(JsonSerializer.Serialize(payload, JsonCfg.Opts)).RootElement
        };

        // A service that never answers is cut off after timeoutMs; only the connect itself is
        // bounded by its own 5000 ms instead.
        using var cts = new CancellationTokenSource(timeoutMs);

        var resp = await PipeClient.CallAsync<PipeResponse>(PIPE_NAME, req, cts.Token);

        if (!resp.Ok) throw new InvalidOperationException(resp.Error ?? "IPC error");
        // A caller asking for object only learns whether the call succeeded; any payload is
        // discarded and null is returned.
        if (typeof(T) == typeof(object)) return default;
        if (resp.Payload is null) return default;
        return JsonSerializer.Deserialize<T>(resp.Payload.Value, JsonCfg.Opts);
    }
}
