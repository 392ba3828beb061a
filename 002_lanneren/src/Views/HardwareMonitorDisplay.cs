/*
 * Turns LibreHardwareMonitor hardware and sensor data into pieces for the display. The data can be
 * live IHardware/ISensor objects or LhmHardwareSnap/LhmSensorSnap snapshots, and the pieces are
 * category and icon keys, glyphs, accent brushes, category names, titles and value strings.
 * Sensors are first classified by CategoryKey and SensorIconKey, which both let a fan or PWM name
 * win over the sensor type. The resulting string keys then feed Glyph, AccentFor, CategoryName and
 * CategorySort. Value text goes through Format, which picks a fixed invariant-culture layout per
 * SensorType and hands throughput and timings to helpers that also read the sensor name. Apart
 * from the static brushes the methods keep no state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LibreHardwareMonitor.Hardware;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;

namespace lanneren.Views;

/// <summary>
/// Helpers for the "Hardware Monitor" tab: sensor formatting, preferred GPU
/// selection, category grouping, and color coding (values + card icons).
/// </summary>
internal static class HardwareMonitorDisplay
{
    // Card icon / value accent colors — readable on the dark card background.
    static readonly SolidColorBrush TempBrush = Brush(255, 179, 71);
    /// <summary>
    /// Brushes are built once and shared by every caller, so all cards that return the same accent
    /// get the same brush instance.
    /// </summary>
    static readonly SolidColorBrush TempHotBrush = Brush(255, 85, 85);
    static readonly SolidColorBrush LoadBrush = Brush(125, 255, 125);
    static readonly SolidColorBrush ClockBrush = Brush(126, 200, 255);
    static readonly SolidColorBrush FanBrush = Brush(92, 225, 230);
    static readonly SolidColorBrush VoltBrush = Brush(255, 224, 102);
    static readonly SolidColorBrush PowerBrush = Brush(255, 122, 217);
    static readonly SolidColorBrush DataBrush = Brush(196, 181, 253);
    static readonly SolidColorBrush ControlBrush = Brush(200, 200, 200);
    static readonly SolidColorBrush OtherBrush = Brush(176, 176, 176);
    /// <summary>
    /// Alpha 0 makes this brush fully transparent, which hides a glyph while keeping its layout
    /// space.
    /// </summary>
    static readonly SolidColorBrush HiddenBrush = Brush(0, 0, 0, 0);

    /// <summary>
    /// CategoryKey, CategorySort, CategoryName and Glyph match on their own string literals rather
    /// than these fields, so changing a value here does not change what those methods return or
    /// accept.
    /// </summary>
    public static string CatTemperatures = "temperatures";
    public static string CatFans = "fans";
    public static string CatLoads = "loads";
    public static string CatClocks = "clocks";
    public static string CatPower = "power";
    public static string CatVoltage = "voltage";
    public static string CatTimings = "timings";
    public static string CatData = "data";
    public static string CatControls = "controls";
    public static string CatOther = "other";

    /// <summary>
    /// Scores every GPU node reached by HardwareSnapshot.Walk and returns the highest, or null when
    /// there is none. GpuDisplayPicker's name score gets +8 for NVIDIA, +4 for AMD and −6 for
    /// Intel. If both names scored 10, NVIDIA would end at 18 and Intel at 4.
    /// </summary>
    public static LhmHardwareSnap? PickPreferredGpu(IEnumerable<LhmHardwareSnap> hardware)
    {
        LhmHardwareSnap? best = null;
        var bestScore = int.MinValue;
        HardwareSnapshot.Walk(hardware, hw =>
        {
            if (!IsGpu(hw.Type)) return;
            var score = lanneren.Engine.GpuDisplayPicker.Score(hw.Name, 0);
            if (hw.Type == HardwareType.GpuNvidia) score += 8;
            else if (hw.Type == HardwareType.GpuAmd) score += 4;
            else if (hw.Type == HardwareType.GpuIntel) score -= 6;
            // Strict greater-than keeps the first visited GPU on a tie. Because bestScore starts
            // at int.MinValue, the first GPU seen is always taken.
            if (score > bestScore)
            {
                bestScore = score;
                best = hw;
            }
        });
        return best;
    }

    /// <summary>
    /// Same scoring as the snapshot overload, but over live hardware through this class's Walk.
    /// Sub-hardware GPUs are therefore considered too, and a parent is scored before its children.
    /// </summary>
    public static IHardware? PickPreferredGpu(IEnumerable<IHardware> hardware)
    {
        IHardware? best = null;
        var bestScore = int.MinValue;
        Walk(hardware, hw =>
        {
            if (!IsGpu(hw.HardwareType)) return;
            var score = lanneren.Engine.GpuDisplayPicker.Score(hw.Name, 0);
            if (hw.HardwareType == HardwareType.GpuNvidia) score += 8;
            else if (hw.HardwareType == HardwareType.GpuAmd) score += 4;
            else if (hw.HardwareType == HardwareType.GpuIntel) score -= 6;
            if (score > bestScore)
            {
                bestScore = score;
                best = hw;
            }
        });
        return best;
    }

    public static bool IsGpu(HardwareType type) =>
        type is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;

    /// <summary>
    /// SuperIO and EmbeddedController nodes share the motherboard icon; any type not listed falls
    /// back to "hardware".
    /// </summary>
    public static string HardwareIconKey(HardwareType type) => type switch
    {
        HardwareType.Cpu => "cpu",
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => "gpu",
        HardwareType.Memory => "memory",
        HardwareType.Motherboard or HardwareType.SuperIO or HardwareType.EmbeddedController => "motherboard",
        HardwareType.Storage => "storage",
        HardwareType.Network => "network",
        HardwareType.Psu => "power",
        HardwareType.Battery => "battery",
        HardwareType.Cooler => "fan",
        _ => "hardware"
    };

    public static string CategoryKey(LhmSensorSnap sensor)
        => CategoryKey(sensor.SensorType, sensor.Name);

    /// <summary>
    /// The fan check is repeated here before calling the (type, name) overload, which runs the same
    /// check first.
    /// </summary>
    public static string CategoryKey(ISensor sensor)
    {
        if (IsFanRelated(sensor)) return "fans";
        return CategoryKey(sensor.SensorType, sensor.Name);
    }

    /// <summary>
    /// A fan or PWM name overrides the type. A Control or Temperature sensor whose name contains
    /// "fan" or "pwm" lands in "fans", not "controls" or "temperatures". Unknown types, such as
    /// Flow or Noise, go to "other".
    /// </summary>
    public static string CategoryKey(SensorType type, string? name)
    {
        if (IsFanRelated(type, name)) return "fans";
        return type switch
        {
            SensorType.Temperature => "temperatures",
            SensorType.Load => "loads",
            SensorType.Clock or SensorType.Frequency => "clocks",
            SensorType.Power or SensorType.Energy => "power",
            SensorType.Voltage or SensorType.Current => "voltage",
            SensorType.Timing => "timings",
            SensorType.Data or SensorType.SmallData or SensorType.Throughput => "data",
            SensorType.Control or SensorType.Level => "controls",
            _ => "other"
        };
    }

    /// <summary>Display order for category sections — stable regardless of
    /// HashSet or motherboard sensor registration order.</summary>
    public static int CategorySort(string key) => key switch
    {
        "voltage" => 0,
        "timings" => 1,   // after voltage on RAM
        "temperatures" => 2,
        "power" => 3,
        "loads" => 4,
        "clocks" => 5,
        "fans" => 6,
        "data" => 7,
        "controls" => 8,
        _ => 99
    };

    /// <summary>
    /// Accepts both the singular icon keys from SensorIconKey and the plural category keys from
    /// CategoryKey, so one table serves sensor rows and section headers. Any unlisted key,
    /// including "other", gets the default glyph.
    /// </summary>
    public static string Glyph(string iconKey) => iconKey switch
    {
        "cpu" or "hardware" => "\uE950",
        "gpu" => "\uE7F8",
        "memory" => "\uE8C8",             // RAM
        "motherboard" => "\uE83D",
        "temperature" or "temperatures" => "\uE9CA",
        "clock" or "clocks" => "\uE121",
        "load" or "loads" => "\uE9D9",
        "fan" or "fans" => "\uE9C5",
        "power" => "\uE945",
        "voltage" => "\uE9E9",
        "storage" => "\uEDA2",
        "network" => "\uE839",
        "battery" => "\uE83F",
        "timing" or "timings" => "\uE121",
        "data" => "\uE8B7",
        "control" or "controls" => "\uE713",
        _ => "\uE9F5"
    };

    /// <summary>
    /// The polish flag selects the Polish label. Any key not listed, including "other", becomes
    /// "Inne"/"Other".
    /// </summary>
    public static string CategoryName(string key, bool polish) => key switch
    {
        "temperatures" => polish ? "Temperatury" : "Temperatures",
        "fans" => polish ? "Wentylatory" : "Fans",
        "loads" => polish ? "Obciążenie" : "Load",
        "clocks" => polish ? "Taktowanie" : "Clocks",
        "power" => polish ? "Moc" : "Power",
        "voltage" => polish ? "Napięcia" : "Voltage",
        "timings" => polish ? "Timingi" : "Timings",
        "data" => polish ? "Dane" : "Data",
        "controls" => polish ? "Sterowanie" : "Controls",
        _ => polish ? "Inne" : "Other"
    };

    public static string SensorIconKey(LhmSensorSnap sensor)
        => SensorIconKey(sensor.SensorType, sensor.Name);

    public static string SensorIconKey(ISensor sensor)
        => SensorIconKey(sensor.SensorType, sensor.Name);

    /// <summary>
    /// Uses the same fan/PWM name test as CategoryKey. Inside the fans section, only a true
    /// SensorType.Fan gets the fan icon; a PWM duty percentage gets "control".
    /// </summary>
    public static string SensorIconKey(SensorType type, string? name)
    {
        // PWM % under a fan-named sensor = duty control, not temperature.
        if (IsFanRelated(type, name))
            return type == SensorType.Fan ? "fan" : "control";
        return type switch
        {
            SensorType.Temperature => "temperature",
            SensorType.Load => "load",
            SensorType.Clock or SensorType.Frequency => "clock",
            SensorType.Fan => "fan",
            SensorType.Power or SensorType.Energy => "power",
            SensorType.Voltage or SensorType.Current => "voltage",
            SensorType.Timing => "timing",
            SensorType.Data or SensorType.SmallData or SensorType.Throughput => "data",
            SensorType.Control or SensorType.Level => "control",
            _ => "other"
        };
    }

    /// <summary>
    /// Checks run in a fixed order, and a match on either the SensorType or the icon key wins.
    /// Because type is nullable, a null type never matches and only the key decides. Moving a check
    /// changes the result when type and key disagree.
    /// </summary>
    public static SolidColorBrush AccentFor(
        string? iconKey,
        SensorType? type = null,
        float? value = null)
    {
        // A null icon key becomes empty, which matches no key pattern, so only the type can pick a
        // brush.
        var key = iconKey ?? "";
        // Only a temperature above 80 gets the hot brush. For example, 80.5 is hot, while exactly
        // 80 or a null value stays normal.
        if (type == SensorType.Temperature || key is "temperature" or "temperatures")
            return value is > 80 ? TempHotBrush : TempBrush;
        if (type == SensorType.Load || key is "load" or "loads")
            return LoadBrush;
        if (type is SensorType.Clock or SensorType.Frequency || key is "clock" or "clocks")
            return ClockBrush;
        if (type == SensorType.Fan || key is "fan" or "fans")
            return FanBrush;
        if (type is SensorType.Voltage or SensorType.Current || key == "voltage")
            return VoltBrush;
        if (type == SensorType.Timing || key is "timing" or "timings")
            return ClockBrush;        // cyan — ns timings are time-like
        if (type is SensorType.Power or SensorType.Energy || key == "power")
            return PowerBrush;
        if (type is SensorType.Data or SensorType.SmallData or SensorType.Throughput
            || key == "data")
            return DataBrush;
        if (type is SensorType.Control or SensorType.Level || key is "control" or "controls")
            return ControlBrush;
        // Hardware group headers (Motherboard, RAM, …) carry no reading — hide
        // the glyph; the child sensors keep their own accent.
        if (key is "cpu" or "gpu" or "memory" or "motherboard" or "storage"
               or "network" or "hardware")
            return HiddenBrush;
        // Reached for "other", an empty key with no matching type, or any unrecognized key.
        return OtherBrush;
    }

    public static string Format(ISensor sensor, float? raw)
        => Format(sensor.SensorType, raw, sensor.Name);

    public static string Format(SensorType type, float? raw) => Format(type, raw, null);

    /// <summary>
    /// A null reading shows "-". All numbers use the invariant culture, so the decimal separator is
    /// always a dot whatever the UI locale. For example, Voltage 1.2 gives "1.200 V", and Fan
    /// 1234.6 gives "1235 RPM".
    /// </summary>
    public static string Format(SensorType type, float? raw, string? name)
    {
        if (raw is not { } v) return "-";
        // TimeSpan uses the "g" format on seconds, so 90 becomes "0:01:30". Types not listed print
        // one decimal with no unit.
        return type switch
        {
            SensorType.Voltage => Num(v, "F3") + " V",
            SensorType.Current => Num(v, "F3") + " A",
            SensorType.Clock => Num(v, "F1") + " MHz",
            SensorType.Frequency => Num(v, "F1") + " Hz",
            SensorType.Load or SensorType.Control or SensorType.Level => Num(v, "F1") + " %",
            SensorType.Temperature => Num(v, "F1") + " °C",
            SensorType.Fan => Num(v, "F0") + " RPM",
            SensorType.Flow => Num(v, "F1") + " L/h",
            SensorType.Power => Num(v, "F1") + " W",
            SensorType.Data => Num(v, "F1") + " GB",
            SensorType.SmallData => Num(v, "F1") + " MB",
            SensorType.Factor => Num(v, "F3"),
            SensorType.Throughput => FormatThroughput(v, name),
            SensorType.TimeSpan => TimeSpan.FromSeconds(v).ToString("g", CultureInfo.InvariantCulture),
            SensorType.Timing => FormatTiming(v, name),
            SensorType.Energy => Num(v, "F0") + " mWh",
            SensorType.Noise => Num(v, "F0") + " dBA",
            SensorType.Conductivity => Num(v, "F1") + " µS/cm",
            SensorType.Humidity => Num(v, "F0") + " %",
            _ => Num(v, "F1")
        };
    }

    static string Num(float value, string format)
        => value.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Only a sensor named exactly "Connection Speed" (case-sensitive) is treated as a link rate in
    /// bits per second. Exact 100 M and 1 G values get fixed labels. Other values step through
    /// 1024-based units, so 2,500,000,000 becomes 2.33 and shows "2.3 Gbps".
    /// </summary>
    static string FormatThroughput(float value, string? name)
    {
        if (string.Equals(name, "Connection Speed", StringComparison.Ordinal))
        {
            if (value == 100_000_000f) return "100Mbps";
            if (value == 1_000_000_000f) return "1Gbps";
            if (value < 1024f) return Num(value, "F0") + " bps";
            if (value < 1048576f) return Num(value / 1024f, "F1") + " Kbps";
            if (value < 1073741824f) return Num(value / 1048576f, "F1") + " Mbps";
            return Num(value / 1073741824f, "F1") + " Gbps";
        }
        // Every other throughput is shown as bytes per second, 1024-based, and never below KB/s.
        // So 500 gives "0.5 KB/s", and 2,097,152 gives "2.0 MB/s".
        return value >= 1048576f
            ? Num(value / 1048576f, "F1") + " MB/s"
            : Num(value / 1024f, "F1") + " KB/s";
    }

    /// <summary>
    /// CPU-Z shows the DDR **MT/s** speed (e.g. 4800), not the half-rate
    /// memory clock. LHM exposes that as "Effective Speed"; fall back to the
    /// raw RAM Clock sensor × 2 so older bundles still match CPU-Z.
    /// </summary>
    public static float EffectiveRamMhz(float rawMhz, string? sensorName)
    {
        // Zero or negative readings return 0 before any name check.
        if (rawMhz <= 0) return 0;
        // A name containing "effective" (any case) is taken as already in MT/s and returned
        // unchanged.
        if ((sensorName ?? "").IndexOf("effective", StringComparison.OrdinalIgnoreCase) >= 0)
            return rawMhz;
        // Typical half-rate clock values (1500–2100) → CPU-Z MT/s (3000–4200).
        if (rawMhz >= 200 && rawMhz < 2500) return rawMhz * 2f;
        // Values from 2500 upward, or below 200, are returned as-is. So 2400 becomes 4800, 2600
        // stays 2600, and 150 stays 150.
        return rawMhz;
    }

    /// <summary>
    /// The unit strings can differ from what Format prints. Throughput reports "B/s" although
    /// Format scales to KB/s, MB/s or link-rate units, and Timing and Factor have no unit here.
    /// </summary>
    public static string Unit(SensorType type) => type switch
    {
        SensorType.Temperature => "°C",
        SensorType.Clock => "MHz",
        SensorType.Frequency => "Hz",
        SensorType.Load or SensorType.Control or SensorType.Level or SensorType.Humidity => "%",
        SensorType.Fan => "RPM",
        SensorType.Flow => "L/h",
        SensorType.Voltage => "V",
        SensorType.Current => "A",
        SensorType.Timing => "",
        SensorType.Factor => "",
        SensorType.TimeSpan => "s",
        SensorType.Noise => "dBA",
        SensorType.Power => "W",
        SensorType.Energy => "mWh",
        SensorType.Data => "GB",
        SensorType.SmallData => "MB",
        SensorType.Throughput => "B/s",
        SensorType.Conductivity => "µS/cm",
        _ => ""
    };

    /// <summary>
    /// The name is trimmed before use. A blank or null name falls back to a label for the sensor
    /// type, using the enum name for types not listed.
    /// </summary>
    public static string SensorTitle(LhmSensorSnap sensor)
    {
        var n = (sensor.Name ?? "").Trim();
        if (n.Length == 0)
        {
            return sensor.SensorType switch
            {
                SensorType.Voltage => "Voltage",
                SensorType.Current => "Current",
                SensorType.Timing => "Timing",
                SensorType.Temperature => "Temperature",
                SensorType.Clock or SensorType.Frequency => "Clock",
                SensorType.Power => "Power",
                SensorType.Load => "Load",
                _ => sensor.SensorType.ToString()
            };
        }

        // Bare board labels — add units + rails.
        if (sensor.SensorType == SensorType.Voltage)
            return PrettyVoltageName(n);

        // SPD timings: show friendly labels like tRCD / tAA.
        if (sensor.SensorType == SensorType.Timing)
            return PrettyTimingName(n);

        return n;
    }

    /// <summary>
    /// All comparisons ignore case, so "12v" and "+12V" both become "+12V". Names that match
    /// nothing come back unchanged.
    /// </summary>
    static string PrettyVoltageName(string name)
    {
        if (name.Equals("3VCC", StringComparison.OrdinalIgnoreCase))
            return "+3.3V (3VCC)";
        if (name.Equals("3VSB", StringComparison.OrdinalIgnoreCase))
            return "+3.3V SB";
        if (name.Equals("AVCC", StringComparison.OrdinalIgnoreCase))
            return "AVCC (+3.3V analog)";
        if (name.Equals("VBAT", StringComparison.OrdinalIgnoreCase)
            || name.Equals("VBat", StringComparison.OrdinalIgnoreCase))
            return "VBAT";
        if (name.Equals("VTT", StringComparison.OrdinalIgnoreCase))
            return "VTT";
        if (name.Equals("+12V", StringComparison.OrdinalIgnoreCase)
            || name.Equals("12V", StringComparison.OrdinalIgnoreCase))
            return "+12V";
        if (name.Equals("+5V", StringComparison.OrdinalIgnoreCase)
            || name.Equals("5V", StringComparison.OrdinalIgnoreCase))
            return "+5V";
        if (name.Equals("Vcore", StringComparison.OrdinalIgnoreCase)
            || name.Equals("CPU Core", StringComparison.OrdinalIgnoreCase))
            return "Vcore";
        if (name.Equals("VSOC", StringComparison.OrdinalIgnoreCase)
            || name.Equals("SoC", StringComparison.OrdinalIgnoreCase))
            return "SoC (VSOC)";
        if (name.Equals("SPD Voltage", StringComparison.OrdinalIgnoreCase))
            return "SPD Voltage";
        if (name.Equals("DRAM Voltage", StringComparison.OrdinalIgnoreCase))
            return "DRAM Voltage";
        // Reached only by names not matched above. A name containing "dram" and no letter "v" in
        // either case gets a "(DRAM)" suffix; any name with a "v" or "V" is left as it is.
        if (name.IndexOf("dram", StringComparison.OrdinalIgnoreCase) >= 0
            && name.IndexOf("V", StringComparison.OrdinalIgnoreCase) < 0)
            return name + " (DRAM)";
        return name;
    }

    /// <summary>
    /// SPD timings are usually whole bus-cycle counts (CPU-Z shows 36, not 36.0).
    /// tAA is already nanoseconds — keep one decimal for that, strip ".0" on cycles.
    /// </summary>
    static string FormatTiming(double value, string? name)
    {
        // Command Rate is a cycle count shown with a T suffix, so 2 becomes "2T".
        if (name != null && name.Equals("Command Rate", StringComparison.OrdinalIgnoreCase))
            return FormatWhole(value) + "T";
        if (name != null)
        {
            // GDM and PDM are on/off flags, and any value of 1 or more counts as on. The label
            // comes from the Get extension on the key string, with "On"/"Off" passed as its
            // argument.
            if (name.Equals("GDM", StringComparison.OrdinalIgnoreCase)
                || name.Equals("PDM", StringComparison.OrdinalIgnoreCase))
            {
                return value >= 1 ? "bios_flag_on".Get("On") : "bios_flag_off".Get("Off");
            }
        }

        // Cycle timings show no unit. Everything else, including unnamed timings, gets " ns".
        if (IsCycleTiming(name))
            return FormatWhole(value);
        return FormatWhole(value) + " ns";
    }

    /// <summary>
    /// A value within 0.0005 of an integer prints as that integer, so 36.0004 gives "36". Otherwise
    /// up to three decimals are kept with trailing zeros dropped, so 13.75 gives "13.75".
    /// </summary>
    static string FormatWhole(double value)
    {
        if (Math.Abs(value - Math.Round(value)) < 0.0005)
            return Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A name counts as a cycle timing only when it starts with "t" (any case), does not contain
    /// "Time", and contains neither "tCK" nor "tAA". So "tRCD" is true, "tAA" is false, and
    /// "Primary Time" is false. Blank names are false.
    /// </summary>
    static bool IsCycleTiming(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (name.IndexOf("Time", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        if (name.IndexOf("tCK", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("tAA", StringComparison.OrdinalIgnoreCase) >= 0)
            return false;
        return name.StartsWith("t", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Known timing names are returned in canonical casing whatever case they arrive in, so "TRCD"
    /// becomes "tRCD". Unknown names pass through unchanged.
    /// </summary>
    static string PrettyTimingName(string name)
    {
        if (name.Equals("Primary Time", StringComparison.OrdinalIgnoreCase))
            return "Primary Time (SPD ns)";
        if (name.IndexOf("tAA", StringComparison.OrdinalIgnoreCase) >= 0)
            return "tAA (SPD)";
        if (name.Equals("tCL", StringComparison.OrdinalIgnoreCase)) return "tCL";
        if (name.Equals("tRCD", StringComparison.OrdinalIgnoreCase)) return "tRCD";
        if (name.Equals("tRCDRD", StringComparison.OrdinalIgnoreCase)) return "tRCDRD";
        if (name.Equals("tRCDWR", StringComparison.OrdinalIgnoreCase)) return "tRCDWR";
        if (name.Equals("tRP", StringComparison.OrdinalIgnoreCase)) return "tRP";
        if (name.Equals("tRAS", StringComparison.OrdinalIgnoreCase)) return "tRAS";
        return name;
    }

    public static bool IsFanRelated(ISensor sensor)
        => IsFanRelated(sensor.SensorType, sensor.Name);

    /// <summary>
    /// A SensorType.Fan is always fan-related. Any other type counts only when its name contains
    /// "fan" or "pwm" (any case), so a temperature named "Fan Controller" also counts.
    /// </summary>
    public static bool IsFanRelated(SensorType type, string? name)
    {
        if (type == SensorType.Fan) return true;
        var n = name ?? "";
        return n.IndexOf("fan", StringComparison.OrdinalIgnoreCase) >= 0
               || n.IndexOf("pwm", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Depth-first walk including SubHardware. LHM puts many sensors under
    /// motherboard SuperIO / EmbeddedController nodes — re-applying to root
    /// hardware alone (legacy <c>foreach Hardware</c>) missed most rows.
    /// </summary>
    public static void Walk(IEnumerable<IHardware>? hardware, Action<IHardware> visit)
    {
        // A null sequence is a no-op. Null SubHardware or an empty array stops the descent.
        if (hardware == null) return;
        foreach (var hw in hardware)
        {
            // Each parent is visited before its sub-hardware, and the recursion depth equals the
            // nesting depth of the tree.
            visit(hw);
            if (hw.SubHardware is { Length: > 0 })
                Walk(hw.SubHardware, visit);
        }
    }

    /// <summary>
    /// Alpha defaults to 255, which gives an opaque color; the arguments are reordered into
    /// FromArgb's alpha-first order.
    /// </summary>
    static SolidColorBrush Brush(byte r, byte g, byte b, byte a = 255)
        => new(Windows.UI.Color.FromArgb(a, r, g, b));
}
