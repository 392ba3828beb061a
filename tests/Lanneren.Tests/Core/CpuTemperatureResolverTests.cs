using lanneren.Core;
using Xunit;

namespace Lanneren.Tests.Core;

public class CpuTemperatureResolverTests
{
    private static CpuTempSample S(string name, float c) => new() { Name = name, Value = c };

    [Fact]
    public void Auto_takes_the_package_sensor_over_hotter_cores_and_skips_distance_readings()
    {
        var samples = new[] { S("Core #1", 71), S("CPU Package", 64), S("Core #1 Distance to TjMax", 90), S("Core #2", 0) };

        Assert.True(CpuTemperatureResolver.TryResolve(samples, CpuTempSourceMode.Auto, null, out var r));

        Assert.Equal(64f, r!.Celsius);
        Assert.Equal("CPU Package", r.SensorName);
    }

    [Fact]
    public void MaxCores_without_any_core_sensor_falls_back_to_auto()
    {
        var samples = new[] { S("Core (Tctl/Tdie)", 55), S("CCD1 (Tdie)", 58) };

        Assert.True(CpuTemperatureResolver.TryResolve(samples, CpuTempSourceMode.MaxCores, null, out var max));
        Assert.Equal(58f, max!.Celsius);
        Assert.Equal(CpuTempSourceMode.MaxCores, max.Mode);

        Assert.True(CpuTemperatureResolver.TryResolve(new[] { S("Core (Tctl/Tdie)", 55) }, CpuTempSourceMode.MaxCores, null, out var auto));
        Assert.Equal(CpuTempSourceMode.Auto, auto!.Mode);
        Assert.Equal(55f, auto.Celsius);
    }
}
