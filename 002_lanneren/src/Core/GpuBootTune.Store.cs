using System;
using System.IO;
using Newtonsoft.Json;

namespace lanneren.Core
{
    /// <summary>
    /// The store half: the one saved boot-time GPU setting, as JSON in data\gpu-boot.json, with
    /// its on/off switch kept apart from the values so switching off keeps them.
    /// </summary>
    internal static partial class GpuBootTune
    {
        private static readonly object Gate = new();

        private static string FilePath => Path.Combine(AppPaths.Data, "gpu-boot.json");

        /// <summary>The saved setting, or null when none is stored or the file cannot be read.</summary>
        public static Saved? Read()
        {
            lock (Gate)
            {
                try
                {
                    if (!File.Exists(FilePath)) return null;
                    var s = JsonConvert.DeserializeObject<Saved>(File.ReadAllText(FilePath));
                    return string.IsNullOrWhiteSpace(s.Gpu) ? null : s;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>Stores the values and whether they apply at start.</summary>
        public static void Remember(string gpu, int power, int core, int mem, bool on, int clock = 0) =>
            Write(new Saved(on, gpu ?? "", power, core, mem, clock));

        /// <summary>Stores a setting the probe found stable, switched on.</summary>
        public static void Save(string gpu, int power, int core, int mem, int clock, int peakTempC) =>
            Remember(gpu, power, core, mem, true, clock);

        /// <summary>Switches the stored setting on or off; without one, nothing happens.</summary>
        public static void SetOn(bool on)
        {
            var saved = Read();
            if (saved.HasValue && saved.Value.On != on) Write(saved.Value with { On = on });
        }

        public static void Clear()
        {
            lock (Gate)
            {
                try { File.Delete(FilePath); } catch (Exception) { }
            }
        }

        /// <summary>True when the saved setting is for this GPU (name ignoring case) with these values;
        /// the power limit counts only when the card has one.</summary>
        public static bool Same(Saved saved, string gpu, int power, int core, int mem, bool hasPower, int clock = 0) =>
            string.Equals(saved.Gpu, gpu, StringComparison.OrdinalIgnoreCase)
            && saved.Core == core && saved.Mem == mem && saved.Clock == clock
            && (!hasPower || saved.Power == power);

        private static void Write(Saved saved)
        {
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.WriteAllText(FilePath, JsonConvert.SerializeObject(saved));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
