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

    // FriendlyError and Install answer with these keys; a key in no lang file gives the raw COM message.
    [Fact]
    public void Every_windows_update_error_key_has_english_and_polish_text()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "lanneren.sln"))) root = Path.GetDirectoryName(root)!;
        var keys = System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(Path.Combine(root, "002_lanneren", "src", "Services", "Hardware", "DriverUpdates.cs")), "\"(pc_wu_err_\\w+)\"")
            .Select(m => m.Groups[1].Value).ToList();
        var pl = lanneren.Properties.Langs.lang.ResourceManager.GetResourceSet(System.Globalization.CultureInfo.GetCultureInfo("pl"), true, false)!;

        Assert.Contains("pc_wu_err_disabled", keys);
        Assert.All(keys, k => Assert.False(lanneren.Properties.Langs.lang.ResourceManager.GetString(k, System.Globalization.CultureInfo.InvariantCulture) is null || pl.GetString(k) is null, k));
    }
}
