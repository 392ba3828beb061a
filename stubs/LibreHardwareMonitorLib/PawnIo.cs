// Stands in for LibreHardwareMonitorLib's LibreHardwareMonitor.PawnIo wrappers (the PawnIO
// kernel driver's modules), with the members the app calls. The stand-in loads no driver module:
// IsInstalled tells whether the PawnIO driver is registered on this machine, IsLoaded is false,
// and every read fails (an SMN read answers 0, as a failed read does).
using Microsoft.Win32;

namespace LibreHardwareMonitor.PawnIo;

public class PawnIo
{
    private const int E_NOT_VALID_STATE = unchecked((int)0x8007139F);

    /// <summary>True when the PawnIO driver service is registered (Windows only).</summary>
    public static bool IsInstalled
    {
        get
        {
            if (!OperatingSystem.IsWindows())
                return false;
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
            return key != null;
        }
    }

    /// <summary>True once a module is loaded into the driver; never, in this stand-in.</summary>
    public bool IsLoaded => false;

    /// <summary>Runs a module function; without a loaded module it returns an error HRESULT and no output.</summary>
    public int ExecuteHr(string name, long[] input, uint inSize, long[] output, uint outSize, out uint returnSize)
    {
        returnSize = 0;
        return E_NOT_VALID_STATE;
    }

    public void Close()
    {
    }
}

/// <summary>AMD family 17h+ SMN access through the PawnIO module.</summary>
public class AmdFamily17
{
    private readonly PawnIo _pawnIo = new();

    /// <summary>Reads an SMN register; without the loaded module the read fails and answers 0.</summary>
    public uint ReadSmn(uint offset) => 0;

    public void Close() => _pawnIo.Close();
}

/// <summary>AMD Ryzen SMU access through the PawnIO module.</summary>
public class RyzenSmu
{
    private readonly PawnIo _pawnIO = new();
}
