using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// AVX (PRO "AVXDisabler"): when the boot entry turns the extended processor state off
/// (xsavedisable), AVX is unavailable to games; the value is removed so AVX comes back after a
/// restart. Without it nothing is written.
/// </summary>
public static class AvxInstructionTweaks
{
    public static void Normal()
    {
        if (SysCmd.Run("bcdedit.exe", "/enum {current}", out string text, 15000) != 0) return;
        if (!XsaveDisabled(text)) return;
        int rc = SysCmd.Run("bcdedit.exe", "/deletevalue {current} xsavedisable", out _, 15000);
        TweakSnapshot.Record("AvxInstructionTweaks", "xsavedisable=1", rc == 0 ? "xsavedisable=removed" : "xsavedisable=1 (rc " + rc + ")");
    }

    /// <summary>True when the bcdedit listing sets xsavedisable to a non-zero value.</summary>
    internal static bool XsaveDisabled(string bcdeditOutput)
    {
        foreach (var raw in (bcdeditOutput ?? "").Split('\n'))
        {
            var parts = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && parts[0].Equals("xsavedisable", StringComparison.OrdinalIgnoreCase))
                return !(parts[1] == "0" || parts[1].Equals("No", StringComparison.OrdinalIgnoreCase));
        }
        return false;
    }
}
