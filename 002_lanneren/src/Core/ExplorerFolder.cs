using System.Diagnostics;

namespace lanneren.Core;

/// <summary>
/// Shows a path in Explorer: a folder opens, a file is selected in its folder. Failure comes back
/// as false, never as an exception.
/// </summary>
internal static class ExplorerFolder
{
    public static bool TryOpen(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string args;
        if (Directory.Exists(path)) args = "\"" + path + "\"";
        else if (File.Exists(path)) args = "/select,\"" + path + "\"";
        else return false;
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            LiveTraceLog.Log("explorer", "open failed: " + ex.GetType().Name);
            return false;
        }
    }
}
