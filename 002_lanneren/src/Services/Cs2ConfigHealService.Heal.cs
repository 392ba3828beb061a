using lanneren.Core;
using lanneren.Engine;

namespace lanneren.Services
{
    public static partial class Cs2ConfigHealService
    {
        /// <summary>
        /// At start: when CS2 lost the autoexec the user saved in the app (a game update rewrites its
        /// cfg folder), the kept baseline is written back. Line endings do not count as a change.
        /// </summary>
        public static void TryHealOnStartup()
        {
            try
            {
                var baseline = optimizeGames.Cs2AutoexecBaseline;
                if (!File.Exists(baseline)) return;
                var target = new optimizeGames().Cs2AutoexecPath();
                if (target.Length == 0 || !Directory.Exists(Path.GetDirectoryName(target))) return;
                var wanted = File.ReadAllText(baseline);
                var current = File.Exists(target) ? File.ReadAllText(target) : null;
                if (current != null && string.Equals(current.Replace("\r\n", "\n"), wanted.Replace("\r\n", "\n"), StringComparison.Ordinal)) return;
                File.WriteAllText(target, wanted);
                CrashProbe.Line("cs2-heal: autoexec restored");
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("cs2-heal", ex);
            }
        }
    }
}
