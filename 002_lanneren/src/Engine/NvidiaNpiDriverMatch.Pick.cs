using System.Globalization;
using System.Management;

namespace lanneren.Engine;

internal static partial class NvidiaNpiDriverMatch
{
    private readonly record struct Pick(string Version, string DriverText, string Reason, NpiGithubInstaller.Release? Release);

    /// <summary>
    /// The installed NVIDIA driver as its public number (DriverVersion "32.0.15.6636" is 566.36: the
    /// last five digits); 0 without an NVIDIA adapter or off Windows.
    /// </summary>
    private static double ReadNvidiaDriver()
    {
        if (!OperatingSystem.IsWindows()) return 0d;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, DriverVersion FROM Win32_VideoController");
            foreach (ManagementBaseObject row in searcher.Get())
            {
                using (row)
                {
                    if (!GpuDisplayPicker.IsNvidia(row["Name"]?.ToString() ?? "")) continue;
                    string digits = new string((row["DriverVersion"]?.ToString() ?? "").Where(char.IsDigit).ToArray());
                    if (digits.Length < 5) continue;
                    return int.Parse(digits[^5..], CultureInfo.InvariantCulture) / 100d;
                }
            }
        }
        catch (ManagementException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        return 0d;
    }

    /// <summary>
    /// The newest version whose driver range holds the driver (a 0 bound = open); with the driver
    /// unknown, or no range holding it, the newest version, and the reason says which case it was.
    /// </summary>
    private static Pick PickForDriver(List<(string Version, double Min, double Max)> rows, double driver)
    {
        string driverText = driver > 0 ? driver.ToString("0.00", CultureInfo.InvariantCulture) : "";
        var ordered = (rows ?? new()).Where(r => !string.IsNullOrWhiteSpace(r.Version))
            .OrderByDescending(r => Version.TryParse(r.Version.TrimStart('v', 'V'), out var v) ? v : new Version(0, 0)).ToList();
        if (ordered.Count == 0) return new Pick("", driverText, "no release listed", null);
        if (driver <= 0)
            return new Pick(ordered[0].Version, driverText, "driver unknown: newest release", NpiGithubInstaller.Cached(ordered[0].Version));
        foreach (var r in ordered)
        {
            if ((r.Min <= 0 || driver >= r.Min) && (r.Max <= 0 || driver <= r.Max))
                return new Pick(r.Version, driverText, "matches driver " + driverText, NpiGithubInstaller.Cached(r.Version));
        }
        return new Pick(ordered[0].Version, driverText, "no release lists driver " + driverText + ": newest release", NpiGithubInstaller.Cached(ordered[0].Version));
    }
}
