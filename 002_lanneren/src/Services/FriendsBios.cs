using System.Text.Json;

namespace lanneren.Services;

/// <summary>My BIOS/firmware snapshot as friends and the bench history see it (FriendsBiosReader's v1 contract, as JSON).</summary>
internal static partial class FriendsBios
{
    private static string? _mine;

    /// <summary>The snapshot as JSON; read once and kept, read again when <paramref name="fresh"/> is set.</summary>
    public static async Task<string> GetMineAsync(bool fresh)
    {
        if (!fresh && _mine is { } kept) return kept;
        var json = await Task.Run(() => JsonSerializer.Serialize(FriendsBiosReader.Capture())).ConfigureAwait(false);
        _mine = json;
        return json;
    }
}
