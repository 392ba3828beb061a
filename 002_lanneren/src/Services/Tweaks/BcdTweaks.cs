using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// Boot configuration (PRO "bcdeditOnOff"): the dynamic tick off and the platform clock not
/// forced, so the kernel keeps its regular timer tick on the TSC. Takes effect after a restart.
/// </summary>
public static class BcdTweaks
{
    public static void ApplyGroupOne()
    {
        string before = Current();
        SysCmd.Run("bcdedit.exe", "/set {current} disabledynamictick yes", out _, 15000);
        // deletevalue fails harmlessly when the value is not set.
        SysCmd.Run("bcdedit.exe", "/deletevalue {current} useplatformclock", out _, 15000);
        TweakSnapshot.Record("BcdTweaks", before, Current());
    }

    private static string Current()
    {
        if (SysCmd.Run("bcdedit.exe", "/enum {current}", out string text, 15000) != 0) return "unread";
        var lines = text.Split('\n').Select(l => l.Trim())
            .Where(l => l.StartsWith("disabledynamictick", StringComparison.OrdinalIgnoreCase) || l.StartsWith("useplatformclock", StringComparison.OrdinalIgnoreCase));
        return string.Join(" ", lines.Select(l => string.Join("=", l.Split(' ', StringSplitOptions.RemoveEmptyEntries))));
    }
}
