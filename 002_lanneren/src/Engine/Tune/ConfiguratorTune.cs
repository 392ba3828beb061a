/*
 * Turns measured configurator results into settings. Decision maps a guide group's measured change
 * id to on or off. If the group was measured but no change was kept, it returns the current
 * snapshot value instead. TuneSnapshot sets the priority level on an in-memory template, and
 * ApplyExtras writes a core partition and two resource toggles. SaveCores builds the partition,
 * asking Windows through GetLogicalProcessorInformation for the threads of physical core 0 when
 * one layout needs them. Failures give null or false, or fall back, rather than throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text.Json;
using lanneren.Engine.Elements;
using lanneren.Engine.Management;
using lanneren.Engine.Session;

namespace lanneren.Engine.Tune
{
    public static class ConfiguratorTune
    {
        /// <summary>
        /// The first call passes a null buffer to learn the needed size, and the second fills that
        /// buffer with relationship records.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetLogicalProcessorInformation(
            IntPtr buffer, ref uint length);

        /// <summary>
        ///   Measured decision for a guide group. null = measurement has no
        ///   opinion, fall back to the boltz rules.
        /// </summary>
        public static bool? Decision(ConfiguratorMeasured m, string group,
            ProSettingsSnapshot current)
        {
            // A change recorded for the group wins over the snapshot, and its id alone picks the
            // answer.
            MeasuredChange c = m.ChangeIn(group);
            if (c != null)
            {
                switch (c.Id)
                {
                    case "prio-high": case "prio-above":
                    case "cores-reserve":
                    case "cores-reserve2": case "cores-saved": case "cores-split":
                    case "shell-off":
                    case "timer-on": case "focus-on":
                        return true;
                    case "prio-normal":
                    case "timer-off": case "focus-off":
                    case "cores-off": case "shell-on":
                        return false;
                }
                // An id in neither list gives null, so the boltz rules decide.
                return null;
            }
            // When the group was measured and no change was kept, the setting as it currently
            // stands is returned.
            if (!m.MeasuredGroups.Contains(group)) return null;
            switch (group)
            {
                case "prio": return current.GamePriority;
                case "timer": return current.KernelTimer;
                case "focus": return current.FocusAssist;
                case "cores": return current.Affinity;
                case "shell": return current.ExplorerExe;
                default: return null; // powerplan: no catalog toggle
            }
        }

        /// <summary>Profile template for boot-tuned levels — in memory only.</summary>
        public static void TuneSnapshot(ConfiguratorMeasured m,
            ProQuizAnswers quiz, ProSettingsSnapshot template)
        {
            MeasuredChange c = m.ChangeIn("prio");
            // Only "prio-above" and "prio-high" change the level. Any other prio id, or no wish
            // for game priority, leaves the template as it is.
            if (quiz.WantGamePriority && c != null)
                template.GamePriorityLevel =
                    c.Id == "prio-above" ? "AboveNormal"
                    : c.Id == "prio-high" ? "High" : template.GamePriorityLevel;
        }

        /// <summary>Measured catalog flips applied to stored settings
        ///   (cores-* = core partition; others = their own toggle). Returns
        ///   the labels actually applied.</summary>
        public static List<string> ApplyExtras(ConfiguratorMeasured m,
            ProQuizAnswers quiz, App app)
        {
            var applied = new List<string>();
            MeasuredChange cores = m.ChangeIn("cores");
            // The label is added only when a partition was actually written. Ids such as
            // "cores-saved" make SaveCores return false.
            if (quiz.WantAffinity && cores != null && SaveCores(cores.Id))
                applied.Add(cores.Label);
            bool any = false;
            // Each pair maps a measured group to the app resource whose toggle it sets.
            foreach ((string group, string resource) in new[]
                { ("cpumin", "CpuMinState_pro"), ("standby", "StandbyPurge_pro") })
            {
                MeasuredChange c = m.ChangeIn(group);
                if (c == null) continue;
                try
                {
                    // Ids ending in "-on" enable the resource and any other id disables it, so
                    // "standby-off" gives false.
                    app.SettingUse(resource, c.Id.EndsWith("-on", StringComparison.Ordinal));
                    applied.Add(c.Label);
                    any = true;
                }
                catch { }
            }
            // The default profile is synced once after the loop, and only if at least one toggle
            // went through.
            if (any) { try { ProSettingsProfileStore.SyncDefaultFromApp(app); } catch { } }
            return applied;
        }

        private static bool SaveCores(string id)
        {
            int n = Environment.ProcessorCount;
            List<int> game = null, bg = null;
            switch (id)
            {
                // Example with n=8: the game gets 1..7, keeping it off CPU 0, while background may
                // use 0..7.
                case "cores-reserve":
                    game = new List<int>(System.Linq.Enumerable.Range(1, n - 1));
                    bg = new List<int>(System.Linq.Enumerable.Range(0, n)); break;
                // Background is limited to the threads of physical core 0 (for example {0,1} with
                // SMT), and the game may use every processor.
                case "cores-reserve2":
                    bg = Core0Threads();
                    game = new List<int>(System.Linq.Enumerable.Range(0, n)); break;
                // With n=8, h=4, so background gets 0..3 and the game 4..7. With n=7, h=3, so
                // background gets 0..2 and the game 3..6.
                case "cores-split":
                    int h = n / 2;
                    game = new List<int>(System.Linq.Enumerable.Range(h, n - h));
                    bg = new List<int>(System.Linq.Enumerable.Range(0, h)); break;
            }
            // Ids without a layout here leave both lists null, so nothing is written.
            if (game == null || bg == null) return false;
            try
            {
                UserDataVault.WriteCpuCoresJson(JsonSerializer.Serialize(
                    new CpuCoreSettings { GameCores = game, BackgroundCores = bg }));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the logical processor indexes sharing physical core 0, or {0} when the query
        /// fails or finds no match.
        /// </summary>
        private static List<int> Core0Threads()
        {
            var fb = new List<int> { 0 };
            try
            {
                uint len = 0;
                GetLogicalProcessorInformation(IntPtr.Zero, ref len);
                if (len == 0) return fb;
                // The buffer is freed in the finally block, even on the early return below.
                IntPtr buf = Marshal.AllocHGlobal((int)len);
                try
                {
                    if (!GetLogicalProcessorInformation(buf, ref len)) return fb;
                    int size = Marshal.SizeOf<LogicalProcInfo>();
                    // Walks the buffer one record at a time and never reads a trailing partial
                    // record.
                    for (int off = 0; off + size <= (int)len; off += size)
                    {
                        var e = Marshal.PtrToStructure<LogicalProcInfo>(buf + off);
                        ulong mask = (ulong)e.Mask;
                        // Relationship 0 marks a processor-core record, and bit 0 of its mask
                        // means this core holds logical processor 0.
                        if (e.Relationship == 0 && (mask & 1) != 0) // RelationProcessorCore, core 0
                            return System.Linq.Enumerable.ToList(
                                System.Linq.Enumerable.Where(
                                    System.Linq.Enumerable.Range(0, 64),
                                    i => (mask & (1UL << i)) != 0));
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            catch { }
            // Reached when any step fails or no record matches.
            return fb;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LogicalProcInfo
        {
            /// <summary>
            /// Pointer-width, so the record size follows the process bitness.
            /// </summary>
            public nuint Mask;        // ULONG_PTR
            public int Relationship;
            /// <summary>
            /// These two fields only pad out the 16-byte union, which is not read here.
            /// </summary>
            public ulong Reserved1;   // 16-byte union
            public ulong Reserved2;
        }
    }
}
