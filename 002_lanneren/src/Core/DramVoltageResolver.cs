using System;
using System.Collections.Generic;
using LibreHardwareMonitor.Hardware;

namespace lanneren.Core
{
    // One place for the "true" DDR5 memory voltage, so every consumer of the
    // hardware snapshot sees the same value.
    internal static class DramVoltageResolver
    {
        private const int MinScore = 40;

        // Walks the whole snapshot and returns the best-scoring plausible memory-voltage
        // reading, or null when nothing qualifies. Never invents a value.
        public static float? TryPick(IEnumerable<LhmHardwareSnap> snap)
        {
            LhmSensorSnap best = null;
            int bestScore = 0;

            HardwareSnapshot.Walk(snap, hw =>
            {
                foreach (LhmSensorSnap s in hw.Sensors)
                {
                    if (s.SensorType != SensorType.Voltage || !s.Value.HasValue) continue;
                    float volts = s.Value.Value;
                    // Readings outside this window never take part in scoring, whatever their
                    // name.
                    if (volts is < 0.85f or > 1.65f) continue; // implausible for DDR5
                    int sc = Score(s.Name, hw.Type, volts);
                    // Strictly greater keeps the first sensor reached on a tie, so walk order
                    // decides between equal scores.
                    if (sc > bestScore)
                    {
                        bestScore = sc;
                        best = s;
                    }
                }
            });

            // A positive score implies best was set, but only scores of at least 40 count; capped
            // Vddq (30) and JEDEC-default (25) readings never qualify.
            return bestScore >= MinScore ? best!.Value : null;
        }

        // Applies the resolved value as an explicit "DRAM Voltage" sensor of the Memory
        // group, upserting so an existing one is replaced. Creates the group when missing.
        public static void MergeInto(List<LhmHardwareSnap> snap)
        {
            float? v = TryPick(snap);
            // Nothing is touched, and no Memory group is created, when no reading qualifies.
            if (v == null || snap == null) return;

            LhmHardwareSnap memory = snap.Find(h => h.Type == HardwareType.Memory);
            if (memory == null)
            {
                memory = new LhmHardwareSnap
                {
                    Name = "Generic Memory", Id = "dram/memory", Type = HardwareType.Memory
                };
                snap.Add(memory);
            }

            // Relabelling runs before the upsert, so the new sensor is not itself relabelled even
            // if its value is near a JEDEC default.
            RelabelJedec(memory);

            Upsert(memory, "DRAM Voltage", v.Value);
        }

        // A DRAM-named voltage at the JEDEC default is the SPD's fixed value, not the
        // runtime rail, so it is relabelled "SPD Voltage".
        private static void RelabelJedec(LhmHardwareSnap memory)
        {
            RelabelJedecSensors(memory.Sensors);
            foreach (LhmHardwareSnap child in memory.Children)
                RelabelJedecSensors(child.Sensors);
        }

        private static void RelabelJedecSensors(List<LhmSensorSnap> sensors)
        {
            for (int i = 0; i < sensors.Count; i++)
            {
                LhmSensorSnap s = sensors[i];
                if (s.SensorType != SensorType.Voltage || !s.Value.HasValue) continue;
                // Only DRAM-like names within 25 mV of 1.1 V or 1.2 V are renamed; the Min and Max
                // of the old sensor carry over.
                if (!IsJedecDefault(s.Value.Value) || !LooksLikeDramName(s.Name)) continue;
                sensors[i] = new LhmSensorSnap
                {
                    Name = "SPD Voltage", SensorType = SensorType.Voltage,
                    Value = s.Value, Min = s.Min, Max = s.Max
                };
            }
        }

        private static void Upsert(LhmHardwareSnap memory, string name, float volts)
        {
            LhmSensorSnap canonical = new()
            {
                Name = name,
                SensorType = SensorType.Voltage,
                Value = volts,
                Min = volts,
                Max = volts
            };

            // Name matching ignores case, so an existing "dram voltage" is replaced instead of
            // duplicated.
            int existing = memory.Sensors.FindIndex(s =>
                s.SensorType == SensorType.Voltage &&
                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
            {
                memory.Sensors[existing] = canonical;
                return;
            }

            memory.Sensors.Add(canonical);
        }

        private static int Score(string name, HardwareType type, float volts)
        {
            // Exclusions run first, so a name such as "DRAM VPP" scores 0 despite containing
            // "dram".
            string n = name ?? "";

            // Rails that are clearly not memory.
            if (n.IndexOf("core", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("vcore", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("soc", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("vsoc", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("12v", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("5v", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("3v", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("avcc", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("vbat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("vpp", StringComparison.OrdinalIgnoreCase) >= 0)
                return 0;

            // Exact names outrank substrings; order matters because the first matching branch
            // wins.
            int score = 0;
            if (n.Equals("DRAM Voltage", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("VDIMM", StringComparison.OrdinalIgnoreCase))
                score = 100;
            else if (n.Equals("DRAM", StringComparison.OrdinalIgnoreCase))
                score = 90;
            else if (n.IndexOf("vddio", StringComparison.OrdinalIgnoreCase) >= 0)
                score = 85;
            else if (n.IndexOf("dram", StringComparison.OrdinalIgnoreCase) >= 0)
                score = 80;
            else if (n.IndexOf("vdimm", StringComparison.OrdinalIgnoreCase) >= 0)
                score = 80;
            else if (n.IndexOf("memory", StringComparison.OrdinalIgnoreCase) >= 0 &&
                     n.IndexOf("volt", StringComparison.OrdinalIgnoreCase) >= 0)
                score = 70;
            else if (type == HardwareType.Memory && LooksLikeDramName(n))
                score = 50;
            else
                return 0;

            // A sensor that says it is Vddq is the I/O domain, not the module supply,
            // so it is capped below the minimum score.
            if (n.IndexOf("vddq", StringComparison.OrdinalIgnoreCase) >= 0)
                score = Math.Min(score, 30);

            // A reading at the JEDEC default is the SPD's own fixed value; shared with the
            // "SPD Voltage" relabel so the two agree on what "default" means.
            if (IsJedecDefault(volts)) score = Math.Min(score, 25);
            return score;
        }

        private static bool LooksLikeDramName(string name)
        {
            string n = name ?? "";
            // "SPD Voltage" counts as DRAM-like, so relabelled sensors can still score 50 inside
            // the Memory group.
            return n.IndexOf("dram", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("vdimm", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("vddio", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.Equals("SPD Voltage", StringComparison.OrdinalIgnoreCase);
        }

        // JEDEC-default nominal voltages (1.2 V DDR4, 1.1 V DDR5).
        internal static bool IsJedecDefault(float volts) =>
            Math.Abs(volts - 1.10f) < 0.025f || Math.Abs(volts - 1.20f) < 0.025f;
    }
}
