/*
 * Samples the host sensors every two seconds on a background loop between Start and Stop. Each
 * pass adds to sums, maxima and per-metric counts in a shared accumulator, and it also publishes
 * the latest reading through Last. Start cancels any earlier loop and installs a fresh
 * accumulator. Stop detaches that accumulator and turns it into rounded averages and maxima. All
 * access to this shared state goes through one lock. The memory temperature comes from walking the
 * hardware snapshot and keeping one reading per module number, and Summary turns a result into a
 * single line.
 */
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;
using lanneren.Core;
using lanneren.Services.Bench;

namespace lanneren.Services.BiosTune;

/// <summary>Licznik zbierający odczyty czujników przez cały krok testu BIOS. Tylko czyta, niczego nie zmienia.</summary>
internal static class BiosTuneMeter
{
    /// <summary>
    /// Gate guards _cts, _acc and Last, because Start, Stop and the loop run on different threads.
    /// </summary>
    static readonly object Gate = new();
    static CancellationTokenSource? _cts;
    static Acc? _acc;
    public static Live? Last { get; private set; } = null;
    public static bool Running { get { lock (Gate) return _cts != null; } }

    public static void Start()
    {
        CancellationToken token;
        lock (Gate)
        {
            // The old loop keeps its own token, and that token is now cancelled, so its check
            // inside the lock stops it from writing into the new accumulator.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            _acc = new Acc();
            Last = null;
            token = _cts.Token;
        }
        // The loop is fire-and-forget and holds only the token, so cancelling the source is the
        // only way to end it.
        _ = Task.Run(() => LoopAsync(token));
    }

    public static BiosTuneMeasure? Stop(float? vsoc = null, int? whea = null)
    {
        Acc? a;
        // Detaching the accumulator under the lock makes an in-flight pass see _acc as null and
        // stop without adding to it.
        lock (Gate) { _cts?.Cancel(); _cts = null; a = _acc; _acc = null; }
        // With no samples, a result exists only when a WHEA count is passed. For example,
        // Stop(1.1f, null) returns null and the voltage is dropped.
        if (a == null || a.N == 0)
        {
            return whea == null ? null : new BiosTuneMeasure { Whea = whea, Vsoc = vsoc.HasValue ? (double)vsoc.Value : null };
        }
        // Each metric is averaged over its own count, so passes where a sensor reads zero do not
        // lower its mean.
        return new BiosTuneMeasure
        {
            Samples = a.N,
            CpuWAvg = Avg(a.CpuW, a.CpuWN), CpuWMax = Mx(a.CpuWMax, a.CpuWN),
            CpuTAvg = Avg(a.CpuT, a.CpuTN), CpuTMax = Mx(a.CpuTMax, a.CpuTN),
            ClockAvg = Avg(a.Clock, a.ClockN), ClockMax = Mx(a.ClockMax, a.ClockN),
            DimmAvg = Avg(a.Dimm, a.DimmN), DimmMax = Mx(a.DimmMax, a.DimmN), DimmCount = a.DimmCount,
            Vsoc = vsoc.HasValue ? Math.Round((double)vsoc.Value, 3) : null,
            Whea = whea,
        };
    }

    static async Task LoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Czujniki potrafią rzucić wyjątek, cała próbka jest wtedy pomijana.
            try
            {
                HardwareDataCollector.Instance.NotifyRequest();
                BenchHostSensors.Sample s = BenchHostSensors.Read();
                List<double> d = BiosTuneMeter.DimmTemps();
                Acc? a;
                lock (Gate)
                {
                    // This break leaves the whole while loop.
                    if (token.IsCancellationRequested || _acc == null) break;
                    a = _acc;
                    a.N++;
                    // A value of zero or below counts as missing. N counts every pass, while CpuWN
                    // and the other counters count only valid readings.
                    if (s.CpuW > 0) { a.CpuW += s.CpuW; a.CpuWMax = Math.Max(a.CpuWMax, s.CpuW); a.CpuWN++; }
                    if (s.CpuTemp > 0) { a.CpuT += s.CpuTemp; a.CpuTMax = Math.Max(a.CpuTMax, s.CpuTemp); a.CpuTN++; }
                    if (s.CpuMhz > 0) { a.Clock += s.CpuMhz; a.ClockMax = Math.Max(a.ClockMax, s.CpuMhz); a.ClockN++; }
                    // Only the hottest module of each pass is kept. DimmCount records the largest
                    // number of modules seen in any pass.
                    double dm = d.Count > 0 ? d.Max() : 0;
                    if (dm > 0) { a.Dimm += dm; a.DimmMax = Math.Max(a.DimmMax, dm); a.DimmN++; a.DimmCount = Math.Max(a.DimmCount, d.Count); }
                    Last = new Live(s.CpuTemp, s.CpuW, s.CpuMhz, dm);
                }
            }
            catch { }

            // Cancelling during the delay throws here, so the loop ends at once instead of waiting
            // up to two seconds.
            try { await Task.Delay(2000, token).ConfigureAwait(false); }
            catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>Temperatury modułów pamięci z migawki czujników, po jednej na numer DIMM.</summary>
    internal static List<double> DimmTemps()
    {
        var seen = new Dictionary<string, double>();
        HardwareSnapshot.Walk(HardwareDataCollector.Instance.GetHardwareSnapshot(), hw =>
        {
            var t = hw.Type;
            if (t != HardwareType.Motherboard && t != HardwareType.SuperIO && t != HardwareType.Memory && t != HardwareType.EmbeddedController) return;
            foreach (LhmSensorSnap s in hw.Sensors)
            {
                if (s.SensorType != SensorType.Temperature || s.Value == null) continue;
                float v = s.Value.Value;
                // Only finite readings from 10 to 125 °C pass.
                if (!float.IsFinite(v) || v < 10 || v > 125) continue;
                if (Ignored(s.Name) || Ignored(hw.Name)) continue;
                if (!LooksLikeDimm(s.Name) && !LooksLikeDimm(hw.Name)) continue;
                // The key is the DIMM number from the sensor name, then from the hardware name,
                // then the raw sensor name. For example, "DIMM #2" gives the key "2".
                string key = (Number(s.Name) ?? Number(hw.Name) ?? s.Name).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The first reading per key wins, so duplicate sensors for the same module count
                // once.
                if (!seen.ContainsKey(key)) seen[key] = v;
            }
        });
        return seen.Values.ToList();
    }

    static bool LooksLikeDimm(string name)
        => !String.IsNullOrWhiteSpace(name)
            && !name.Equals("Memory", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("generic memory", StringComparison.OrdinalIgnoreCase)
            && (name.Contains("dimm", StringComparison.OrdinalIgnoreCase)
                || name.Contains("tsod", StringComparison.OrdinalIgnoreCase));

    static bool Ignored(string name)
    {
        if (String.IsNullOrWhiteSpace(name)) return false;
        // These are substring matches, so "max" also rejects "Maximum" and "cpu" rejects any name
        // containing it.
        foreach (string bad in new[] { "resolution", "offset", "hysteresis", "cpu", "gpu", "pch", "vrm", "mos", "max", "average", "package" })
            if (name.Contains(bad, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    static string? Number(string? text)
    {
        if (String.IsNullOrWhiteSpace(text)) return null;
        // Up to six non-digits may separate "dimm" from the number. For example, "DIMM_A1" yields
        // "1".
        var m = Regex.Match(text, @"dimm[^0-9]{0,6}(\d+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    static double? Avg(double sum, int n) => n > 0 ? Math.Round(sum / n, 1) : null;
    /// <summary>
    /// A count of zero means the maximum is still its starting 0 rather than a reading, so the
    /// result is null.
    /// </summary>
    static double? Mx(double v, int n) => n > 0 ? Math.Round(v, 1) : null;

    /// <summary>Krótkie jeden-wierszowy podsumowanie dla wiersza testu.</summary>
    public static string Summary(BiosTuneMeasure? m)
    {
        if (m == null) return "";
        var o = new List<string>();
        var ci = System.Globalization.CultureInfo.CurrentCulture;
        // Watts are appended only when a temperature exists. For example, 81.4 and 142.6 give "CPU
        // 81 °C / 143 W".
        if (m.CpuTMax is { } ct)
            o.Add("CPU " + ct.ToString("0", ci) + " °C" + (m.CpuWMax is { } cw ? " / " + cw.ToString("0", ci) + " W" : ""));
        else if (m.CpuWMax is { } cw2)
            o.Add("CPU " + cw2.ToString("0", ci) + " W");
        if (m.ClockAvg is { } ck)
            o.Add(ck.ToString("0", ci) + " MHz");
        if (m.DimmMax is { } dm)
            o.Add(LangExtension.Get("bt_m_dimm_short", "moduły") + " " + dm.ToString("0", ci) + " °C");
        if (m.Whea is { } w)
            o.Add("WHEA " + w.ToString(ci));
        // The result is empty when no field is set.
        return String.Join(" · ", o);
    }

    /// <summary>Ostatnia próbka licznika czytana przez interfejs.</summary>
    public sealed record Live(double CpuT, double CpuW, double Clock, double DimmT);

    /// <summary>Sumy i maksima próbek, dostęp pod blokadą Gate.</summary>
    sealed class Acc
    {
        /// <summary>
        /// N includes passes in which every reading was invalid.
        /// </summary>
        public int N;
        public double CpuW, CpuWMax;
        public double CpuT, CpuTMax;
        public double Clock, ClockMax;
        public double Dimm, DimmMax;
        public int CpuWN, CpuTN, ClockN, DimmN, DimmCount;
    }
}
