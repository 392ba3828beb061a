using System.Diagnostics;

namespace lanneren.Scripts.SystemOpt;

/// <summary>How a restart into the firmware setup began (OptimizeBiosV's BIOS restart button).</summary>
public enum BiosUefiRestartResult
{
    /// <summary>The firmware UI flag is armed and the restart has started.</summary>
    Started,
    /// <summary>UEFI machine, but the firmware UI flag could not be armed or the restart did not start.</summary>
    Advanced,
    /// <summary>No UEFI (legacy BIOS or unknown firmware): the user has to press the BIOS key.</summary>
    Unavailable,
}

public static partial class BiosGuideSnapshot
{
    /// <summary>
    /// Arms the EFI OsIndications FIRMWARE_UI bit and restarts at once, so the PC boots into its
    /// UEFI setup. Anything short of a started restart is reported, never thrown.
    /// </summary>
    public static BiosUefiRestartResult TryBeginFirmwareRestart()
    {
        if (!TryIsUefi(out _)) return BiosUefiRestartResult.Unavailable;
        if (!BiosFirmwareNative.TryArmFirmwareUi()) return BiosUefiRestartResult.Advanced;
        return StartShutdown("/r /t 0") ? BiosUefiRestartResult.Started : BiosUefiRestartResult.Advanced;
    }

    /// <summary>Plain immediate restart (the user presses the BIOS key by hand).</summary>
    public static bool TryBeginNormalRestart() => StartShutdown("/r /t 0");

    private static bool StartShutdown(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("shutdown.exe", args) { CreateNoWindow = true, UseShellExecute = false });
            return p != null;
        }
        catch
        {
            return false;
        }
    }
}
