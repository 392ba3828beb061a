/*
 * Lists the ways one CPU temperature is chosen from sensor readings.
 */
using Microsoft.UI.Xaml;

namespace lanneren.Core
{
    public enum CpuTempSourceMode
    {
        Auto,
        MaxCores,
        AvgCores,
        Sensor,
    }
}
