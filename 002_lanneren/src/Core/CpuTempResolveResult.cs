/*
 * Holds a resolved CPU temperature, a source description and a CpuTempSourceMode in private
 * fields. Each field has a static getter whose address is stored as an nint in its own one-element
 * table. The static constructor fills all four tables once, before the type is first used, so slot
 * 0 of each table is set before any member can read it.
 */
using System;
namespace lanneren.Core
{
    public sealed partial class CpuTempResolveResult
    {
        private float temperature;
        private string sourceDescription;
        private CpuTempSourceMode mode;
        /// <summary>
        /// Each slot holds a raw method address, so to call it a caller must cast it back to the
        /// same delegate* signature it was stored with.
        /// </summary>
        private static nint[] temperatureReaders;
        private static nint[] sourceDescriptionReaders;
        private static nint[] modeReaders;
        private static nint[] initHandlers;

        private static float GetTemperature(CpuTempResolveResult a) => a.temperature;

        static CpuTempResolveResult()
        {
            InitHandlers();
            InitModeReaders();
            InitSourceDescriptionReaders();
            InitTemperatureReaders();
        }

        private static unsafe void InitTemperatureReaders()
        {
            temperatureReaders = new nint[1];
            temperatureReaders[0] = (nint)(delegate*<CpuTempResolveResult, float>)(&GetTemperature);
        }

        private static string GetSourceDescription(CpuTempResolveResult a) => a.sourceDescription;

        private static unsafe void InitSourceDescriptionReaders()
        {
            sourceDescriptionReaders = new nint[1];
            sourceDescriptionReaders[0] = (nint)(delegate*<CpuTempResolveResult, string>)(&GetSourceDescription);
        }

        private static CpuTempSourceMode GetMode(CpuTempResolveResult a) => a.mode;

        private static unsafe void InitModeReaders()
        {
            modeReaders = new nint[1];
            modeReaders[0] = (nint)(delegate*<CpuTempResolveResult, CpuTempSourceMode>)(&GetMode);
        }

        private static unsafe void InitHandlers()
        {
            initHandlers = new nint[1];
            // The stored method takes an object and returns nothing, and its address is kept the
            // same way as the getter addresses.
            initHandlers[0] = (nint)(delegate*<object, void>)(&ConditionalWeakTableResourceTableMappingEntry);
        }
    }
}
