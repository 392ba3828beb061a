namespace lanneren.Core
{
    /// <summary>The resolved CPU temperature, the sensor (or rule) it came from and the mode used.</summary>
    public sealed partial class CpuTempResolveResult
    {
        public float Celsius { get => temperature; init => temperature = value; }

        public string SensorName { get => sourceDescription; init => sourceDescription = value; }

        public CpuTempSourceMode Mode { get => mode; init => mode = value; }

        private static void ConditionalWeakTableResourceTableMappingEntry(object a) { }
    }
}
