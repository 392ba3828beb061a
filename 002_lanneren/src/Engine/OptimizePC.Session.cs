using System.Diagnostics;

namespace lanneren.Engine
{
    /// <summary>What the PRO session asks of OptimizePC on entry and exit: the Apex (r5apex) refresh and the hidden shell.</summary>
    public partial class OptimizePC
    {
        private const string ApexProcessName = "r5apex";

        /// <summary>Set by Hide_Explorer; the session exit (RefreshApexSessionBackgroundsAsync) starts the shell again.</summary>
        private static volatile bool _explorerHidden;

        /// <summary>Ends the Windows shell (explorer.exe in the Windows folder) for the session.</summary>
        public void Hide_Explorer()
        {
            string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            foreach (var p in Process.GetProcessesByName("explorer"))
            {
                using (p)
                {
                    try
                    {
                        if (!string.Equals(p.MainModule?.FileName, shell, StringComparison.OrdinalIgnoreCase)) continue;
                        p.Kill();
                        _explorerHidden = true;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// While Apex runs at session entry, its priority is set to High again every 2 s for a few passes,
        /// as the game resets it while it starts; returns at once when Apex does not run.
        /// </summary>
        public static async Task RunApexRefreshLoopForActiveSessionAsync(CancellationToken token)
        {
            for (int pass = 0; pass < 5 && !token.IsCancellationRequested; pass++)
            {
                var running = Process.GetProcessesByName(ApexProcessName);
                if (running.Length == 0) return;
                foreach (var p in running)
                {
                    using (p) ApplyProcessPriorityClass(p.Id, ProcessPriorityClass.High);
                }
                await Task.Delay(2000, token).ConfigureAwait(false);
            }
        }

        /// <summary>At session exit: Apex back to Normal priority and the shell started again when Hide_Explorer ended it.</summary>
        public static Task RefreshApexSessionBackgroundsAsync(CancellationToken token) => Task.Run(() =>
        {
            RestoreNormalPriorityClass(ApexProcessName);
            if (!_explorerHidden || token.IsCancellationRequested) return;
            _explorerHidden = false;
            if (Process.GetProcessesByName("explorer").Length > 0) return;
            try { Process.Start(new ProcessStartInfo { FileName = "explorer.exe", UseShellExecute = true }); } catch { }
        }, token);
    }
}
