using System;
using System.Globalization;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// Mouse tuning for gaming: a locked 1:1 pointer curve (pointer acceleration OFF),
/// written as type-correct REG_BINARY curve blobs, with a marker value that records
/// whether the optimization is applied.
/// </summary>
public static partial class MouseOptimization
{
    /// <summary>
    /// Sensitivity values are on the 1..20 scale of the system pointer speed, with 10 as the
    /// default.
    /// </summary>
    public const int SensitivityMin = 1, SensitivityMax = 20, SensitivityDefault = 10;
    /// <summary>
    /// Suggested starting speeds: a higher value for low-DPI mice, a lower one for high-DPI mice.
    /// </summary>
    public const int SensitivityLowDpi = 14, SensitivityHighDpi = 6;

    private static readonly string MouseKeyPath = RegistryMouse.MouseKeyRef;
    private static readonly string MarkerKeyPath = RegistryMouse.MarkerKeyPath;
    private static readonly string MarkerValueName = RegistryMouse.MarkerValueName;
    private static readonly string MarkerOff = RegistryMouse.MarkerOff;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, System.IntPtr pvParam, uint fWinIni);
    private const uint SPI_SETMOUSE = 0x0004, SPI_SETMOUSESPEED = 0x0071, SPIF_UPDATEINIFILE = 0x0001, SPIF_SENDCHANGE = 0x0002;

    // Byte data of the locked curve blobs (written as REG_BINARY).
    private static readonly byte[] RawCurveX = new byte[] { 0x24, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC0, 0xCC, 0x4C, 0x00, 0x00, 0x00, 0x00, 0x00, 0x80, 0x99, 0x19, 0x00, 0x00, 0x00, 0x00 };
    /// <summary>
    /// Both blobs are written unchanged as REG_BINARY; their bytes must not be edited independently
    /// of each other.
    /// </summary>
    private static readonly byte[] RawCurveY = new byte[] { 0x24, 0x00, 0x00, 0x00, 0x00, 0x00, 0x38, 0x63, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x70, 0xC6, 0x02, 0x00, 0x00, 0x00, 0x00 };

    /// <summary>
    /// Returns true only when the marker value exists and is not blank; raw stays empty otherwise.
    /// </summary>
    private static bool TryReadMarker(out string raw)
    {
        raw = "";
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\LanneRen", false))
            {
                // A missing key gives null here, so the method returns false instead of throwing.
                object value = key?.GetValue("MouseOptimize");
                if (value == null) return false;
                // Invariant culture keeps the text of a non-string value the same on every locale.
                raw = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                return !string.IsNullOrWhiteSpace(raw);
            }
        }
        catch
        {
            return false;
        }
    }
}
