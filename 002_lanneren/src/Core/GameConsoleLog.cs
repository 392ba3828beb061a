namespace lanneren.Core;

/// <summary>Errors of game and app launches, written to the live trace log.</summary>
public sealed class GameConsoleLog
{
    public void RecordError(string source, string message) => LiveTraceLog.Log(source, "error: " + message);
}
