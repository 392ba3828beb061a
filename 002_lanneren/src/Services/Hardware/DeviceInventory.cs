using System.Globalization;
using System.Management;

namespace lanneren.Services.Hardware;

/// <summary>Device Manager data for the PC info page: devices (Win32_PnPEntity) and their drivers
/// (Win32_PnPSignedDriver), read through WMI.</summary>
internal static class DeviceInventory
{
    internal sealed record Result<T>(List<T> Items, string Source, bool UsedFallback = false);

    internal sealed record DeviceEntry(string Name, string ClassName, string ClassKey, string InstanceId, string Manufacturer,
        int Problem, bool Disabled, string[] HardwareIds)
    {
        /// <summary>Code 22 is "disabled", which is not a fault.</summary>
        public bool HasProblem => Problem != 0 && !Disabled;
        /// <summary>Code 28: no driver installed.</summary>
        public bool MissingDriver => Problem == 28;
        public string MainHardwareId => HardwareIds.Length > 0 ? HardwareIds[0] : InstanceId;
    }

    internal sealed record DriverEntry(string Device, string DeviceName, string Provider, string Version, DateTime? Date,
        string ClassKey, string HardwareId, bool? Signed)
    {
        public string Name => DeviceName;
    }

    public static Result<DeviceEntry> ReadDevices()
    {
        var list = new List<DeviceEntry>();
        using var searcher = new ManagementObjectSearcher("SELECT Name, PNPClass, ClassGuid, PNPDeviceID, Manufacturer, ConfigManagerErrorCode, HardwareID FROM Win32_PnPEntity");
        foreach (ManagementObject o in searcher.Get())
            using (o)
            {
                int problem = o["ConfigManagerErrorCode"] is { } code ? Convert.ToInt32(code, CultureInfo.InvariantCulture) : 0;
                string cls = o["PNPClass"] as string ?? "";
                list.Add(new DeviceEntry(o["Name"] as string ?? "", cls.Length > 0 ? cls : "?", cls.ToUpperInvariant(),
                    o["PNPDeviceID"] as string ?? "", o["Manufacturer"] as string ?? "", problem, problem == 22,
                    o["HardwareID"] as string[] ?? Array.Empty<string>()));
            }
        return new Result<DeviceEntry>(list, "WMI Win32_PnPEntity");
    }

    /// <summary>The devices that are present (Device Manager's default view).</summary>
    public static Result<DeviceEntry> Installed() => ReadDevices();

    public static Result<DriverEntry> ReadDrivers()
    {
        var list = new List<DriverEntry>();
        using var searcher = new ManagementObjectSearcher("SELECT DeviceName, FriendlyName, DriverProviderName, DriverVersion, DriverDate, DeviceClass, HardWareID, IsSigned FROM Win32_PnPSignedDriver");
        foreach (ManagementObject o in searcher.Get())
            using (o)
            {
                string name = o["DeviceName"] as string ?? "";
                if (name.Length == 0) continue;
                DateTime? date = o["DriverDate"] is string d && d.Length >= 8 ? ManagementDateTimeConverter.ToDateTime(d) : null;
                list.Add(new DriverEntry(o["FriendlyName"] as string is { Length: > 0 } f ? f : name, name,
                    o["DriverProviderName"] as string ?? "", o["DriverVersion"] as string ?? "", date,
                    (o["DeviceClass"] as string ?? "").ToUpperInvariant(), o["HardWareID"] as string ?? "", o["IsSigned"] as bool?));
            }
        return new Result<DriverEntry>(list, "WMI Win32_PnPSignedDriver");
    }

    /// <summary>Language key of a Device Manager problem code (CM_PROB_*); the callers give the plain text when the key is missing.</summary>
    public static string ProblemKey(int code) => "pc_dev_problem_" + code.ToString(CultureInfo.InvariantCulture);
}
