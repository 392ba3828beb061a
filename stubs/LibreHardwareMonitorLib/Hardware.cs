// Stands in for LibreHardwareMonitorLib (the hardware sensor library, not served by NuGet here):
// the LibreHardwareMonitor.Hardware types and members the app calls. It has no hardware drivers,
// so an opened Computer lists no hardware and no sensor ever gives a reading.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Motherboard,
    SuperIO,
    Cpu,
    Memory,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage,
    Network,
    Cooler,
    EmbeddedController,
    Psu,
    Battery
}

public enum SensorType
{
    Voltage,
    Current,
    Power,
    Clock,
    Temperature,
    Load,
    Frequency,
    Fan,
    Flow,
    Control,
    Level,
    Factor,
    Data,
    SmallData,
    Throughput,
    TimeSpan,
    Timing,
    Energy,
    Noise,
    Conductivity,
    Humidity
}

/// <summary>The unique path key of a hardware item or sensor, e.g. "/amdcpu/0/temperature/2".</summary>
public class Identifier
{
    private readonly string _path;

    public Identifier(params string[] parts) => _path = "/" + string.Join("/", parts);

    public override string ToString() => _path;
}

public interface ISensor
{
    Identifier Identifier { get; }
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    float? Min { get; }
    float? Max { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    Identifier Identifier { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

/// <summary>
/// The machine's hardware, by the groups switched on. This stand-in carries no device drivers:
/// Open finds nothing, on Windows or elsewhere, so Hardware stays empty.
/// </summary>
public class Computer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware.AsReadOnly();

    public void Open()
    {
    }

    public void Close()
    {
    }
}
