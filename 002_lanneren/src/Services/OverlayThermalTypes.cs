namespace lanneren.Services;

/// <summary>How hot one part runs against its limit; None = no reading.</summary>
internal enum ThermalLevel { None, Ok, Warm, Hot, Throttle }

/// <summary>One part's reading: temperature (0 = none), level, load (negative = none), clock share of peak.</summary>
internal readonly record struct ThermalPart(float Temp, ThermalLevel Level, bool Maxed, float Load, float ClockPct);

/// <summary>CPU and GPU together; Alert when either runs hot, throttles or is maxed out.</summary>
internal readonly record struct ThermalState(ThermalPart Cpu, ThermalPart Gpu)
{
    public bool Alert =>
        Cpu.Level is ThermalLevel.Hot or ThermalLevel.Throttle || Cpu.Maxed ||
        Gpu.Level is ThermalLevel.Hot or ThermalLevel.Throttle || Gpu.Maxed;
}

/// <summary>What the thermal chip draws.</summary>
internal readonly record struct OverlayThermalView(ThermalState State, int CpuLimit, int GpuLimit, string AlertText, string LimitText, bool Edit);
