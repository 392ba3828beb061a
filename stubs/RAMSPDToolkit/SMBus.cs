// Stands in for RAMSPDToolkit (SPD reads of RAM modules over the SMBus, not served by NuGet here):
// the SMBus and SPD types and members the app calls. The stand-in carries no SMBus driver, so
// DetectSMBuses registers no bus and no module is ever read; the SPD accessors below read
// through whatever bus they are given, by the JEDEC SPD layout.
namespace RAMSPDToolkit.I2CSMBus;

/// <summary>One SMBus (I2C) controller. A bus driver implements the transfers.</summary>
public abstract class SMBusInterface
{
    /// <summary>Reads one byte register of the device at addr; negative on failure.</summary>
    public abstract int i2c_smbus_read_byte_data(byte addr, byte command);

    /// <summary>Writes one byte register of the device at addr; negative on failure.</summary>
    public abstract int i2c_smbus_write_byte_data(byte addr, byte command, byte value);
}

public static class SMBusManager
{
    private static readonly List<SMBusInterface> Buses = new();

    /// <summary>The buses found by DetectSMBuses.</summary>
    public static IReadOnlyList<SMBusInterface> RegisteredSMBuses => Buses;

    /// <summary>Looks for SMBus controllers; this stand-in has no controller driver and finds none.</summary>
    public static void DetectSMBuses()
    {
    }
}
