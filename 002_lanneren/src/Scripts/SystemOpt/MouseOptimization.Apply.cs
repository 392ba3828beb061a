using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// The working half: reads the pointer speed, precision and curve, writes a profile (the locked
/// 1:1 curve blobs for Raw, HighDpi and LowDpi; Windows' own curve, by removing the custom blobs,
/// for Enhanced and WindowsLinear), tells Windows at once and keeps the marker.
/// </summary>
public static partial class MouseOptimization
{
    public static int ClampSensitivity(int value) => Math.Clamp(value, SensitivityMin, SensitivityMax);

    public static string Check() => TryReadMarker(out string raw) && raw != MarkerOff ? "enabled" : "disabled";

    public static MouseOptimizeState Read()
    {
        bool precision = Text("MouseSpeed") is "1" or "2";
        int speed = int.TryParse(Text("MouseSensitivity"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int s) ? ClampSensitivity(s) : SensitivityDefault;
        TryReadMarker(out string marker);
        return new MouseOptimizeState { Profile = ProfileOf(marker, precision, Curve("SmoothMouseXCurve")), Sensitivity = speed, PrecisionOn = precision };
    }

    /// <summary>The marker's profile while one is applied; otherwise the locked curve reads as Raw,
    /// and Windows' curve as Enhanced with precision on or WindowsLinear with it off.</summary>
    internal static MouseCurveProfile ProfileOf(string marker, bool precision, byte[] curveX)
    {
        if (!string.IsNullOrWhiteSpace(marker) && marker != MarkerOff && Enum.TryParse(marker, true, out MouseCurveProfile p) && Enum.IsDefined(p))
            return p;
        if (curveX != null && curveX.SequenceEqual(RawCurveX)) return MouseCurveProfile.Raw;
        return precision ? MouseCurveProfile.Enhanced : MouseCurveProfile.WindowsLinear;
    }

    public static void Apply(MouseCurveProfile profile, int sensitivity, bool precision) => Write(profile, sensitivity, precision, profile.ToString());

    /// <summary>On: the Raw curve at the given speed and precision; off: the Windows defaults.</summary>
    public static void Optimize(int sensitivity, bool precision) => Apply(MouseCurveProfile.Raw, sensitivity, precision);

    public static void Optimize(bool on)
    {
        if (on) Apply(MouseCurveProfile.Raw, SensitivityDefault, false);
        else RestoreWindows();
    }

    /// <summary>Rewrites the profile only while the optimization is applied.</summary>
    public static void RefreshIfOptimized(MouseCurveProfile profile, int sensitivity, bool precision)
    {
        if (TryReadMarker(out string raw) && raw != MarkerOff) Apply(profile, sensitivity, precision);
    }

    /// <summary>Windows' defaults: speed 10, Enhanced pointer precision on, Windows' curve; marker off.</summary>
    public static void RestoreWindows() => Write(MouseCurveProfile.Enhanced, SensitivityDefault, true, MarkerOff);

    private static void Write(MouseCurveProfile profile, int sensitivity, bool precision, string marker)
    {
        int speed = ClampSensitivity(sensitivity);
        string before = Snapshot();
        using (var key = Registry.CurrentUser.CreateSubKey(MouseKeyPath, true))
        {
            key.SetValue("MouseSensitivity", speed.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
            key.SetValue("MouseSpeed", precision ? "1" : "0", RegistryValueKind.String);
            key.SetValue("MouseThreshold1", precision ? "6" : "0", RegistryValueKind.String);
            key.SetValue("MouseThreshold2", precision ? "10" : "0", RegistryValueKind.String);
            if (profile is MouseCurveProfile.Raw or MouseCurveProfile.HighDpi or MouseCurveProfile.LowDpi)
            {
                key.SetValue("SmoothMouseXCurve", RawCurveX, RegistryValueKind.Binary);
                key.SetValue("SmoothMouseYCurve", RawCurveY, RegistryValueKind.Binary);
            }
            else
            {
                key.DeleteValue("SmoothMouseXCurve", false);
                key.DeleteValue("SmoothMouseYCurve", false);
            }
        }
        using (var key = Registry.CurrentUser.CreateSubKey(MarkerKeyPath, true))
            key.SetValue(MarkerValueName, marker, RegistryValueKind.String);
        Notify(speed, precision);
        TweakSnapshot.Record(marker == MarkerOff ? "MouseOptimize.restore" : "MouseOptimize", before, Snapshot());
    }

    /// <summary>Applies speed and precision to the running session, as the mouse control panel does.</summary>
    private static void Notify(int speed, bool precision)
    {
        if (!OperatingSystem.IsWindows()) return;
        IntPtr mem = Marshal.AllocHGlobal(3 * sizeof(int));
        try
        {
            Marshal.Copy(new[] { precision ? 6 : 0, precision ? 10 : 0, precision ? 1 : 0 }, 0, mem, 3);
            SystemParametersInfo(SPI_SETMOUSE, 0, mem, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
            SystemParametersInfo(SPI_SETMOUSESPEED, 0, (IntPtr)speed, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
        }
        catch (Exception)
        {
        }
        finally
        {
            Marshal.FreeHGlobal(mem);
        }
    }

    private static string Snapshot()
    {
        TryReadMarker(out string marker);
        return "speed=" + Text("MouseSensitivity") + " precision=" + Text("MouseSpeed") + " marker=" + marker;
    }

    private static string Text(string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(MouseKeyPath, false);
            return Convert.ToString(key?.GetValue(name), CultureInfo.InvariantCulture) ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static byte[] Curve(string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(MouseKeyPath, false);
            return key?.GetValue(name) as byte[];
        }
        catch
        {
            return null;
        }
    }
}
