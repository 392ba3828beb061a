/*
 * Helpers for a guard that checks whether system optimizations can be applied. They wrap feature
 * probes (HAGS support, Recall or Copilot presence), write checks on HKEY_LOCAL_MACHINE paths and
 * localized refusal messages, and open, create and dispose registry keys under that hive.
 */
using System;
using Microsoft.Win32;
using lanneren.Properties.Langs;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

public static partial class SystemOptiApplyGuard
{
    /// <summary>
    /// Subkey paths carry no hive prefix, so they resolve only when opened from a root key such as
    /// GetLocalMachine's.
    /// </summary>
    public static string HagsKeyPath = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
    public static string VbsKeyPath = @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";

    private static bool IsHagsSupported()
    {
        return HagsOptimization.IsSupported();
    }

    private static string GetHagsUnsupportedMessage()
    {
        return lang.sysopt_reg_hags_unsupported;
    }

    private static bool CanWriteHagsPath(string path)
    {
        return CanWriteLocalMachine(path);
    }

    private static string GetRegistryDeniedMessage()
    {
        return lang.sysopt_reg_denied;
    }

    /// <summary>
    /// Only placeholder {0} is filled, so "{0} denied" with "HAGS" gives "HAGS denied"; a format
    /// naming {1} throws FormatException.
    /// </summary>
    private static string FormatMessage(string format, object arg)
    {
        return string.Format(format, arg);
    }

    private static bool CanWriteVbsPath(string path)
    {
        return CanWriteLocalMachine(path);
    }

    private static string GetVbsDeniedMessage()
    {
        return lang.sysopt_reg_vbs_denied;
    }

    private static bool IsRecallPresent()
    {
        return RecallSnapshotsOptimization.IsPresent();
    }

    private static string GetRecallUnsupportedMessage()
    {
        return lang.sysopt_reg_recall_unsupported;
    }

    private static bool IsCopilotPresent()
    {
        return CopilotTaskbarOptimization.IsPresent();
    }

    private static string GetCopilotUnsupportedMessage()
    {
        return lang.sysopt_reg_copilot_unsupported;
    }

    /// <summary>
    /// True for null, empty or whitespace-only paths such as "  ".
    /// </summary>
    private static bool IsBlank(string path)
    {
        return string.IsNullOrWhiteSpace(path);
    }

    private static RegistryKey GetLocalMachine()
    {
        return Registry.LocalMachine;
    }

    /// <summary>
    /// The null-forgiving operator only silences the compiler; a missing key still returns null.
    /// </summary>
    private static RegistryKey OpenSubKey(RegistryKey root, string path, bool writable)
    {
        return root.OpenSubKey(path, writable)!;
    }

    /// <summary>
    /// Opens the key if it exists, otherwise creates it.
    /// </summary>
    private static RegistryKey CreateSubKey(RegistryKey root, string path, bool writable)
    {
        return root.CreateSubKey(path, writable);
    }

    /// <summary>
    /// Throws NullReferenceException when handed a null key.
    /// </summary>
    private static void DisposeResource(IDisposable resource)
    {
        resource.Dispose();
    }
}
