/*
 * Carries a sensor name and a temperature reading, exposing a static getter for each private field
 * through a one-element nint table of function addresses. A third table holds one handler address,
 * and the static constructor fills all three tables.
 */
using System;
namespace lanneren.Core
{
    public sealed partial class CpuTempSample
    {
        private string sensorName;
        private float temperature;
        private static nint[] sensorNameReaders;
        /// <summary>
        /// Slot 0 stores the address of GetTemperature, and casting it back to
        /// delegate*&lt;CpuTempSample, float&gt; reads a given sample's temperature.
        /// </summary>
        private static nint[] temperatureReaders;
        private static nint[] initHandlers;

        private static string GetSensorName(CpuTempSample a) => a.sensorName;

        static CpuTempSample()
        {
            InitHandlers();
            InitTemperatureReaders();
            InitSensorNameReaders();
        }

        private static unsafe void InitSensorNameReaders()
        {
            sensorNameReaders = new nint[1];
            sensorNameReaders[0] = (nint)(delegate*<CpuTempSample, string>)(&GetSensorName);
        }

        private static float GetTemperature(CpuTempSample a) => a.temperature;

        private static unsafe void InitTemperatureReaders()
        {
            temperatureReaders = new nint[1];
            temperatureReaders[0] = (nint)(delegate*<CpuTempSample, float>)(&GetTemperature);
        }

        private static unsafe void InitHandlers()
        {
            initHandlers = new nint[1];
            initHandlers[0] = (nint)(delegate*<object, void>)(&getAuditFlagsGenericFieldInfo);
        }
    }
}
