using System;
using Microsoft.Win32;

namespace lanneren.Services;

/// <summary>
/// Why an Optimize System tweak cannot be applied on this PC (null: it can): the feature is not
/// there, or its HKLM key cannot be written.
/// </summary>
public static partial class SystemOptiApplyGuard
{
    public static string HagsBlockReason()
    {
        if (!IsHagsSupported()) return GetHagsUnsupportedMessage();
        return CanWriteHagsPath(HagsKeyPath) ? null : FormatMessage(GetRegistryDeniedMessage(), HagsKeyPath);
    }

    public static string VbsBlockReason() => CanWriteVbsPath(VbsKeyPath) ? null : GetVbsDeniedMessage();

    public static string RecallBlockReason() => IsRecallPresent() ? null : GetRecallUnsupportedMessage();

    public static string CopilotButtonBlockReason() => IsCopilotPresent() ? null : GetCopilotUnsupportedMessage();

    /// <summary>True when the HKLM key (or, when it is missing, the key it would be made under) opens for writing.</summary>
    private static bool CanWriteLocalMachine(string path)
    {
        if (IsBlank(path) || !OperatingSystem.IsWindows()) return false;
        try
        {
            string p = path;
            while (true)
            {
                var key = OpenSubKey(GetLocalMachine(), p, true);
                if (key != null)
                {
                    DisposeResource(key);
                    return true;
                }
                int cut = p.LastIndexOf('\\');
                if (cut <= 0) return false;
                p = p.Substring(0, cut);
            }
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (System.Security.SecurityException) { return false; }
    }
}
