using lanneren.Core;

namespace lanneren;

// Log entry points the engine and the pages call on App.
public partial class App
{
    /// <summary>Writes one line to the live trace log.</summary>
    public static void Log(string message) => LiveTraceLog.Write(message);

    /// <summary>Records an exception thrown inside an optimizer Pro step.</summary>
    public static void LogErrorForProGod(Exception ex, string where) =>
        LiveTraceLog.Write("[Pro] " + where + ": " + ex.GetType().Name + ": " + ex.Message);
}
