using System.Runtime.InteropServices;
using lanneren.Services.Hardware;
using Xunit;

namespace Lanneren.Tests.Services;

// The About page's Windows Update driver helpers: which update belongs to a device, and whom a hardware id names.
public class AboutDriverUpdatesTests
{
    private static DriverUpdates.WuDriver Wu(string hwid) => new("u-" + hwid, "t", hwid, "", "", "", null, 0);

    [Fact]
    public void Update_is_matched_to_the_device_by_hardware_id_and_its_vendor_is_named()
    {
        var all = new[] { Wu(@"PCI\VEN_10DE&DEV_2684"), Wu(@"PCI\VEN_8086&DEV_7A70") };
        var found = DriverUpdates.ForDevice(all, new[] { @"pci\ven_10de&dev_2684" });
        Assert.Equal(@"PCI\VEN_10DE&DEV_2684", Assert.Single(found).HardwareId);
        Assert.Equal("NVIDIA", DriverUpdates.VendorHint(@"PCI\VEN_10DE&DEV_2684&SUBSYS_0"));
    }

    [Fact]
    public void An_update_without_hardware_id_never_matches_a_device_that_reports_an_empty_one()
    {
        Assert.Empty(DriverUpdates.ForDevice(new[] { Wu("") }, new[] { "" }));
    }

    [Fact]
    public void Acpi_codes_take_the_longer_prefix_first()
    {
        Assert.Equal("AMD (GPIO, PSP, chipset)", DriverUpdates.VendorHint(@"ACPI\AMDI0030"));
        Assert.Equal("", DriverUpdates.VendorHint(@"ACPI\QQQ0001"));
    }

    [Fact]
    public void Error_text_takes_the_code_of_a_wrapped_com_exception()
    {
        var ex = new InvalidOperationException("outer", new COMException("inner", unchecked((int)0x80070422)));
        Assert.EndsWith("(0x80070422)", DriverUpdates.FriendlyError(ex));
    }
}
