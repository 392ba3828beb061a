using System.Diagnostics;

namespace lanneren.Engine
{
    public partial class optimizePRO
    {
        /// <summary>The settings finder's shell step while PRO runs: off ends explorer, on starts it
        /// again when it is not running.</summary>
        internal void SeekShell(bool off)
        {
            var running = Process.GetProcessesByName("explorer");
            try
            {
                if (off)
                {
                    foreach (var p in running)
                        try { p.Kill(); } catch { }
                }
                else if (running.Length == 0)
                {
                    Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true })?.Dispose();
                }
            }
            finally
            {
                foreach (var p in running) p.Dispose();
            }
        }
    }
}
