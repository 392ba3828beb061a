/*
 * Asks the UEFI firmware to open its setup screen on the next boot by setting the lowest bit of
 * the OsIndications variable. TryArmFirmwareUi first enables the system-environment privilege
 * through EnableEnvironmentPrivilege, then reads the current value, ORs in the bit and writes it
 * back; any failed step returns false.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// Thin wrappers over Win32 firmware APIs.
/// </summary>
internal static class BiosFirmwareNative
{
    #region P/Invoke
    [DllImport("kernel32.dll")]
    internal static extern bool GetFirmwareType(out uint firmwareType);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFirmwareEnvironmentVariableW(
        string name, string guid, byte[] buffer, uint size);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetFirmwareEnvironmentVariableW(
        string name, string guid, byte[] buffer, uint size);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(
        IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out Luid luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(
        IntPtr token, bool disableAll, ref TokenPrivileges privileges, uint len,
        IntPtr prev, IntPtr retLen);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
    #endregion

    private const uint TokenAdjust = 0x0020;
    private const uint TokenQuery = 0x0008;
    private const uint PrivilegeEnabled = 0x00000002;

    #region Internal Methods
    internal static bool TryArmFirmwareUi()
    {
        if (!EnableEnvironmentPrivilege())
        {
            return false;
        }

        // EFI OsIndications: bit 0 = FIRMWARE_UI.
        byte[] current = new byte[8];
        // The return value is the number of bytes read, or 0 on failure, for example when the
        // variable is absent; in that case indications stays 0.
        uint rc = GetFirmwareEnvironmentVariableW(
            "OsIndications", "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}", current, (uint)current.Length);
        ulong indications = 0;
        // A read of 1 to 8 bytes is kept, and the unread buffer bytes stay zero. For example, a
        // 1-byte value 0x04 reads as 4, and after the OR the payload carries 5.
        if (rc >= 1 && rc <= 8)
        {
            indications = BitConverter.ToUInt64(current, 0);
        }

        indications |= 0x1;
        // The write is always eight bytes long, even if the stored value was shorter.
        byte[] payload = BitConverter.GetBytes(indications);
        return SetFirmwareEnvironmentVariableW(
            "OsIndications", "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}", payload, (uint)payload.Length);
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Enables only SeSystemEnvironmentPrivilege on the current process token, which the firmware
    /// variable calls require.
    /// </summary>
    private static bool EnableEnvironmentPrivilege()
    {
        IntPtr token = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TokenAdjust | TokenQuery, out token))
            {
                return false;
            }

            if (!LookupPrivilegeValue(null, "SeSystemEnvironmentPrivilege", out Luid luid))
            {
                return false;
            }

            TokenPrivileges tp = new TokenPrivileges
            {
                Count = 1,
                Luid = luid,
                Attributes = PrivilegeEnabled,
            };
            // A zero length with null previous-state pointers means the old privilege state is not
            // returned.
            if (!AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero))
            {
                return false;
            }

            // AdjustTokenPrivileges succeeds partially; 1300 = ERROR_NOT_ALL_ASSIGNED.
            return Marshal.GetLastWin32Error() != 1300;
        } catch
        {
            // Any exception, including one from getting the process handle, counts as failure.
            return false;
        } finally
        {
            // Once the token is opened, it is closed on every path, including the early returns.
            if (token != IntPtr.Zero)
            {
                CloseHandle(token);
            }
        }
    }

    private struct Luid
    {
        public uint Low;

        public int High;
    }

    /// <summary>
    /// Holds exactly one privilege entry, so Count must stay 1.
    /// </summary>
    private struct TokenPrivileges
    {
        public uint Count;

        public Luid Luid;

        public uint Attributes;
    }
    #endregion
}
