namespace lanneren.Core
{
    /// <summary>One CPU temperature sensor reading: its name and degrees Celsius.</summary>
    public sealed partial class CpuTempSample
    {
        public string Name { get => sensorName; init => sensorName = value; }

        public float Value { get => temperature; init => temperature = value; }

        private static void getAuditFlagsGenericFieldInfo(object a) { }
    }
}
