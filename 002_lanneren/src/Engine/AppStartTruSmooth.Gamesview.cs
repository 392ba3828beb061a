using System.IO;

namespace lanneren.Engine;

/// <summary>The games page's per-game start monitor and "close SteamVR after start" settings, through the tables.</summary>
public unsafe partial class AppStartTruSmooth
{
    /// <summary>The monitor stored for the game ("" when none).</summary>
    public string CheckMonitorStart(string gameName)
    {
        EnsureFolder(monitorValueReaders);
        return ((delegate*<string, string>)monitorValueReaders[3])(gameName ?? "");
    }

    public void SetMonitorStart(string gameName, string monitor)
    {
        EnsureFolder(monitorValueWriters);
        ((delegate*<string, string, void>)monitorValueWriters[3])(gameName ?? "", monitor ?? "");
    }

    /// <summary>"1" when SteamVR closes after the game starts, "0" otherwise (also when never set).</summary>
    public string CheckSteamVRStart(string gameName)
    {
        EnsureFolder(steamVRValueReaders);
        string v = ((delegate*<string, string>)steamVRValueReaders[3])(gameName ?? "");
        return v == "true" ? "1" : "0";
    }

    public void SetSteamVRStart(string gameName, bool on)
    {
        EnsureFolder(steamVRValueWriters);
        ((delegate*<string, bool, void>)steamVRValueWriters[3])(gameName ?? "", on);
    }

    /// <summary>Slots 0-2 of every table: the app data folder, created when missing.</summary>
    private void EnsureFolder(nint[] table)
    {
        string folder = ((delegate*<AppStartTruSmooth, string>)table[0])(this);
        if (!((delegate*<string, bool>)table[1])(folder)) ((delegate*<string, DirectoryInfo>)table[2])(folder);
    }
}
